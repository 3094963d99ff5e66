/*
 * Pending orders as read from the order replies. OrderBase_v2 carries the fields that every order
 * has, and each entry order type adds its own. The orders tied to a trade extend the entry type of
 * the same shape and add the trade's id.
 */
using System;

namespace RestApi20.DataTypes
{
    /// <summary>
    /// A pending order: the generic fields, with the typed details in the slot for its type.
    /// </summary>
    public class Order_v2
    {
        public long id { get; set; }
        public String type { get; set; }
        public MarketOrder_v2 market_order { get; set; }
        public LimitOrder_v2 limit_order { get; set; }
        public StopOrder_v2 stop_order { get; set; }
    }

    public class OrderBase_v2
    {
        public long id { get; set; }
        public String type { get; set; }
        public DateTime createTime { get; set; }
        public String state { get; set; }
        public ClientExtensions_v2 clientExtensions { get; set; }
    }

    public class MarketOrder_v2 : OrderBase_v2
    {
        public String instrument { get; set; }
        public int units { get; set; }
        public String timeInForce { get; set; }
        /// <summary>
        /// Stays DateTime.MinValue when the JSON has no gtdTime.
        /// </summary>
        public DateTime gtdTime { get; set; }
    }

    public class LimitOrder_v2 : OrderBase_v2
    {
        public String instrument { get; set; }
        public int units { get; set; }
        public double price { get; set; }
        public String timeInForce { get; set; }
        public DateTime gtdTime { get; set; }
    }

    public class StopOrder_v2 : OrderBase_v2
    {
        public String instrument { get; set; }
        public int units { get; set; }
        public double price { get; set; }
        public String timeInForce { get; set; }
        public DateTime gtdTime { get; set; }
    }

    // Stop loss, take profit and trailing stop orders are kept in the stop, limit and market slots.
    public class StopLossOrder_v2 : StopOrder_v2
    {
        /// <summary>
        /// The id of the open trade this order is attached to; unlike an entry order, it opens no
        /// trade of its own.
        /// </summary>
        public long tradeID { get; set; }
    }

    public class TakeProfitOrder_v2 : LimitOrder_v2
    {
        public long tradeID { get; set; }
    }

    public class TrailingStopLossOrder_v2 : MarketOrder_v2
    {
        public long tradeID { get; set; }
        /// <summary>
        /// How far the stop trails the price, given as a price distance instead of a fixed trigger
        /// price.
        /// </summary>
        public double distance { get; set; }
    }
}
