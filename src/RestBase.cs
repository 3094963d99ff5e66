using RestApi20.Communications;
using RestApi20.DataTypes;
using System;
using System.Collections.Generic;
using System.Net;

namespace RestApi20
{
    public delegate void PriceCallback(List<Price_v2> prices);
    public delegate void HeartbeatCallback(Heartbeat heartbeat);
    public delegate void TransactionCallback(List<Transaction_v2> transactions);
    public delegate void HistoryCallback(int id, List<CandleTrade> trade_candles, List<CandleAskBid> ask_bid_candles, EHistoryRequestStatus status);
    public delegate void ErrorCallback(int code, string message);
    public delegate void LogCallback(string txt);
    public delegate void AccountDetailsCallback(string id, AccountResponse_v2 account);
    public delegate void AccountPositionsCallback(string id, PositionsResponse_v2 positions);
    public delegate void AccountTransactionsCallback(string id, TransactionsResponse_v2 transactions);

    public class RestBase
    {
        /// <summary>
        /// True picks the practice servers, false the live ones.
        /// </summary>
        public static bool bDemoMode = true;

        /// <summary>
        /// The caller's access token, sent with every request.
        /// </summary>
        public static string s_accessToken = "";

        /// <summary>
        /// Times are asked for as RFC3339 strings, so the DateTime fields parse.
        /// </summary>
        public static void Set_HTTP_Header(ref HttpWebRequest request)
        {
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + s_accessToken;
            request.Headers["Accept-Datetime-Format"] = "RFC3339";
        }
    }
}
