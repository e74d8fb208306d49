/** \file
    ACCESS object implementation.
*/

using System;
using System.Collections.Generic;

namespace AurixFlasher.ACCESS
{
    /// <summary>
    /// Simulates a target with a dictionary from address to value. No hardware is used, and
    /// Initialize only logs and marks the object connected.
    /// </summary>
    class DummyAccess : ACCESS
    {
        private string _sType;
        private bool bConnected = false;
        /// <summary>
        /// Holds one entry per written address, shared by all widths. A write8 to 0x101 therefore
        /// leaves the word stored at 0x100 unchanged.
        /// </summary>
        private Dictionary<UInt32,UInt32> _DUT = new Dictionary<UInt32, UInt32>();
        private UInt32 _MemoryResetValue = 0xEEEEEEEE;
        private const UInt32 IFXCHIP_ID = 0xF0036140; // IFX chip ID register address

        #region Access members
        public override bool isConnected { get { return bConnected; } }
        #endregion

        #region Constructor
        public DummyAccess(string sType)
        {
            _sType = sType;
        }
        #endregion

        #region Public Access members
        /// <summary>
        /// Logs twice and sets bConnected. No read or write here checks bConnected.
        /// </summary>
        public override bool Initialize(string sParams)
        {
            try
            {
                Globals.myLogger.AddInfo(GetModel() + " StartServer(" + sParams + ")");
                Globals.myLogger.AddInfo(GetModel() + " v" + GetVersion());
                bConnected = true;

                return bConnected;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::" + GetModel() + " Initialization Error [" + e.Message + "]", -1);
                return false;
            }
        }

        public override bool SetErrorReturnValue(uint uiErrorVal)
        {
            _MemoryResetValue = uiErrorVal;
            return true;
        }

        public override string GetModel() { return "Dummy Access"; }
        public override string GetVersion() { return "1.0.0.0"; }
        public override string GetDUT() { return "DUT"; }
        public override string GetDUTFamily() { return "AURIX"; }
        /// <summary>
        /// Returns the error value unless something has written to that address first.
        /// </summary>
        public override uint GetCHIP_ID() { return read32(IFXCHIP_ID); }

        /// <summary>
        /// Add throws on a duplicate key, and the catch replaces the entry instead. So
        /// write32(0x10,1) followed by write32(0x10,2) leaves 2. Always returns true.
        /// </summary>
        public override bool write32(uint address, uint data)
        {
            try
            {
                _DUT.Add(address, data);
            }
            catch
            {
                _DUT.Remove(address);
                _DUT.Add(address, data);
            }

            return true;
        }

        /// <summary>
        /// Narrow writes are stored zero-extended as full words.
        /// </summary>
        public override bool write16(uint address, UInt16 data)
        {
            return write32(address, data);
        }

        public override bool write8(uint address, byte data)
        {
            return write32(address, data);
        }


        /// <summary>
        /// TryGetValue sets value to zero on a miss, so unwritten addresses need the explicit
        /// return of _MemoryResetValue.
        /// </summary>
        public override uint read32(uint address)
        {
            UInt32 value = _MemoryResetValue;

            if (_DUT.TryGetValue(address, out value))
            {
                return value;
            }

            return _MemoryResetValue;
        }

        public override bool read32(UInt32 address, out UInt32 value)
        {
            value = _MemoryResetValue;

            try
            {
                // Returns true even for an unwritten address, with value set to the error value.
                if (!_DUT.TryGetValue(address, out value)) value = _MemoryResetValue;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Narrow reads cut the stored word, so 0x12345678 reads as 0x5678 here and 0x78 in read8.
        /// </summary>
        public override UInt16 read16(uint address)
        {
            return (ushort)read32(address);
        }

        public override byte read8(uint address)
        {
            return (byte)read32(address);
        }
        #endregion
    }
}
