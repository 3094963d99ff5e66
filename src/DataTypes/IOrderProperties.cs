using System;

namespace RestApi20.DataTypes
{
    /// <summary>
    /// The common order view: qty, price and time of any order-like reply or transaction.
    /// </summary>
    public interface IOrderProperties
    {
        int GetIntID();
        long GetID();
        int AccountID();
        String Instrument();
        bool IsBuy();
        double Price();
        double AvgPrice();
        int Qty();
        int FilledQty();
        double PL();
        DateTime Time();
        String TIF();
        DateTime GTDTime();
    }
}
