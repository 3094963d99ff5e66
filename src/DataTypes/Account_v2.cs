using System;

namespace RestApi20.DataTypes
{
    public class AccountProperties_v2
    {
        public String id { get; set; }
    }

    public class Account_v2
    {
        public String id { get; set; }
        public String alias { get; set; }
        public String currency { get; set; }
        public double balance { get; set; }
        public double NAV { get; set; }
        public double unrealizedPL { get; set; }
        public double pl { get; set; }
        public double marginUsed { get; set; }
        public double marginAvailable { get; set; }
        public int openTradeCount { get; set; }
        public int openPositionCount { get; set; }
        public int pendingOrderCount { get; set; }
        public long lastTransactionID { get; set; }

        /// <summary>
        /// Maps a v20 account id "division-site-user-account", for example "101-004-1234567-002",
        /// to the int id used elsewhere: user * 1000 + account, folded into the Int32 range. A null
        /// or malformed name gives INVALID_ACCOUNT_ID.
        /// </summary>
        public static int GetAccountIDByName(String name)
        {
            if (null == name) return (OrderTransactionSpecifier.INVALID_ACCOUNT_ID);

            String[] parts = name.Split('-');
            long user = 0, account = 0;

            if (parts.Length != 4 || !long.TryParse(parts[2], out user) || !long.TryParse(parts[3], out account) || user < 0 || account < 0 || account >= 1000)
            {
                return (OrderTransactionSpecifier.INVALID_ACCOUNT_ID);
            }
            return ((int)((user * 1000 + account) % Int32.MaxValue));
        }
    }
}
