/** \file
    ACCESS object implementation.
*/

using System;

namespace AurixFlasher.ACCESS
{
    /// <summary>
    /// Base class for access back ends. Every virtual member here throws NotSupportedException, so
    /// callers work with the subclass object returned by Create.
    /// </summary>
    public class ACCESS
    {
        private string _sType;
        private bool bVerbose = false;

        #region Access members
        public virtual bool isConnected { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Matches the type name after ToUpper, so "das" and "DAS" both give a DASWRAPPER. Any
        /// unknown name, like "DUMMYACCESS", falls through to DummyAccess. The subclass receives
        /// the original, not upper-cased, string. Any exception, such as a null sType failing at
        /// ToUpper, logs an abort, stores "NONE" in this instance's _sType and returns null, so
        /// callers must check the result for null.
        /// </summary>
        public ACCESS Create(string sType)
        {
            ACCESS hAccess;

            try
            {
                _sType = sType.ToUpper();
                switch (_sType)
                {
                    case "DAS": hAccess = new DASWRAPPER(sType); break;
                    case "MCD": hAccess = new MCD(sType); break;
                    case "DUMMYACCESS":
                    default: hAccess = new DummyAccess(sType); break;

                }
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::Error: " + e.Message);
                _sType = "NONE";
                hAccess = null;
            }

            return hAccess;
        }

        /// <summary>
        /// Any positive value turns verbose mode on. Zero or a negative value turns it off.
        /// </summary>
        public void SetVerbose(int d)
        {
            if (d > 0) bVerbose = true;
            else bVerbose = false;
        }
        #endregion

        #region Virtual Access members
        /// <summary>
        /// A subclass that leaves one of these members unoverridden throws NotSupportedException
        /// when that member is called.
        /// </summary>
        public virtual bool Initialize(string sParams) { throw new NotSupportedException(); }
        public virtual string GetModel() { throw new NotSupportedException(); }
        public virtual string GetVersion() { throw new NotSupportedException(); }
        public virtual uint GetFSIZE() { throw new NotSupportedException(); }
        public virtual uint GetCHIP_ID() { throw new NotSupportedException(); }
        public virtual string GetDUT() { throw new NotSupportedException(); }
        public virtual string GetDUTFamily() { throw new NotSupportedException(); }
        public virtual bool ResetAndHalt() { throw new NotSupportedException(); }
        public virtual bool ResetDevice() { throw new NotSupportedException(); }
        public virtual bool SetErrorReturnValue(uint uiErrorVal) { throw new NotSupportedException(); }
        public virtual bool write32(uint address, uint data) { throw new NotSupportedException(); }
        public virtual bool write16(uint address, ushort data) { throw new NotSupportedException(); }
        public virtual bool write8(uint address, byte data) { throw new NotSupportedException(); }
        public virtual bool writeBlock(uint startAddr, byte[] buffer, uint size) { throw new NotSupportedException(); }
        public virtual bool writeBlock32(Helper.MemoryImage mem) { throw new NotSupportedException(); }
        public virtual uint read32(uint address) { throw new NotSupportedException(); }
        public virtual bool read32(UInt32 address, out UInt32 value) { throw new NotSupportedException(); }
        public virtual ushort read16(uint address) { throw new NotSupportedException(); }
        public virtual byte read8(uint address) { throw new NotSupportedException(); }
        public virtual bool readBlock(uint startAddr, byte[] buffer, uint size) { throw new NotSupportedException(); }
        #endregion

        #region Auxiliar functions
        /* compute the correct format string based on the bus width */
        public string AccessSetFormatter(uint uiBusWidth)
        {
            string hReturn;

            // Width 16 gives four hex digits and width 8 gives two. Every other width, including
            // 32 and 0, gives eight, so width 16 formats 0xAB as "0x00AB".
            if (uiBusWidth == 16)
                hReturn = "0x{0:X4}";
            else if (uiBusWidth == 8)
                hReturn = "0x{0:X2}";
            else
                hReturn = "0x{0:X8}";

            return hReturn;
        }

        /// <summary>
        /// This member is not virtual and differs from ResetAndHalt only by case. It always throws.
        /// </summary>
        public bool resetAndHalt() { throw new NotSupportedException(); }
        #endregion
    }
}
