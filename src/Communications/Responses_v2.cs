/*
 * These are the shapes the JSON replies are read into, one class per reply, with each property
 * named exactly after its JSON key so the serializer fills it by name. The generic variants leave
 * the element type to the caller. OrderCreateResponse_v2 can also be used as an order itself,
 * because it forwards every IOrderProperties member to its create transaction.
 */
using System;
using System.Collections.Generic;

using RestApi20.DataTypes;

namespace RestApi20.Communications
{
    /// <summary>
    /// Holds only the account ids; the balances and other details come through AccountResponse_v2.
    /// </summary>
    internal class AccountsResponse_v2
    {
        public List<AccountProperties_v2> accounts { get; set; }
    }

    public class AccountResponse_v2
    {
        public Account_v2 account { get; set; }
    }

    /// <summary>
    /// The "long" and "short" keys of each position are read as longP and shortP.
    /// </summary>
    public class PositionsResponse_v2
    {
        public List<Position_v2> positions { get; set; }
    }

    public class TransactionsResponse_v2
    {
        public List<Transaction_v2> transactions { get; set; }
        public long lastTransactionID { get; set; }
    }

    internal class TypeTransactionsResponse_v2<T>
    {
        public List<T> transactions { get; set; }
    }

    internal class OrdersResponse_v2
    {
        public List<Order_v2> orders { get; set; }
    }

    internal class TypeOrdersResponse_v2<T>
    {
        public List<T> orders { get; set; }
    }

    public class OrderResponse_v2
    {
        public Order_v2 order { get; set; }
    }

    internal class TypeOrderResponse_v2<T>
    {
        public T order { get; set; }
    }

    internal class OrderCancelResponse_v2
    {
        public OrderCancelTransaction_v2 orderCancelTransaction { get; set; }
    }

    /// <summary>
    /// The body of a failed request, of which only errorMessage is kept.
    /// </summary>
    internal class RequestError_v2
    {
        public String errorMessage { get; set; }
    }

    public class Trade_v2
    {
        public long id { get; set; }
        public String instrument { get; set; }
        public double price { get; set; }
        public DateTime openTime { get; set; }
        public String state { get; set; }
        public int initialUnits { get; set; }
        public int currentUnits { get; set; }
        public double realizedPL { get; set; }
        public double unrealizedPL { get; set; }
    }

    public class TradeData_v2
    {
        public Trade_v2 trade { get; set; }
    }

    /// <summary>
    /// The reply to an order create or replace, T being the create transaction's type, for example
    /// MarketOrderTransaction_v2 or LimitOrderTransaction_v2. Its order view is that of the created
    /// order.
    /// </summary>
    public class OrderCreateResponse_v2<T> : IOrderProperties where T : OrderTransactionSpecifier
    {
        /// <summary>
        /// Every IOrderProperties member below dereferences this property, so a reply without a
        /// create transaction, such as a rejected order, makes each of them throw
        /// NullReferenceException.
        /// </summary>
        public T orderCreateTransaction { get; set; }
        /// <summary>
        /// Left null unless the order filled at once, as a market order can. The order view below
        /// never reads it, so the fill price and filled units are available only from here.
        /// </summary>
        public OrderFillTransaction_v2 orderFillTransaction { get; set; }
        /// <summary>
        /// Left null unless the reply also cancels an order, such as the one that a replace
        /// removes.
        /// </summary>
        public OrderCancelTransaction_v2 orderCancelTransaction { get; set; }
        /// <summary>
        /// Stays 0 when the reply carries no lastTransactionID key.
        /// </summary>
        public long lastTransactionID { get; set; }

        /// <summary>
        /// Each forwarding member returns the create transaction's value unchanged, so the values
        /// are those the order was created with.
        /// </summary>
        public int GetIntID()
        {
            return (orderCreateTransaction.GetIntID());
        }
        public long GetID()
        {
            return (orderCreateTransaction.GetID());
        }
        public int AccountID()
        {
            return (orderCreateTransaction.AccountID());
        }
        public String Instrument()
        {
            return (orderCreateTransaction.Instrument());
        }
        public bool IsBuy()
        {
            return (orderCreateTransaction.IsBuy());
        }
        public double Price()
        {
            return (orderCreateTransaction.Price());
        }
        public double AvgPrice()
        {
            return (orderCreateTransaction.AvgPrice());
        }
        public int Qty()
        {
            return (orderCreateTransaction.Qty());
        }
        public int FilledQty()
        {
            return (orderCreateTransaction.FilledQty());
        }
        public double PL()
        {
            return (orderCreateTransaction.PL());
        }
        public DateTime Time()
        {
            return (orderCreateTransaction.Time());
        }
        public String TIF()
        {
            return (orderCreateTransaction.TIF());
        }
        public DateTime GTDTime()
        {
            return (orderCreateTransaction.GTDTime());
        }
    }
}
