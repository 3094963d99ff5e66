/*
 * Three holders of Price_v2 data: a list paired with a time value, a list on its own, and a
 * request that carries price entries as plain strings in a public field.
 */
using System.Collections.Generic;

namespace RestApi20.Communications
{
    internal class PricesResponse
    {
        public long time { get; set; }
        public List<RestApi20.DataTypes.Price_v2> prices { get; set; }
    }

    internal class StreamPricesResponse
    {
        public List<RestApi20.DataTypes.Price_v2> prices { get; set; }
    }

    internal class PricePollRequest
    {
        public List<string> prices;
    }
}
