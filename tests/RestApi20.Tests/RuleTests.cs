/*
 * Checks the rules that Transaction_v2 and the order transaction types apply on their own: when a
 * transaction counts as replacing, which order it reports, and how fills are counted and priced.
 * It then drives Rest20 against a StandIn server to check daily candle alignment and how refused,
 * failing or rejected requests surface. Each test that needs a server wraps its body in a using
 * block over StandIn, so the server is stopped even when an assertion throws. Rest20 replies
 * through callbacks, so tests capture replies in locals or concurrent queues and poll with
 * StandIn.WaitFor before asserting; Since and FirstDailyCandle turn one such request into a plain
 * return value.
 */
using RestApi20.Communications;
using RestApi20.DataTypes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace RestApi20.Tests
{
    /// <summary>
    /// The rules the jobs rest on, and their error paths.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Taken from StandIn so the tests and its Order helper address the same account.
        /// </summary>
        private const string ACCOUNT = StandIn.ACCOUNT;

        [Fact]
        public void Transaction_IsReplacingOnlyForAReplaceWithAClientID()
        {
            // A cancel counts as replacing only with the replace reason and a client order ID; the
            // same object is reused with the ID cleared to show the ID is required.
            OrderCancelTransaction_v2 replaced = new OrderCancelTransaction_v2 { clientOrderID = "5", reason = "CLIENT_REQUEST_REPLACED" };
            Assert.True(new Transaction_v2 { order_cancel_trans = replaced }.IsReplacing());
            replaced.clientOrderID = null;
            Assert.False(new Transaction_v2 { order_cancel_trans = replaced }.IsReplacing());
            Assert.False(new Transaction_v2 { order_cancel_trans = new OrderCancelTransaction_v2 { clientOrderID = "5", reason = "CLIENT_REQUEST" } }.IsReplacing());

            ClientExtensions_v2 ext = new ClientExtensions_v2 { id = "5" };
            // Limit and stop rejects use their client extensions id instead.
            Assert.True(new Transaction_v2 { limit_order_reject_trans = new LimitOrderRejectTransaction_v2 { clientExtensions = ext, reason = "REPLACEMENT" } }.IsReplacing());
            // The lowercase reason is still accepted, so the reason is matched without regard to
            // case.
            Assert.True(new Transaction_v2 { stop_order_reject_trans = new StopOrderRejectTransaction_v2 { clientExtensions = ext, reason = "replacement" } }.IsReplacing());
            // Without client extensions, the replacement reason alone is not enough.
            Assert.False(new Transaction_v2 { stop_order_reject_trans = new StopOrderRejectTransaction_v2 { reason = "REPLACEMENT" } }.IsReplacing());
        }

        [Fact]
        public void Transaction_GetOrderPrefersTheCreatedOrderAndGetIntIDFoldsTheID()
        {
            MarketOrderTransaction_v2 market = new MarketOrderTransaction_v2 { clientExtensions = new ClientExtensions_v2 { id = "12" } };
            OrderFillTransaction_v2 fill = new OrderFillTransaction_v2 { orderID = 30 };
            OrderCancelTransaction_v2 cancel = new OrderCancelTransaction_v2 { orderID = 31 };
            OrderClientExtensionsModifyTransaction_v2 modify = new OrderClientExtensionsModifyTransaction_v2 { orderID = 32 };

            // All four order-bearing parts are set, then cleared one by one, so each assert shows
            // the order GetOrder checks them in: market order, fill, cancel, then
            // client-extensions modify.
            Transaction_v2 tr = new Transaction_v2 { id = 2147483650, market_order_trans = market, order_fill_trans = fill, order_cancel_trans = cancel, order_client_extensions_modify_trans = modify };
            Assert.Same(market, tr.GetOrder());
            // With the market order present, the int ID comes from its client extensions id string
            // "12", not from the transaction id.
            Assert.Equal(12, tr.GetIntID());
            tr.market_order_trans = null;
            Assert.Same(fill, tr.GetOrder());
            // With the fill first in line, its orderID is used.
            Assert.Equal(30, tr.GetIntID());
            tr.order_fill_trans = null;
            Assert.Same(cancel, tr.GetOrder());
            tr.order_cancel_trans = null;
            Assert.Same(modify, tr.GetOrder());
            tr.order_client_extensions_modify_trans = null;
            Assert.Null(tr.GetOrder());
            // With no order left, GetIntID falls back to the transaction id, and 2147483650, too
            // large for an int, is expected to come back as 3.
            Assert.Equal(3, tr.GetIntID());
        }

        [Fact]
        public void FilledQty_CountsOpenedClosedAndReducedUnits()
        {
            using (new StandIn())
            {
                string buy = "\"type\":\"MARKET\",\"instrument\":\"EUR_USD\",\"units\":\"100\"";
                // Two buys of 100 open two trades. The sell of 150 then closes one trade and
                // reduces the other by 50. The sell of 100 closes the remaining 50 and opens a
                // short of 50.
                StandIn.Order(buy);
                StandIn.Order(buy);
                StandIn.Order("\"type\":\"MARKET\",\"instrument\":\"EUR_USD\",\"units\":\"-150\"");
                StandIn.Order("\"type\":\"MARKET\",\"instrument\":\"EUR_USD\",\"units\":\"-100\"");

                // Since(4) fetches the transactions from id 4 on; its first two fills are the two
                // sells.
                List<Transaction_v2> fills = Since(4).Where(t => null != t.order_fill_trans).ToList();
                OrderFillTransaction_v2 first = fills[0].order_fill_trans;
                Assert.Equal(2, first.tradesClosed.Single().tradeID);
                Assert.Equal(4, first.tradeReduced.tradeID);
                // Closed plus reduced units, 100 + 50 = 150, are returned as a positive count even
                // though the fill sells.
                Assert.Equal(150, first.FilledQty());
                Assert.False(first.IsBuy());
                OrderFillTransaction_v2 second = fills[1].order_fill_trans;
                Assert.Equal(-50, second.tradeOpened.units);
                // The 100 is 50 closed plus 50 opened short.
                Assert.Equal(100, second.FilledQty());
                // Closing at the bid, 1.102, what was bought at the ask, 1.1022, loses 0.0002 a unit.
                Assert.Equal(-0.03, first.PL(), 6);
                // Only the 50 closed units count toward PL: 50 × -0.0002 = -0.01, against 150 ×
                // -0.0002 = -0.03 for the first fill.
                Assert.Equal(-0.01, second.PL(), 6);
            }

            // Built by hand with no server: FilledQty sums the unsigned units of the trade close
            // and both position closeouts, 30 + 20 + 5 = 55, and the margin closeout with no units
            // adds nothing.
            MarketOrderTransaction_v2 close = new MarketOrderTransaction_v2
            {
                tradeClose = new MarketOrderTradeClose_v2 { units = "-30" },
                longPositionCloseout = new MarketOrderPositionCloseout_v2 { units = "20" },
                shortPositionCloseout = new MarketOrderPositionCloseout_v2 { units = "-5" },
                marginCloseout = new MarketOrderMarginCloseout_v2()
            };
            Assert.Equal(55, close.FilledQty());
        }

        /// <summary>
        /// Asks Rest20 through UpdateAccount for the account's transactions from the given id, and
        /// blocks until the transactions callback has set result. If the callback never fires,
        /// WaitFor fails the test.
        /// </summary>
        private static List<Transaction_v2> Since(long id)
        {
            TransactionsResponse_v2 result = null;
            AccountCallbacks callbacks = new AccountCallbacks();
            callbacks.account_transactions_callback = (acc, t) => result = t;
            new Rest20().UpdateAccount(ACCOUNT, id, callbacks);
            StandIn.WaitFor(() => null != result);
            return (result.transactions);
        }

        [Fact]
        public void DailyCandles_AreShiftedByAlignmentAndForTheThreeIndexSymbols()
        {
            using (new StandIn())
            {
                // The first EUR_USD tick, 10:00 on the 7th, falls in the day that starts at the
                // alignment hour before it.
                Assert.Equal(new DateTime(2026, 12, 7, 10, 2, 0), FirstDailyCandle("EUR_USD", 16, 0));
                // The same first tick gives a different first candle time for each alignment hour
                // and timezone pair, so each assert pins one case.
                Assert.Equal(new DateTime(2026, 12, 7, 0, 2, 0), FirstDailyCandle("EUR_USD", 22, 0));
                Assert.Equal(new DateTime(2026, 12, 7, 20, 2, 0), FirstDailyCandle("EUR_USD", 17, -5));
                foreach (string index in new[] { "AU200_AUD", "HK33_HKD", "SG30_SGD" })
                {
                    // The three index symbols all expect the same time under the 17 / -5
                    // alignment, which differs from EUR_USD's, so their daily candles are shifted
                    // differently.
                    Assert.Equal(new DateTime(2026, 12, 8, 0, 2, 0), FirstDailyCandle(index, 17, -5));
                }
            }
        }

        /// <summary>
        /// Requests ten days of daily candles with the given alignment hour and timezone offset,
        /// and returns the first candle's time in UTC. Only the Complete status stores the list, so
        /// a request that never completes shows up as a WaitFor timeout.
        /// </summary>
        private static DateTime FirstDailyCandle(string symbol, int dailyAlignment, int alignmentTimezone)
        {
            List<CandleTrade> candles = null;
            DateTime to = new DateTime(2026, 12, 10);
            new Rest20().SubscribeSymbolHT(1, symbol, ACCOUNT, "D", to.AddDays(-10), to, "M", dailyAlignment, alignmentTimezone, (id, trade, ab, status) =>
            {
                if (EHistoryRequestStatus.Complete == status) candles = trade;
            });
            StandIn.WaitFor(() => null != candles);
            // Converting to UTC lets the expected values in the test be written in UTC.
            return (candles[0].time.ToUniversalTime());
        }

        [Fact]
        public void Streams_AndHistory_ReportARefusedRequest()
        {
            using (new StandIn())
            {
                Rest20 rest = new Rest20();
                ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
                ConcurrentQueue<EHistoryRequestStatus> statuses = new ConcurrentQueue<EHistoryRequestStatus>();
                List<Price_v2> prices = null;
                rest.SubscribeErrors((code, message) => errors.Enqueue(message));

                // XAU_EUR in the list makes the price stream fail. The failure arrives through the
                // error callback as this ProtocolError message, and the prices callback is never
                // given a list.
                rest.SubscribeSymbolRT(ACCOUNT, "EUR_USD,XAU_EUR", list => prices = list, hb => { });
                StandIn.WaitFor(() => errors.Contains("RatesRespCallback exc Status= ProtocolError"));
                rest.UnsubscribeSymbolRT(ACCOUNT, "EUR_USD,XAU_EUR");

                // An account other than ACCOUNT makes the order stream answer with a 404, which
                // reaches the error callback.
                rest.SubscribeOrders("101-004-1234567-009", list => { }, hb => { });
                StandIn.WaitFor(() => errors.Any(e => e.Contains("404")));
                rest.UnsubscribeOrders();

                // The refused history request reports two statuses, AsyncCompleted then Aborted,
                // with a null trade list both times.
                rest.SubscribeSymbolHT(2, "XAU_EUR", ACCOUNT, "M1", DateTime.Now.AddDays(-1), DateTime.Now, "M", 0, 0, (id, trade, ab, status) =>
                {
                    Assert.Null(trade);
                    statuses.Enqueue(status);
                });
                StandIn.WaitFor(() => statuses.Count == 2);
                // ConcurrentQueue keeps enqueue order, so this also checks the order of the two
                // statuses.
                Assert.Equal(new[] { EHistoryRequestStatus.AsyncCompleted, EHistoryRequestStatus.Aborted }, statuses.ToArray());
                Assert.Null(prices);

                // An error page that is not JSON ends them the same way.
                using (new BadGateway())
                {
                    // BadGateway now answers both base addresses with a 502 HTML page. The rates
                    // stream reports the same ProtocolError message, making it the second such
                    // message in errors.
                    rest.SubscribeSymbolRT(ACCOUNT, "EUR_USD", list => prices = list, hb => { });
                    StandIn.WaitFor(() => errors.Count(e => e == "RatesRespCallback exc Status= ProtocolError") == 2);
                    rest.UnsubscribeSymbolRT(ACCOUNT, "EUR_USD");
                    // The history request's two statuses bring the queue to four.
                    rest.SubscribeSymbolHT(3, "EUR_USD", ACCOUNT, "M1", DateTime.Now.AddDays(-1), DateTime.Now, "M", 0, 0, (id, trade, ab, status) => statuses.Enqueue(status));
                    StandIn.WaitFor(() => statuses.Count == 4);
                }
                Assert.Equal(EHistoryRequestStatus.Aborted, statuses.Last());
                Assert.Null(prices);
            }
        }

        [Fact]
        public void BadOrders_GiveNullAndTheRejectReason()
        {
            using (new StandIn())
            {
                ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
                new Rest20().SubscribeErrors((code, message) => errors.Enqueue(message));

                // A rejected order returns null, and the reject reason reaches the error callback.
                // errors.Last() is read with no wait, so the test relies on the message being
                // queued before Order returns.
                Assert.Null(StandIn.Order("\"type\":\"MARKET\",\"instrument\":\"XAU_EUR\",\"units\":\"10\""));
                Assert.Contains("INSTRUMENT_UNKNOWN", errors.Last());
                Assert.Null(StandIn.Order("\"type\":\"STOP_LOSS\",\"tradeID\":\"1\",\"price\":\"1.09\""));
                Assert.Contains("TRADE_DOESNT_EXIST", errors.Last());
                // An unknown order type is refused with a message that names the 'type' field.
                Assert.Null(StandIn.Order("\"type\":\"FILL_OR_KILL\",\"instrument\":\"EUR_USD\",\"units\":\"10\""));
                Assert.Contains("'type'", errors.Last());
            }
        }
    }
}
