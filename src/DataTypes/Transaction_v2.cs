/*
 * Wraps one account transaction: common header fields plus one nullable property for each
 * order-related kind. GetOrder picks the first non-null kind in a fixed order and exposes it as
 * IOrderProperties. GetIntID uses that order's integer ID and otherwise falls back to the
 * transaction id folded into the int range. IsCreated and IsReplacing classify the transaction
 * from which kinds are set and, for replacements, from the text of their reason.
 */
using System;

namespace RestApi20.DataTypes
{
    public class Transaction_v2
    {
        public long id { get; set; }
        public DateTime time { get; set; }
        public long userID { get; set; }
        public string accountID { get; set; }
        public long batchID { get; set; }
        public string requestID { get; set; }
               
        public string type { get; set; }                                      // MARKET_ORDER, MARKET_ORDER_REJECT, LIMIT_ORDER, LIMIT_ORDER_REJECT, ORDER_FILL, ORDER_CANCEL, ORDER_CANCEL_REJECT, ORDER_CLIENT_EXTENSIONS_MODIFY, ORDER_CLIENT_EXTENSIONS_MODIFY_REJECT, TRADE_CLIENT_EXTENSIONS_MODIFY, TRADE_CLIENT_EXTENSIONS_MODIFY_REJECT, MARGIN_CALL_ENTER, MARGIN_CALL_EXIT, MIGRATE_POSITION_OUT, MIGRATE_POSITION_IN, DELAYED_TRADE_CLOSE

        public string instrument { get; set; }
        public MarketOrderTransaction_v2 market_order_trans { get; set; }
        public MarketOrderRejectTransaction_v2 market_order_reject_trans { get; set; }
        public LimitOrderTransaction_v2 limit_order_trans { get; set; }
        public LimitOrderRejectTransaction_v2 limit_order_reject_trans { get; set; }
        public StopOrderTransaction_v2 stop_order_trans { get; set; }
        public StopOrderRejectTransaction_v2 stop_order_reject_trans { get; set; }
        public OrderFillTransaction_v2 order_fill_trans { get; set; }
        public OrderCancelTransaction_v2 order_cancel_trans { get; set; }
        public OrderCancelRejectTransaction_v2 order_cancel_reject_trans { get; set; }
        public OrderClientExtensionsModifyTransaction_v2 order_client_extensions_modify_trans { get; set; }
        /// <summary>
        /// This check has a side effect: a null instrument is replaced by an empty string first, so
        /// later readers can use instrument without a null test. An id of 0 means not initialized.
        /// </summary>
        public bool IsInitialized()
        {
            if (instrument == null) instrument = "";
            if (0 == this.id) return (false);
            return (true);
        }
        /// <summary>
        /// Only market, limit or stop order parts count; a transaction that holds only a fill,
        /// cancel, reject or client-extension part gives false.
        /// </summary>
        public bool IsCreated()
        {
            if (null != market_order_trans || null != limit_order_trans || null != stop_order_trans) return (true);
            return (false);
        }
        /// <summary>
        /// Reports a replacement in three cases: a cancel that carries a client order ID, or a
        /// limit or stop reject that carries a client extension id, whose reason contains
        /// REQUEST_REPLACE or REPLACEMENT in any letter case. The three checks run in this order,
        /// and the first match returns true.
        /// </summary>
        public bool IsReplacing()
        {
            // OrderCancel
            if (null != order_cancel_trans && null != order_cancel_trans.clientOrderID)
            {
                if (-1 != order_cancel_trans.reason.ToUpper().IndexOf("REQUEST_REPLACE") || -1 != order_cancel_trans.reason.ToUpper().IndexOf("REPLACEMENT")) return (true);
            }
            // LimitOrderReject
            if (null != limit_order_reject_trans && null != limit_order_reject_trans.clientExtensions && null != limit_order_reject_trans.clientExtensions.id)
            {
                if (-1 != limit_order_reject_trans.reason.ToUpper().IndexOf("REQUEST_REPLACE") || -1 != limit_order_reject_trans.reason.ToUpper().IndexOf("REPLACEMENT")) return (true);
            }
            // StopOrderReject
            if (null != stop_order_reject_trans && null != stop_order_reject_trans.clientExtensions && null != stop_order_reject_trans.clientExtensions.id)
            {
                if (-1 != stop_order_reject_trans.reason.ToUpper().IndexOf("REQUEST_REPLACE") || -1 != stop_order_reject_trans.reason.ToUpper().IndexOf("REPLACEMENT")) return (true);
            }
            return (false);
        }
        public long GetID()
        {
            return (id);
        }


        /// <summary>
        /// Folds a 64-bit ID into the int range by taking the remainder by Int32.MaxValue. For
        /// example, 2147483650 gives 3, while non-negative IDs below Int32.MaxValue pass through
        /// unchanged.
        /// </summary>
        private static long GetIntID32(long BrokerID)
        {
            return (BrokerID % Int32.MaxValue);
        }

        public long GetIntID()
        {
            // An order part's own integer ID wins; only a transaction with no order part at all
            // uses its folded id.
            IOrderProperties order = GetOrder();
            if (null != order) return (order.GetIntID());
            return (GetIntID32(GetID()));
        }

        /// <summary>
        /// The order of the checks sets the priority when more than one part is set: market, limit
        /// and stop orders, then fill, cancel and cancel reject, then the market, limit and stop
        /// rejects, and the client-extension change last. Returns null when no part is set.
        /// </summary>
        public IOrderProperties GetOrder()
        {
            if (null != market_order_trans) return (market_order_trans);
            if (null != limit_order_trans) return (limit_order_trans);
            if (null != stop_order_trans) return (stop_order_trans);
            if (null != order_fill_trans) return (order_fill_trans);
            if (null != order_cancel_trans) return (order_cancel_trans);
            if (null != order_cancel_reject_trans) return (order_cancel_reject_trans);
            if (null != market_order_reject_trans) return (market_order_reject_trans);
            if (null != limit_order_reject_trans) return (limit_order_reject_trans);
            if (null != stop_order_reject_trans) return (stop_order_reject_trans);
            if (null != order_client_extensions_modify_trans) return (order_client_extensions_modify_trans);
            return (null);
        }
    }
}
