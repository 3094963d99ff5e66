/*
 * Runs a V20Server on loopback for each test and points Rest20's static addresses, token and demo
 * flag at it. It also supplies BadGateway, which answers every request with a 502 HTML page, for
 * the error-path tests. Because these settings are static, each new StandIn or BadGateway
 * overwrites the addresses, and disposing one does not restore them. Tests create a StandIn in a
 * using block, post orders through Order or Limit, and poll for callback results with WaitFor.
 */
using RestApi20;
using RestApi20.Communications;
using RestApi20.DataTypes;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Rest20 keeps its requests and callbacks in static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RestApi20.Tests
{
    /// <summary>
    /// The v20 stand-in on two free loopback ports with the test data, heartbeats every 200 ms,
    /// and Rest20's addresses and token pointed at it.
    /// </summary>
    public class StandIn : IDisposable
    {
        public const string ACCOUNT = "101-004-1234567-001";
        /// <summary>
        /// The last two groups of ACCOUNT joined as one integer.
        /// </summary>
        public const int ACCOUNT_INT_ID = 1234567001;

        private V20Server.V20Server server;

        public StandIn()
        {
            // Port 0 lets the OS pick free ports. The listeners are stopped at once so V20Server
            // can bind the same ports.
            TcpListener trading = new TcpListener(IPAddress.Loopback, 0), stream = new TcpListener(IPAddress.Loopback, 0);
            trading.Start();
            stream.Start();
            int trading_port = ((IPEndPoint)trading.LocalEndpoint).Port, stream_port = ((IPEndPoint)stream.LocalEndpoint).Port;
            trading.Stop();
            stream.Stop();

            // data.json is read from the test output folder, so it has to be copied there.
            server = new V20Server.V20Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"), trading_port, stream_port, 200);
            server.Start();
            Rest20.s_apiServer = "http://127.0.0.1:" + trading_port + "/";
            Rest20.s_apiStreamServer = "http://127.0.0.1:" + stream_port + "/";
            RestBase.bDemoMode = true;
            RestBase.s_accessToken = "test-token";

            Rest20 rest = new Rest20();
            // Done on every new StandIn, before any test registers its own error and log handlers.
            rest.SubscribeErrors(null);
            rest.SubscribeLogs(null);
        }

        public void Dispose()
        {
            // Rest20's addresses are left pointing at the stopped server's ports.
            server.Stop();
        }

        /// <summary>
        /// Polls every 20 ms until done is true or ms milliseconds pass, then checks once more. A
        /// condition that turns true at the last moment still passes, and a timeout fails with
        /// "timed out". done may run many times, so it should only read state.
        /// </summary>
        public static void WaitFor(Func<bool> done, int ms = 5000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done() && DateTime.UtcNow < end)
            {
                Thread.Sleep(20);
            }
            Assert.True(done(), "timed out");
        }

        /// <summary>
        /// Wraps the fields in an order object and posts it as a market order create, whatever type
        /// the fields give. RuleTests posts stop-loss and unknown types through it too.
        /// </summary>
        public static IOrderProperties Order(string fields)
        {
            return (Rest20.PostMarketOrder<OrderCreateResponse_v2<MarketOrderTransaction_v2>>(ACCOUNT, "{\"order\":{" + fields + "}}"));
        }

        public static IOrderProperties Limit(string fields)
        {
            // Works like Order, but puts type LIMIT first and reads the reply as a limit order
            // transaction.
            return (Rest20.PostMarketOrder<OrderCreateResponse_v2<LimitOrderTransaction_v2>>(ACCOUNT, "{\"order\":{\"type\":\"LIMIT\"," + fields + "}}"));
        }
    }

    /// <summary>
    /// A proxy that has lost the servers, on a free loopback port, with Rest20's addresses pointed
    /// at it: every request gets a 502 and an HTML page.
    /// </summary>
    public class BadGateway : IDisposable
    {
        private HttpListener listener = new HttpListener();

        public BadGateway()
        {
            // Uses the same free-port step as StandIn, here for a single HttpListener prefix.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            // Both the trading and stream addresses go to this one listener.
            Rest20.s_apiServer = url;
            Rest20.s_apiStreamServer = url;

            // Answers requests one after another. GetContext throws once Dispose closes the
            // listener, and the empty catch ends the loop.
            Thread thread = new Thread(() =>
            {
                byte[] page = Encoding.ASCII.GetBytes("<html><body>502 Bad Gateway</body></html>");
                try
                {
                    while (true)
                    {
                        HttpListenerResponse resp = listener.GetContext().Response;
                        resp.StatusCode = 502;
                        resp.ContentType = "text/html";
                        resp.OutputStream.Write(page, 0, page.Length);
                        resp.Close();
                    }
                }
                catch (Exception)
                {
                }
            });
            // A background thread cannot keep the test process alive after the tests finish.
            thread.IsBackground = true;
            thread.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
