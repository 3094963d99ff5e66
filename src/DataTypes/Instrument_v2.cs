/*
 * One instrument as listed for an account, with each property named after its JSON key so the
 * serializer fills it by name.
 */
using System;

namespace RestApi20.DataTypes
{
    public class Instrument_v2
    {
        public String name { get; set; }
        public String type { get; set; }
        public String displayName { get; set; }
        public int pipLocation { get; set; }
        public int displayPrecision { get; set; }
        public int tradeUnitsPrecision { get; set; }
        public double minimumTradeSize { get; set; }
        public double marginRate { get; set; }
    }
}
