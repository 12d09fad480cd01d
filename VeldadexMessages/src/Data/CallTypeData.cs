/*
 * Holds one call-type entry as plain settable properties: the call type, its override, an
 * attribute count, an attribute length and the raw attribute bytes.
 */
using System.Collections.Generic;

namespace Veldadex.Messages.Data
{
    public class CallTypeData
    {
        #region param data accessors/mutators
        public byte CallType { get; set; }

        public byte CallTypeOverride { get; set; }
        public byte NoOfAttributes { get; set; }
        public ushort AttrLength { get; set; }
        public List<byte> AttrData { get; set; }
        #endregion
    }
}
