/*
 * Models order-related transactions and position data. OrderTransactionSpecifier implements
 * IOrderProperties with shared identity fields and leaves the order queries abstract.
 * OrderTransactionBase adds signed units, time and time in force, answers side, quantity, P/L,
 * time and TIF from them, and the market, limit and stop classes and their rejects build on it.
 * Fill, cancel, cancel-reject and client-extension-modify transactions derive directly from the
 * specifier and answer every query themselves. Each class derives its integer ID from a
 * client-side string ID parsed with int.Parse, some fall back to the numeric order ID, and all
 * give -1 when nothing is usable.
 */
using RestApi20.Communications;
using System;
using System.Collections.Generic;

namespace RestApi20.DataTypes
{
    /// <summary>
    /// Holds a type string, the last transaction ID and a time; it has no behaviour.
    /// </summary>
    public class TransactionHeartbeat_v2
    {
        public String type { get; set; }
        public long lastTransactionID { get; set; }
        public DateTime time { get; set; }
    }

    /// <summary>
    /// Carries the same header fields as Transaction_v2 plus account and home-currency fields; it
    /// is plain data and does not implement IOrderProperties.
    /// </summary>
    public class CreateTransaction_v2
    {
        public long id { get; set; }
        public DateTime time { get; set; }
        public long userID { get; set; }
        public String accountID { get; set; }
        public long batchID { get; set; }
        public String requestID { get; set; }
        public String type { get; set; }

        public long divisionID { get; set; }
        public long siteID { get; set; }
        public long accountUserID { get; set; }
        public long accountNumber { get; set; }
        public String homeCurrency { get; set; }

    }


    /// <summary>
    /// Root of the order types that Transaction_v2.GetOrder returns: it answers ID, account and
    /// instrument from shared fields and leaves every other order query to the subclass.
    /// </summary>
    public abstract class OrderTransactionSpecifier : IOrderProperties
    {
        /// <summary>
        /// Sentinels the subclasses return: -1 when no integer order ID can be found, and 0.0 when
        /// a kind has no price.
        /// </summary>
        public const int INVALID_ORDER_ID = -1;
        public const double EMPTY_PRICE = 0.0;
        public const int INVALID_ACCOUNT_ID = 0;

        public long id { get; set; }
        public long batchID { get; set; }
        public String instrument { get; set; }
        public String accountID { get; set; }
        public String type { get; set; }

        /// <summary>
        /// Each subclass decides which of its fields supplies the integer ID; the overrides differ
        /// in their fallback order.
        /// </summary>
        public abstract int GetIntID();
        public long GetID()
        {
            return (id);
        }
        /// <summary>
        /// Converts the account ID string to an int through Account_v2.GetAccountIDByName; the
        /// mapping itself is done there.
        /// </summary>
        public int AccountID()
        {
            return (RestApi20.DataTypes.Account_v2.GetAccountIDByName(this.accountID));
        }
        public String Instrument()
        {
            return (this.instrument);
        }
        public abstract bool IsBuy();
        public abstract double Price();
        public abstract double AvgPrice();
        public abstract int Qty();
        public abstract int FilledQty();
        public abstract double PL();
        public abstract DateTime Time();
        public abstract String TIF();
        public abstract DateTime GTDTime();
    }

    /// <summary>
    /// Has the same constants, identity fields and ID, account and instrument lookups as
    /// OrderTransactionSpecifier, but it is concrete, has no type field and does not implement
    /// IOrderProperties.
    /// </summary>
    public class OrderTransactionSpecifier2
    {
        public const int INVALID_ORDER_ID = -1;
        public const double EMPTY_PRICE = 0.0;
        public const int INVALID_ACCOUNT_ID = 0;
        public long id { get; set; }
        public long batchID { get; set; }
        public String instrument { get; set; }
        public String accountID { get; set; }
        public long GetID()
        {
            return (id);
        }
        public int AccountID()
        {
            return (RestApi20.DataTypes.Account_v2.GetAccountIDByName(this.accountID));
        }
        public String Instrument()
        {
            return (this.instrument);
        }
    }

    /// <summary>
    /// Shared base for kinds that carry signed units: the sign of units gives the side and its
    /// magnitude gives the quantity.
    /// </summary>
    public abstract class OrderTransactionBase : OrderTransactionSpecifier
    {
        public DateTime time { get; set; }
        public long userID { get; set; }
        public String requestID { get; set; }
        public int units { get; set; }
        public String timeInForce { get; set; }
        public String positionFill { get; set; }

        /// <summary>
        /// For example, units -500 gives IsBuy false and Qty 500; units 0 also counts as not a buy,
        /// with quantity 0.
        /// </summary>
        public override bool IsBuy()
        {
            return (units > 0);
        }
        public override int Qty()
        {
            return (Math.Abs(units));
        }
        /// <summary>
        /// Returns 0.0; none of the six order kinds built on this base overrides it.
        /// </summary>
        public override double PL()
        {
            return (0.0);
        }
        public override DateTime Time()
        {
            return (this.time);
        }
        /// <summary>
        /// Returns the raw timeInForce string as stored, which is null if it was never assigned.
        /// </summary>
        public override String TIF()
        {
            return (this.timeInForce);
        }
    }

    /// <summary>
    /// Market order with no price of its own: Price and AvgPrice give EMPTY_PRICE and GTDTime gives
    /// DateTime.MinValue, while the filled amount comes from its close parts.
    /// </summary>
    public class MarketOrderTransaction_v2 : OrderTransactionBase
    {
        public double priceBound { get; set; }
        public MarketOrderTradeClose_v2 tradeClose { get; set; }
        public MarketOrderPositionCloseout_v2 longPositionCloseout { get; set; }
        public MarketOrderPositionCloseout_v2 shortPositionCloseout { get; set; }
        public MarketOrderMarginCloseout_v2 marginCloseout { get; set; }
        public MarketOrderDelayedTradeClose_v2 delayedTradeClose { get; set; }
        public String reason { get; set; }
        public ClientExtensions_v2 clientExtensions { get; set; }
        public TakeProfitDetails_v2 takeProfitOnFill { get; set; }
        public StopLossDetails_v2 stopLossOnFill { get; set; }
        public TrailingStopLossDetails_v2 trailingStopLossOnFill { get; set; }
        public ClientExtensions_v2 tradeClientExtensions { get; set; }

        /// <summary>
        /// The integer ID comes only from clientExtensions.id. int.Parse throws FormatException for
        /// non-numeric text and ArgumentNullException for a null id; a missing clientExtensions
        /// gives -1.
        /// </summary>
        public override int GetIntID()
        {
            if (null != clientExtensions) return (int.Parse(clientExtensions.id));

            return (OrderTransactionSpecifier.INVALID_ORDER_ID);
        }
        public override double Price()
        {
            return (OrderTransactionSpecifier.EMPTY_PRICE);
        }
        public override double AvgPrice()
        {
            return (OrderTransactionSpecifier.EMPTY_PRICE);
        }
        /// <summary>
        /// Adds the absolute unit counts of tradeClose and both position closeouts, each parsed
        /// from its string with int.Parse. For example, tradeClose "-100" and shortPositionCloseout
        /// "50" give 150. marginCloseout and delayedTradeClose do not add to the count, and with no
        /// close parts the result is 0.
        /// </summary>
        public override int FilledQty()
        {
            int qty = 0;
            if (null != this.tradeClose)         qty += Math.Abs(int.Parse(tradeClose.units));
            if (null != this.longPositionCloseout) qty += Math.Abs(int.Parse(longPositionCloseout.units));
            if (null != this.shortPositionCloseout) qty += Math.Abs(int.Parse(shortPositionCloseout.units));
            return (qty);
        }
        public override DateTime GTDTime()
        {
            return (System.DateTime.MinValue);
        }
    }

    /// <summary>
    /// Holds the same fields as the market order plus rejectReason and uses the same ID rule, but
    /// FilledQty is fixed at 0.
    /// </summary>
    public class MarketOrderRejectTransaction_v2 : OrderTransactionBase
    {
        public double priceBound { get; set; }
        public MarketOrderTradeClose_v2 tradeClose { get; set; }
        public MarketOrderPositionCloseout_v2 longPositionCloseout { get; set; }
        public MarketOrderPositionCloseout_v2 shortPositionCloseout { get; set; }
        public MarketOrderMarginCloseout_v2 marginCloseout { get; set; }
        public MarketOrderDelayedTradeClose_v2 delayedTradeClose { get; set; }
        public String reason { get; set; }
        public ClientExtensions_v2 clientExtensions { get; set; }
        public TakeProfitDetails_v2 takeProfitOnFill { get; set; }
        public StopLossDetails_v2 stopLossOnFill { get; set; }
        public TrailingStopLossDetails_v2 trailingStopLossOnFill { get; set; }
        public ClientExtensions_v2 tradeClientExtensions { get; set; }
        public String rejectReason { get; set; }

        /// <summary>
        /// Same rule as the market order: clientExtensions.id parsed with int.Parse, or -1 when
        /// there is no clientExtensions.
        /// </summary>
        public override int GetIntID()
        {
            if (null != clientExtensions) return (int.Parse(clientExtensions.id));

            return (OrderTransactionSpecifier.INVALID_ORDER_ID);
        }
        public override double Price()
        {
            return (OrderTransactionSpecifier.EMPTY_PRICE);
        }
        public override double AvgPrice()
        {
            return (OrderTransactionSpecifier.EMPTY_PRICE);
        }
        public override int FilledQty()
        {
            return (0);
        }
        public override DateTime GTDTime()
        {
            return (System.DateTime.MinValue);
        }
    }

    /// <summary>
    /// Limit order: Price returns its own price and GTDTime returns its gtdTime, while AvgPrice and
    /// FilledQty stay at EMPTY_PRICE and 0.
    /// </summary>
    public class LimitOrderTransaction_v2 : OrderTransactionBase , IOrderProperties
    {
        public double price { get; set; }
        public DateTime gtdTime { get; set; }
        public String triggerCondition { get; set; }
        public String reason { get; set; }
        public ClientExtensions_v2 clientExtensions { get; set; }
        public TakeProfitDetails_v2 takeProfitOnFill { get; set; }
        public StopLossDetails_v2 stopLossOnFill { get; set; }
        public TrailingStopLossDetails_v2 trailingStopLossOnFill { get; set; }
        public ClientExtensions_v2 tradeClientExtensions { get; set; }
        public long replacesOrderID { get; set; }
        public long cancellingTransactionID { get; set; }

        /// <summary>
        /// Same rule as the market order: clientExtensions.id parsed with int.Parse, or -1 when
        /// there is no clientExtensions.
        /// </summary>
        public override int GetIntID()
        {
            if (null != clientExtensions) return (int.Parse(clientExtensions.id));

            return (OrderTransactionSpecifier.INVALID_ORDER_ID);
        }
        public override double Price()
        {
            return (this.price);
        }
        public override double AvgPrice()
        {
            return (OrderTransactionSpecifier.EMPTY_PRICE);
        }

        public override int FilledQty()
        {
            return (0);
        }
        public override DateTime GTDTime()
        {
            return (this.gtdTime);
        }
    }

    /// <summary>
    /// Gives the same answers as LimitOrderTransaction_v2, with intendedReplacesOrderID and
    /// rejectReason in place of the replace and cancel IDs. Transaction_v2.IsReplacing reads its
    /// reason once clientExtensions.id is set.
    /// </summary>
    public class LimitOrderRejectTransaction_v2 : OrderTransactionBase, IOrderProperties
    {
        public double price { get; set; }
        public DateTime gtdTime { get; set; }
        public String triggerCondition { get; set; }
        public String reason { get; set; }
        public ClientExtensions_v2 clientExtensions { get; set; }
        public TakeProfitDetails_v2 takeProfitOnFill { get; set; }
        public StopLossDetails_v2 stopLossOnFill { get; set; }
        public TrailingStopLossDetails_v2 trailingStopLossOnFill { get; set; }
        public ClientExtensions_v2 tradeClientExtensions { get; set; }
        public long intendedReplacesOrderID { get; set; }
        public String rejectReason { get; set; }

        /// <summary>
        /// Same rule as the market order: clientExtensions.id parsed with int.Parse, or -1 when
        /// there is no clientExtensions.
        /// </summary>
        public override int GetIntID()
        {
            if (null != clientExtensions) return (int.Parse(clientExtensions.id));

            return (OrderTransactionSpecifier.INVALID_ORDER_ID);
        }
        public override double Price()
        {
            return (this.price);
        }
        public override double AvgPrice()
        {
            return (OrderTransactionSpecifier.EMPTY_PRICE);
        }

        public override int FilledQty()
        {
            return (0);
        }
        public override DateTime GTDTime()
        {
            return (this.gtdTime);
        }
    }

    /// <summary>
    /// Stop order: gives the same answers as the limit order and adds a priceBound field.
    /// </summary>
    public class StopOrderTransaction_v2 : OrderTransactionBase, IOrderProperties
    {
        public double price { get; set; }
        public double priceBound { get; set; }
        public DateTime gtdTime { get; set; }
        public String triggerCondition { get; set; }
        public String reason { get; set; }
        public ClientExtensions_v2 clientExtensions { get; set; }
        public TakeProfitDetails_v2 takeProfitOnFill { get; set; }
        public StopLossDetails_v2 stopLossOnFill { get; set; }
        public TrailingStopLossDetails_v2 trailingStopLossOnFill { get; set; }
        public ClientExtensions_v2 tradeClientExtensions { get; set; }
        public long replacesOrderID { get; set; }
        public long cancellingTransactionID { get; set; }

        /// <summary>
        /// Same rule as the market order: clientExtensions.id parsed with int.Parse, or -1 when
        /// there is no clientExtensions.
        /// </summary>
        public override int GetIntID()
        {
            if (null != clientExtensions) return (int.Parse(clientExtensions.id));

            return (OrderTransactionSpecifier.INVALID_ORDER_ID);
        }
        public override double Price()
        {
            return (this.price);
        }
        public override double AvgPrice()
        {
            return (OrderTransactionSpecifier.EMPTY_PRICE);
        }

        public override int FilledQty()
        {
            return (0);
        }
        public override DateTime GTDTime()
        {
            return (this.gtdTime);
        }
    }

    /// <summary>
    /// Gives the same answers as StopOrderTransaction_v2; Transaction_v2.IsReplacing inspects its
    /// reason when clientExtensions.id is set.
    /// </summary>
    public class StopOrderRejectTransaction_v2 : OrderTransactionBase, IOrderProperties
    {
        public double price { get; set; }
        public double priceBound { get; set; }
        public DateTime gtdTime { get; set; }
        public String triggerCondition { get; set; }
        public String reason { get; set; }
        public ClientExtensions_v2 clientExtensions { get; set; }
        public TakeProfitDetails_v2 takeProfitOnFill { get; set; }
        public StopLossDetails_v2 stopLossOnFill { get; set; }
        public TrailingStopLossDetails_v2 trailingStopLossOnFill { get; set; }
        public ClientExtensions_v2 tradeClientExtensions { get; set; }
        public long intendedReplacesOrderID { get; set; }
        public String rejectReason { get; set; }

        /// <summary>
        /// Same rule as the market order: clientExtensions.id parsed with int.Parse, or -1 when
        /// there is no clientExtensions.
        /// </summary>
        public override int GetIntID()
        {
            if (null != clientExtensions) return (int.Parse(clientExtensions.id));

            return (OrderTransactionSpecifier.INVALID_ORDER_ID);
        }
        public override double Price()
        {
            return (this.price);
        }
        public override double AvgPrice()
        {
            return (OrderTransactionSpecifier.EMPTY_PRICE);
        }

        public override int FilledQty()
        {
            return (0);
        }
        public override DateTime GTDTime()
        {
            return (this.gtdTime);
        }
    }

    /// <summary>
    /// Derives straight from the specifier, so it defines side, quantity, time and TIF itself
    /// instead of inheriting them from OrderTransactionBase.
    /// </summary>
    public class OrderFillTransaction_v2 : OrderTransactionSpecifier
    {
        public DateTime time { get; set; }
        public long orderID { get; set; }
        public String clientOrderID { get; set; }
        public int units { get; set; }
        public double price { get; set; }
        public String reason { get; set; }
        public double pl { get; set; }
        public double financing { get; set; }
        public double accountBalance { get; set; }
        public TradeOpen_v2 tradeOpened { get; set; }
        public List<TradeReduce_v2> tradesClosed { get; set; }
        public TradeReduce_v2 tradeReduced { get; set; }

        /// <summary>
        /// Tries clientOrderID first, parsed with int.Parse so non-numeric text throws, then a
        /// positive orderID cast to int, and otherwise -1. For example, a null clientOrderID with
        /// orderID 7 gives 7, and both missing gives -1.
        /// </summary>
        public override int GetIntID()
        {
            if (null != clientOrderID) return (int.Parse(clientOrderID));
            if (this.orderID > 0) return ((int)orderID);
            return (OrderTransactionSpecifier.INVALID_ORDER_ID);
        }
        public override bool IsBuy()
        {
            return (this.units > 0);
        }
        public override int Qty()
        {
            return (Math.Abs(units));
        }
        public override double Price()
        {
            return (this.price);
        }
        /// <summary>
        /// The fill price also serves as the average price, so Price and AvgPrice return the same
        /// value.
        /// </summary>
        public override double AvgPrice()
        {
            return (this.price);
        }
        /// <summary>
        /// Sums the absolute units of the opened trade, every closed trade and the reduced trade,
        /// each cast to int. For example, opened 100 and closed -40 and -60 give 200. A fill with
        /// none of these parts gives 0 even when its own units is nonzero.
        /// </summary>
        public override int FilledQty()
        {
            int qty = 0;
            if (null != tradeOpened) qty += Math.Abs((int)tradeOpened.units);
            if (null != tradesClosed)
            {
                foreach (TradeReduce_v2 trade in tradesClosed)
                {
                    qty += Math.Abs((int)trade.units);
                }
            }
            if (null != tradeReduced)   qty += Math.Abs((int)tradeReduced.units);
            return (qty);
        }
        /// <summary>
        /// TIF is the empty string rather than null here, and GTDTime below is DateTime.MinValue.
        /// </summary>
        public override String TIF()
        {
            return ("");
        }
        /// <summary>
        /// The only PL in this file that returns a stored value; every other order kind returns
        /// 0.0.
        /// </summary>
        public override double PL()
        {
            return (pl);
        }
        public override DateTime GTDTime()
        {
            return (System.DateTime.MinValue);
        }
        public override DateTime Time()
        {
            return (this.time);
        }

    }

    /// <summary>
    /// Reports no side, quantity or price: IsBuy is false and every amount is zero or EMPTY_PRICE.
    /// Transaction_v2.IsReplacing reads its reason when clientOrderID is set.
    /// </summary>
    public class OrderCancelTransaction_v2 : OrderTransactionSpecifier , IOrderProperties
    {
        public DateTime time { get; set; }
        public long userID { get; set; }
        public String requestID { get; set; }
        public long orderID { get; set; }
        public String clientOrderID { get; set; }
        public String reason { get; set; }
        public long replacedByOrderID { get; set; }

        /// <summary>
        /// Same lookup order as OrderFillTransaction_v2: parsed clientOrderID, then a positive
        /// orderID, then -1.
        /// </summary>
        public override int GetIntID()
        {
            if (null != clientOrderID) return (int.Parse(clientOrderID));
            if (this.orderID > 0) return ((int)orderID);
            return (OrderTransactionSpecifier.INVALID_ORDER_ID);
        }

        public override bool IsBuy()
        {
            return (false);
        }
        public override int Qty()
        {
            return (0);
        }
        public override double Price()
        {
            return (OrderTransactionSpecifier.EMPTY_PRICE);
        }
        public override double AvgPrice()
        {
            return (OrderTransactionSpecifier.EMPTY_PRICE);
        }

        public override int FilledQty()
        {
            return (0);
        }
        public override DateTime GTDTime()
        {
            return (System.DateTime.MinValue);
        }
        public override double PL()
        {
            return (0.0);
        }
        public override DateTime Time()
        {
            return (this.time);
        }
        public override String TIF()
        {
            return ("");
        }

    }

    /// <summary>
    /// Like the cancel transaction, it reports no side, amount or price, and it uses the same ID
    /// lookup order.
    /// </summary>
    public class OrderClientExtensionsModifyTransaction_v2 : OrderTransactionSpecifier
    {
        public DateTime time { get; set; }
        public long userID { get; set; }
        public String requestID { get; set; }
        public long orderID { get; set; }
        public String clientOrderID { get; set; }
        public ClientExtensions_v2 clientExtensionsModify { get; set; }

        /// <summary>
        /// Parsed clientOrderID first, then a positive orderID cast to int, else -1.
        /// </summary>
        public override int GetIntID()
        {
            if (null != clientOrderID) return (int.Parse(clientOrderID));
            if (this.orderID > 0) return ((int)orderID);
            return (OrderTransactionSpecifier.INVALID_ORDER_ID);
        }

        public override bool IsBuy()
        {
            return (false);
        }

        public override int Qty()
        {
            return (0);
        }

        public override double Price()
        {
            return (OrderTransactionSpecifier.EMPTY_PRICE);
        }
        public override double AvgPrice()
        {
            return (OrderTransactionSpecifier.EMPTY_PRICE);
        }

        public override int FilledQty()
        {
            return (0);
        }

        public override DateTime GTDTime()
        {
            return (System.DateTime.MinValue);
        }

        public override double PL()
        {
            return (0.0);
        }
        public override DateTime Time()
        {
            return (this.time);
        }
        public override String TIF()
        {
            return ("");
        }


    }
    /// <summary>
    /// Gives the same zeroed answers as the cancel transaction.
    /// </summary>
    public class OrderCancelRejectTransaction_v2 : OrderTransactionSpecifier , IOrderProperties
    {
        public DateTime time { get; set; }
        public long userID { get; set; }
        public string requestID { get; set; }
        public long orderID { get; set; }
        public string clientOrderID { get; set; }
        public string reason { get; set; }
        public string rejectReason { get; set; }

        /// <summary>
        /// Unlike the cancel and the fill, there is no orderID fallback: without clientOrderID the
        /// result is -1 even when orderID is set.
        /// </summary>
        public override int GetIntID()
        {
            if (null != clientOrderID) return (int.Parse(clientOrderID));
            return (OrderTransactionSpecifier.INVALID_ORDER_ID);
        }

        public override bool IsBuy()
        {
            return (false);
        }
        public override int Qty()
        {
            return (0);
        }
        public override double Price()
        {
            return (OrderTransactionSpecifier.EMPTY_PRICE);
        }
        public override double AvgPrice()
        {
            return (OrderTransactionSpecifier.EMPTY_PRICE);
        }

        public override int FilledQty()
        {
            return (0);
        }
        public override DateTime GTDTime()
        {
            return (System.DateTime.MinValue);
        }
        public override double PL()
        {
            return (0.0);
        }
        public override DateTime Time()
        {
            return (this.time);
        }
        public override String TIF()
        {
            return ("");
        }

    }
    
    /// <summary>
    /// Per-instrument position totals, with the long and short sides held separately in longP and
    /// shortP; plain data with no computation.
    /// </summary>
    public class Position_v2
    {
        public String instrument { get; set; }
        public double pl { get; set; }
        public double unrealizedPL { get; set; }
        public double resettablePL { get; set; }
        public double avgPrice { get; set; }
        public PositionSide_v2 longP { get; set; }
        public PositionSide_v2 shortP { get; set; }
    }

    /// <summary>
    /// One side of a position: signed units, average price, the trade IDs that belong to it and its
    /// P/L figures.
    /// </summary>
    public class PositionSide_v2
    {
        public int units { get; set; }
        public double averagePrice { get; set; }
        public List<int> tradeIDs { get; set; }
        public double pl { get; set; }
        public double unrealizedPL { get; set; }
        public double resettablePL { get; set; }
    }

    /// <summary>
    /// Per-instrument unrealized P/L split into net, long and short figures; plain data.
    /// </summary>
    public class CalculatedPositionState_v2
    {
        public String instrument { get; set; }
        public double netUnrealizedPL { get; set; }
        public double longUnrealizedPL { get; set; }
        public double shortUnrealizedPL { get; set; }
    }
}
