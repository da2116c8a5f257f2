using System.Collections.Generic;
using PrivaLor.Utility;

namespace PrivaLor
{
    /// <summary>
    /// Two MCC/MNC map rows are the same when MCC, MNC and carrier all match.
    /// </summary>
    public class DistinctItemComparer : IEqualityComparer<Share.MccMncCarrier>
    {
        public bool Equals(Share.MccMncCarrier x, Share.MccMncCarrier y)
        {
            return x.mcc == y.mcc && x.mnc == y.mnc && x.carrier == y.carrier;
        }

        public int GetHashCode(Share.MccMncCarrier obj)
        {
            return (obj.mcc + ":" + obj.mnc + ":" + obj.carrier).GetHashCode();
        }
    }
}
