/*
 * Parts nested inside transaction JSON, each read by property name; every one is a plain holder
 * with no logic.
 */
using System;

namespace RestApi20.DataTypes
{
    /// <summary>
    /// The client's own labels for an order; Program sends the id "1" when it places its market
    /// order.
    /// </summary>
    public class ClientExtensions_v2
    {
        public String id { get; set; }
        public String tag { get; set; }
        public String comment { get; set; }
    }

    public class TakeProfitDetails_v2
    {
        public double price { get; set; }
    }

    public class StopLossDetails_v2
    {
        public double price { get; set; }
    }

    public class TrailingStopLossDetails_v2
    {
        public double distance { get; set; }
    }

    public class MarketOrderTradeClose_v2
    {
        public long tradeID { get; set; }
        public String units { get; set; }
    }

    public class MarketOrderPositionCloseout_v2
    {
        public String instrument { get; set; }
        public String units { get; set; }
    }

    public class MarketOrderMarginCloseout_v2
    {
        public String reason { get; set; }
    }

    public class MarketOrderDelayedTradeClose_v2
    {
        public long tradeID { get; set; }
        public String clientTradeID { get; set; }
        public long sourceTransactionID { get; set; }
    }

    public class TradeOpen_v2
    {
        public long tradeID { get; set; }
        /// <summary>
        /// Units are read as double here, while the order classes hold units as int and the close
        /// parts hold them as String.
        /// </summary>
        public double units { get; set; }
    }

    public class TradeReduce_v2
    {
        public long tradeID { get; set; }
        public double units { get; set; }
        /// <summary>
        /// The profit or loss realized on the part of the trade that this reduce closed.
        /// </summary>
        public double realizedPL { get; set; }
    }
}
