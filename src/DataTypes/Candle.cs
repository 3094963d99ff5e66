/*
 * Holds one price bar with open, high, low and close values, a volume and a completion flag.
 * Construction runs Reset, so a new bar starts zeroed and incomplete, while time keeps its default
 * value.
 */
using System;

namespace RestApi20.DataTypes
{
    /// <summary>
    /// Candle
    /// </summary>
    public class Candle
    {
        public Candle()
        {
            Reset();
        }

        public void Reset()
        {
            open = high = low = close = 0;
            volume = 0;
            complete = false;
        }

        public DateTime time { get; set; }
        public double open { get; set; }
        public double high { get; set; }
        public double low { get; set; }
        public double close { get; set; }
        public int volume { get; set; }
        public bool complete { get; set; }
    }
}
