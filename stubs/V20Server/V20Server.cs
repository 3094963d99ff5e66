// A stand-in for the broker's v20 REST and streaming server, so that RestApi20 can be run and
// tested here, where no real server is reachable. It serves only the endpoints that Rest20 calls,
// on 127.0.0.1 alone, from the accounts, instruments and price ticks of a JSON data file, and works
// out orders, trades, positions, transactions and candles on its own state. It does no currency
// conversion: profit and margin are taken in the quote currency of each instrument.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace V20Server
{
    /// <summary>
    /// An error reply: the HTTP status and a body that carries the errorMessage.
    /// </summary>
    internal class ApiError : Exception
    {
        public int status;
        public Dictionary<string, object> body;

        public ApiError(int _status, string message, Dictionary<string, object> _body = null) : base(message)
        {
            status = _status;
            body = (null != _body) ? _body : new Dictionary<string, object>();
            body["errorMessage"] = message;
        }
    }

    internal class Tick
    {
        public string instrument;
        public DateTime time;
        public decimal bid, ask;
    }

    internal class Trade
    {
        public long id;
        public string instrument;
        public decimal price, initial_units, current_units, realized_pl;
        public DateTime open_time;
    }

    internal class Account
    {
        public string id, alias, currency;
        public decimal balance;
        public long last_id = 0;
        public List<Dictionary<string, object>> transactions = new List<Dictionary<string, object>>();
        public Dictionary<long, Dictionary<string, object>> orders = new Dictionary<long, Dictionary<string, object>>();
        public List<Trade> trades = new List<Trade>();
        public List<BlockingCollection<string>> listeners = new List<BlockingCollection<string>>();
    }

    public partial class V20Server
    {
        private static JavaScriptSerializer serializer = new JavaScriptSerializer();

        private string token;
        private List<Account> accounts = new List<Account>();
        private List<Dictionary<string, object>> instruments = new List<Dictionary<string, object>>();
        private Dictionary<string, List<Tick>> ticks = new Dictionary<string, List<Tick>>();

        private int trading_port, stream_port, heartbeat_ms;
        private HttpListener trading_listener, stream_listener;
        private ManualResetEvent stopped = new ManualResetEvent(false);
        private CancellationTokenSource cancel = new CancellationTokenSource();

        /// <summary>
        /// Reads the data file: the token it accepts, the accounts, the instruments and the ticks.
        /// </summary>
        public V20Server(string data_file, int _trading_port, int _stream_port, int _heartbeat_ms)
        {
            trading_port = _trading_port;
            stream_port = _stream_port;
            heartbeat_ms = _heartbeat_ms;

            Dictionary<string, object> data = (Dictionary<string, object>)serializer.DeserializeObject(File.ReadAllText(data_file));
            token = (string)data["token"];
            foreach (Dictionary<string, object> a in (object[])data["accounts"])
            {
                accounts.Add(new Account { id = (string)a["id"], alias = (string)a["alias"], currency = (string)a["currency"], balance = Dec(a["balance"]) });
            }
            foreach (Dictionary<string, object> i in (object[])data["instruments"])
            {
                instruments.Add(i);
                ticks[(string)i["name"]] = new List<Tick>();
            }
            foreach (Dictionary<string, object> t in (object[])data["ticks"])
            {
                Tick tick = new Tick { instrument = (string)t["instrument"], time = ParseTime((string)t["time"]), bid = Dec(t["bid"]), ask = Dec(t["ask"]) };
                ticks[tick.instrument].Add(tick);
            }
            foreach (List<Tick> list in ticks.Values)
            {
                list.Sort((x, y) => x.time.CompareTo(y.time));
            }
        }

        public void Start()
        {
            trading_listener = Listen(trading_port, false);
            stream_listener = Listen(stream_port, true);
        }

        public void Stop()
        {
            stopped.Set();
            cancel.Cancel();
            trading_listener.Close();
            stream_listener.Close();
        }

        private HttpListener Listen(int port, bool stream)
        {
            HttpListener listener = new HttpListener();
            // Only plain HTTP is served here, where the real v20 hosts are reached over HTTPS.
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();

            Thread thread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx = null;
                    try
                    {
                        ctx = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Thread handler = new Thread(() => Handle(ctx, stream));
                    handler.IsBackground = true;
                    handler.Start();
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return (listener);
        }

        private void Handle(HttpListenerContext ctx, bool stream)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse resp = ctx.Response;
            try
            {
                if (req.Headers["Authorization"] != "Bearer " + token)
                {
                    throw new ApiError(401, "Insufficient authorization to perform request.");
                }
                string[] seg = req.Url.AbsolutePath.Trim('/').Split('/');
                string body = new StreamReader(req.InputStream).ReadToEnd();

                if (stream)
                {
                    ServeStream(seg, req.QueryString, resp);
                }
                else
                {
                    int status = 200;
                    Dictionary<string, object> reply;
                    lock (this)
                    {
                        reply = Route(req.HttpMethod, seg, req.QueryString, body, ref status);
                    }
                    Send(resp, status, reply);
                }
            }
            catch (Exception e)
            {
                // A stream that has begun ends here when its client goes away: no reply is left to send.
                ApiError err = (e as ApiError) ?? new ApiError(500, e.Message);
                try
                {
                    Send(resp, err.status, err.body);
                }
                catch (Exception)
                {
                }
            }
            try
            {
                resp.Close();
            }
            catch (Exception)
            {
            }
        }

        private static void Send(HttpListenerResponse resp, int status, Dictionary<string, object> reply)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(serializer.Serialize(reply));
            resp.StatusCode = status;
            resp.ContentType = "application/json";
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The trading endpoints, by method and path below v3/.
        /// </summary>
        private Dictionary<string, object> Route(string method, string[] seg, NameValueCollection query, string body, ref int status)
        {
            // The ids in the path become "*": accounts/*/orders/*/cancel, instruments/*/candles.
            string[] p = seg.Skip(1).ToArray();
            if (p.Length > 1) p[1] = "*";
            if (p.Length > 3 && ("orders" == p[2] || "trades" == p[2])) p[3] = "*";
            string path = method + " " + String.Join("/", p);

            if ("v3" != seg[0]) throw new ApiError(404, "Unknown endpoint: " + path);
            if ("GET instruments/*/candles" == path) return (Candles(seg[2], query));
            if ("GET accounts" == path)
            {
                // Each account is listed with its id alone, where the real v20 list also gives
                // each account's tags.
                return (new Dictionary<string, object> { { "accounts", accounts.Select(a => new Dictionary<string, object> { { "id", a.id } }).ToList() } });
            }

            Account acc = (seg.Length > 2 && "accounts" == seg[1]) ? FindAccount(seg[2]) : null;
            Dictionary<string, object> reply = new Dictionary<string, object>();
            switch (path)
            {
                case "GET accounts/*":
                    reply["account"] = Details(acc);
                    break;
                case "GET accounts/*/instruments":
                    // The whole instrument list comes back whatever the query holds, where the
                    // real endpoint can narrow it by an instruments parameter.
                    reply["instruments"] = instruments;
                    break;
                case "GET accounts/*/positions":
                case "GET accounts/*/openPositions":
                    reply["positions"] = Positions(acc, "openPositions" == seg[3]);
                    break;
                case "GET accounts/*/transactions/sinceid":
                    long since = ParseLong(query["id"], "id");
                    reply["transactions"] = acc.transactions.Where(t => long.Parse((string)t["id"]) > since).ToList();
                    break;
                case "GET accounts/*/pendingOrders":
                    reply["orders"] = acc.orders.Values.Where(o => "PENDING" == (string)o["state"]).ToList();
                    break;
                case "POST accounts/*/orders":
                    reply = PostOrder(acc, OrderRequest(body), 0);
                    status = 201;
                    break;
                case "GET accounts/*/orders/*":
                    reply["order"] = FindOrder(acc, seg[4], false);
                    break;
                case "PUT accounts/*/orders/*":
                    reply = PostOrder(acc, OrderRequest(body), long.Parse((string)FindOrder(acc, seg[4], true)["id"]));
                    status = 201;
                    break;
                case "PUT accounts/*/orders/*/cancel":
                    reply = CancelOrder(acc, FindOrder(acc, seg[4], true));
                    break;
                case "GET accounts/*/trades/*":
                    reply["trade"] = TradeInfo(FindTrade(acc, seg[4]));
                    break;
                default:
                    throw new ApiError(404, "Unknown endpoint: " + path);
            }
            reply["lastTransactionID"] = acc.last_id.ToString();
            return (reply);
        }

        /// <summary>
        /// The pricing stream sends the ticks of the asked instruments in time order, lines ended
        /// by "\n"; the transactions stream sends the account's new transactions, lines ended by
        /// "\r\n". Both then send a heartbeat at each interval until the client goes away.
        /// </summary>
        private void ServeStream(string[] seg, NameValueCollection query, HttpListenerResponse resp)
        {
            Account acc = null;
            lock (this)
            {
                acc = FindAccount(seg.Length > 2 ? seg[2] : "");
            }
            string path = String.Join("/", seg.Skip(3));

            if ("pricing/stream" == path)
            {
                string[] names = (query["instruments"] ?? "").Split(',');
                foreach (string name in names)
                {
                    if (!ticks.ContainsKey(name)) throw new ApiError(400, "Invalid value specified for 'instruments': " + name);
                }
                resp.SendChunked = true;
                // Every stored tick goes out at once, with no pause between them, where the real
                // stream sends each price as it happens.
                foreach (Tick t in names.SelectMany(n => ticks[n]).OrderBy(t => t.time))
                {
                    Write(resp, PriceLine(t) + "\n");
                }
                while (!stopped.WaitOne(heartbeat_ms))
                {
                    Write(resp, serializer.Serialize(new Dictionary<string, object> { { "type", "HEARTBEAT" }, { "time", Time(DateTime.UtcNow) } }) + "\n");
                }
            }
            else if ("transactions/stream" == path)
            {
                BlockingCollection<string> queue = new BlockingCollection<string>();
                lock (this)
                {
                    acc.listeners.Add(queue);
                }
                try
                {
                    resp.SendChunked = true;
                    Write(resp, "");
                    while (true)
                    {
                        string line = null;
                        if (!queue.TryTake(out line, heartbeat_ms, cancel.Token))
                        {
                            lock (this)
                            {
                                line = serializer.Serialize(new Dictionary<string, object> { { "type", "HEARTBEAT" }, { "lastTransactionID", acc.last_id.ToString() }, { "time", Time(DateTime.UtcNow) } });
                            }
                        }
                        Write(resp, line + "\r\n");
                    }
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    lock (this)
                    {
                        acc.listeners.Remove(queue);
                    }
                }
            }
            else
            {
                throw new ApiError(404, "Unknown endpoint: " + path);
            }
        }

        private static void Write(HttpListenerResponse resp, string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line);
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.OutputStream.Flush();
        }

        private static string PriceLine(Tick t)
        {
            // A price line carries only the closeout prices, where the real stream's price lines
            // also hold bids and asks lists, a status and a tradeable flag.
            return (serializer.Serialize(new Dictionary<string, object> { { "type", "PRICE" }, { "instrument", t.instrument }, { "time", Time(t.time) }, { "closeoutBid", Str(t.bid) }, { "closeoutAsk", Str(t.ask) } }));
        }

        private Account FindAccount(string id)
        {
            Account acc = accounts.FirstOrDefault(a => a.id == id);
            if (null == acc) throw new ApiError(404, "The Account specified does not exist: " + id);
            return (acc);
        }

        private static Dictionary<string, object> OrderRequest(string body)
        {
            Dictionary<string, object> req = null;
            try
            {
                req = serializer.DeserializeObject(body) as Dictionary<string, object>;
            }
            catch (Exception)
            {
            }
            if (null == req || !(req.ContainsKey("order") && req["order"] is Dictionary<string, object>))
            {
                throw new ApiError(400, "Invalid JSON, or no order in the request body");
            }
            return ((Dictionary<string, object>)req["order"]);
        }

        // Times are RFC3339 strings in UTC; prices, units and ids are strings, as v20 sends them.
        private static string Time(DateTime dt)
        {
            return (dt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "000Z");
        }

        private static DateTime ParseTime(string s)
        {
            return (DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal));
        }

        private static string Str(decimal d)
        {
            return (d.ToString(CultureInfo.InvariantCulture));
        }

        private static decimal Dec(object o)
        {
            return (decimal.Parse(Convert.ToString(o, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        private static long ParseLong(string s, string name)
        {
            long n = 0;
            if (!long.TryParse(s, out n)) throw new ApiError(400, "Invalid value specified for '" + name + "'");
            return (n);
        }
    }

    internal class Program
    {
        /// <summary>
        /// V20Server.exe DATA_FILE TRADING_PORT STREAM_PORT [HEARTBEAT_SECONDS, 5 by default]
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: V20Server.exe DATA_FILE TRADING_PORT STREAM_PORT [HEARTBEAT_SECONDS]");
                return;
            }
            int heartbeat = (args.Length > 3) ? int.Parse(args[3]) : 5;
            V20Server server = new V20Server(args[0], int.Parse(args[1]), int.Parse(args[2]), heartbeat * 1000);
            server.Start();
            Console.WriteLine("v20 stand-in: trading http://127.0.0.1:" + args[1] + "/ stream http://127.0.0.1:" + args[2] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
