using RestApi20.Communications;
using RestApi20.DataTypes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace RestApi20.Tests
{
    /// <summary>
    /// Each job of Rest20 as a caller runs it, against the stand-in.
    /// </summary>
    public class JobTests
    {
        private const string ACCOUNT = StandIn.ACCOUNT;
        /// <summary>
        /// The fields of a market buy of 100 EUR_USD, without the enclosing braces, the form in
        /// which StandIn.Order is given orders throughout; its clientExtensions id 7 is what
        /// GetIntID reads back.
        /// </summary>
        private const string MARKET_BUY_EUR = "\"type\":\"MARKET\",\"instrument\":\"EUR_USD\",\"units\":\"100\",\"clientExtensions\":{\"id\":\"7\"}";

        [Fact]
        public void Accounts_ListEveryAccountWithItsDetails()
        {
            using (new StandIn())
            {
                // The server keeps the accounts in the order it read them, so the ids come back in
                // the data's order.
                Assert.Equal(new[] { ACCOUNT, "101-004-1234567-002" }, Rest20.GetAllAccounts().Select(a => a.id));

                // The market buy opens a trade, so the list below shows unrealized profit, margin
                // and one open trade.
                StandIn.Order(MARKET_BUY_EUR);
                List<Account_v2> accounts = Rest20.GetAccountList();
                Assert.Equal(2, accounts.Count);
                Account_v2 main = accounts[0];
                Assert.Equal("Main", main.alias);
                Assert.Equal("USD", main.currency);
                // Opening a trade realizes nothing, so the balance stays at 10000.
                Assert.Equal(10000, main.balance);
                // A buy opens at the ask, 1.1022, and is worth the bid, 1.102.
                Assert.Equal(-0.02, main.unrealizedPL, 6);
                // NAV is the balance plus the unrealized profit: 10000 + (-0.02) = 9999.98.
                Assert.Equal(9999.98, main.NAV, 6);
                // Margin is the units times the mid price, (1.102 + 1.1022) / 2 = 1.1021, times
                // the 0.05 margin rate: 5.5105.
                Assert.Equal(100 * 1.1021 * 0.05, main.marginUsed, 6);
                Assert.Equal(1, main.openTradeCount);
                // Transaction 1 created the market order and transaction 2 filled it.
                Assert.Equal(2, main.lastTransactionID);
                Assert.Equal(2500, accounts[1].balance);

                RestBase.s_accessToken = "wrong";
                Assert.Throws<WebException>(() => Rest20.GetAllAccounts());
            }
        }

        [Fact]
        public void Instruments_ListTheAccountsInstruments()
        {
            using (new StandIn())
            {
                List<Instrument_v2> instruments = Rest20.GetInstruments(ACCOUNT);
                // The server keeps no instrument list per account, so any account it knows gets
                // all five.
                Assert.Equal(5, instruments.Count);
                Instrument_v2 eur = instruments[0];
                Assert.Equal("EUR_USD", eur.name);
                Assert.Equal("EUR/USD", eur.displayName);
                Assert.Equal(-4, eur.pipLocation);
                Assert.Equal(5, eur.displayPrecision);
                Assert.Equal(0.05, eur.marginRate);
                Assert.Equal(0.1, instruments[2].minimumTradeSize);

                // An account the server does not know draws a 404, which GetInstruments turns into
                // an empty list, not null or an exception.
                Assert.Empty(Rest20.GetInstruments("101-004-1234567-009"));
            }
        }

        [Fact]
        public void LivePrices_ComeUntilUnsubscribed()
        {
            using (StandIn standIn = new StandIn())
            {
                Rest20 rest = new Rest20();
                ConcurrentQueue<Price_v2> prices = new ConcurrentQueue<Price_v2>();
                ConcurrentQueue<Heartbeat> heartbeats = new ConcurrentQueue<Heartbeat>();

                rest.SubscribeSymbolRT(ACCOUNT, "EUR_USD,GBP_USD", list => list.ForEach(p => prices.Enqueue(p)), hb => heartbeats.Enqueue(hb));
                // Seven is the number of stored ticks for the two instruments, and heartbeats are
                // sent only after all of them, so once one has arrived, no further price can
                // follow.
                StandIn.WaitFor(() => prices.Count == 7 && heartbeats.Count > 0);

                Price_v2 first = prices.First();
                Assert.Equal("EUR_USD", first.instrument);
                // The ticks of both instruments are merged in time order, so the first is
                // EUR_USD's at 10:00:10 and the second is already GBP_USD's.
                Assert.Equal(new DateTime(2026, 12, 7, 10, 0, 10, DateTimeKind.Utc), first.time.ToUniversalTime());
                Assert.Equal(1.1, first.closeoutBid);
                Assert.Equal(1.1002, first.closeoutAsk);
                Assert.Equal("GBP_USD", prices.ElementAt(1).instrument);
                Assert.Equal(1.2553, prices.Last().closeoutAsk);
                Heartbeat beat = heartbeats.First();
                // A pricing heartbeat holds only a type and a time, so the account stays 0 and the
                // last transaction id -1.
                Assert.Equal(0, beat.heartbeat.account);
                Assert.Equal(-1, beat.heartbeat.last_trans_id);
                Assert.False(beat.need_reconnect);

                rest.UnsubscribeSymbolRT(ACCOUNT, "EUR_USD,GBP_USD");
                Thread.Sleep(300);
                int count = heartbeats.Count;
                Thread.Sleep(600);
                Assert.Equal(count, heartbeats.Count);

                // When the server ends the stream, the listener is told once to reconnect.
                rest.SubscribeSymbolRT(ACCOUNT, "EUR_USD", list => { }, hb => heartbeats.Enqueue(hb));
                StandIn.WaitFor(() => heartbeats.Count > count);
                standIn.Dispose();
                StandIn.WaitFor(() => heartbeats.Any(hb => hb.need_reconnect));
                // The extra wait gives a second reconnect notice time to arrive, so that Single
                // would catch it.
                Thread.Sleep(300);
                Assert.Single(heartbeats, hb => hb.need_reconnect);
            }
        }

        [Fact]
        public void TransactionStream_DeliversOrdersAndHeartbeatsUntilUnsubscribed()
        {
            using (new StandIn())
            {
                Rest20 rest = new Rest20();
                ConcurrentQueue<Transaction_v2> transactions = new ConcurrentQueue<Transaction_v2>();
                ConcurrentQueue<Heartbeat> heartbeats = new ConcurrentQueue<Heartbeat>();

                rest.SubscribeOrders(ACCOUNT, list => list.ForEach(t => transactions.Enqueue(t)), hb => heartbeats.Enqueue(hb));
                StandIn.WaitFor(() => heartbeats.Count > 0);
                StandIn.Order(MARKET_BUY_EUR);
                // A market order gives two transactions, its creation and its fill; a heartbeat
                // with last id 2 shows that both have been sent.
                StandIn.WaitFor(() => transactions.Count == 2 && heartbeats.Last().heartbeat.last_trans_id == 2);
                DateTime arrived = DateTime.Now;

                Transaction_v2 created = transactions.First();
                Assert.Equal("MARKET_ORDER", created.type);
                Assert.NotNull(created.market_order_trans);
                Assert.True(created.IsCreated());
                Assert.Same(created.market_order_trans, created.GetOrder());
                // The 7 is the clientExtensions id of the order, not its id 1 on the server.
                Assert.Equal(7, created.GetIntID());
                Assert.Equal("EUR_USD", created.GetOrder().Instrument());
                Assert.Equal(StandIn.ACCOUNT_INT_ID, created.GetOrder().AccountID());

                Transaction_v2 fill = transactions.Last();
                Assert.NotNull(fill.order_fill_trans);
                Assert.False(fill.IsCreated());
                // A buy fills at the ask, 1.1022.
                Assert.Equal(1.1022, fill.GetOrder().Price());
                Assert.Equal(100, fill.GetOrder().FilledQty());
                // The fill is dated by the server, after its order and before it came in.
                Assert.InRange(fill.GetOrder().Time(), created.GetOrder().Time(), arrived);
                Assert.Equal(StandIn.ACCOUNT_INT_ID, heartbeats.Last().heartbeat.account);

                rest.UnsubscribeOrders();
                Thread.Sleep(300);
                int count = heartbeats.Count;
                // Once unsubscribed, this order's creation and fill must not reach the callback,
                // so the transactions stay at 2.
                StandIn.Order(MARKET_BUY_EUR);
                Thread.Sleep(600);
                Assert.Equal(count, heartbeats.Count);
                Assert.Equal(2, transactions.Count);
            }
        }

        [Fact]
        public void CandleHistory_CompletesWithShiftedCandlesAndIsDropped()
        {
            using (new StandIn())
            {
                Rest20 rest = new Rest20();
                ConcurrentQueue<EHistoryRequestStatus> statuses = new ConcurrentQueue<EHistoryRequestStatus>();
                List<CandleTrade> mid = null;
                List<CandleAskBid> ask_bid = null;
                DateTime to = new DateTime(2026, 12, 9, 12, 0, 0);

                // "MBA" asks for mid, bid and ask, so the callback gets both the mid list and the
                // ask-bid list of the M1 bars for request 11.
                rest.SubscribeSymbolHT(11, "EUR_USD", ACCOUNT, "M1", to.AddDays(-5), to, "MBA", 0, 0, (id, trade, ab, status) =>
                {
                    Assert.Equal(11, id);
                    if (EHistoryRequestStatus.Complete == status) { mid = trade; ask_bid = ab; }
                    statuses.Enqueue(status);
                });
                // AsyncCompleted comes first, and only the Complete call carries the bars.
                StandIn.WaitFor(() => statuses.Count == 2);

                Assert.Equal(new[] { EHistoryRequestStatus.AsyncCompleted, EHistoryRequestStatus.Complete }, statuses.ToArray());
                // Four one-minute buckets of EUR_USD hold ticks in the five-day window.
                Assert.Equal(4, mid.Count);
                // The 10:00 bar holds the ticks at 10:00:10 and 10:00:40, and is reported at 10:01.
                Assert.Equal(new DateTime(2026, 12, 7, 10, 1, 0), mid[0].time.ToUniversalTime());
                // The open is the mid of the first tick, (1.1 + 1.1002) / 2 = 1.1001, which is
                // also the low.
                Assert.Equal(1.1001, mid[0].openMid, 6);
                Assert.Equal(1.1006, mid[0].highMid, 6);
                Assert.Equal(1.1001, mid[0].lowMid, 6);
                // Close and high come from the tick at 10:00:40, whose mid of 1.1006, with its ask
                // of 1.1007, puts its bid at 1.1005.
                Assert.Equal(1.1006, mid[0].closeMid, 6);
                // The volume is the bucket's tick count.
                Assert.Equal(2, mid[0].volume);
                Assert.Equal(4, ask_bid.Count);
                // The ask high is the second tick's ask and the bid low below is the first tick's
                // bid.
                Assert.Equal(1.1007, ask_bid[0].highAsk);
                Assert.Equal(1.1, ask_bid[0].lowBid);
                // The last bar lies two days later, and its 10:00 bucket is also shifted to 10:01.
                Assert.Equal(new DateTime(2026, 12, 9, 10, 1, 0), ask_bid[3].time.ToUniversalTime());

                // The tables are private statics of Rest20, read through reflection so that the
                // completion time can be moved back instead of waited out.
                HistoryTables(out System.Collections.Hashtable requests, out Dictionary<int, DateTime> completed);
                Assert.True(requests.ContainsKey(11));
                // Marking request 11 as completed starts its expiry clock, and a check made right
                // away must keep it.
                rest.AddCompletedHTReq(11);
                rest.CheckTimeotedHTRequests();
                Assert.True(requests.ContainsKey(11));
                // Thirty seconds after it completed, the expiry check drops it.
                completed[11] = DateTime.UtcNow.AddSeconds(-31);
                rest.CheckTimeotedHTRequests();
                Assert.False(requests.ContainsKey(11));

                // Request 12 is dropped at once when unsubscribed, whether or not its data has
                // come.
                rest.SubscribeSymbolHT(12, "EUR_USD", ACCOUNT, "M1", to.AddDays(-5), to, "M", 0, 0, (id, trade, ab, status) => { });
                rest.UnsubscribeSymbolHT(12);
                Assert.False(requests.ContainsKey(12));
            }
        }

        /// <summary>
        /// If either field is renamed, GetField gives null and this helper fails with a
        /// NullReferenceException, not with an assertion.
        /// </summary>
        private static void HistoryTables(out System.Collections.Hashtable requests, out Dictionary<int, DateTime> completed)
        {
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            requests = (System.Collections.Hashtable)typeof(Rest20).GetField("htRequests", flags).GetValue(null);
            completed = (Dictionary<int, DateTime>)typeof(Rest20).GetField("htCompletedRequests", flags).GetValue(null);
        }

        [Fact]
        public void AccountUpdate_DeliversDetailsPositionsAndTransactionsSinceAnId()
        {
            using (new StandIn())
            {
                StandIn.Order(MARKET_BUY_EUR);
                // A GBP_USD sell limit at 1.3 stays pending: it adds transaction 3 and no
                // position.
                StandIn.Limit("\"instrument\":\"GBP_USD\",\"units\":\"-10\",\"price\":\"1.3\"");
                Rest20 rest = new Rest20();
                AccountResponse_v2 details = null;
                PositionsResponse_v2 positions = null;
                TransactionsResponse_v2 transactions = null;
                AccountCallbacks callbacks = new AccountCallbacks();
                callbacks.account_details_callback = (id, a) => details = a;
                callbacks.account_positions_callback = (id, p) => positions = p;
                callbacks.account_transactions_callback = (id, t) => transactions = t;

                // With transaction id 1, the update asks for the transactions after 1, that is 2
                // and 3.
                rest.UpdateAccount(ACCOUNT, 1, callbacks);
                StandIn.WaitFor(() => null != details && null != positions && null != transactions);
                // CheckTimeotedAndTryUpdate reports true while an update is pending, so waiting
                // for false waits for this update to finish.
                StandIn.WaitFor(() => !rest.CheckTimeotedAndTryUpdate(ACCOUNT));

                Assert.Equal(ACCOUNT, details.account.id);
                Assert.Equal(1, details.account.pendingOrderCount);
                // Only EUR_USD has units, because the pending GBP_USD limit opened nothing.
                Assert.Equal(100, positions.positions.Single().longP.units);
                Assert.Equal(new long[] { 2, 3 }, transactions.transactions.Select(t => t.id));
                Assert.NotNull(transactions.transactions[0].order_fill_trans);
                Assert.Equal(1.3, transactions.transactions[1].limit_order_trans.Price());
                Assert.Equal(3, transactions.lastTransactionID);

                // With no transaction id, the transactions part is not asked for and yet completes.
                details = null;
                positions = null;
                transactions = null;
                rest.UpdateAccount(ACCOUNT, 0, callbacks);
                StandIn.WaitFor(() => null != details && null != positions);
                StandIn.WaitFor(() => !rest.CheckTimeotedAndTryUpdate(ACCOUNT));
                Assert.Null(transactions);

                // A refused update delivers nothing and stays pending until unadvised.
                details = null;
                // The unknown account draws a 404, so none of the three callbacks fires.
                rest.UpdateAccount("101-004-1234567-009", 1, callbacks);
                Thread.Sleep(500);
                // Half a second later, the failed update still counts as pending.
                Assert.True(rest.CheckTimeotedAndTryUpdate("101-004-1234567-009"));
                Assert.Null(details);
                rest.UnadviseAccounts();
                // UnadviseAccounts forgets the pending update, so nothing is left to report.
                Assert.False(rest.CheckTimeotedAndTryUpdate("101-004-1234567-009"));
            }
        }

        [Fact]
        public void PlaceOrder_ReturnsTheCreatedMarketAndLimitOrders()
        {
            using (new StandIn())
            {
                IOrderProperties market = StandIn.Order(MARKET_BUY_EUR);
                Assert.Equal(1, market.GetID());
                Assert.Equal(7, market.GetIntID());
                Assert.Equal(StandIn.ACCOUNT_INT_ID, market.AccountID());
                Assert.Equal("EUR_USD", market.Instrument());
                Assert.True(market.IsBuy());
                Assert.Equal(100, market.Qty());
                // The request names no timeInForce, so FOK is the server's choice for a market
                // order.
                Assert.Equal("FOK", market.TIF());

                IOrderProperties limit = StandIn.Limit("\"instrument\":\"EUR_USD\",\"units\":\"-20\",\"price\":\"1.05\",\"timeInForce\":\"GTD\",\"gtdTime\":\"2026-12-31T00:00:00Z\"");
                // Ids 1 and 2 went to the market order and its fill, so the limit gets 3.
                Assert.Equal(3, limit.GetID());
                Assert.False(limit.IsBuy());
                // Qty is the size without sign; the minus of -20 shows only through IsBuy.
                Assert.Equal(20, limit.Qty());
                Assert.Equal(1.05, limit.Price());
                Assert.Equal("GTD", limit.TIF());
                Assert.Equal(new DateTime(2026, 12, 31), limit.GTDTime().ToUniversalTime());

                // An order of zero units is not accepted, and Order gives null for it.
                Assert.Null(StandIn.Order("\"type\":\"MARKET\",\"instrument\":\"EUR_USD\",\"units\":\"0\""));
            }
        }

        [Fact]
        public void ReplaceOrder_ReturnsTheReplacingOrder()
        {
            using (new StandIn())
            {
                StandIn.Limit("\"instrument\":\"EUR_USD\",\"units\":\"10\",\"price\":\"1.05\"");

                IOrderProperties replaced = Rest20.ModifyOrder<OrderCreateResponse_v2<LimitOrderTransaction_v2>>(ACCOUNT, 1,
                    "{\"order\":{\"type\":\"LIMIT\",\"instrument\":\"EUR_USD\",\"units\":\"10\",\"price\":\"1.06\"}}");
                // The limit took id 1 and the replacing order is 3, so the replace uses up two
                // transaction ids, not one.
                Assert.Equal(3, replaced.GetID());
                Assert.Equal(1.06, replaced.Price());
                Assert.Equal("CANCELLED", Rest20.GetOrderInfo(ACCOUNT, 1).order.limit_order.state);
                Assert.Equal(1.06, Rest20.GetOrderInfo(ACCOUNT, 3).order.limit_order.price);

                // Order 1 is cancelled now, so a second replace of it is refused and gives null.
                Assert.Null(Rest20.ModifyOrder<OrderCreateResponse_v2<LimitOrderTransaction_v2>>(ACCOUNT, 1,
                    "{\"order\":{\"type\":\"LIMIT\",\"instrument\":\"EUR_USD\",\"units\":\"10\",\"price\":\"1.07\"}}"));
            }
        }

        [Fact]
        public void CancelOrder_CancelsAPendingOrderOnly()
        {
            using (new StandIn())
            {
                StandIn.Limit("\"instrument\":\"EUR_USD\",\"units\":\"10\",\"price\":\"1.05\"");

                Assert.Equal(1, Rest20.CancelOrder(ACCOUNT, 1));
                Assert.Equal("CANCELLED", Rest20.GetOrderInfo(ACCOUNT, 1).order.limit_order.state);
                // Cancelling works only on a pending order: the same order again gives 0, as does
                // an order id that does not exist.
                Assert.Equal(0, Rest20.CancelOrder(ACCOUNT, 1));
                Assert.Equal(0, Rest20.CancelOrder(ACCOUNT, 99));
            }
        }

        [Fact]
        public void PendingOrders_HaveTheTypedPartOfTheirType()
        {
            using (new StandIn())
            {
                // The market buy opens trade 2, which the stop loss, take profit and trailing stop
                // below attach to by tradeID.
                StandIn.Order(MARKET_BUY_EUR);
                StandIn.Limit("\"instrument\":\"EUR_USD\",\"units\":\"10\",\"price\":\"1.05\"");
                StandIn.Order("\"type\":\"STOP\",\"instrument\":\"EUR_USD\",\"units\":\"10\",\"price\":\"1.15\"");
                StandIn.Order("\"type\":\"MARKET_IF_TOUCHED\",\"instrument\":\"GBP_USD\",\"units\":\"-10\",\"price\":\"1.3\"");
                StandIn.Order("\"type\":\"STOP_LOSS\",\"tradeID\":\"2\",\"price\":\"1.09\"");
                StandIn.Order("\"type\":\"TAKE_PROFIT\",\"tradeID\":\"2\",\"price\":\"1.12\"");
                StandIn.Order("\"type\":\"TRAILING_STOP_LOSS\",\"tradeID\":\"2\",\"distance\":\"0.005\"");

                List<Order_v2> orders = Rest20.GetOrderList(ACCOUNT);
                // The filled market order is left out, and the six pending orders come back in the
                // order they were placed.
                Assert.Equal(new[] { "LIMIT", "STOP", "MARKET_IF_TOUCHED", "STOP_LOSS", "TAKE_PROFIT", "TRAILING_STOP_LOSS" }, orders.Select(o => o.type));
                Assert.Equal(1.05, orders[0].limit_order.price);
                Assert.Equal(10, orders[0].limit_order.units);
                Assert.Equal(1.15, orders[1].stop_order.price);
                // A MARKET_IF_TOUCHED order lands in the limit_order part, as a LIMIT does.
                Assert.Equal("GBP_USD", orders[2].limit_order.instrument);
                // Orders tied to a trade fill the part of their kind, each as its own subclass:
                // STOP_LOSS the stop part, TAKE_PROFIT the limit part and TRAILING_STOP_LOSS the
                // market part.
                Assert.Equal(2, Assert.IsType<StopLossOrder_v2>(orders[3].stop_order).tradeID);
                Assert.Equal(1.12, Assert.IsType<TakeProfitOrder_v2>(orders[4].limit_order).price);
                Assert.Equal(0.005, Assert.IsType<TrailingStopLossOrder_v2>(orders[5].market_order).distance);

                // An unknown account gives an empty list here, not null.
                Assert.Empty(Rest20.GetOrderList("101-004-1234567-009"));
            }
        }

        [Fact]
        public void OneOrder_HasItsTypedPart()
        {
            using (new StandIn())
            {
                StandIn.Order(MARKET_BUY_EUR);
                // The trailing stop comes after the market order and its fill, so it gets id 3.
                StandIn.Order("\"type\":\"TRAILING_STOP_LOSS\",\"tradeID\":\"2\",\"distance\":\"0.005\",\"clientExtensions\":{\"id\":\"9\",\"tag\":\"trail\"}");

                Order_v2 market = Rest20.GetOrderInfo(ACCOUNT, 1).order;
                Assert.Equal("MARKET", market.type);
                // A market order that has filled can still be read by its id.
                Assert.Equal("FILLED", market.market_order.state);
                Assert.Equal(100, market.market_order.units);

                Order_v2 trailing = Rest20.GetOrderInfo(ACCOUNT, 3).order;
                Assert.Equal(3, trailing.id);
                TrailingStopLossOrder_v2 typed = Assert.IsType<TrailingStopLossOrder_v2>(trailing.market_order);
                Assert.Equal(0.005, typed.distance);
                Assert.Equal("trail", typed.clientExtensions.tag);
                Assert.Equal("PENDING", typed.state);

                // An unknown order id gives null.
                Assert.Null(Rest20.GetOrderInfo(ACCOUNT, 99));
            }
        }

        [Fact]
        public void OpenPositions_HaveLongAndShortSides()
        {
            using (new StandIn())
            {
                StandIn.Order(MARKET_BUY_EUR);
                // A sell of 50 GBP_USD opens a short at the bid, 1.255.
                StandIn.Order("\"type\":\"MARKET\",\"instrument\":\"GBP_USD\",\"units\":\"-50\"");

                List<Position_v2> positions = Rest20.GetPositions(ACCOUNT);
                Assert.Equal(new[] { "EUR_USD", "GBP_USD" }, positions.Select(p => p.instrument));
                Assert.Equal(100, positions[0].longP.units);
                Assert.Equal(1.1022, positions[0].longP.averagePrice);
                Assert.Equal(new[] { 2 }, positions[0].longP.tradeIDs);
                // A side with no units still comes back, with zero units.
                Assert.Equal(0, positions[0].shortP.units);
                Assert.Equal(-50, positions[1].shortP.units);
                Assert.Equal(1.255, positions[1].shortP.averagePrice);
                // A short is worth the ask, 1.2553.
                Assert.Equal(-0.015, positions[1].shortP.unrealizedPL, 6);
                // The short is worth (1.255 - 1.2553) × 50 = -0.015, and the position's total adds
                // the empty long side's 0.
                Assert.Equal(-0.015, positions[1].unrealizedPL, 6);

                // A refused request gives null, where an account with no positions gives none.
                Assert.Null(Rest20.GetPositions("101-004-1234567-009"));
                Assert.Empty(Rest20.GetPositions("101-004-1234567-002"));
            }
        }

        [Fact]
        public void OneTrade_IsReadOpenAndClosed()
        {
            using (new StandIn())
            {
                StandIn.Order(MARKET_BUY_EUR);
                // The buy's fill, transaction 2, opened trade 2.
                Trade_v2 open = Rest20.GetTradeData(ACCOUNT, 2).trade;
                Assert.Equal("EUR_USD", open.instrument);
                Assert.Equal(1.1022, open.price);
                Assert.Equal("OPEN", open.state);
                Assert.Equal(100, open.currentUnits);
                // Opened at the ask 1.1022 and valued at the bid 1.102: (1.102 - 1.1022) × 100 =
                // -0.02.
                Assert.Equal(-0.02, open.unrealizedPL, 6);

                // Selling the same 100 units closes trade 2 instead of opening a short.
                StandIn.Order("\"type\":\"MARKET\",\"instrument\":\"EUR_USD\",\"units\":\"-100\"");
                Trade_v2 closed = Rest20.GetTradeData(ACCOUNT, 2).trade;
                Assert.Equal("CLOSED", closed.state);
                Assert.Equal(0, closed.currentUnits);
                Assert.Equal(100, closed.initialUnits);
                // The close is at the bid, so the earlier unrealized -0.02 becomes the realized
                // profit.
                Assert.Equal(-0.02, closed.realizedPL, 6);

                // An unknown trade id gives null.
                Assert.Null(Rest20.GetTradeData(ACCOUNT, 99));
            }
        }

        [Fact]
        public void ErrorsAndLog_GetTheServersMessageAndTheLogLines()
        {
            using (new StandIn())
            {
                Rest20 rest = new Rest20();
                ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
                ConcurrentQueue<string> log = new ConcurrentQueue<string>();
                rest.SubscribeErrors((code, message) => errors.Enqueue(code + " " + message));
                rest.SubscribeLogs(line => log.Enqueue(line));

                StandIn.Order("\"type\":\"LIMIT\",\"instrument\":\"EUR_USD\",\"units\":\"10\"");
                // A LIMIT order without a price is rejected, and the error reaches the callback
                // with code -1 and the server's errorMessage in quotes.
                Assert.Contains("-1 MakeRequest (POST) WebException : ; Message= \"The order was rejected: PRICE_MISSING\"", errors.Last());

                Rest20.GetOrderList(ACCOUNT);
                // The log gets the raw reply body, and the rejected limit left no pending order,
                // so the list is empty.
                Assert.StartsWith("{\"orders\":[]", log.Last());

                RestBase.s_accessToken = "wrong";
                Rest20.GetInstruments(ACCOUNT);
                // A wrong token yields the server's 401 message in the same way.
                Assert.Contains("Message= \"Insufficient authorization to perform request.\"", errors.Last());

                // An error page that is not JSON, a proxy's, is not reported and fails the request.
                int reported = errors.Count;
                using (new BadGateway())
                {
                    // The failed request gives an empty list, as a refused account does.
                    Assert.Empty(Rest20.GetInstruments(ACCOUNT));
                }
                Assert.Equal(reported, errors.Count);
            }
        }
    }
}
