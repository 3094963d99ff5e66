using System;

namespace RestApi20.DataTypes
{
    public class Price_v2
    {
        public String instrument { get; set; }
        public DateTime time { get; set; }
        public double closeoutBid { get; set; }
        public double closeoutAsk { get; set; }
    }

    public class PricingHeartbeat_v2
    {
        public String type { get; set; }
        public DateTime time { get; set; }
    }

    /// <summary>
    /// account and last_trans_id are 0 and -1 for pricing heartbeats, which carry neither.
    /// </summary>
    public class HeartbeatData
    {
        public int account { get; set; }
        public long last_trans_id { get; set; }
        public DateTime time { get; set; }
    }

    /// <summary>
    /// need_reconnect is true when the stream was lost and has to be subscribed again.
    /// </summary>
    public class Heartbeat
    {
        public HeartbeatData heartbeat { get; set; }
        public bool need_reconnect { get; set; }

        public Heartbeat()
        {
            heartbeat = new HeartbeatData();
            need_reconnect = false;
        }
    }

    public enum EHistoryRequestStatus
    {
        AsyncCompleted,
        Complete,
        Aborted
    }
}
