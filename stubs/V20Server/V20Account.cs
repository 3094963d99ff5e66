// Part of the v20 stand-in (see V20Server.cs): account details, positions, trades and orders,
// worked out from the account's own state and the latest tick of each instrument.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace V20Server
{
    public partial class V20Server
    {
        private static string[] ENTRY_ORDER_TYPES = { "MARKET", "LIMIT", "STOP", "MARKET_IF_TOUCHED" };
        private static string[] TRADE_ORDER_TYPES = { "STOP_LOSS", "TAKE_PROFIT", "TRAILING_STOP_LOSS" };

        /// <summary>
        /// The current price of an instrument is its latest tick; null where it has none.
        /// </summary>
        private Tick Current(string instrument)
        {
            List<Tick> list = null;
            if (null == instrument || !ticks.TryGetValue(instrument, out list) || 0 == list.Count) return (null);
            return (list[list.Count - 1]);
        }

        // A long trade closes at the bid, a short one at the ask.
        private decimal Unrealized(Trade t)
        {
            Tick px = Current(t.instrument);
            return ((((t.current_units > 0) ? px.bid : px.ask) - t.price) * t.current_units);
        }

        private Dictionary<string, object> Details(Account acc)
        {
            List<Trade> open = acc.trades.Where(t => 0 != t.current_units).ToList();
            decimal upl = open.Sum(t => Unrealized(t));
            decimal margin = 0;
            foreach (Trade t in open)
            {
                Tick px = Current(t.instrument);
                margin += Math.Abs(t.current_units) * (px.bid + px.ask) / 2 * Dec(instruments.First(i => (string)i["name"] == t.instrument)["marginRate"]);
            }
            return (new Dictionary<string, object> {
                { "id", acc.id }, { "alias", acc.alias }, { "currency", acc.currency }, { "balance", Str(acc.balance) },
                { "NAV", Str(acc.balance + upl) }, { "unrealizedPL", Str(upl) }, { "pl", Str(acc.trades.Sum(t => t.realized_pl)) },
                { "marginUsed", Str(margin) }, { "marginAvailable", Str(acc.balance + upl - margin) },
                { "openTradeCount", open.Count }, { "openPositionCount", open.Select(t => t.instrument).Distinct().Count() },
                { "pendingOrderCount", acc.orders.Values.Count(o => "PENDING" == (string)o["state"]) }, { "lastTransactionID", acc.last_id.ToString() } });
        }

        /// <summary>
        /// A position for each instrument the account has traded, or only for those with open
        /// trades, with its long and short sides.
        /// </summary>
        private List<object> Positions(Account acc, bool open_only)
        {
            List<object> list = new List<object>();
            foreach (string name in acc.trades.Select(t => t.instrument).Distinct())
            {
                List<Trade> trades = acc.trades.Where(t => t.instrument == name).ToList();
                if (open_only && !trades.Any(t => 0 != t.current_units)) continue;

                decimal pl = trades.Sum(t => t.realized_pl);
                list.Add(new Dictionary<string, object> {
                    { "instrument", name }, { "pl", Str(pl) }, { "resettablePL", Str(pl) },
                    { "unrealizedPL", Str(trades.Where(t => 0 != t.current_units).Sum(t => Unrealized(t))) },
                    { "long", Side(trades, 1) }, { "short", Side(trades, -1) } });
            }
            return (list);
        }

        private Dictionary<string, object> Side(List<Trade> trades, int sign)
        {
            List<Trade> side = trades.Where(t => Math.Sign(t.initial_units) == sign).ToList();
            List<Trade> open = side.Where(t => 0 != t.current_units).ToList();
            decimal units = open.Sum(t => t.current_units);
            Dictionary<string, object> d = new Dictionary<string, object> {
                { "units", Str(units) }, { "pl", Str(side.Sum(t => t.realized_pl)) }, { "resettablePL", Str(side.Sum(t => t.realized_pl)) },
                { "unrealizedPL", Str(open.Sum(t => Unrealized(t))) } };
            if (0 != units)
            {
                d["averagePrice"] = Str(Math.Round(open.Sum(t => t.price * t.current_units) / units, 6));
                d["tradeIDs"] = open.Select(t => t.id.ToString()).ToList();
            }
            return (d);
        }

        private Trade FindTrade(Account acc, string id)
        {
            Trade trade = acc.trades.FirstOrDefault(t => t.id.ToString() == id);
            if (null == trade) throw new ApiError(404, "The Trade specified does not exist: " + id);
            return (trade);
        }

        private Dictionary<string, object> TradeInfo(Trade t)
        {
            return (new Dictionary<string, object> {
                { "id", t.id.ToString() }, { "instrument", t.instrument }, { "price", Str(t.price) }, { "openTime", Time(t.open_time) },
                { "state", (0 != t.current_units) ? "OPEN" : "CLOSED" }, { "initialUnits", Str(t.initial_units) }, { "currentUnits", Str(t.current_units) },
                { "realizedPL", Str(t.realized_pl) }, { "unrealizedPL", Str((0 != t.current_units) ? Unrealized(t) : 0) } });
        }

        private Dictionary<string, object> FindOrder(Account acc, string id, bool pending)
        {
            Dictionary<string, object> order = null;
            long oid = 0;
            if (!long.TryParse(id, out oid) || !acc.orders.TryGetValue(oid, out order) || (pending && "PENDING" != (string)order["state"]))
            {
                throw new ApiError(404, "The Order specified does not exist" + (pending ? " or is not pending: " : ": ") + id);
            }
            return (order);
        }

        /// <summary>
        /// Records a transaction with the next id of the account; the first of a request starts its
        /// batch. Each transactions stream of the account gets it at once.
        /// </summary>
        private Dictionary<string, object> Record(Account acc, ref long batch, string type, Dictionary<string, object> fields)
        {
            long id = ++acc.last_id;
            if (0 == batch) batch = id;

            Dictionary<string, object> tx = new Dictionary<string, object> { { "id", id.ToString() }, { "time", Time(DateTime.UtcNow) }, { "accountID", acc.id }, { "batchID", batch.ToString() } };
            foreach (KeyValuePair<string, object> kv in fields)
            {
                tx[kv.Key] = kv.Value;
            }
            tx["type"] = type;
            acc.transactions.Add(tx);

            string line = serializer.Serialize(tx);
            foreach (BlockingCollection<string> queue in acc.listeners)
            {
                queue.Add(line);
            }
            return (tx);
        }

        private static List<object> Related(Account acc, long batch)
        {
            return (acc.transactions.Where(t => batch.ToString() == (string)t["batchID"]).Select(t => t["id"]).ToList());
        }

        private static string ClientOrderID(Dictionary<string, object> order)
        {
            Dictionary<string, object> ext = order.ContainsKey("clientExtensions") ? order["clientExtensions"] as Dictionary<string, object> : null;
            return ((null != ext && ext.ContainsKey("id")) ? Convert.ToString(ext["id"]) : null);
        }

        private static bool IsNumber(Dictionary<string, object> req, string key)
        {
            decimal d = 0;
            return (req.ContainsKey(key) && decimal.TryParse(Convert.ToString(req[key], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out d));
        }

        /// <summary>
        /// The reject reason for a bad order, or null for a good one.
        /// </summary>
        private string CheckOrder(Account acc, string type, Dictionary<string, object> req)
        {
            if (ENTRY_ORDER_TYPES.Contains(type))
            {
                if (!req.ContainsKey("instrument") || !ticks.ContainsKey(Convert.ToString(req["instrument"]))) return ("INSTRUMENT_UNKNOWN");
                if (!IsNumber(req, "units") || 0 == Dec(req["units"])) return ("UNITS_INVALID");
                if ("MARKET" == type && null == Current(Convert.ToString(req["instrument"]))) return ("MARKET_HALTED");
            }
            else
            {
                string trade_id = req.ContainsKey("tradeID") ? Convert.ToString(req["tradeID"]) : null;
                if (!acc.trades.Any(t => t.id.ToString() == trade_id && 0 != t.current_units)) return ("TRADE_DOESNT_EXIST");
            }
            if ("TRAILING_STOP_LOSS" == type) return (IsNumber(req, "distance") ? null : "DISTANCE_MISSING");
            if ("MARKET" != type && !IsNumber(req, "price")) return ("PRICE_MISSING");
            // An order that passes these checks is accepted without any margin check, whereas v20
            // rejects an order that the account's margin cannot cover, with INSUFFICIENT_MARGIN.
            return (null);
        }

        /// <summary>
        /// Creates an order, or with replaces set, the order that replaces that pending one. A bad
        /// order records its reject and answers 400. A market order fills at once.
        /// </summary>
        private Dictionary<string, object> PostOrder(Account acc, Dictionary<string, object> req, long replaces)
        {
            string type = req.ContainsKey("type") ? Convert.ToString(req["type"]) : null;
            if (!ENTRY_ORDER_TYPES.Contains(type) && !TRADE_ORDER_TYPES.Contains(type))
            {
                throw new ApiError(400, "Invalid value specified for 'type': " + type);
            }

            Dictionary<string, object> fields = req.Where(kv => "type" != kv.Key).ToDictionary(kv => kv.Key, kv => kv.Value);
            Dictionary<string, object> reply = new Dictionary<string, object>();
            long batch = 0;

            string reject = CheckOrder(acc, type, req);
            if (null != reject)
            {
                fields["rejectReason"] = reject;
                if (0 != replaces) fields["intendedReplacesOrderID"] = replaces.ToString();
                reply["orderRejectTransaction"] = Record(acc, ref batch, type + "_ORDER_REJECT", fields);
                reply["errorCode"] = reject;
                reply["relatedTransactionIDs"] = Related(acc, batch);
                reply["lastTransactionID"] = acc.last_id.ToString();
                throw new ApiError(400, "The order was rejected: " + reject, reply);
            }

            foreach (string key in new string[] { "units", "price", "distance" })
            {
                if (fields.ContainsKey(key)) fields[key] = Str(Dec(fields[key]));
            }
            if (!fields.ContainsKey("timeInForce")) fields["timeInForce"] = ("MARKET" == type) ? "FOK" : "GTC";
            if (0 != replaces)
            {
                reply["orderCancelTransaction"] = Cancel(acc, acc.orders[replaces], "CLIENT_REQUEST_REPLACED", ref batch);
                fields["replacesOrderID"] = replaces.ToString();
            }
            fields["reason"] = (0 != replaces) ? "REPLACEMENT" : "CLIENT_ORDER";

            Dictionary<string, object> tx = Record(acc, ref batch, type + "_ORDER", fields);
            reply["orderCreateTransaction"] = tx;

            Dictionary<string, object> order = new Dictionary<string, object>(fields);
            order.Remove("reason");
            order["id"] = tx["id"];
            order["type"] = type;
            order["createTime"] = tx["time"];
            order["state"] = "PENDING";
            acc.orders[long.Parse((string)tx["id"])] = order;

            if ("MARKET" == type)
            {
                reply["orderFillTransaction"] = Fill(acc, order, ref batch);
            }
            reply["relatedTransactionIDs"] = Related(acc, batch);
            return (reply);
        }

        /// <summary>
        /// Fills a market order at the current ask for a buy and bid for a sell. Open trades of the
        /// instrument on the other side are closed or reduced, oldest first, their realized PL goes
        /// into the balance, and any units left over open a new trade with the fill's id.
        /// </summary>
        private Dictionary<string, object> Fill(Account acc, Dictionary<string, object> order, ref long batch)
        {
            string name = (string)order["instrument"];
            decimal units = Dec(order["units"]);
            Tick px = Current(name);
            decimal price = (units > 0) ? px.ask : px.bid;
            decimal left = units, pl = 0;
            long fill_id = acc.last_id + 1;

            Dictionary<string, object> fields = new Dictionary<string, object> {
                { "orderID", order["id"] }, { "instrument", name }, { "units", Str(units) }, { "price", Str(price) }, { "reason", "MARKET_ORDER" } };
            if (null != ClientOrderID(order)) fields["clientOrderID"] = ClientOrderID(order);

            List<object> closed = new List<object>();
            foreach (Trade t in acc.trades.Where(t => t.instrument == name && Math.Sign(t.current_units) == -Math.Sign(units)))
            {
                if (0 == left) break;

                decimal n = Math.Min(Math.Abs(left), Math.Abs(t.current_units)) * Math.Sign(left);
                decimal realized = (price - t.price) * -n;
                t.current_units += n;
                t.realized_pl += realized;
                pl += realized;
                left -= n;

                Dictionary<string, object> reduce = new Dictionary<string, object> { { "tradeID", t.id.ToString() }, { "units", Str(n) }, { "price", Str(price) }, { "realizedPL", Str(realized) } };
                if (0 == t.current_units) closed.Add(reduce);
                else fields["tradeReduced"] = reduce;
            }
            if (closed.Count > 0) fields["tradesClosed"] = closed;
            if (0 != left)
            {
                acc.trades.Add(new Trade { id = fill_id, instrument = name, price = price, initial_units = left, current_units = left, open_time = DateTime.UtcNow });
                fields["tradeOpened"] = new Dictionary<string, object> { { "tradeID", fill_id.ToString() }, { "units", Str(left) }, { "price", Str(price) } };
            }
            acc.balance += pl;
            fields["pl"] = Str(pl);
            // This stub always reports financing as 0, whereas v20 reports the financing paid or
            // collected when the order was filled.
            fields["financing"] = "0";
            fields["accountBalance"] = Str(acc.balance);

            Dictionary<string, object> tx = Record(acc, ref batch, "ORDER_FILL", fields);
            order["state"] = "FILLED";
            order["fillingTransactionID"] = tx["id"];
            order["filledTime"] = tx["time"];
            return (tx);
        }

        private Dictionary<string, object> Cancel(Account acc, Dictionary<string, object> order, string reason, ref long batch)
        {
            Dictionary<string, object> fields = new Dictionary<string, object> { { "orderID", order["id"] }, { "reason", reason } };
            if (null != ClientOrderID(order)) fields["clientOrderID"] = ClientOrderID(order);
            // The replacing order's transaction comes right after this one.
            if ("CLIENT_REQUEST_REPLACED" == reason) fields["replacedByOrderID"] = (acc.last_id + 2).ToString();

            Dictionary<string, object> tx = Record(acc, ref batch, "ORDER_CANCEL", fields);
            order["state"] = "CANCELLED";
            order["cancellingTransactionID"] = tx["id"];
            order["cancelledTime"] = tx["time"];
            return (tx);
        }

        private Dictionary<string, object> CancelOrder(Account acc, Dictionary<string, object> order)
        {
            long batch = 0;
            Dictionary<string, object> reply = new Dictionary<string, object>();
            reply["orderCancelTransaction"] = Cancel(acc, order, "CLIENT_REQUEST", ref batch);
            reply["relatedTransactionIDs"] = Related(acc, batch);
            return (reply);
        }
    }
}
