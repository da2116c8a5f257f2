namespace PrivaLor.Utility
{
    /// <summary>
    /// Types shared by the service's parts.
    /// </summary>
    public static class Share
    {
        /// <summary>
        /// State of the factory mode log of one image switching pass. ImageSwitching starts each
        /// pass at EXIT (0); a failed AT command then logs one exception line and counts it up,
        /// so only the first failure of a pass is logged.
        /// </summary>
        public enum ReturnCodeFlashFactoryMode
        {
            EXIT = 0,
        }

        /// <summary>
        /// One row of the MCC/MNC map: the carrier of a network. A PTCRB row may have "**" or
        /// "***" as MNC, matching any 2- or 3-digit MNC of that MCC.
        /// </summary>
        public class MccMncCarrier
        {
            public string mcc;
            public string mnc;
            public string carrier;
        }
    }
}
