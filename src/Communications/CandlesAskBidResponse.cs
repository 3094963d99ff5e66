/*
 * Two plain holders that pair an instrument and a granularity string with a list of candles. One
 * carries CandleTrade bars with mid prices; the other carries CandleAskBid bars with separate ask
 * and bid prices.
 */
using RestApi20.Communications;
using System.Collections.Generic;

namespace RestApi20.Communications
{
    internal class CandlesTradeResponse
    {
        public string instrument { get; set; }
        public string granularity { get; set; }
        public List<RestApi20.DataTypes.CandleTrade> candles { get; set; }
    }

    internal class CandlesAskBidResponse
    {
        public string instrument { get; set; }
        public string granularity { get; set; }
        public List<RestApi20.DataTypes.CandleAskBid> candles { get; set; }
    }
}
