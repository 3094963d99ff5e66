/*
 * Runs the client once against the two servers and the token given as the three command-line
 * arguments, and stores them in static fields before any request is made; fewer than three
 * arguments make the args indexing throw IndexOutOfRangeException. Reads go through static Rest20
 * methods. The error, price and transaction callbacks belong to one Rest20 instance, which is
 * subscribed, left running for a few seconds and unsubscribed before Main returns.
 */
using RestApi20;
using RestApi20.Communications;
using RestApi20.DataTypes;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Example
{
    /// <summary>
    /// Example.exe TRADING_URL STREAM_URL TOKEN: lists the accounts and instruments, follows two
    /// prices and the transaction stream, places one market order and prints what comes back.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            Rest20.s_apiServer = args[0];
            Rest20.s_apiStreamServer = args[1];
            RestBase.s_accessToken = args[2];

            Rest20 rest = new Rest20();
            rest.SubscribeErrors((code, message) => Console.WriteLine("error: " + message));

            List<Account_v2> accounts = Rest20.GetAccountList();
            foreach (Account_v2 acc in accounts)
            {
                Console.WriteLine("account " + acc.id + " " + acc.alias + " balance " + acc.balance + " " + acc.currency);
            }
            // Everything below uses the first account; an empty list makes this index throw
            // ArgumentOutOfRangeException.
            string account = accounts[0].id;

            foreach (Instrument_v2 inst in Rest20.GetInstruments(account))
            {
                Console.WriteLine("instrument " + inst.name + " " + inst.displayName + " margin " + inst.marginRate);
            }

            // The instruments go as one comma-separated string, and the same string is passed to
            // UnsubscribeSymbolRT at the end.
            rest.SubscribeSymbolRT(account, "EUR_USD,GBP_USD",
                prices => prices.ForEach(p => Console.WriteLine("price " + p.instrument + " " + p.time.ToUniversalTime().ToString("u") + " bid " + p.closeoutBid + " ask " + p.closeoutAsk)),
                hb => Console.WriteLine("price heartbeat " + hb.heartbeat.time.ToUniversalTime().ToString("u")));
            rest.SubscribeOrders(account,
                transactions => transactions.ForEach(t => Console.WriteLine("transaction " + t.id + " " + t.type + " order " + t.GetOrder().GetID() + " qty " + t.GetOrder().Qty() + " price " + t.GetOrder().Price())),
                hb => Console.WriteLine("transaction heartbeat account " + hb.heartbeat.account + " last " + hb.heartbeat.last_trans_id));
            // Waits a second after subscribing, so the order below is placed while both streams
            // are already running.
            Thread.Sleep(1000);

            // The reply's order view reads from its orderCreateTransaction, typed here as
            // MarketOrderTransaction_v2, so the printed values are those of the created order
            // rather than of its fill.
            IOrderProperties order = Rest20.PostMarketOrder<OrderCreateResponse_v2<MarketOrderTransaction_v2>>(account,
                "{\"order\":{\"type\":\"MARKET\",\"instrument\":\"EUR_USD\",\"units\":\"100\",\"clientExtensions\":{\"id\":\"1\"}}}");
            Console.WriteLine("order " + order.GetID() + " " + order.Instrument() + " buy " + order.IsBuy() + " qty " + order.Qty());

            // The stand-in sends a heartbeat every 5 s by default.
            Thread.Sleep(6000);
            rest.UnsubscribeSymbolRT(account, "EUR_USD,GBP_USD");
            rest.UnsubscribeOrders();
        }
    }
}
