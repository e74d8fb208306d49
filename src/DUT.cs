/*
 * Describes the target device as settable properties with no logic of its own. AurixFlash uses two
 * of them: it passes sAddrBusFormat to String.Format with one address argument when logging, and
 * it reads uiAddrStep as the address stride between consecutive 32-bit words.
 */
using System;

namespace AurixFlasher
{
    public class DUT
    {
        //.......................................................................
        public DUT()
        { }

        //---------------------------------------------------------------
        // list properties
        //---------------------------------------------------------------
        public String sAddrBusFormat { get; set; }
        public String sAddressList { get; set; }
        public UInt32 uiBusWidth { get; set; }
        public String sDefaultAddress { get; set; }
        public String sProduct { get; set; }
        public String sProductFamily { get; set; }
        public UInt32 uiAddrStep { get; set; }
        public UInt32 uiCHIP_ID { get; set; }
        public UInt32 uiDASPortNumber { get; set; }

    }
}
