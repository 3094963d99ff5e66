/*
 * Candle shapes for price data. CandleTrade keeps mid-price values and has a reset and an is-set
 * test. CandleAskBid keeps the ask and bid sides. The last three classes nest string-valued price
 * groups inside candlesticks, and those inside an instrument-and-granularity list.
 */
using RestApi20.Communications;
using System;
using System.Collections.Generic;

namespace RestApi20.DataTypes
{
    // OHLC for Trades
    public class CandleTrade
    {
        /// <summary>
        /// Clears prices, volume and the flag but leaves time untouched, so a reused candle keeps
        /// its old timestamp until it is reassigned.
        /// </summary>
        public void Reset()
        {
            openMid = highMid = lowMid = closeMid = 0;
            volume = 0;
            complete = false;
        }
        /// <summary>
        /// A candle counts as set once any of its four mid prices is nonzero; right after Reset all
        /// four are 0, so this returns false until one of them is assigned.
        /// </summary>
        public bool IsInited()
        {
            if (0 != openMid || 0 != highMid || 0 != lowMid || 0 != closeMid) return (true);
            return (false);
        }

        public DateTime time { get; set; }
        public double openMid { get; set; }
        public double highMid { get; set; }
        public double lowMid { get; set; }
        public double closeMid { get; set; }
        public int volume { get; set; }
        public bool complete { get; set; }
    }

    // OHLC for Ask/Bid
    public class CandleAskBid
    {
        public DateTime time { get; set; }
        public double openAsk { get; set; }
        public double highAsk { get; set; }
        public double lowAsk { get; set; }
        public double closeAsk { get; set; }
        public double openBid { get; set; }
        public double highBid { get; set; }
        public double lowBid { get; set; }
        public double closeBid { get; set; }
        public int volume { get; set; }
        public bool complete { get; set; }
    }

    // v20
    public class CandlestickData_v2
    {
        /// <summary>
        /// The four values are held as strings, so any arithmetic on them needs parsing first.
        /// </summary>
        public string o { get; set; }
        public string h { get; set; }
        public string l { get; set; }
        public string c { get; set; }
    }
    public class Candlestick_v2
    {
        public DateTime time { get; set; }
        /// <summary>
        /// Each of bid, ask and mid is a separate group that stays null unless assigned, so readers
        /// must check which ones are present.
        /// </summary>
        public CandlestickData_v2 bid { get; set; }
        public CandlestickData_v2 ask { get; set; }
        public CandlestickData_v2 mid { get; set; }
        public int volume { get; set; }
        public bool complete { get; set; }
    }
    public class Candles_v2
    {
        public string instrument { get; set; }
        public string granularity { get; set; }
        public List<Candlestick_v2> candles { get; set; }
    }
}
