/*
 * Wraps a trading REST API (v3 paths) over HttpWebRequest and parses its JSON with
 * JavaScriptSerializer. Blocking calls for trades, orders, positions, instruments and accounts go
 * through MakeRequest and return parsed objects. The price stream, transaction stream, candle
 * history and account refreshes run asynchronously. For each of these, an Advise method builds the
 * request into a state object kept in a static table. A Subscribe method or UpdateAccount then
 * calls Start with a Resp callback, which opens the response stream and chains Read callbacks
 * until the data ends. Results, heartbeats, errors and log text leave through caller-supplied
 * delegates. Finished history and account entries are stamped with a time and purged by the Check
 * methods, which the caller polls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RestApi20.Communications;
using RestApi20.DataTypes;
using System.Web.Script.Serialization;
using System.Net;
using System.IO;
using System.Text;

namespace RestApi20
{
    /// <summary>
    /// All tables and callbacks are static, so every instance of this class shares the same
    /// subscriptions; the instance methods only exist to hand instance delegates to the
    /// asynchronous HTTP calls.
    /// </summary>
    public class Rest20 : RestBase
	{
		/// <summary>
		/// The first pair of hosts is used when bDemoMode is true and the second pair otherwise.
		/// Each URL ends in a slash so that paths such as "v3/accounts/" can be appended directly.
		/// The fields are public and not readonly, so callers may point them elsewhere before
		/// making requests.
		/// </summary>
		public static string s_apiServer = "https://api-fxpractice.oanda.com/";
        public static string s_apiStreamServer = "https://stream-fxpractice.oanda.com/";
        public static string s_apiRealServer = "https://api-fxtrade.oanda.com/";
        public static string s_apiRealStreamServer = "https://stream-fxtrade.oanda.com/";

        /// <summary>
        /// Several public methods (the Subscribe and Unsubscribe calls, UpdateAccount) return
        /// RES_OK whatever happens inside them; only CancelOrder returns RES_FAIL to its caller.
        /// </summary>
        const int RES_OK = 1;
        const int RES_FAIL = 0;

        /// <summary>
        /// Age, in seconds, after which a completion stamp and its request entry are dropped by the
        /// Check methods. For example, a stamp taken at 10:00:00 UTC is removed by the first check
        /// that runs after 10:00:30 UTC.
        /// </summary>
        const int REQ_CLEAR_INFO_TIMEOUT = 30;    // [sec]

        /// <summary>
        /// Placed in last_trans_id of heartbeats built from the price stream, since those messages
        /// carry no transaction id.
        /// </summary>
        const int INVALID_TRANS_ID = -1;

        /// <summary>
        /// These strings are compared with the "type" field of order JSON to pick the typed order
        /// class and the Order_v2 slot that receives it.
        /// </summary>
        static string MARKET_ORDER_TYPE = "MARKET";
        static string LIMIT_ORDER_TYPE = "LIMIT";
        static string STOP_ORDER_TYPE = "STOP";
        static string MARKET_IF_TOUCHED_ORDER_TYPE = "MARKET_IF_TOUCHED";
        static string STOP_LOSS_ORDER_TYPE = "STOP_LOSS";
        static string TAKE_PROFIT_ORDER_TYPE = "TAKE_PROFIT";
        static string TRAILING_STOP_LOSS_ORDER_TYPE = "TRAILING_STOP_LOSS";

        /// <summary>
        /// Stream tables, all created lazily by the first Subscribe or UpdateAccount call and null
        /// until then. ratesRequests is keyed by the instrument list string, htRequests by the
        /// caller's int request id, and accsRequests by account id string.
        /// </summary>
        static Hashtable ratesRequests = null;
        static Hashtable htRequests = null;
        static Hashtable accsRequests = null;
        /// <summary>
        /// These completion-time tables are filled by callbacks on I/O threads and read by the
        /// Check methods, so each is used only under a lock on the table itself.
        /// </summary>
        static Dictionary<string, DateTime> accsCompletedRequests = null;
        /// <summary>
        /// Keyed by history request id and written only through AddCompletedHTReq. It is created in
        /// SubscribeSymbolHT together with htRequests, so once htRequests exists this table exists
        /// too, which the lock in CheckTimeotedHTRequests relies on.
        /// </summary>
        static Dictionary<int, DateTime> htCompletedRequests = null;
        /// <summary>
        /// There is only one transaction-stream state; each SubscribeOrders call replaces it.
        /// </summary>
        static OrdersListenerState ordersRequest = null;

        /// <summary>
        /// Both delegates stay null until SubscribeErrors or SubscribeLogs sets them; while null,
        /// errors and log lines are dropped.
        /// </summary>
        static private ErrorCallback errCallback = null;
        static private LogCallback logCallback = null;

        /// <summary>
        /// Shared default state assigned before AsyncState is cast in the candle callbacks, so
        /// their catch blocks always have a non-null object to call Stop on and to read id and
        /// callback from.
        /// </summary>
        static private HistoryRequestState INVALID_HT_REQUEST = new HistoryRequestState();

        /// <summary>
        /// Set true on entry to MakeRequest and false just before it returns.
        /// </summary>
        static bool bInMakeRequest = false;

        /// <summary>
        /// Chooses the REST host from bDemoMode, which is not declared in this class.
        /// </summary>
        public static string GetTradingServerURL()
        {
            if (bDemoMode == true)
                return Rest20.s_apiServer;
            else
                return Rest20.s_apiRealServer;
        }
        /// <summary>
        /// Same choice as GetTradingServerURL, but for the streaming host used by the price and
        /// transaction streams.
        /// </summary>
        public static string GetStreamServerURL()
        {
            if (bDemoMode == true)
                return Rest20.s_apiStreamServer;
            else
                return Rest20.s_apiRealStreamServer;
        }
        /// <summary>
        /// Blocking GET of one trade. MakeRequest yields "" on any HTTP failure, and any exception
        /// from the parse is swallowed, in which case null is returned.
        /// </summary>
        public static TradeData_v2 GetTradeData(string account, long trade_id)
        {
            string RequestString = Rest20.GetTradingServerURL() + "v3/accounts/" + account + "/trades/" + trade_id;
            string sData = MakeRequest(RequestString, "GET", null);

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            TradeData_v2 td_resp = null;

            try
            {
                td_resp = serializer.Deserialize<TradeData_v2>(sData);
            }
            catch (Exception ex)
            {

            }

            return td_resp;
        }
        /// <summary>
        /// Blocking GET of the pending orders. The body is parsed first into Order_v2 objects
        /// holding the common fields. Then it is parsed once more per order type so that each order
        /// also gets its type-specific object. Exceptions from those extra passes are not caught
        /// here.
        /// </summary>
        public static List<Order_v2> GetOrderList(string account)
        {
            string RequestString = Rest20.GetTradingServerURL() + "v3/accounts/" + account + "/pendingOrders";
            string sData = MakeRequest(RequestString, "GET", null);

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            OrdersResponse_v2 orders_resp = null;

            try
            {
                // The raw body is logged before parsing, so a body that fails to parse can still
                // be seen through the log callback.
                Log(sData);
                orders_resp = serializer.Deserialize<OrdersResponse_v2>(sData);
            }
            catch (Exception ex)
            {

            }

            List<Order_v2> olist = new List<Order_v2>();
            if (orders_resp != null)
            {
                if (orders_resp.orders.Count > 0)
                {
                    // AddRange copies the references, so the Extend calls below modify the same
                    // Order_v2 objects that the returned list holds.
                    olist.AddRange(orders_resp.orders);
                }

                // Each call reparses the whole body as a list of one order class and attaches the
                // entries whose type string matches. An order whose type matches none of the seven
                // passes keeps only its common fields.
                ExtendOrderForType<MarketOrder_v2>(orders_resp, MARKET_ORDER_TYPE, sData);
                ExtendOrderForType<LimitOrder_v2>(orders_resp, LIMIT_ORDER_TYPE, sData);
                // Market-if-touched orders share the LimitOrder_v2 shape and end up in
                // limit_order.
                ExtendOrderForType<LimitOrder_v2>(orders_resp, MARKET_IF_TOUCHED_ORDER_TYPE, sData);
                ExtendOrderForType<StopOrder_v2>(orders_resp, STOP_ORDER_TYPE, sData);
                ExtendOrderForType<StopLossOrder_v2>(orders_resp, STOP_LOSS_ORDER_TYPE, sData);
                ExtendOrderForType<TakeProfitOrder_v2>(orders_resp, TAKE_PROFIT_ORDER_TYPE, sData);
                ExtendOrderForType<TrailingStopLossOrder_v2>(orders_resp, TRAILING_STOP_LOSS_ORDER_TYPE, sData);
            }

            return olist;
        }
        /// <summary>
        /// Deserializes sData as a list of T, and for every entry whose type equals the given
        /// string, finds the Order_v2 with the same id by a linear scan and attaches the typed
        /// entry. For example, with orders 5 (LIMIT) and 7 (STOP), the LimitOrder_v2 pass touches
        /// only order 5 and the StopOrder_v2 pass only order 7. A parse failure throws to the
        /// caller.
        /// </summary>
        private static void ExtendOrderForType<T>(OrdersResponse_v2 orders_resp, string type, string sData)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            TypeOrdersResponse_v2<T> specific_order_resp = serializer.Deserialize<TypeOrdersResponse_v2<T>>(sData);

            foreach (T _o in specific_order_resp.orders)
            {
                if ((_o as OrderBase_v2).type == type)
                {
                    foreach (Order_v2 o in orders_resp.orders)
                    {
                        if ((_o as OrderBase_v2).id == o.id)
                        {
                            SetOrderInfo<T>(o, _o);

                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Chooses the slot on o from the runtime class of _o. The checks run in order and only the
        /// first match assigns; an object matching none leaves o unchanged.
        /// </summary>
        private static void SetOrderInfo<T>(Order_v2 o, T _o)
        {
            if (_o is MarketOrder_v2)
            {
                o.market_order = _o as MarketOrder_v2;
            }
            else if (_o is LimitOrder_v2)
            {
                o.limit_order = _o as LimitOrder_v2;
            }
            else if (_o is StopOrder_v2)
            {
                o.stop_order = _o as StopOrder_v2;
            }
            else if (_o is StopLossOrder_v2)
            {
                o.stop_order = _o as StopOrder_v2;
            }
            else if (_o is TakeProfitOrder_v2)
            {
                o.limit_order = _o as LimitOrder_v2;
            }
            else if (_o is TrailingStopLossOrder_v2)
            {
                o.market_order = _o as MarketOrder_v2;
            }
        }
        /// <summary>
        /// Blocking GET of the open positions. An empty body (request failed) returns null, while a
        /// body that fails to parse returns an empty list, so callers can tell the two apart.
        /// </summary>
        public static List<Position_v2> GetPositions(string account)
        {
            string RequestString = Rest20.GetTradingServerURL() + "v3/accounts/" + account + "/openPositions";
            string sData = MakeRequest(RequestString, "GET", null);

            if (sData.Length <= 0)
            {
                return null;
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            PositionsResponse_v2 pos_resp = null;

            try
            {
                // Renames the "long" and "short" keys to "longP" and "shortP" before binding; see
                // ConvertPosAttrs.
                sData = ConvertPosAttrs(sData);

                pos_resp = serializer.Deserialize<PositionsResponse_v2>(sData);
            }
            catch (Exception ex)
            {

            }

            List<Position_v2> plist = new List<Position_v2>();
            if (pos_resp != null)
            {
                if (pos_resp.positions.Count > 0)
                {
                    plist.AddRange(pos_resp.positions);
                }
            }

            return plist;
        }
        /// <summary>
        /// Builds yyyy-MM-ddTHH:mm:ssZ with each colon written as %3A so the value can go straight
        /// into a query string. For example, 09:05:07 on some day becomes "...T09%3A05%3A07Z". The
        /// DateTime is not converted to UTC first, so its clock value is sent as given and simply
        /// labelled Z.
        /// </summary>
        private static string GetDateStr(DateTime dt)
        {
            return  dt.ToString("yyyy-MM-dd") + "T" +
                    dt.ToString("HH") + "%3A" +
                    dt.ToString("mm") + "%3A" +
                    dt.ToString("ss") + "Z"; 
        }
        /// <summary>
        /// POSTs requestParams as the JSON body to the orders endpoint and parses the reply as T,
        /// with OrderTransactionConverter registered for the transaction fields. The result is null
        /// if parsing throws or if T does not implement IOrderProperties.
        /// </summary>
        public static IOrderProperties PostMarketOrder<T>(string account, string requestParams)
        {
            string RequestString = GetTradingServerURL() + "v3/accounts/" + account + "/orders";
            string responseString = MakeRequest(RequestString, "POST", requestParams);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.RegisterConverters(new JavaScriptConverter[] { new OrderTransactionConverter() });
            T ret = default(T);

            try
            {
                ret = serializer.Deserialize<T>(responseString);
            }
            catch (Exception ex)
            {

            }

            return (ret as IOrderProperties);
        }
        /// <summary>
        /// PUTs requestParams to one order, which MakeRequest sends as a JSON body. An empty reply
        /// returns null without parsing; otherwise the reply is parsed as T like in
        /// PostMarketOrder.
        /// </summary>
        public static IOrderProperties ModifyOrder<T>(string account, long orderID, string requestParams)
        {
            string RequestString = GetTradingServerURL() + "v3/accounts/" + account + "/orders/" + orderID;

            string responseString = MakeRequest(RequestString, "PUT", requestParams);

            if (responseString.Length > 0)
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.RegisterConverters(new JavaScriptConverter[] { new OrderTransactionConverter() });
                T ret = default(T);

                try
                {
                    ret = serializer.Deserialize<T>(responseString);
                }
                catch (Exception ex)
                {

                }

                return (ret as IOrderProperties);
            }

            return null;
        }
        /// <summary>
        /// Parses in two passes. The first pass reads the order as Order_v2 to learn its type. The
        /// second reparses the same text as the typed class and stores it in one slot of that
        /// order. The ref parameter is overwritten with the newly parsed Order_v2, so the object
        /// passed in is discarded. The method returns false for a type it does not know, but order
        /// is still replaced, and parse errors are thrown to the caller.
        /// </summary>
        private static bool ParseOrderInfo(string responseString, ref Order_v2 order)
        {
            bool bRes = false;

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            TypeOrderResponse_v2<Order_v2> order_base_resp = null;

            order_base_resp = serializer.Deserialize<TypeOrderResponse_v2<Order_v2>>(responseString);

            order = order_base_resp.order;

            // For example, a "TAKE_PROFIT" order is read through TakeProfitOrder_v2 and stored in
            // limit_order, while "TRAILING_STOP_LOSS" lands in market_order.
            if (order.type == MARKET_ORDER_TYPE)
            {
                TypeOrderResponse_v2<MarketOrder_v2> typed_order_resp = null;

                typed_order_resp = serializer.Deserialize<TypeOrderResponse_v2<MarketOrder_v2>>(responseString);

                order.market_order = typed_order_resp.order;

                bRes = true;
            }
            else if (order.type == LIMIT_ORDER_TYPE || order.type == MARKET_IF_TOUCHED_ORDER_TYPE)
            {
                TypeOrderResponse_v2<LimitOrder_v2> typed_order_resp = null;

                typed_order_resp = serializer.Deserialize<TypeOrderResponse_v2<LimitOrder_v2>>(responseString);

                order.limit_order = typed_order_resp.order;

                bRes = true;
            }
            else if (order.type == STOP_ORDER_TYPE)
            {
                TypeOrderResponse_v2<StopOrder_v2> typed_order_resp = null;

                typed_order_resp = serializer.Deserialize<TypeOrderResponse_v2<StopOrder_v2>>(responseString);

                order.stop_order = typed_order_resp.order;

                bRes = true;
            }
            else if (order.type == STOP_LOSS_ORDER_TYPE)
            {
                TypeOrderResponse_v2<StopLossOrder_v2> typed_order_resp = null;

                typed_order_resp = serializer.Deserialize<TypeOrderResponse_v2<StopLossOrder_v2>>(responseString);

                order.stop_order = typed_order_resp.order;

                bRes = true;
            }
            else if (order.type == TAKE_PROFIT_ORDER_TYPE)
            {
                TypeOrderResponse_v2<TakeProfitOrder_v2> typed_order_resp = null;

                typed_order_resp = serializer.Deserialize<TypeOrderResponse_v2<TakeProfitOrder_v2>>(responseString);

                order.limit_order = typed_order_resp.order;

                bRes = true;
            }
            else if (order.type == TRAILING_STOP_LOSS_ORDER_TYPE)
            {
                TypeOrderResponse_v2<TrailingStopLossOrder_v2> typed_order_resp = null;

                typed_order_resp = serializer.Deserialize<TypeOrderResponse_v2<TrailingStopLossOrder_v2>>(responseString);

                order.market_order = typed_order_resp.order;

                bRes = true;
            }

            return bRes;
        }
        /// <summary>
        /// Blocking GET of one order, which is parsed twice: once as OrderResponse_v2, then through
        /// ParseOrderInfo to replace its order with one that carries the typed details. If
        /// ParseOrderInfo throws, the catch skips the replacement and the first-pass order is
        /// returned.
        /// </summary>
        public static OrderResponse_v2 GetOrderInfo(string account, long orderID)
        {
            string RequestString = GetTradingServerURL() + "v3/accounts/" + account + "/orders/" + orderID;
            string sData = MakeRequest(RequestString, "GET", null);

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            OrderResponse_v2 order_resp = null;
            try
            {
                order_resp = serializer.Deserialize<OrderResponse_v2>(sData);

                if(order_resp != null)
                {
                    Order_v2 ord = new Order_v2();

                    ParseOrderInfo(sData, ref ord);

                    order_resp.order = ord;
                }

            }
            catch (Exception ex)
            {

            }

            return order_resp;
        }
        /// <summary>
        /// PUT to the cancel path with no body, so MakeRequest sends a zero Content-Length. RES_OK
        /// is returned only when the reply parses and contains orderCancelTransaction; an empty
        /// reply, a parse failure or a reply without that field all give RES_FAIL.
        /// </summary>
        public static int CancelOrder(string account, long orderID)
        {
            string RequestString = GetTradingServerURL() + "v3/accounts/" + account + "/orders/" + orderID.ToString() + "/cancel";
            string sData = MakeRequest(RequestString, "PUT", null);

            if (sData.Length <= 0)
            {
                return RES_FAIL;
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            OrderCancelResponse_v2 order_cancel_resp = null;
            try
            {
                order_cancel_resp = serializer.Deserialize<OrderCancelResponse_v2>(sData);
            }
            catch(Exception ex)
            {
            }

            if(order_cancel_resp == null)
            {
                return RES_FAIL;
            }
            if(order_cancel_resp.orderCancelTransaction == null)
            {
                return RES_FAIL;
            }

            return RES_OK;
        }
        /// <summary>
        /// Blocking GET of the tradeable instruments for the account; any failure yields an empty
        /// list rather than null.
        /// </summary>
        public static List<Instrument_v2> GetInstruments(string account)
        {
            string RequestString = GetTradingServerURL() + "v3/accounts/" + account + "/instruments";
            string sData = MakeRequest(RequestString, "GET", null);

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            InstrumentsResponse_v2 inst_resp = null;

            try
            {
                inst_resp = serializer.Deserialize<InstrumentsResponse_v2>(sData);
            }
            catch (Exception ex)
            {

            }

            List<Instrument_v2> inst_list = new List<Instrument_v2>();
            if (inst_resp != null)
            {
                if (inst_resp.instruments.Count > 0)
                {
                    inst_list.AddRange(inst_resp.instruments);
                }
            }

            return inst_list;
        }
        /// <summary>
        /// Sends the heartbeat listener a heartbeat stamped with local time and need_reconnect set,
        /// so it can resubscribe. hbit_callback is called without a null check.
        /// </summary>
        private void SendConnectionLost(ref RatesRequestState myRequestState)
        {
            Heartbeat res = new Heartbeat();
            res.heartbeat = new HeartbeatData();

            res.heartbeat.time = DateTime.Now;
            res.need_reconnect = true;

            myRequestState.hbit_callback(res);
        }
        /// <summary>
        /// First stage of the price stream. It ends the pending GetResponse, stores the response
        /// and its stream on the state, and queues the first read into bufferRead. On a
        /// WebException the status is reported. Only ConnectFailure and SendFailure also trigger a
        /// reconnect heartbeat; other statuses are only logged, and no read is queued after any
        /// failure.
        /// </summary>
        private void RatesRespCallback(IAsyncResult asynchronousResult)
        {
            RatesRequestState myRequestState = null;

            try
            {
                myRequestState = (RatesRequestState)asynchronousResult.AsyncState;
                // End the Asynchronous response.
                HttpWebRequest myRequest = myRequestState.request;
                myRequestState.response = (HttpWebResponse)myRequest.EndGetResponse(asynchronousResult);
                // Read the response into a Stream object.
                Stream responseStream = myRequestState.response.GetResponseStream();
                myRequestState.responseStream = responseStream;
                responseStream.BeginRead(myRequestState.bufferRead, 0, RequestState.BUFFER_SIZE, new AsyncCallback(RatesReadCallBack), myRequestState);
            }
            catch (WebException ex)
            {
                SendError("RatesRespCallback exc Status= " + ex.Status);

                switch (ex.Status)
                {
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.SendFailure:
                        {
                            if (myRequestState != null)
                            {
                                SendConnectionLost(ref myRequestState);
                            }

                            break;
                        }
                }

                Log("RatesRespCallback", ex);
            }
            catch (Exception ex)
            {
                Log("RatesRespCallback", ex);
            }
        }

        /// <summary>
        /// Read loop of the price stream. Each chunk is decoded, joined to the partial line saved
        /// from the previous chunk, split on "\n", and each complete line is parsed as a quote or a
        /// heartbeat. For example, one read might give a full price line followed by
        /// "{\"type\":\"HEA". The first line is parsed, and the fragment is kept in prev_str. It is
        /// placed in front of the next chunk so the heartbeat line is rebuilt whole.
        /// </summary>
        private void RatesReadCallBack(IAsyncResult asyncResult)
        {
            RatesRequestState myRequestState = null;
            string sData = "";
            Stream responseStream = null;
            // is_read_ended keeps the catch block from calling EndRead twice on this asyncResult,
            // and is_read_handled keeps it from queuing a second read after one was already
            // queued.
            bool is_read_ended = false, is_read_handled = false;
            
            try
            {                
                myRequestState = (RatesRequestState)asyncResult.AsyncState;
                responseStream = myRequestState.responseStream;

                // Stop or the end-of-stream path sets the stream to null; a read that completes
                // afterwards exits here without queuing another.
                if(responseStream == null)
                {
                    return;
                }

                int read = responseStream.EndRead(asyncResult);
                is_read_ended = true;

                if (read > 0)
                {
                    // ASCII decoding turns any byte above 127 into '?'. Because it is one byte per
                    // character, a chunk boundary never splits a character.
                    sData = Encoding.ASCII.GetString(myRequestState.bufferRead, 0, read);

                    if(myRequestState.prev_str.Length > 0)
                    {
                        sData = myRequestState.prev_str + sData;
                        myRequestState.prev_str = "";
                    }

                    string[] delimiterChars = { "\n" };
                    string[] words = sData.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

                    JavaScriptSerializer serializer = new JavaScriptSerializer();

                    List<Price_v2> plist = new List<Price_v2>();

                    foreach (string _w in words)
                    {
                        Price_v2 p = null;

                        // Because empty entries are removed, every line is non-empty. A line that
                        // does not end in '}' is taken as cut off at the chunk boundary and saved
                        // for the next read.
                        bool INVALID = _w.Length > 0 && _w.Last() != '}';

                        if (!INVALID)
                        {
                            try
                            {
                                p = serializer.Deserialize<Price_v2>(_w);

                                // A successful parse clears any saved fragment, and a failed parse
                                // saves this line instead. When several lines fail in one chunk,
                                // only the last one survives.
                                myRequestState.prev_str = "";
                            }
                            catch (Exception ex1)
                            {
                                myRequestState.prev_str = _w;
                            }

                            bool IS_QUOTE = false;

                            if(p != null)
                            {
                                if(p.instrument != null)
                                {
                                    // A line counts as a quote only with a non-empty instrument
                                    // and at least one non-zero closeout price. Heartbeat lines
                                    // parse into Price_v2 without error but fail this test and
                                    // fall through to the heartbeat parse below.
                                    IS_QUOTE = p.instrument.Length > 0 && (p.closeoutAsk != 0.0 || p.closeoutBid != 0.0);
                                }
                            }

                            if (!IS_QUOTE)
                            {
                                Heartbeat hb = null;

                                PricingHeartbeat_v2 ph = null;

                                try
                                {
                                    ph = serializer.Deserialize<PricingHeartbeat_v2>(_w);

                                    if (ph != null && ph.type != null && "HEARTBEAT" == ph.type)
                                    {
                                        // A heartbeat whose time is missing parses as year 1 and
                                        // is not forwarded; only heartbeats dated 2018 or later
                                        // reach the listener.
                                        if (ph.time.Year >= 2018)
                                        {
                                            hb = new Heartbeat();
                                            hb.heartbeat.account = 0;
                                            // The price stream has no account or transaction id in
                                            // its heartbeats, so account is 0 and last_trans_id is
                                            // INVALID_TRANS_ID.
                                            hb.heartbeat.last_trans_id = INVALID_TRANS_ID;
                                            hb.heartbeat.time = ph.time;
                                            hb.need_reconnect = false;
                                        }

                                        myRequestState.prev_str = "";
                                    }
                                }
                                catch (Exception ex2)
                                {

                                }

                                if (hb != null)
                                {
                                    myRequestState.hbit_callback(hb);
                                }

                                hb = null;
                                // Non-quote lines never reach the price callback, whether or not
                                // they turned out to be heartbeats.
                                continue;
                            }

                            plist.Add(p);
                        }
                        else
                        {
                            myRequestState.prev_str = _w;
                        }
                    }

                    // The price callback runs at most once per chunk, with every quote from that
                    // chunk in arrival order.
                    if(plist.Count > 0)
                    {                        
                        myRequestState.callback(plist);
                    }

                    // Each successful callback queues exactly one next read, so reads on the
                    // stream never overlap.
                    if (myRequestState.bufferRead != null)
                    {
                        responseStream.BeginRead(myRequestState.bufferRead, 0, RequestState.BUFFER_SIZE, new AsyncCallback(RatesReadCallBack), myRequestState);
                    }

                    is_read_handled = true;
                }
                else
                {
                    // End of stream closes the stream and clears it, as on the orders stream, and
                    // the listener is told to reconnect. No new read is queued.
                    Log("RatesReadCallBack 0");

                    myRequestState.responseStream.Close();
                    myRequestState.responseStream = null;

                    SendConnectionLost(ref myRequestState);

                    is_read_handled = true;
                }
            }
            catch (WebException ex)
            {
                // On this path no new read is queued, so the stream stops after the error is
                // reported.
                SendError("RatesReadCallBack_ exc Status= " + ex.Status);

                Log("RatesReadCallBack", ex);
            }
            catch (Exception ex)
            {
                Log("RatesReadCallBack_", ex);

                if(sData != null)
                {
                    Log("sData= " + sData);
                }

                string stack = ex.StackTrace;

                if(stack != null)
                {
                    Log("stack= " + stack);
                }

                if (ex.InnerException != null && ex.InnerException.StackTrace != null)
                {
                    Log("stackIE= " + ex.InnerException.StackTrace);
                }

                Log("RatesReadCallBack error");

                // Recovery after an unexpected exception: the current read is ended if EndRead had
                // not run, and a new read is queued if none was, so the stream continues. The
                // lines of the failed chunk that were not yet delivered are lost.
                if (responseStream != null && myRequestState != null)
                {
                    try
                    {
                        Log("RatesReadCallBack beg_read");
                        if(!is_read_ended)
                        {
                            responseStream.EndRead(asyncResult);
                        }
                        if(!is_read_handled)
                        {
                            responseStream.BeginRead(myRequestState.bufferRead, 0, RequestState.BUFFER_SIZE, new AsyncCallback(RatesReadCallBack), myRequestState);
                        }

                        Log("RatesReadCallBack end_read");
                    }
                    catch (Exception ex2)
                    {
                        Log("RatesReadCallBack bad");
                    }
                }
            }
        }
        /// <summary>
        /// Prepares a price stream without sending anything. It creates the state, stores it in
        /// ratesRequests under Symbols, and builds a GET on the pricing stream URL with Symbols put
        /// into the query unchanged. The empty proxy makes the request connect directly, ignoring
        /// any system proxy. Exceptions are swallowed and only turn the return value into RES_FAIL.
        /// </summary>
        private int AdviseRealtime(string account, string Symbols, PriceCallback callback, HeartbeatCallback hbeat_callback)
        {
            int res = RES_FAIL;

            try
            {
                RatesRequestState myRequestState = new RatesRequestState();

                myRequestState.callback = callback;
                myRequestState.hbit_callback = hbeat_callback;

                // The entry is stored before the request is built, so if creating the request
                // throws, the table still holds a state whose request is not set, and
                // SubscribeSymbolRT starts that state anyway.
                ratesRequests[Symbols] = myRequestState;

                string baseURLrequest = Rest20.GetStreamServerURL() + "v3/accounts/" + account + "/pricing/stream?instruments=" + Symbols;

                HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(baseURLrequest);
                myRequest.Proxy = System.Net.GlobalProxySelection.GetEmptyWebProxy();
                myRequest.Method = "GET";
                myRequest.Accept = "*/*";
                Set_HTTP_Header(ref myRequest);
                myRequest.KeepAlive = true;

                myRequestState.symbol = Symbols;
                myRequestState.GetKey();
                myRequestState.request_str = baseURLrequest;
                myRequestState.request = myRequest;

                res = RES_OK;
            }
            catch (WebException ex)
            {
            }
            catch (Exception ex)
            {
            }

            return res;
        }
        /// <summary>
        /// Creates the table on first use, prepares the stream through AdviseRealtime, and starts
        /// it with RatesRespCallback as the first callback. A second subscription with the same
        /// Symbols replaces the table entry. If Start fails, the state is marked completed and
        /// req_str is reported through the error callback. The method always returns RES_OK.
        /// </summary>
        public int SubscribeSymbolRT(string account, string Symbols, PriceCallback callback, HeartbeatCallback hbeat_callback)
        {
            if (ratesRequests == null)
            {
                ratesRequests = new Hashtable();
            }

            AdviseRealtime(account, Symbols, callback, hbeat_callback);

            RatesRequestState myRequestState = (RatesRequestState)ratesRequests[Symbols];

            string req_str = "";
            if (myRequestState.Start(new AsyncCallback(RatesRespCallback), ref req_str) == false)
            {
                myRequestState.completed = true;

                SendError(req_str);
            }

            return RES_OK;
        }
        /// <summary>
        /// Prepares the transaction stream for one account, mirroring AdviseRealtime. The state is
        /// built from Account_v2.GetAccountIDByName(accountID), while the URL uses accountID
        /// unchanged. It replaces ordersRequest before the request exists and leaves request_str
        /// empty.
        /// </summary>
        private int AdviseOrderEvents(string accountID, TransactionCallback callback, HeartbeatCallback hbeat_callback)
        {
            int res = RES_FAIL;

            try
            {
                OrdersListenerState myRequestState = new OrdersListenerState(Account_v2.GetAccountIDByName(accountID));

                myRequestState.trans_callback = callback;
                myRequestState.hbit_callback = hbeat_callback;

                ordersRequest = myRequestState;

                string baseURLrequest = Rest20.GetStreamServerURL() + "v3/accounts/" + accountID + "/transactions/stream";

                HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(baseURLrequest);
                myRequest.Proxy = System.Net.GlobalProxySelection.GetEmptyWebProxy();
                myRequest.Method = "GET";
                myRequest.Accept = "*/*";
                Set_HTTP_Header(ref myRequest);
                myRequest.KeepAlive = true;

                myRequestState.symbol = "";
                myRequestState.GetKey();
                myRequestState.request_str = "";
                myRequestState.request = myRequest;

                res = RES_OK;
            }
            catch (WebException ex)
            {
            }
            catch (Exception ex)
            {
            }

            return res;
        }
        /// <summary>
        /// The state created here when none exists is replaced by AdviseOrderEvents unless that
        /// call throws before reaching its assignment. Start then runs on whichever state
        /// ordersRequest holds, with OrdersRespCallback as the first callback. A failed Start marks
        /// the state completed and reports req_str.
        /// </summary>
        public int SubscribeOrders(string accountID, TransactionCallback callback, HeartbeatCallback hbeat_callback)
        {
            if (ordersRequest == null)
            {
                ordersRequest = new OrdersListenerState(Account_v2.GetAccountIDByName(accountID));
            }

            AdviseOrderEvents(accountID, callback, hbeat_callback);

            string req_str = "";
            if (ordersRequest.Start(new AsyncCallback(OrdersRespCallback), ref req_str) == false)
            {
                ordersRequest.completed = true;

                SendError(req_str);
            }

            return RES_OK;
        }
        /// <summary>
        /// Stops every price stream, whatever account and Symbols are passed. Entries stay in
        /// ratesRequests, and an exception from one Stop does not keep the others from stopping.
        /// </summary>
        public int UnsubscribeSymbolRT(string account, string Symbols)
        {
            if (ratesRequests != null)
            {
                foreach (RatesRequestState myRequestState in ratesRequests.Values)
                {
                    try
                    {
                        myRequestState.Stop();
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }

            return RES_OK;
        }

        /// <summary>
        /// Stops the single transaction stream, if one was ever subscribed; the state object is
        /// kept.
        /// </summary>
        public int UnsubscribeOrders()
        {
            if (ordersRequest != null)
            {
                ordersRequest.Stop();
            }

            return RES_OK;
        }
        /// <summary>
        /// First stage of the transaction stream, like RatesRespCallback. Here any failure is only
        /// reported through SendError, with no reconnect heartbeat.
        /// </summary>
        private void OrdersRespCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                OrdersListenerState myRequestState = (OrdersListenerState)asynchronousResult.AsyncState;
                // End the Asynchronous response.
                HttpWebRequest myRequest = myRequestState.request;
                myRequestState.response = (HttpWebResponse)myRequest.EndGetResponse(asynchronousResult);
                // Read the response into a Stream object.
                Stream responseStream = myRequestState.response.GetResponseStream();
                myRequestState.responseStream = responseStream;
                responseStream.BeginRead(myRequestState.bufferRead, 0, RequestState.BUFFER_SIZE, new AsyncCallback(OrdersReadCallBack), myRequestState);
            }
            catch (WebException ex)
            {
                SendError(ex);
            }
            catch (Exception ex)
            {
                SendError(ex);
            }
        }
        /// <summary>
        /// Transaction counterpart of SetOrderInfo. It picks the slot on tr from the runtime class
        /// of _tr; the first matching check wins, and an unmatched object leaves tr unchanged.
        /// </summary>
        private static void SetTransInfo<T>(Transaction_v2 tr, T _tr)
        {
            if (_tr is MarketOrderTransaction_v2)
            {
                tr.market_order_trans = _tr as MarketOrderTransaction_v2;
            }
            else if (_tr is MarketOrderRejectTransaction_v2)
            {
                tr.market_order_reject_trans = _tr as MarketOrderRejectTransaction_v2;
            }
            else if (_tr is LimitOrderTransaction_v2)
            {
                tr.limit_order_trans = _tr as LimitOrderTransaction_v2;
            }
            else if (_tr is LimitOrderRejectTransaction_v2)
            {
                tr.limit_order_reject_trans = _tr as LimitOrderRejectTransaction_v2;
            }
            else if (_tr is StopOrderTransaction_v2)
            {
                tr.stop_order_trans = _tr as StopOrderTransaction_v2;
            }
            else if (_tr is StopOrderRejectTransaction_v2)
            {
                tr.stop_order_reject_trans = _tr as StopOrderRejectTransaction_v2;
            }
            else if (_tr is OrderFillTransaction_v2)
            {
                tr.order_fill_trans = _tr as OrderFillTransaction_v2;
            }
            else if (_tr is OrderCancelTransaction_v2)
            {
                tr.order_cancel_trans = _tr as OrderCancelTransaction_v2;
            }
            else if (_tr is OrderCancelRejectTransaction_v2)
            {
                tr.order_cancel_reject_trans = _tr as OrderCancelRejectTransaction_v2;
            }
            else if (_tr is OrderClientExtensionsModifyTransaction_v2)
            {
                tr.order_client_extensions_modify_trans = _tr as OrderClientExtensionsModifyTransaction_v2;
            }
        }
        /// <summary>
        /// Reparses one stream line as the transaction class named by transaction.type, with
        /// OrderTransactionConverter registered, and stores it in the matching slot.
        /// "MARKET_IF_TOUCHED_ORDER" shares LimitOrderTransaction_v2. Any other type returns false,
        /// and OrdersReadCallBack then drops that transaction. A parse error is thrown to the
        /// caller.
        /// </summary>
        private bool ParseTransInfo(string responseString, ref Transaction_v2 transaction)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.RegisterConverters(new JavaScriptConverter[] { new OrderTransactionConverter() });

            if("MARKET_ORDER" == transaction.type)
            {
                transaction.market_order_trans = serializer.Deserialize<MarketOrderTransaction_v2>(responseString);

                return true;
            }
            else if ("MARKET_ORDER_REJECT" == transaction.type)
            {
                transaction.market_order_reject_trans = serializer.Deserialize<MarketOrderRejectTransaction_v2>(responseString);

                return true;
            }
            else if ("LIMIT_ORDER" == transaction.type || "MARKET_IF_TOUCHED_ORDER" == transaction.type)
            {
                transaction.limit_order_trans = serializer.Deserialize<LimitOrderTransaction_v2>(responseString);

                return true;
            }
            else if ("LIMIT_ORDER_REJECT" == transaction.type)
            {
                transaction.limit_order_reject_trans = serializer.Deserialize<LimitOrderRejectTransaction_v2>(responseString);

                return true;
            }
            else if ("STOP_ORDER" == transaction.type)
            {
                transaction.stop_order_trans = serializer.Deserialize<StopOrderTransaction_v2>(responseString);

                return true;
            }
            else if ("STOP_ORDER_REJECT" == transaction.type)
            {
                transaction.stop_order_reject_trans = serializer.Deserialize<StopOrderRejectTransaction_v2>(responseString);

                return true;
            }
            else if ("ORDER_FILL" == transaction.type)
            {
                transaction.order_fill_trans = serializer.Deserialize<OrderFillTransaction_v2>(responseString);

                return true;
            }
            else if ("ORDER_CANCEL" == transaction.type)
            {
                transaction.order_cancel_trans = serializer.Deserialize<OrderCancelTransaction_v2>(responseString);

                return true;
            }
            else if ("ORDER_CANCEL_REJECT" == transaction.type)
            {
                transaction.order_cancel_reject_trans = serializer.Deserialize<OrderCancelRejectTransaction_v2>(responseString);

                return true;
            }
            else if ("ORDER_CLIENT_EXTENSIONS_MODIFY" == transaction.type)
            {
                transaction.order_client_extensions_modify_trans = serializer.Deserialize<OrderClientExtensionsModifyTransaction_v2>(responseString);

                return true;
            }

            return false;
        }
        /// <summary>
        /// Read loop of the transaction stream. Each chunk is decoded, joined to the saved
        /// fragment, logged in full, and split on "\r\n" (the price stream splits on "\n"). Each
        /// line with id 0 is turned into a heartbeat. Other lines go through ParseTransInfo, and
        /// the parsed transactions of the chunk are delivered together.
        /// </summary>
        private void OrdersReadCallBack(IAsyncResult asyncResult)
        {
            try
            {
                OrdersListenerState myRequestState = (OrdersListenerState)asyncResult.AsyncState;
                Stream responseStream = myRequestState.responseStream;

                if (responseStream == null)
                {
                    return;
                }

                int read = responseStream.EndRead(asyncResult);
                if (read > 0)
                {
                    string sData = Encoding.ASCII.GetString(myRequestState.bufferRead, 0, read);

                    if (myRequestState.prev_str.Length > 0)
                    {
                        sData = myRequestState.prev_str + sData;
                        myRequestState.prev_str = "";
                    }

                    Log(sData);

                    string[] delimiterChars = { "\r\n" };
                    string[] words = sData.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

                    JavaScriptSerializer serializer = new JavaScriptSerializer();

                    List<Transaction_v2> translist = new List<Transaction_v2>();

                    foreach (string _w in words)
                    {
                        Transaction_v2 tr = new Transaction_v2();
                        
                        try
                        {
                            tr = serializer.Deserialize<Transaction_v2>(_w);
                        }
                        catch (Exception ex)
                        {
                            // A line that fails to parse is taken as cut off by the chunk boundary
                            // and is placed in front of the next chunk; a later failing line in
                            // the same chunk overwrites it.
                            myRequestState.prev_str = _w;
                        }
                        
                        if (tr != null)
                        {
                            // A parsed line without an id has id 0; such lines are treated as
                            // heartbeats, and their lastTransactionID and time are copied into the
                            // heartbeat.
                            if (tr.id == 0)
                            {
                                Heartbeat hb = null;

                                try
                                {
                                    TransactionHeartbeat_v2 trh = serializer.Deserialize<TransactionHeartbeat_v2>(_w);

                                    hb = new Heartbeat();
                                    hb.heartbeat.account = myRequestState.account_id;
                                    hb.heartbeat.last_trans_id = trh.lastTransactionID;
                                    hb.heartbeat.time = trh.time;

                                    hb.need_reconnect = false;
                                }
                                catch (Exception ex)
                                {
                                }

                                myRequestState.hbit_callback(hb);

                                hb = null;
                                continue;
                            }
                            else
                            {
                                if(ParseTransInfo(_w, ref tr))
                                {
                                    translist.Add(tr);
                                }
                            }
                        }
                    }

                    if(translist.Count > 0)
                    {
                        myRequestState.trans_callback(translist);
                    }

                    // The next read is queued only after this chunk's callbacks return, so a slow
                    // transaction callback delays reading the stream.
                    responseStream.BeginRead(myRequestState.bufferRead, 0, RequestState.BUFFER_SIZE, new AsyncCallback(OrdersReadCallBack), myRequestState);
                }
                else
                {
                    // At end of stream the stream is closed and cleared and an error string is
                    // sent. Unlike the price stream, no reconnect heartbeat is sent, and a read
                    // completing later returns at the null check.
                    SendError("!!OrdersReadCallBack 0");

                    myRequestState.responseStream.Close();
                    myRequestState.responseStream = null;
                }
            }
            catch(WebException ex)
            {
                SendError(ex);
            }
            catch (Exception ex)
            {
                SendError(ex);
            }
        }
        /// <summary>
        /// All three SendError overloads report code -1 with a message; nothing is sent while no
        /// error callback is subscribed.
        /// </summary>
        private static void SendError(WebException e)
        {
            if (errCallback != null)
            {
                errCallback(-1, e.Message);
            }
        }
        private static void SendError(Exception e)
        {
            if (errCallback != null)
            {
                errCallback(-1, e.Message);
            }
        }
        private static void SendError(string e)
        {
            if (errCallback != null)
            {
                errCallback(-1, e);
            }
        }
        /// <summary>
        /// Forwards text to the log callback, or drops it when none is subscribed.
        /// </summary>
        public static void Log(string txt)
        {
            if (logCallback != null)
            {
                logCallback(txt);
            }
        }
        /// <summary>
        /// Adds the server's errorMessage, read from the error response body by GetWebErrorText, to
        /// the status and message of the exception.
        /// </summary>
        public static void Log(string method, WebException e)
        {
            if (e != null)
            {
                Log(method + " WebException Status= " + e.Status.ToString() + " Message= " + (e.Message != null ? e.Message : "") + " errText= " + GetWebErrorText(e));
            }
        }
        public static void Log(string method, Exception e)
        {
            if(e != null)
            {
                Log(method + " Exception Message= " + (e.Message != null ? e.Message : ""));
            }
        }
        /// <summary>
        /// First stage of a candle request. It reports AsyncCompleted, ends GetResponse, and queues
        /// the first read into bufferRead. A failure reports Aborted with the request id; if the
        /// cast of AsyncState failed, id and callback come from INVALID_HT_REQUEST.
        /// </summary>
        private void CandlesRespCallback(IAsyncResult asynchronousResult)
        {
            HistoryRequestState myRequestState = RestApi20.Rest20.INVALID_HT_REQUEST;
            try
            {
                myRequestState = (HistoryRequestState)asynchronousResult.AsyncState;

                // Inside a completion callback the IAsyncResult is already complete, so
                // AsyncCompleted is normally reported before the response is even ended.
                if (asynchronousResult.IsCompleted)
                {
                    if (myRequestState.callback != null)
                    {
                        myRequestState.callback(myRequestState.id, null, null, EHistoryRequestStatus.AsyncCompleted);
                    }
                }

                HttpWebRequest myRequest = myRequestState.request;
                myRequestState.response = (HttpWebResponse)myRequest.EndGetResponse(asynchronousResult);
                Stream responseStream = myRequestState.response.GetResponseStream();
                myRequestState.responseStream = responseStream;
                responseStream.BeginRead(myRequestState.bufferRead, 0, RequestState.BUFFER_SIZE, new AsyncCallback(CandlesReadCallBack), myRequestState);
            }
            catch (WebException ex)
            {
                Log("HT request error " + ex.Message + ", " + GetWebErrorText(ex) + " ID= " + myRequestState.id);

                if (myRequestState.callback != null)
                {
                    myRequestState.callback(myRequestState.id, null, null, EHistoryRequestStatus.Aborted);
                }
            }
            catch(Exception ex)
            {
                Log("HT request error " + ex.Message + " ID= " + myRequestState.id);

                if (myRequestState.callback != null)
                {
                    myRequestState.callback(myRequestState.id, null, null, EHistoryRequestStatus.Aborted);
                }
            }
        }
        /// <summary>
        /// Shifts a daily candle's time by 2 minutes plus a number of hours chosen by symbol, then
        /// by dailyAlignment. The three listed index symbols get 2 hours whatever the alignment.
        /// Alignment 16 gets 18 hours and alignment 22 gets 2 hours; any other alignment gets 22
        /// hours. For example, with alignment 16 a candle at 00:00 becomes 18:02 the same day. With
        /// alignment 22, a candle at 22:00 becomes 00:02 the next day.
        /// </summary>
        private static DateTime CorrectDayTime(string symbol, DateTime dt, int dailyAlignment, int alignmentTimezone)
        {
            dt = dt.AddMinutes(2.0);

            if ((symbol == "AU200_AUD") || (symbol == "HK33_HKD") || (symbol == "SG30_SGD"))
            {
                dt = dt.AddHours(2);
            }
            else
                if (dailyAlignment == 16)
            {
                dt = dt.AddHours(18);
            }
            else
                    if (dailyAlignment == 22)
            {
                dt = dt.AddHours(2);
            }
            else
            {
                dt = dt.AddHours(22);
            }

            return dt;
        }
        /// <summary>
        /// Read loop of a candle request. Chunks are appended to requestData until a read returns
        /// 0, and only then is the whole body parsed. The candles are split into mid candles and
        /// ask/bid candles, their times are adjusted for M1 and D, and the callback receives both
        /// lists with Complete before the state is stopped.
        /// </summary>
        private void CandlesReadCallBack(IAsyncResult asyncResult)
        {
            HistoryRequestState myRequestState = RestApi20.Rest20.INVALID_HT_REQUEST;
            try
            {
                myRequestState = (HistoryRequestState)asyncResult.AsyncState;
                Stream responseStream = myRequestState.responseStream;

                if(responseStream == null) { return; }

                int read = responseStream.EndRead(asyncResult);

                // Only daily requests log their read sizes, along with the per-candle lines
                // further down.
                if (myRequestState.granularity == "D")
                {
                    Log("read " + read + " bytes for id= " + myRequestState.id);
                }

                if (read > 0)
                {
                    myRequestState.requestData.Append(Encoding.ASCII.GetString(myRequestState.bufferRead, 0, read));

                    responseStream.BeginRead(myRequestState.bufferRead, 0, RequestState.BUFFER_SIZE, new AsyncCallback(CandlesReadCallBack), myRequestState);
                }
                else
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();

                    List<CandleTrade> trade_candles = new List<CandleTrade>();                    
                    List<CandleAskBid> ask_bid_candles = new List<CandleAskBid>();

                    Candles_v2 candles_resp = null;
                    try
                    {
                        string sData = myRequestState.requestData.ToString();
                        // The replacement is plain text, so every "Inf" in the body becomes "0"
                        // before parsing, not only values that are infinite.
                        sData = sData.Replace("Inf", "0");

                        candles_resp = serializer.Deserialize<Candles_v2>(sData);
                    }
                    catch (Exception ex)
                    {
                    }


                    // If the parse failed, both lists stay empty and Complete is still reported
                    // with them.
                    if (candles_resp != null)
                    {
                        if (candles_resp.candles.Count > 0)
                        {
                            foreach (Candlestick_v2 cs in candles_resp.candles)
                            {
                                // A candle with mid prices goes into the trade list, and one with
                                // ask or bid prices into the ask/bid list; a candle carrying both
                                // is added to both. complete is always set true whatever the
                                // server sent.
                                if (cs.mid != null)
                                {
                                    CandleTrade trade_candle = new CandleTrade();
                                    trade_candle.time = cs.time;
                                    // Prices come as strings in invariant format, "1.2345" for
                                    // example. Parsing with the current culture would misread the
                                    // decimal point on comma-decimal locales. A bad value throws,
                                    // and the request is then stopped and reported Aborted.
                                    trade_candle.openMid = Double.Parse(cs.mid.o, System.Globalization.CultureInfo.InvariantCulture);
                                    trade_candle.highMid = Double.Parse(cs.mid.h, System.Globalization.CultureInfo.InvariantCulture);
                                    trade_candle.lowMid = Double.Parse(cs.mid.l, System.Globalization.CultureInfo.InvariantCulture);
                                    trade_candle.closeMid = Double.Parse(cs.mid.c, System.Globalization.CultureInfo.InvariantCulture);
                                    trade_candle.volume = cs.volume;
                                    trade_candle.complete = true;

                                    trade_candles.Add(trade_candle);
                                }

                                if (cs.ask != null || cs.bid != null)
                                {
                                    CandleAskBid ask_bid_candle = new CandleAskBid();
                                    ask_bid_candle.time = cs.time;

                                    if (cs.ask != null)
                                    {
                                        ask_bid_candle.openAsk = Double.Parse(cs.ask.o, System.Globalization.CultureInfo.InvariantCulture);
                                        ask_bid_candle.highAsk = Double.Parse(cs.ask.h, System.Globalization.CultureInfo.InvariantCulture);
                                        ask_bid_candle.lowAsk = Double.Parse(cs.ask.l, System.Globalization.CultureInfo.InvariantCulture);
                                        ask_bid_candle.closeAsk = Double.Parse(cs.ask.c, System.Globalization.CultureInfo.InvariantCulture);
                                    }

                                    if (cs.bid != null)
                                    {
                                        ask_bid_candle.openBid = Double.Parse(cs.bid.o, System.Globalization.CultureInfo.InvariantCulture);
                                        ask_bid_candle.highBid = Double.Parse(cs.bid.h, System.Globalization.CultureInfo.InvariantCulture);
                                        ask_bid_candle.lowBid = Double.Parse(cs.bid.l, System.Globalization.CultureInfo.InvariantCulture);
                                        ask_bid_candle.closeBid = Double.Parse(cs.bid.c, System.Globalization.CultureInfo.InvariantCulture);
                                    }

                                    ask_bid_candle.volume = cs.volume;
                                    ask_bid_candle.complete = true;

                                    ask_bid_candles.Add(ask_bid_candle);
                                }
                            }
                        }
                    }

                    // M1 times move forward one minute, so a candle stamped 10:00 is reported as
                    // 10:01. Daily times go through CorrectDayTime, and all other granularities
                    // are left as parsed.
                    if(myRequestState.granularity == "M1")
                    {
                        for(int i = 0; i < trade_candles.Count; i++)
                        {
                            trade_candles[i].time = trade_candles[i].time.AddMinutes(1.0);
                        }
                        for (int i = 0; i < ask_bid_candles.Count; i++)
                        {
                            ask_bid_candles[i].time = ask_bid_candles[i].time.AddMinutes(1.0);
                        }
                    }
                    else
                        if (myRequestState.granularity == "D")
                    {
                        for (int i = 0; i < trade_candles.Count; i++)
                        {
                            Log("time= " + trade_candles[i].time + " o= " + trade_candles[i].openMid + " h= " + trade_candles[i].highMid + " l= " + trade_candles[i].lowMid + " c= " + trade_candles[i].closeMid + " vol= " + trade_candles[i].volume);

                            trade_candles[i].time = CorrectDayTime(
                                    myRequestState.symbol,
                                    trade_candles[i].time,
                                    myRequestState.dailyAlignment, myRequestState.alignmentTimezone);
                        }
                        for (int i = 0; i < ask_bid_candles.Count; i++)
                        {
                            Log("timeAB= " + ask_bid_candles[i].time + " o= " + ask_bid_candles[i].openAsk + " h= " + ask_bid_candles[i].highAsk + " l= " + ask_bid_candles[i].lowAsk + " c= " + ask_bid_candles[i].closeAsk + " vol= " + ask_bid_candles[i].volume);

                            ask_bid_candles[i].time = CorrectDayTime(
                                    myRequestState.symbol,
                                    ask_bid_candles[i].time,
                                    myRequestState.dailyAlignment, myRequestState.alignmentTimezone);
                        }
                    }

                    // The callback is not null-checked on this path. If it throws, the catch below
                    // calls Stop again and reports Aborted for the same id after Complete was
                    // already attempted.
                    myRequestState.callback(myRequestState.id, trade_candles, ask_bid_candles, EHistoryRequestStatus.Complete);

                    myRequestState.Stop();
                }
            }
            catch (WebException ex)
            {
                myRequestState.Stop();

                if (myRequestState.callback != null)
                {
                    myRequestState.callback(myRequestState.id, null, null, EHistoryRequestStatus.Aborted);
                }
            }
            catch (Exception ex)
            {
                myRequestState.Stop();

                if (myRequestState.callback != null)
                {
                    myRequestState.callback(myRequestState.id, null, null, EHistoryRequestStatus.Aborted);
                }
            }
        }

        /// <summary>
        /// Prepares one candle request without sending it. It creates a state, stores it in
        /// htRequests under id (a repeated id replaces the entry), and builds a GET with price
        /// format, granularity, end time, a fixed count of 500 and smoothing off. It accepts gzip,
        /// sets a 3-minute timeout and connects without a proxy. Exceptions are swallowed into
        /// RES_FAIL.
        /// </summary>
        private static int AdviseHistory(int id, string curPair, string accountid, string granularity, DateTime start, DateTime finish, string candle_fmt, int dailyAlignment, int alignmentTimezone, HistoryCallback callback)
        {
            int res = RES_FAIL;

            try
            {
                HistoryRequestState myRequestState = new HistoryRequestState();
                myRequestState.dailyAlignment = dailyAlignment;
                myRequestState.alignmentTimezone = alignmentTimezone;
                myRequestState.callback = callback;

                htRequests[id] = myRequestState;

                string from_str = GetDateStr(start);
                string to_str = GetDateStr(finish);
                string baseURLrequest = RestApi20.Rest20.GetTradingServerURL() + "v3/instruments/" + curPair + "/candles?price=" + candle_fmt +
                        "&granularity=" + granularity + "&to=" + to_str + "&count=500&smooth=False";

                // Daily requests add dailyAlignment, and alignmentTimezone is mapped to a zone
                // name only for 0, 1, -5 and -6; any other value sends no zone. For example,
                // alignment 17 with timezone -5 adds
                // "&dailyAlignment=17&alignmentTimezone=America/New_York".
                if (granularity == "D")
                {
                    baseURLrequest += "&dailyAlignment=" + dailyAlignment;

                    if (alignmentTimezone == 0)
                    {
                        baseURLrequest += "&alignmentTimezone=Etc/GMT";
                    }
                    else
                    if (alignmentTimezone == 1)
                    {
                        baseURLrequest += "&alignmentTimezone=Europe/Berlin";
                    }
                    else
                    if(alignmentTimezone == -5)
                    {
                        baseURLrequest += "&alignmentTimezone=America/New_York";
                    }
                    else
                    if (alignmentTimezone == -6)
                    {
                        baseURLrequest += "&alignmentTimezone=US/Central";
                    }

                    Log("DAILY_HT_REQ: " + baseURLrequest);
                }

                HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(baseURLrequest);
                myRequest.Proxy = System.Net.GlobalProxySelection.GetEmptyWebProxy();
                myRequest.Method = "GET";
                myRequest.Accept = "*/*";
                myRequest.AutomaticDecompression = DecompressionMethods.GZip;
                myRequest.Timeout = 180000;                             // 3 min
                Set_HTTP_Header(ref myRequest);
                myRequest.KeepAlive = true;

                myRequestState.id = id;                
                myRequestState.symbol = curPair;
                myRequestState.start = start;
                myRequestState.end = finish;
                myRequestState.granularity = granularity;
                myRequestState.candle_fmt = candle_fmt;
                myRequestState.GetKey();
                myRequestState.request_str = baseURLrequest;
                myRequestState.request = myRequest;

                res = RES_OK;
            }
            catch (WebException ex)
            {
            }
            catch (Exception ex)
            {
            }

            return res;
        }
        /// <summary>
        /// Replaces any earlier error callback; passing null turns error reporting off.
        /// </summary>
        public int SubscribeErrors(ErrorCallback callback)
        {
            errCallback = callback;

            return RES_OK;
        }
        /// <summary>
        /// Replaces any earlier log callback; passing null turns logging off.
        /// </summary>
        public int SubscribeLogs(LogCallback callback)
        {
            logCallback = callback;

            return RES_OK;
        }
        /// <summary>
        /// Creates both history tables on first use, prepares the request through AdviseHistory,
        /// and starts it with CandlesRespCallback. Results come back through callback keyed by id.
        /// A failed Start marks the state completed and reports req_str, and the method always
        /// returns RES_OK.
        /// </summary>
        public int SubscribeSymbolHT(int id, string curPair, string accountid, string granularity, DateTime start, DateTime finish, string candle_fmt, int dailyAlignment, int alignmentTimezone, HistoryCallback callback)
        {
            if (htRequests == null)
            {
                htRequests = new Hashtable();
            }
            if (htCompletedRequests == null)
            {
                htCompletedRequests = new Dictionary<int, DateTime>();
            }

            AdviseHistory(id, curPair, accountid, granularity, start, finish, candle_fmt, dailyAlignment, alignmentTimezone, callback);

            HistoryRequestState myRequestState = (HistoryRequestState)htRequests[id];

            string req_str = "";
            if (myRequestState.Start(new AsyncCallback(CandlesRespCallback), ref req_str) == false)
            {
                myRequestState.completed = true;

                SendError(req_str);
            }

            return RES_OK;
        }
        /// <summary>
        /// Stops the request, then removes its completion stamp (under the table lock) and its
        /// entry. Any exception, including the one thrown when no history request was ever made and
        /// htRequests is still null, is swallowed, and RES_OK is returned.
        /// </summary>
        public int UnsubscribeSymbolHT(int id)
        {
            try
            {
                Log("UnsubscribeSymbolHT id= " + id);

                if (htRequests.ContainsKey(id))
                {
                    Log("UnsubscribeSymbolHT Start id= " + id);

                    HistoryRequestState myRequestState = (HistoryRequestState)htRequests[id];
                    myRequestState.Stop();
                    Log("UnsubscribeSymbolHT Stop");

                    lock (htCompletedRequests)
                    {
                        htCompletedRequests.Remove(id);
                    }
                    htRequests.Remove(id);
                    
                    Log("UnsubscribeSymbolHT Finish id= " + id);
                }
            }
            catch (WebException ex)
            {

            }
            catch (Exception ex)
            {

            }

            return RES_OK;
        }

        /// <summary>
        /// First stage of one account refresh part; T names the class the body will be parsed into.
        /// The completion stamp is taken under the lock as soon as this callback runs, before the
        /// response is even ended. Failures are swallowed, so no callback reaches the caller for
        /// that part.
        /// </summary>
        private void AccountDetailsRespCallback<T>(IAsyncResult asynchronousResult)
        {
            AccountState myRequestState = null;
            try
            {
                myRequestState = (AccountState)asynchronousResult.AsyncState;

                if (asynchronousResult.IsCompleted)
                {
                    // A null id is skipped because a Dictionary key cannot be null.
                    if (myRequestState.id != null)
                    {
                        lock (accsCompletedRequests)
                        {
                            accsCompletedRequests[myRequestState.id] = DateTime.UtcNow;
                        }
                    }
                }

                HttpWebRequest myRequest = myRequestState.request;
                myRequestState.response = (HttpWebResponse)myRequest.EndGetResponse(asynchronousResult);
                Stream responseStream = myRequestState.response.GetResponseStream();
                myRequestState.responseStream = responseStream;
                responseStream.BeginRead(myRequestState.bufferRead, 0, RequestState.BUFFER_SIZE, new AsyncCallback(AccountDetailsReadCallBack<T>), myRequestState);
            }
            catch (WebException ex)
            {

            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Read loop of an account refresh part. Chunks accumulate until a read returns 0. The body
        /// is then parsed as T, with position keys renamed first when T is PositionsResponse_v2,
        /// and handed to UpdateAccountDetails before this part is stopped. Errors are swallowed
        /// without a callback.
        /// </summary>
        private void AccountDetailsReadCallBack<T>(IAsyncResult asyncResult)
        {
            try
            {
                AccountState myRequestState = (AccountState)asyncResult.AsyncState;
                Stream responseStream = myRequestState.responseStream;

                if (responseStream == null) { return; }

                int read = responseStream.EndRead(asyncResult);

                if (read > 0)
                {
                    myRequestState.requestData.Append(Encoding.ASCII.GetString(myRequestState.bufferRead, 0, read));

                    responseStream.BeginRead(myRequestState.bufferRead, 0, RequestState.BUFFER_SIZE, new AsyncCallback(AccountDetailsReadCallBack<T>), myRequestState);
                }
                else
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    T acc_resp = default(T);

                    string sData = myRequestState.requestData.ToString();
                    try
                    {
                        if(typeof(T) == typeof(PositionsResponse_v2))
                        {
                            sData = ConvertPosAttrs(sData);
                        }

                        acc_resp = serializer.Deserialize<T>(sData);
                    }
                    catch (Exception ex)
                    {
                    }

                    // The entry is looked up by id when the data arrives, so if UpdateAccount has
                    // replaced it meanwhile, the newer entry's callbacks receive this result. If
                    // the entry was purged or cleared, nothing is delivered and the part is not
                    // stopped here.
                    if (accsRequests.ContainsKey(myRequestState.id))
                    {
                        AccountDetailsState ac_state = (AccountDetailsState)accsRequests[myRequestState.id];
                        UpdateAccountDetails<T>(myRequestState.id, ref ac_state, acc_resp, sData);

                        myRequestState.Stop();
                    }
                }
            }
            catch (WebException ex)
            {

            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Dispatches on the runtime class of data, so a null result from a failed parse matches no
        /// branch and no callback runs. Transactions are first given their typed details through
        /// the ExtendTransForType passes; each callback is skipped when not set.
        /// </summary>
        private void UpdateAccountDetails<T>(string id, ref AccountDetailsState acc_state, T data, string sData)
        {
            if (data is AccountResponse_v2)
            {
                if (acc_state.account_callbacks.account_details_callback != null)
                {
                    acc_state.account_callbacks.account_details_callback(id, data as AccountResponse_v2);
                }
            }
            else
            if (data is PositionsResponse_v2)
            {
                if (acc_state.account_callbacks.account_positions_callback != null)
                {
                    acc_state.account_callbacks.account_positions_callback(id, data as PositionsResponse_v2);
                }
            }
            else
            if (data is TransactionsResponse_v2)
            {
                TransactionsResponse_v2 trans_resp = data as TransactionsResponse_v2;

                ExtendTransForType<MarketOrderTransaction_v2>(trans_resp, "MARKET_ORDER", sData);
                ExtendTransForType<MarketOrderRejectTransaction_v2>(trans_resp, "MARKET_ORDER_REJECT", sData);
                ExtendTransForType<LimitOrderTransaction_v2>(trans_resp, "LIMIT_ORDER", sData);
                ExtendTransForType<LimitOrderRejectTransaction_v2>(trans_resp, "LIMIT_ORDER_REJECT", sData);
                ExtendTransForType<StopOrderTransaction_v2>(trans_resp, "STOP_ORDER", sData);
                ExtendTransForType<StopOrderRejectTransaction_v2>(trans_resp, "STOP_ORDER_REJECT", sData);
                ExtendTransForType<OrderCancelTransaction_v2>(trans_resp, "ORDER_CANCEL", sData);
                ExtendTransForType<OrderCancelRejectTransaction_v2>(trans_resp, "ORDER_CANCEL_REJECT", sData);
                ExtendTransForType<OrderFillTransaction_v2>(trans_resp, "ORDER_FILL", sData);
                // Market-if-touched transactions share the LimitOrderTransaction_v2 shape, as in
                // ParseTransInfo.
                ExtendTransForType<LimitOrderTransaction_v2>(trans_resp, "MARKET_IF_TOUCHED_ORDER", sData);
                ExtendTransForType<OrderClientExtensionsModifyTransaction_v2>(trans_resp, "ORDER_CLIENT_EXTENSIONS_MODIFY", sData);

                if (acc_state.account_callbacks.account_transactions_callback != null)
                {
                    acc_state.account_callbacks.account_transactions_callback(id, trans_resp);
                }
            }
        }
        /// <summary>
        /// Transaction counterpart of ExtendOrderForType. It reparses sData as a list of T with
        /// OrderTransactionConverter and attaches each entry of type ttype to the transaction with
        /// the same id by a linear scan. A parse failure throws up to AccountDetailsReadCallBack,
        /// whose catch then skips both the callback and Stop.
        /// </summary>
        private static void ExtendTransForType<T>(TransactionsResponse_v2 trans_resp, string ttype, string sData)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.RegisterConverters(new JavaScriptConverter[] { new OrderTransactionConverter() });

            TypeTransactionsResponse_v2<T> specific_transactions_resp = serializer.Deserialize<TypeTransactionsResponse_v2<T>>(sData);

            foreach (T _tr in specific_transactions_resp.transactions)
            {
                if ((_tr as OrderTransactionSpecifier).type == ttype)
                {
                    foreach (Transaction_v2 tr in trans_resp.transactions)
                    {
                        if ((_tr as OrderTransactionSpecifier).id == tr.id)
                        {
                            SetTransInfo<T>(tr, _tr);

                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Stops whatever the given part was doing, then builds a fresh GET for req_str with gzip,
        /// a 15-second timeout and no proxy, and stores it in the state without sending it.
        /// Exceptions are swallowed into RES_FAIL.
        /// </summary>
        private static int AdviseAccount(ref AccountState account_state, string req_str)
        {
            int res = RES_FAIL;

            try
            {
                account_state.Stop();

                HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(req_str);
                myRequest.Proxy = System.Net.GlobalProxySelection.GetEmptyWebProxy();
                myRequest.Method = "GET";
                myRequest.Accept = "*/*";
                myRequest.AutomaticDecompression = DecompressionMethods.GZip;
                myRequest.Timeout = 15000;                    // 15 sec
                Set_HTTP_Header(ref myRequest);
                myRequest.KeepAlive = true;

                account_state.request_str = req_str;
                account_state.request = myRequest;

                res = RES_OK;
            }
            catch (WebException ex)
            {
            }
            catch (Exception ex)
            {
            }

            return res;
        }
        /// <summary>
        /// Restarts the refresh for one account. Any earlier state for the id is stopped and
        /// replaced by a new AccountDetailsState, and its old completion stamp is cleared. The
        /// method builds a request for each part the new state asks for, details, positions and
        /// transactions since trans_id, then starts each needed part with a Resp callback typed for
        /// that part. Unlike the other subscriptions, a failed Start only marks that part completed
        /// and reports no error. RES_OK is always returned.
        /// </summary>
        public int UpdateAccount(string id, long trans_id, AccountCallbacks account_callbacks)
        {
            if (accsRequests == null)
            {
                accsRequests = new Hashtable();
            }
            if(accsCompletedRequests == null)
            {
                accsCompletedRequests = new Dictionary<string, DateTime>();
            }

            if(accsRequests.ContainsKey(id))
            {
                AccountDetailsState prev_acc_state = (AccountDetailsState)accsRequests[id];
                prev_acc_state.Stop();
            }
            
            AccountDetailsState new_acc_state = new AccountDetailsState(id, trans_id, false, account_callbacks);
            accsRequests[id] = new_acc_state;
            // The new state is not completed yet, so the previous one's stamp must not expire it.
            lock (accsCompletedRequests)
            {
                accsCompletedRequests.Remove(id);
            }

            if (new_acc_state.IsNeedDetails())
            {                
                // The ref reaches the part field inside the state stored in accsRequests, so
                // AdviseAccount configures the very object that the later Start call uses.
                AdviseAccount(ref ((AccountDetailsState)accsRequests[id]).account_details_state, Rest20.GetTradingServerURL() + "v3/accounts/" + id);            
            }
            if (new_acc_state.IsNeedPositions())
            {
                AdviseAccount(ref ((AccountDetailsState)accsRequests[id]).account_positions_state, Rest20.GetTradingServerURL() + "v3/accounts/" + id + "/positions");
            }
            if (new_acc_state.IsNeedTransactions())
            {
                // With trans_id 0, no transactions-since request is built.
                if (trans_id != 0)
                {
                    AdviseAccount(ref ((AccountDetailsState)accsRequests[id]).account_transactions_state, Rest20.GetTradingServerURL() + "v3/accounts/" + id + "/transactions/sinceid?id=" + trans_id);
                }
            }

            AccountDetailsState ac_state = (AccountDetailsState)accsRequests[id];
            string req_str = "";

            if (new_acc_state.IsNeedDetails())
            {
                if (ac_state.account_details_state.Start(new AsyncCallback(AccountDetailsRespCallback<AccountResponse_v2>), ref req_str) == false)
                {
                    ac_state.account_details_state.completed = true;
                }
            }
            if (new_acc_state.IsNeedPositions())
            {
                if (ac_state.account_positions_state.Start(new AsyncCallback(AccountDetailsRespCallback<PositionsResponse_v2>), ref req_str) == false)
                {
                    ac_state.account_positions_state.completed = true;
                }
            }
            if (new_acc_state.IsNeedTransactions())
            {
                if (ac_state.account_transactions_state.Start(new AsyncCallback(AccountDetailsRespCallback<TransactionsResponse_v2>), ref req_str) == false)
                {
                    ac_state.account_transactions_state.completed = true;
                }
            }
            
            return RES_OK;
        }

        /// <summary>
        /// Polled by the caller to clean up history requests. Under the lock, it removes every
        /// completion stamp older than REQ_CLEAR_INFO_TIMEOUT together with its htRequests entry.
        /// It then stops each remaining request that reports a timeout but leaves it in the table.
        /// It returns false only when no history request was ever made.
        /// </summary>
        public bool CheckTimeotedHTRequests()
        {
            if(htRequests == null)
            {
                return false;
            }

            List<int> for_remove_compl = new List<int>();

            lock (htCompletedRequests)
            {
                // Expired ids are gathered first and removed afterwards, because a Dictionary
                // cannot be changed while its Keys are being enumerated.
                foreach(int compl_id in htCompletedRequests.Keys)
                {
                    if(htCompletedRequests[compl_id].AddSeconds(REQ_CLEAR_INFO_TIMEOUT) < DateTime.UtcNow)
                    {
                        for_remove_compl.Add(compl_id);
                    }
                }
                foreach(int for_rem in for_remove_compl)
                {
                    htCompletedRequests.Remove(for_rem);
                    htRequests.Remove(for_rem);
                }
            }

            // The ids are copied before the second loop so that the Hashtable is not enumerated
            // while timed-out requests are stopped; ContainsKey then skips any id removed in the
            // meantime.
            List<int> htids = new List<int>();

            foreach(int id in htRequests.Keys)
            {
                htids.Add(id);
            }            

            foreach(int id in htids)
            {
                if(htRequests.ContainsKey(id))
                {
                    HistoryRequestState htr = (HistoryRequestState)htRequests[id];

                    if(htr.IsTimeouted())
                    {
                        htr.Stop();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Polled per account. It first purges expired completion stamps and their entries for
        /// every account, not only for id. If the entry for id has timed out, it is stopped and
        /// UpdateAccount is called with the same id, trans_id and callbacks, which replaces it. The
        /// return value comes from account_state, which is still the state read before any restart.
        /// It returns false when there is no table or no entry for id.
        /// </summary>
        public bool CheckTimeotedAndTryUpdate(string id)
        {
            if(accsRequests == null)
            {
                return false;
            }

            if(!accsRequests.ContainsKey(id))
            {
                return false;
            }

            List<string> for_remove_compl = new List<string>();

            lock (accsCompletedRequests)
            {
                foreach (string compl_id in accsCompletedRequests.Keys)
                {
                    if (accsCompletedRequests[compl_id].AddSeconds(Rest20.REQ_CLEAR_INFO_TIMEOUT) < DateTime.UtcNow)
                    {
                        for_remove_compl.Add(compl_id);
                    }
                }
                foreach (string for_rem in for_remove_compl)
                {
                    accsCompletedRequests.Remove(for_rem);
                    accsRequests.Remove(for_rem);
                }
            }
            
            if (!accsRequests.ContainsKey(id))
            {
                return false;
            }

            AccountDetailsState account_state = (AccountDetailsState)accsRequests[id];

            if (account_state.IsTimeouted())
            {
                account_state.Stop();

                UpdateAccount(account_state.AccountID(), account_state.trans_id, account_state.account_callbacks);
            }
            
            return !account_state.IsCompleted();
        }

        /// <summary>
        /// Stops and forgets every account refresh. Completion stamps are left in place and age out
        /// in CheckTimeotedAndTryUpdate.
        /// </summary>
        public bool UnadviseAccounts()
        {
            if(accsRequests != null)
            {
                foreach(AccountDetailsState account_state in accsRequests.Values)
                {
                    account_state.Stop();
                }

                accsRequests.Clear();
            }
            
            return true;
        }

        /// <summary>
        /// Blocking GET of the account list, done directly rather than through MakeRequest. HTTP
        /// and network exceptions therefore propagate to the caller, and the request keeps the
        /// default timeout and proxy. A body that fails to parse gives an empty list.
        /// </summary>
        public static List<AccountProperties_v2> GetAllAccounts()
        {
            HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(Rest20.GetTradingServerURL() + "v3/accounts");
            myRequest.Method = "GET";
            Set_HTTP_Header(ref myRequest);

            using (WebResponse myResponse = myRequest.GetResponse())
            {
                using (StreamReader responseStream = new StreamReader(myResponse.GetResponseStream()))
                {
                    string sData = responseStream.ReadToEnd().Trim();

                    JavaScriptSerializer serializer = new JavaScriptSerializer();

                    AccountsResponse_v2 acc_resp = null;
                    try
                    {
                        acc_resp = serializer.Deserialize<AccountsResponse_v2>(sData);
                    }
                    catch (Exception ex)
                    {

                    }

                    List<AccountProperties_v2> alist = new List<AccountProperties_v2>();
                    if (acc_resp != null)
                    {
                        if (acc_resp.accounts.Count > 0)
                        {
                            alist.AddRange(acc_resp.accounts);
                        }
                    }

                    return alist;
                }
            }
        }
        /// <summary>
        /// Makes one further blocking request per account to get its full details. Accounts whose
        /// request or parse fails are left out of the result, while exceptions from GetAllAccounts
        /// propagate.
        /// </summary>
        public static List<Account_v2> GetAccountList()
        {
            List<Account_v2> res = new List<Account_v2>();

            List<AccountProperties_v2> accs = GetAllAccounts();
            foreach(AccountProperties_v2 acc in accs)
            {
                string RequestString = Rest20.GetTradingServerURL() + "v3/accounts/" + acc.id;
                string sData = MakeRequest(RequestString, "GET", null);

                JavaScriptSerializer serializer = new JavaScriptSerializer();

                AccountResponse_v2 account_resp = null;
                try
                {
                    account_resp = serializer.Deserialize<AccountResponse_v2>(sData);

                    if (account_resp != null)
                    {
                        if (account_resp.account != null)
                        {
                            res.Add(account_resp.account);
                        }
                    }
                }
                catch (Exception ex)
                {

                }
            }

            return res;
        }
        /// <summary>
        /// Reads the error response body and sends an error only when the body parses and carries
        /// errorMessage. The message combines the HTTP method, that server message, the request URL
        /// and the exception message. The caller must have checked that err.Response is set.
        /// </summary>
        private static void SendWebError(WebException err, string requestString, string method)
        {
            using (var reader = new StreamReader(err.Response.GetResponseStream(), Encoding.ASCII))
            {
                string sData = reader.ReadToEnd();
                if (sData != null)
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();

                    RequestError_v2 req_err = null;
                    try
                    {
                        req_err = serializer.Deserialize<RequestError_v2>(sData);
                    }
                    catch (Exception ex)
                    {
                    }

                    if(req_err != null)
                    {
                        if(req_err.errorMessage != null)
                        {
                            SendError("MakeRequest (" + method + ") WebException : ; Message= \"" + req_err.errorMessage + "\"; requestString= \"" + requestString + "\"; msg= \"" + (err.Message != null ? err.Message : "") + "\"");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the server's errorMessage from the error body, or "" when there is no response,
        /// the body does not parse, or the field is absent.
        /// </summary>
        public static string GetWebErrorText(WebException err)
        {
            string res = "";

            if (err.Response == null)
            {
                return "";
            }

            using (var reader = new StreamReader(err.Response.GetResponseStream(), Encoding.ASCII))
            {
                string sData = reader.ReadToEnd();

                if (sData != null)
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();

                    RequestError_v2 req_err = null;
                    try
                    {
                        req_err = serializer.Deserialize<RequestError_v2>(sData);
                    }
                    catch (Exception ex)
                    {
                    }

                    if (req_err != null)
                    {
                        if (req_err.errorMessage != null)
                        {
                            res = req_err.errorMessage;
                        }
                    }
                }
            }

            return res;
        }
        /// <summary>
        /// Blocking request used by all the synchronous calls. It returns the trimmed body on
        /// success and "" on any failure, which callers check for. HTTP errors with a response body
        /// are reported through SendWebError; other exceptions are swallowed silently. The timeout
        /// is 30 seconds.
        /// </summary>
        private static string MakeRequest(string requestString, string method, string postData)
        {
            string res = "";

            bInMakeRequest = true;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestString);

                Set_HTTP_Header(ref request);
                request.KeepAlive = true;
                request.Method = method;
                request.Timeout = 30000;

                // A body is written for POST and PATCH always, and for PUT only when postData is
                // given; a PUT without one says so with a zero length, which Mono leaves out. A
                // POST with null postData throws inside GetBytes and ends up returning "".
                if (method == "PUT" && postData == null)
                {
                    request.ContentLength = 0;
                }
                if (method == "POST" || method == "PATCH" || (method == "PUT" && postData != null))
                {
                    byte[] byteData = UTF8Encoding.UTF8.GetBytes(postData);
                    request.ContentType = "application/json";
                    request.ContentLength = byteData.Length;

                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(byteData, 0, byteData.Length);
                        stream.Close();
                    }
                }

                // GetResponse throws a WebException for non-success status codes, so error bodies
                // are handled in the catch block below rather than returned.
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        res = reader.ReadToEnd().Trim();

                        response.Close();
                        reader.Close();
                    }
                }
            }
            catch (WebException ex1)
            {
                if (ex1.Response != null)
                {
                    SendWebError(ex1, requestString, method);
                }
            }
            catch (Exception ex2)
            {
            }

            bInMakeRequest = false;

            return res;
        }
        /// <summary>
        /// Plain text replacement, so every "long": and "short": key is renamed wherever it
        /// appears, nested objects included. For example, {"long":{"units":"10"}} becomes
        /// {"longP":{"units":"10"}}.
        /// </summary>
        private static string ConvertPosAttrs(string sData)
        {
            sData = sData.Replace("\"long\":", "\"longP\":").Replace("\"short\":", "\"shortP\":");

            return sData;
        }
        /// <summary>
        /// Stamps a history request as finished now, in UTC, so that CheckTimeotedHTRequests
        /// removes it REQ_CLEAR_INFO_TIMEOUT seconds later. Before the first SubscribeSymbolHT
        /// creates the table, the call does nothing.
        /// </summary>
        public void AddCompletedHTReq(int id)
        {
            if(htCompletedRequests != null)
            {
                lock (htCompletedRequests)
                {
                    htCompletedRequests[id] = DateTime.UtcNow;
                }
            }
        }
    }
}
