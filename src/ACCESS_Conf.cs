/*
 * Plain settings holder with a parameterless constructor and read/write auto-properties: sType,
 * sFreq, sServer, sServerIP and sWigglerSN as strings, plus nCB, nDUT and nIBISconn as UInt32. It
 * has no logic, defaults or validation, so strings start null and numbers start at 0.
 */
using System;


namespace AurixFlasher
{
    public class ACCESS_Conf
    {
        //.......................................................................
        public ACCESS_Conf()
        { }

        //---------------------------------------------------------------
        // list properties
        //---------------------------------------------------------------
        public String sType { get; set; }
        public UInt32 nCB { get; set; }
        public UInt32 nDUT { get; set; }
		public UInt32 nIBISconn { get; set; }
        public String sFreq { get; set; }
        public String sServer { get; set; }
        public String sServerIP { get; set; }
        public String sWigglerSN { get; set; }

    }
}
