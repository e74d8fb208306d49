/*
 * Implements the ACCESS interface on top of a native debug-probe wrapper library. Initialize
 * starts the probe server and sets the clock through the wrapper's text command parser; afterwards
 * the read and write methods forward single memory accesses to it. Every native call reports
 * success as a zero status. Failures become false returns or, for reads, the fallback value held
 * in _MemoryResetValue, and reads and writes only reach the probe while bConnected is true.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

namespace AurixFlasher.ACCESS
{
    public class MCD : ACCESS
    {
        #region DLL Interface MCD
        [DllImport("mcd_wrapper.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern IntPtr MCD_GetVersion();
        [DllImport("mcd_wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint MCD_startServer(char[] lib_name, char[] host, uint i_core);
        [DllImport("mcd_wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint MCD_stopServer();
        [DllImport("mcd_wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint MCD_Write32(uint address, uint data);
        [DllImport("mcd_wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt16 MCD_Write16(uint address, UInt16 data);
        [DllImport("mcd_wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern byte MCD_Write8(uint address, byte data);
        /// <summary>
        /// The read imports take a second value; the read wrappers below pass _MemoryResetValue
        /// narrowed to the access width.
        /// </summary>
        [DllImport("mcd_wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint MCD_Read32(uint address, uint data);
        [DllImport("mcd_wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt16 MCD_Read16(uint address, UInt16 data);
        [DllImport("mcd_wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern byte MCD_Read8(uint address, byte data);
        [DllImport("mcd_wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint MCD_Parser(char[] line);
        #endregion

        private string _sType;
        public override bool isConnected { get { return bConnected; } }
        /// <summary>
        /// Fallback that reads return when the probe is not connected or the native call throws.
        /// The 16- and 8-bit reads use its low bits, 0xEEEE and 0xEE by default, and
        /// SetErrorReturnValue replaces it.
        /// </summary>
        private uint _MemoryResetValue = 0xEEEEEEEE;
        private bool bConnected; // True is connected, False is malfunctioning
        private const UInt32 IFXCHIP_ID = 0xF0036140; // IFX chip ID register address
        public MCD(string sType)
        {
            _sType = sType;
        }
        public override bool Initialize(string sParams)
        {
            try
            {
                bool bResult = false;
                // Only a server start failure makes Initialize fail; a frequency set-up failure
                // below is just logged.
                bResult = startServer();
                if (bResult == false)
                {
                    Globals.myLogger.AddError(Globals.sAppName + "::"
                        + GetModel() + " Initialization Error", -1);
                    return false;
                }

                UInt32 retVal = 0;
                // Appends three zeros to the configured frequency text, so "1000" becomes "frequ
                // 1000000", plus an explicit terminator for the native parser.
                string sCOMMAND = "frequ " + Globals.mACCESS.sFreq + "000" + "\0";
                retVal = MCD_Parser(sCOMMAND.ToCharArray());
                if (retVal != 0)
                {
                    Globals.myLogger.AddError(Globals.sAppName + "::"
                        + this.GetModel() + " Frequency Set-Up Error", -1);
                }
                else
                {
                    Globals.myLogger.AddInfo(Globals.sAppName + "::"
                        + this.GetModel() + " Frequency Set-Up ... [" + Globals.mACCESS.sFreq + " kHz]", -1);
                }

                Globals.myLogger.AddInfo(GetModel() + " v" + this.GetVersion(), -1);
                // Still true when the frequency command failed, because only the server start
                // decides the result.
                return bResult;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::"
                  + e.TargetSite.Name + "::"
                  + GetModel() + " Initialization Error ["
                  + e.Message
                  + "]", -1);
                return false;
            }
        }
        public override bool SetErrorReturnValue(uint uiErrorVal)
        {
            _MemoryResetValue = uiErrorVal;
            return true;
        }
        public override string GetModel()
        {
            return "MCD";
        }
        public override string GetVersion()
        {
            // Copies the native ANSI string into a managed string before the pointer is released,
            // so the returned value no longer depends on native memory.
            IntPtr retVal = MCD_GetVersion();
            String sVersion = Marshal.PtrToStringAnsi(retVal);
            Marshal.FreeHGlobal(retVal);
            retVal = IntPtr.Zero;
            return sVersion;
        }
        public override string GetDUT() { return "DUT"; }
        public override string GetDUTFamily() { return "AURIX"; }
        public override uint GetCHIP_ID() { return read32(IFXCHIP_ID); }
        public override bool ResetAndHalt()
        {
            UInt32 retVal = 0;
            // Sent through the same command parser as the frequency set-up; any nonzero status
            // counts as failure.
            string sCOMMAND = "rsthlt" + "\0";
            retVal = MCD_Parser(sCOMMAND.ToCharArray());
            if (retVal != 0)
            {
                Globals.myLogger.AddError(Globals.sAppName + "::"
                        + this.GetModel() + " Reset and Halt Error", -1);
                return false;
            }
            return true;
        }
        public override bool write32(uint address, uint data)
        {
            // A nonzero native status or an exception from the call both give false.
            if (bConnected == false) return false;
            UInt32 res = _MemoryResetValue;
            try
            {
                res = MCD_Write32(address, data);
                if (res != 0)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        public override bool write16(uint address, UInt16 data)
        {
            if (bConnected == false) return false;
            UInt16 res = (ushort)_MemoryResetValue;
            try
            {
                res = MCD_Write16(address, data);
                if (res != 0)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        public override bool write8(uint address, byte data)
        {
            if (bConnected == false) return false;
            byte res = (byte)_MemoryResetValue;
            try
            {
                res = MCD_Write8(address, data);
                if (res != 0)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        public override UInt32 read32(uint address)
        {
            // Starts from the fallback value so that, without a connection, the native library is
            // never called and the fallback is returned.
            UInt32 retVal = _MemoryResetValue;
            if (bConnected == true)
            {
                try
                {
                    retVal = MCD_Read32(address, _MemoryResetValue); 
                }
                catch (Exception)
                {
                    return _MemoryResetValue;
                }
            }            
            return retVal;
        }
        public override UInt16 read16(uint address)
        {
            UInt16 retVal = (ushort)_MemoryResetValue;
            if (bConnected == true)
            {
                try
                {
                    retVal = MCD_Read16(address, (ushort)_MemoryResetValue);
                }
                catch (Exception)
                {
                    return (UInt16)_MemoryResetValue;
                }
            }
            return retVal;
        }
        public override byte read8(uint address)
        {
            byte retVal = (byte)_MemoryResetValue;
            if (bConnected == true)
            {
                try
                {
                    retVal = MCD_Read8(address, (byte)_MemoryResetValue);
                }
                catch (Exception)
                {
                    return (byte)_MemoryResetValue;
                }
            }
            return retVal;
        }
        /// <summary>
        /// HandleProcessCorruptedStateExceptions lets the catch blocks here receive corrupted-state
        /// exceptions such as access violations raised in native code, which .NET 4 otherwise does
        /// not deliver to managed catch blocks.
        /// </summary>
        [SecurityCritical, HandleProcessCorruptedStateExceptions]
        private bool startServer()
        {
            uint retVal_startserver = 0;
            try
            {
                // Asks the wrapper to load the named probe library and connect on localhost, core
                // 0; any nonzero return means the server did not start.
                String sLIBNAME = "mcdxdas.dll" + "\0";
                String sHOST = "localhost" + "\0";
                try
                {
                    retVal_startserver = MCD_startServer(sLIBNAME.ToCharArray(), sHOST.ToCharArray(), 0);
                    if (retVal_startserver != 0)
                    {                       
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            bConnected = true;
            return true; // Initialization Success            
        }
    }
}
