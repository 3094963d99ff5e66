// Part of the v20 stand-in (see V20Server.cs): candles built from the price ticks.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

namespace V20Server
{
    public partial class V20Server
    {
        /// <summary>
        /// The real v20 API also offers the weekly and monthly granularities W and M, which this
        /// stub rejects with 400.
        /// </summary>
        private static string GRANULARITIES = " S5 S10 S15 S30 M1 M2 M4 M5 M10 M15 M30 H1 H2 H3 H4 H6 H8 H12 D ";

        /// <summary>
        /// One candle for each bucket of the granularity that holds ticks before "to", the last
        /// "count" of them. Daily buckets start at dailyAlignment o'clock in alignmentTimezone. The
        /// volume is the tick count; the bucket that holds the latest tick is not complete.
        /// </summary>
        private Dictionary<string, object> Candles(string name, NameValueCollection query)
        {
            if (!ticks.ContainsKey(name)) throw new ApiError(400, "Invalid value specified for 'instrument': " + name);

            string price = query["price"] ?? "M";
            string granularity = query["granularity"] ?? "S5";
            if (!GRANULARITIES.Contains(" " + granularity + " ")) throw new ApiError(400, "Invalid value specified for 'granularity': " + granularity);

            // Unlike the real v20 API, count has no upper bound of 5000 here, and a from parameter
            // is never read.
            int count = (null != query["count"]) ? (int)ParseLong(query["count"], "count") : 500;
            int alignment = (null != query["dailyAlignment"]) ? (int)ParseLong(query["dailyAlignment"], "dailyAlignment") : 17;
            DateTime to = DateTime.MaxValue;
            if (null != query["to"] && !DateTime.TryParse(query["to"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out to))
            {
                throw new ApiError(400, "Invalid value specified for 'to'");
            }
            TimeZoneInfo zone = null;
            try
            {
                zone = TimeZoneInfo.FindSystemTimeZoneById(query["alignmentTimezone"] ?? "America/New_York");
            }
            catch (Exception)
            {
                throw new ApiError(400, "Invalid value specified for 'alignmentTimezone'");
            }

            int seconds = ("D" == granularity) ? 86400 : int.Parse(granularity.Substring(1)) * ('S' == granularity[0] ? 1 : 'M' == granularity[0] ? 60 : 3600);
            List<Tick> all = ticks[name];
            DateTime last = (all.Count > 0) ? all[all.Count - 1].time : DateTime.MinValue;

            List<DateTime> starts = new List<DateTime>();
            List<List<Tick>> buckets = new List<List<Tick>>();
            foreach (Tick t in all.Where(t => t.time < to))
            {
                DateTime start = ("D" == granularity) ? DayStart(t.time, alignment, zone) : new DateTime(t.time.Ticks - t.time.Ticks % (seconds * TimeSpan.TicksPerSecond), DateTimeKind.Utc);
                if (0 == starts.Count || starts[starts.Count - 1] != start)
                {
                    starts.Add(start);
                    buckets.Add(new List<Tick>());
                }
                buckets[buckets.Count - 1].Add(t);
            }

            List<object> candles = new List<object>();
            for (int i = Math.Max(0, buckets.Count - count); i < buckets.Count; i++)
            {
                Dictionary<string, object> c = new Dictionary<string, object> { { "complete", starts[i].AddSeconds(seconds) <= last }, { "volume", buckets[i].Count }, { "time", Time(starts[i]) } };
                if (price.Contains("M")) c["mid"] = OHLC(buckets[i].Select(t => (t.bid + t.ask) / 2));
                if (price.Contains("B")) c["bid"] = OHLC(buckets[i].Select(t => t.bid));
                if (price.Contains("A")) c["ask"] = OHLC(buckets[i].Select(t => t.ask));
                candles.Add(c);
            }
            return (new Dictionary<string, object> { { "instrument", name }, { "granularity", granularity }, { "candles", candles } });
        }

        private static DateTime DayStart(DateTime time, int alignment, TimeZoneInfo zone)
        {
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(time, zone);
            DateTime start = local.Date.AddHours(alignment);
            if (start > local) start = start.AddDays(-1);
            return (TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(start, DateTimeKind.Unspecified), zone));
        }

        private static Dictionary<string, object> OHLC(IEnumerable<decimal> prices)
        {
            List<decimal> p = prices.ToList();
            return (new Dictionary<string, object> { { "o", Str(p[0]) }, { "h", Str(p.Max()) }, { "l", Str(p.Min()) }, { "c", Str(p[p.Count - 1]) } });
        }
    }
}
