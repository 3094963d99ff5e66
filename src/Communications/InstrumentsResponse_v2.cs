/*
 * Holds a list of Instrument_v2 entries together with the last transaction ID that came with them.
 */
using System.Collections.Generic;

using RestApi20.DataTypes;

namespace RestApi20.Communications
{
    internal class InstrumentsResponse_v2
    {
        public List<Instrument_v2> instruments { get; set; }
        public long lastTransactionID { get; set; }
    }
}
