/** \file
    DAS wrapper to support calls and functions from DAS API class library.
*/

using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Timers;

namespace AurixFlasher.ACCESS
{
    /// <summary>
    /// Drives a debug probe through the native daswrapper.dll. Initialize parses options into
    /// Globals, then the private startServer runs the connect sequence and sets bConnected, which
    /// each single-word read and write checks first. Block writes stage bytes with setData and then
    /// call blockTransfer. Block reads call blockTransfer first and then fetch the bytes with
    /// getData.
    /// </summary>
    public class DASWRAPPER : ACCESS
    {
        #region DAS CONSTANTS
        /// <summary>
        /// Option codes for the opt argument of initDevice. Initialize uses RESET_AND_HALT and
        /// ResetDevice uses HARD_RESET.
        /// </summary>
        const UInt32 DAS_DIO_HOT_ATTACH = 0x00;
        const UInt32 DAS_DIO_RESET = 0x01;
        const UInt32 DAS_DIO_HARD_RESET = 0x02;

        const UInt32 DAS_DIO_RESET_AND_HALT = 0x06;

        const UInt32 DAS_DIO_INIT_AS_UNKNOWN_DEVICE = 0x0100;
        /// <summary>
        /// Selects the native staging buffer that setData and getData use for block transfers.
        /// </summary>
        const int IODATABUFFER = 0x00;

        /* SUPPORTED CHIP ID */
        const UInt32 DAS_IFX_DEVICE_UNKNOWN = 0xEEE;
        /// <summary>
        /// Family codes returned by getFamily, which startServer maps to family names.
        /// </summary>
        const UInt32 DAS_IFX_DEVICE_FAMILY_XC800 = 0x0800;
        const UInt32 DAS_IFX_DEVICE_FAMILY_XC166 = 0x0166;
        const UInt32 DAS_IFX_DEVICE_FAMILY_XE166 = 0x166E;
        const UInt32 DAS_IFX_DEVICE_FAMILY_TRICORE = 0x003C;
        const UInt32 DAS_IFX_DEVICE_FAMILY_XMC1000 = 0x1000;
        const UInt32 DAS_IFX_DEVICE_FAMILY_XMC4000 = 0x4000;
        const UInt32 DAS_IFX_DEVICE_FAMILY_CORTEX = 0x00AC;

        const int DAS_DEBUG_LEVEL = 0;

        /// <summary>
        /// Register read once after a successful connect to fill uiCHIP_ID.
        /// </summary>
        const UInt32 IFXCHIP_ID = 0xF0036140; // IFX ID regiter Address
        const UInt32 MASK_CHIPID = 0x0000ff00;
        const UInt32 MASK_FSIZE = 0x0F000000;
        const UInt32 MASK_EEA = 0x00010000;
        const UInt32 MASK_CHTEC = 0xC0;
        const UInt32 CHTEC_A1G = 0x01;
        const UInt32 CHTEC_A2G = 0x02;

        /* Error Codes Definitions */
        const int DAS_NO_ERROR = 0x00;
        #endregion

        #region Private variables
        string _sType;
        bool bConnected = false;
        UInt32 uiMemSize = 0x00;
        UInt32 uiCHIP_ID = 0x00;
        #endregion

        #region DAS wrapper definition
        /// <summary>
        /// Single-word reads check getLastError because R8, R16 and R32 return data rather than a
        /// status.
        /// </summary>
        [DllImport("daswrapper.dll")]
        public static extern int getLastError();

        [DllImport("daswrapper.dll")]
        public static extern int clearLastError();

        [DllImport("daswrapper.dll")]
        public static extern int initAPI();

        [DllImport("daswrapper.dll")]
        public static extern int setDebugLevel(int debug);

        [DllImport("daswrapper.dll", CharSet = CharSet.Unicode)]
        public static extern int startServer(IntPtr host, IntPtr servertext);

        /// <summary>
        /// connectServer returns the number of attached devices. startServer and ResetDevice treat
        /// zero or less as failure.
        /// </summary>
        [DllImport("daswrapper.dll")]
        public static extern int connectServer(IntPtr host, int type);

        [DllImport("daswrapper.dll")]
        public static extern int connectDevice(int dno);

        [DllImport("daswrapper.dll")]
        public static extern int initDevice(int dno, int opt);

        [DllImport("daswrapper.dll")]
        public static extern int scanECF(IntPtr host);

        [DllImport("daswrapper.dll")]
        public static extern int getECFID(int dno, IntPtr buf);

        [DllImport("daswrapper.dll")]
        public static extern UInt32 R8(int dno, UInt32 adr);

        /// <summary>
        /// The write functions return a status, with zero meaning success.
        /// </summary>
        [DllImport("daswrapper.dll")]
        public static extern UInt32 W8(int dno, UInt32 adr, UInt32 data);

        [DllImport("daswrapper.dll")]
        public static extern UInt32 R16(int dno, UInt32 adr);

        [DllImport("daswrapper.dll")]
        public static extern UInt32 W16(int dno, UInt32 adr, UInt32 data);

        [DllImport("daswrapper.dll")]
        public static extern UInt32 R32(int dno, UInt32 adr);

        [DllImport("daswrapper.dll")]
        public static extern UInt32 W32(int dno, UInt32 adr, UInt32 data);

        [DllImport("daswrapper.dll")]
        public static extern UInt32 enforce_disconnect_device(int dno, int tms_cycles);

        [DllImport("daswrapper.dll")]
        public static extern int setJTAG_TCK(int dno, int tck);

        /* block transfer functions */
        [DllImport("daswrapper.dll")]
        public static extern int blockTransfer(int dno, UInt32 size, UInt32 address, int address_map, int readwrite);

        /// <summary>
        /// setData and getData copy len bytes between a managed array and native buffer select,
        /// returning zero on success. blockTransfer returns the number of bytes moved, which the
        /// block methods compare with size.
        /// </summary>
        [DllImport("daswrapper.dll")]
        public static extern int setData(int select, int len, [In]byte[] buffer);

        [DllImport("daswrapper.dll")]
        public static extern int getData(int select, int len, [Out]byte[] buffer);

        [DllImport("daswrapper.dll")]
        public static extern int getFamily(int select);
        #endregion

        #region Access members
        /// <summary>
        /// Only startServer sets bConnected to true, and only after its whole connect sequence
        /// succeeds.
        /// </summary>
        public override bool isConnected { get { return bConnected; } }
        public string sHost { get; set; }
        public string sServerType { get; set; }
        /// <summary>
        /// Device index passed as dno to every native call. startServer takes it from the -id
        /// option.
        /// </summary>
        public int nServerID { get; set; }

        // DUT Information
        private string sVer = "?";
        private string sModel = "?";
        private string sDUT = "?";
        private string sDUTFamily = "?";
        /// <summary>
        /// Value returned by reads on failure or when disconnected. Narrower reads use its low
        /// bits, so the default gives 0xEEEE from read16 and 0xEE from read8. SetErrorReturnValue
        /// replaces it.
        /// </summary>
        private uint _MemoryResetValue = 0xEEEEEEEE;
        #endregion

        #region Constructor
        public DASWRAPPER(string sType)
        {
            _sType = sType;
        }
        #endregion

        #region Public Access members
        /// <summary>
        /// Splits sParams on spaces and, for each token starting with a known flag, takes the value
        /// after one separator character. For example "-server=udas -id=1 -freq=5000" sets server
        /// "UDAS", port 1 and frequency "5000". Flags not given keep whatever Globals already
        /// holds. Any exception during parsing or connecting is logged as an abort and gives false.
        /// </summary>
        public override bool Initialize(string sParams)
        {
            bool bIsInitOK;
            string[] pInitParams;

            try
            {
                bIsInitOK = false;
                pInitParams = sParams.Split(' ');
                foreach (string sInitSingleParam in pInitParams)
                {
                    // Substring(8) skips "-server" plus one separator. The upper-cased value goes
                    // into both sModel and the global server name.
                    if (sInitSingleParam.StartsWith("-server"))
                        sModel = Globals.mACCESS.sServer = sInitSingleParam.Substring(8).ToUpper();
                    if (sInitSingleParam.StartsWith("-ip"))
                        Globals.mACCESS.sServerIP = sInitSingleParam.Substring(4);
                    // uint.Parse throws on a non-number, and the catch below turns that into a
                    // logged abort and false.
                    if (sInitSingleParam.StartsWith("-id"))
                        Globals.mDUT.uiDASPortNumber = uint.Parse(sInitSingleParam.Substring(4));
                    if (sInitSingleParam.StartsWith("-freq"))
                        Globals.mACCESS.sFreq = sInitSingleParam.Substring(6);
                }

                // Connects with reset-and-halt, using the globals parsed above.
                bIsInitOK = this.startServer(Globals.mACCESS.sServerIP, Globals.mACCESS.sServer, (int)Globals.mDUT.uiDASPortNumber, (int)DAS_DIO_RESET_AND_HALT);
                if (bIsInitOK == false)
                {
                    Globals.myLogger.AddError(Globals.sAppName + "::" + this.GetModel() + " Initialization Error", -1);
                    return false;
                }

                // The frequency string is multiplied by 1000 before the native call, so "5000"
                // becomes 5,000,000. A non-numeric string throws into the catch, and a non-zero
                // native status counts as failure.
                if (setJTAG_TCK(this.nServerID, (int)(Convert.ToInt64(Globals.mACCESS.sFreq) * 1000)) != 0)
                {
                    bIsInitOK = false;
                    Globals.myLogger.AddError(Globals.sAppName + "::" + this.GetModel() + " Error setting JTAG frequency", -1);
                    return false;
                }
                // At this point sVer holds the multi-line connection report built by startServer.
                Globals.myLogger.AddInfo(this.GetModel() + "[" + this.GetVersion() + "]", -1);
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::" + this.GetModel() + " Initialization Error [" + e.Message + "]", -1);
                return false;
            }

            return bIsInitOK;
        }

        /// <summary>
        /// Opens its own server and device connection without using startServer or bConnected. It
        /// relies on sServerIP and uiDASPortNumber already being set. Returns true only when
        /// connectDevice and the hard-reset initDevice both return zero.
        /// </summary>
        public override bool ResetDevice()
        {
            IntPtr pHost = Marshal.StringToHGlobalAnsi(Globals.mACCESS.sServerIP);
            int hStatus;
            string sErrorStr = "\n" + Globals.sAppName + " - DAS::Error: Device reset could not be performed. ";

            hStatus = setDebugLevel(DAS_DEBUG_LEVEL);
            hStatus = connectServer(pHost, 0);
            // The ANSI copy of the IP is freed right after connectServer, the only call that uses
            // it.
            Marshal.FreeHGlobal(pHost);
            // connectServer returns a device count, so a positive value means at least one probe
            // is attached. Otherwise the count is reported as the error.
            if (hStatus > 0)
            {
                hStatus = connectDevice((int)Globals.mDUT.uiDASPortNumber);
                if (hStatus == 0)
                {
                    hStatus = initDevice((int)Globals.mDUT.uiDASPortNumber, (int)DAS_DIO_HARD_RESET);
                    if (hStatus != 0)
                    {
                        // The console gets the message before the error code is appended, and the
                        // log gets both.
                        Console.WriteLine(sErrorStr);
                        sErrorStr += "ErrorCode: 0x" + Convert.ToString(hStatus, 16);
                        Globals.myLogger.AddError(sErrorStr);
                        return false;
                    }

                    return true;
                }
                else
                {
                    sErrorStr += "Cannot connect to the selected device.";
                    Console.WriteLine(sErrorStr);
                    sErrorStr += " ErrorCode: 0x" + Convert.ToString(hStatus, 16);
                    Globals.myLogger.AddError(sErrorStr);
                    return false;
                }
            }
            else
            {
                sErrorStr += "DAS server found " + hStatus + " attached devices.";
                Console.WriteLine(sErrorStr);
                Globals.myLogger.AddError(sErrorStr);
                return false;
            }
        }

        /// <summary>
        /// Replaces the failure value used by every read. Always returns true.
        /// </summary>
        public override bool SetErrorReturnValue(uint uiErrorVal)
        {
            _MemoryResetValue = uiErrorVal;
            return true;
        }

        public override string GetModel() { return sModel; }
        public override string GetVersion() { return sVer; }
        public override string GetDUT() { return sDUT; }
        public override uint GetFSIZE() { return uiMemSize; }
        public override string GetDUTFamily() { return sDUTFamily; }
        public override uint GetCHIP_ID() { return uiCHIP_ID; }

        /// <summary>
        /// Returns false without touching hardware when not connected. A non-zero native status or
        /// any exception also gives false.
        /// </summary>
        public override bool write32(uint address, uint data)
        {
            if (!bConnected) return false;

            UInt32 hStatus = _MemoryResetValue;

            try
            {
                hStatus = W32(nServerID, address, data);
                if (hStatus != 0) return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Widens the value for W16 and otherwise follows write32. write8 follows the same pattern
        /// with W8.
        /// </summary>
        public override bool write16(uint address, ushort data)
        {
            if (!bConnected) return false;

            UInt32 hStatus = (ushort)_MemoryResetValue;

            try
            {
                hStatus = W16(nServerID, address, data);
                if (hStatus != 0) return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public override bool write8(uint address, byte data)
        {
            if (!bConnected) return false;

            UInt32 hStatus = (byte)_MemoryResetValue;

            try
            {
                hStatus = W8(nServerID, address, data);
                if (hStatus != 0) return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stages size bytes in the native buffer, then writes them to startAddr. Succeeds only if
        /// blockTransfer reports exactly size bytes. An empty array returns false at once. When not
        /// connected, setDataBlock fails and the "Couldn't set the internal buffer" abort is
        /// logged.
        /// </summary>
        public override bool writeBlock(uint startAddr, byte[] buffer, uint size)
        {
            if (buffer.Length == 0) return false;

            try
            {
                bool hStatus = true;
                hStatus &= this.setDataBlock(IODATABUFFER, (int)size, buffer);

                if (hStatus)
                {
                    int btrStatus = (int)_MemoryResetValue;
                    // Uses address map 0 and direction 1 (write). A disconnected or throwing
                    // transfer returns -1, which never equals size.
                    btrStatus = this.transferBlock(size, startAddr, 0, true);
                    if (btrStatus != size)
                    {
                        Globals.myLogger.AddAbort(Globals.sAppName + "::Error: Transferred bytes don't match the given size of the buffer. Transferred bytes: " + btrStatus + ", Buffer size: " + size, -1);
                        return false;
                    }
                }
                else
                {
                    Globals.myLogger.AddAbort(Globals.sAppName + "::Error: Couldn't set the internal buffer.", -1);
                    return false;
                }

                return hStatus;

            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::Error: " + e.Message, -1);
                return false;
            }
        }

        /// <summary>
        /// Returns the word, or _MemoryResetValue when not connected, when the call throws, or when
        /// getLastError reports an error.
        /// </summary>
        public override uint read32(uint address)
        {
            UInt32 uiStatus = _MemoryResetValue;

            if (bConnected)
            {
                try
                {
                    uiStatus = R32(nServerID, address);
                    if (getLastError() != 0) uiStatus = _MemoryResetValue;
                }
                catch (Exception)
                {
                    return _MemoryResetValue;
                }
            }

            return uiStatus;
        }

        /// <summary>
        /// value starts as _MemoryResetValue. On a native error it keeps whatever R32 returned and
        /// the result is false.
        /// </summary>
        public override bool read32(UInt32 address, out UInt32 value)
        {
            value = _MemoryResetValue;

            if (bConnected)
            {
                try
                {
                    value = R32(nServerID, address);
                    if (getLastError() != 0) return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same pattern as read32, with every result and failure value cut to 16 bits. read8 does
        /// the same with 8 bits.
        /// </summary>
        public override ushort read16(uint address)
        {
            UInt32 uiStatus = (ushort)_MemoryResetValue;

            if (bConnected)
            {
                try
                {
                    uiStatus = R16(nServerID, address);
                    if (getLastError() != 0) uiStatus = (ushort)_MemoryResetValue;
                }
                catch (Exception)
                {
                    return (ushort)_MemoryResetValue;
                }
            }

            return (ushort)uiStatus;
        }

        public override byte read8(uint address)
        {
            UInt32 uiStatus = (byte)_MemoryResetValue;

            if (bConnected)
            {
                try
                {
                    uiStatus = R8(nServerID, address);
                    if (getLastError() != 0) uiStatus = (byte)_MemoryResetValue;
                }
                catch (Exception)
                {
                    return (byte)_MemoryResetValue;
                }
            }

            return (byte)uiStatus;
        }

        /// <summary>
        /// Runs in the reverse order of writeBlock: the transfer fills the native buffer first,
        /// then getData copies size bytes into buffer. A count mismatch or a failed copy is logged
        /// and gives false.
        /// </summary>
        public override bool readBlock(uint startAddr, byte[] buffer, uint size)
        {
            try
            {
                bool hStatus = true;
                int btrStatus = (int)_MemoryResetValue;

                btrStatus = this.transferBlock(size, startAddr, 0, false);
                if (btrStatus != size)
                {
                    Globals.myLogger.AddAbort(Globals.sAppName + "::Error: Read bytes don't match the given size of the buffer. Read bytes: " + btrStatus + ", Buffer size: " + size, -1);
                    return false;
                }

                hStatus &= this.getDataBlock(IODATABUFFER, (int)size, buffer);

                if (!hStatus)
                {
                    Globals.myLogger.AddAbort(Globals.sAppName + "::Error: Couldn't read the internal buffer.", -1);
                    return false;
                }

                return hStatus;

            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::Error: " + e.Message, -1);
                return false;
            }
        }

        // Block write to flash
        public override bool writeBlock32(Helper.MemoryImage mem)
        {
            // Packs consecutive readable words from the image into a 1024-byte buffer and writes
            // each filled block through Globals.pACCESS.writeBlock. A block is written when the
            // buffer is full, when an unreadable address follows buffered data, or when the loop
            // passes the last address. With a step of 4, words at 0x100 and 0x104, a gap at 0x108
            // and data at 0x10C give an 8-byte block at 0x100, then a new block starting at 0x10C.
            // A failed write ends the loop, because hRet is part of the loop condition.
            bool hRet = true;
            ushort usBufferSize = 1024;
            byte[] pauiBuffer = new byte[usBufferSize];
            UInt32 uiBufferIndx = 0;
            // Address increment per loop step, taken from the global DUT settings. Each step packs
            // four bytes whatever this value is.
            UInt32 uiStepSize = Globals.mDUT.uiAddrStep;

            UInt32 uiFirstAddress = mem.FirstAddress();    /* first valid address in memory image */
            UInt32 uiBlockStart = uiFirstAddress;
            UInt32 uiLastAddress = mem.LastAddress();      /* last valid address in memory image */

            UInt32 data = 0;
            bool bUploadBlock = false;
            bool bReadStatus = false;
            bool bBufferFullStatus = false;

            /* loop through memory image from first byte of firmware to last byte of firmware */
            for (UInt32 addr = uiFirstAddress; hRet && (addr <= (uiLastAddress + uiStepSize)); addr += uiStepSize)
            {
                // The block is written at the top of the step, before addr is read, so it ends
                // just before addr and the next block starts at addr. Looping one step past
                // uiLastAddress guarantees a final pass that writes the remaining bytes. At 4
                // bytes per word, a block holds at most 256 words.
                if ((bBufferFullStatus) || (uiBufferIndx == usBufferSize) || (addr > uiLastAddress))
                {
                    hRet &= Globals.pACCESS.writeBlock(uiBlockStart, pauiBuffer, uiBufferIndx);
                    bUploadBlock = false;
                    bBufferFullStatus = false;
                    uiBlockStart = addr;
                    uiBufferIndx = 0;
                    for (int j = 0; j < usBufferSize; j++) pauiBuffer[j] = 0x00; /* null buffer for next block upload */
                }
                data = mem.read32(addr, out bReadStatus);
                if (bReadStatus)
                {
                    if (!bUploadBlock) bUploadBlock = true;

                    // Packs the word little-endian, so 0x12345678 becomes bytes 78 56 34 12.
                    pauiBuffer[uiBufferIndx++] = (byte)(data & 0x000000FF);
                    pauiBuffer[uiBufferIndx++] = (byte)((data & 0x0000FF00) >> 8);
                    pauiBuffer[uiBufferIndx++] = (byte)((data & 0x00FF0000) >> 16);
                    pauiBuffer[uiBufferIndx++] = (byte)((data & 0xFF000000) >> 24);

                    bReadStatus = false;
                }
                else
                {
                    // If data is already buffered, an unreadable address makes the next step write
                    // the block. If the buffer is empty, the block start just moves past the gap.
                    if (uiBufferIndx != 0) bBufferFullStatus = true;
                    else uiBlockStart = (addr + uiStepSize);
                }
            }

            if (!hRet) Globals.myLogger.AddAbort(Globals.sAppName + "::Error uploading hex file, stopped while uploading a data buffer starting from address 0x" + Convert.ToString(uiBlockStart, 16) + ", with length of " + Convert.ToString(uiBufferIndx) + " bytes.");

            return hRet;
        }
        #endregion

        #region Private Access members
        /// <summary>
        /// Returns the native byte count, or -1 when not connected or when the call throws. The
        /// bool maps to direction 0 for read and 1 for write.
        /// </summary>
        private int transferBlock(uint size, uint address, int address_map, bool write)
        {
            if (!bConnected) return -1;

            int hStatus = (byte)_MemoryResetValue;

            try
            {
                hStatus = blockTransfer(nServerID, size, address, address_map, write == false? 0 : 1);
            }
            catch (Exception)
            {
                return -1;
            }

            return hStatus;
        }

        /// <summary>
        /// Returns false when not connected, on a non-zero setData status, or on an exception.
        /// </summary>
        private bool setDataBlock(int select, int len, byte[] buffer)
        {
            if (!bConnected) return false;

            int hStatus = (byte)_MemoryResetValue;

            try
            {
                hStatus = setData(select, len, buffer);
                if (hStatus != 0) return false;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies len bytes from native buffer select into buffer. A non-zero status or an
        /// exception gives false.
        /// </summary>
        private bool getDataBlock(int select, int len, byte[] buffer)
        {
            if (!bConnected) return true;

            int hStatus = (byte)_MemoryResetValue;

            try
            {
                hStatus = getData(select, len, buffer);
                if (hStatus != 0) return false;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// This attribute lets the AccessViolationException catch around connectDevice and
        /// getFamily run. On .NET Framework 4 and later, such corrupted-state exceptions otherwise
        /// skip managed catch blocks.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private bool startServer(string host = null, string server = "UDAS", int deviceNumber = 0, int uiOpt = (int)DAS_DIO_HOT_ATTACH)
        {
            // Runs the steps in this order: initAPI, setDebugLevel, start server, connectServer,
            // getECFID, connectDevice, getFamily, initDevice with uiOpt. Any failing step returns
            // false with bConnected still false. Only full success sets bConnected and reads the
            // chip ID.
            int status = DAS_NO_ERROR;
            // The 100-character string is converted to unmanaged ANSI memory only to reserve room
            // for getECFID to write the probe ID into.
            char[] buffer = new char[100];
            string sBuffer = new string(buffer);
            IntPtr pHost = Marshal.StringToHGlobalAnsi(host);
            IntPtr pServer = Marshal.StringToHGlobalAnsi(server);
            IntPtr pBuffer = Marshal.StringToHGlobalAnsi(sBuffer);
            int serverStat = DAS_NO_ERROR;

            try
            {
                // Cleared first so that every early return reports failure.
                bConnected = false;

                status = initAPI();
                if (status != DAS_NO_ERROR)
                {
                    Console.WriteLine("DASWRAPPER::ERROR init DAS API. Do you have DAS drivers installed?\n");
                    return bConnected;
                }

                // These are stored before the server starts, so they hold the requested values
                // even if a later step fails.
                sHost = host;
                sServerType = server;
                nServerID = deviceNumber;

                status = setDebugLevel(DAS_DEBUG_LEVEL);
                if (status != DAS_NO_ERROR)
                {
                    Console.WriteLine("DASWRAPPER::ERROR init DAS API. Do you have DAS drivers installed?\n");
                    return bConnected;
                }

                status = startServer(pHost, pServer);
                if (status != DAS_NO_ERROR)
                {
                    Console.WriteLine("DASWRAPPER::ERROR init DAS API. Do you have DAS drivers installed?\n");
                    return bConnected;
                }

                // The count must exceed the zero-based device number. With 2 devices, nServerID
                // may be 0 or 1, and 2 is rejected.
                status = serverStat = connectServer(pHost, 0);
                if (serverStat <= 0)
                {
                    Console.WriteLine("DASWRAPPER::No ECF hardware found\n");
                    return bConnected;
                }
                else if (serverStat <= nServerID)
                {
                    Globals.myLogger.AddError(Globals.sAppName + "::DASWRAPPER::ERROR: Selected device (" + nServerID + ") not available. Connected devices: " + serverStat, -1);
                    Console.WriteLine("Error: Selected device (" + nServerID + ") not available. Total connected devices: " + serverStat);
                    return bConnected;
                }

                status = getECFID(nServerID, pBuffer);
                if (status != DAS_NO_ERROR)
                {
                    Console.WriteLine("DASWRAPPER::ERROR in getECFID()\n");
                    return bConnected;
                }
                // The ID string is split on colons and fields 0, 1 and 3 are used. Field 0 must
                // contain a space, because its second word is shown as the active interface. For
                // example "A B:C:D:E" gives name "A B" and interface "B". Fewer fields throw, and
                // the outer catch returns false.
                sVer = Marshal.PtrToStringAnsi(pBuffer);
                string[] splitarr = sVer.Split(':');

                sVer = "---- DUT CONNECTION DONE ----\n\nAccess Hardware\n";
                sVer += "  Name: " + splitarr[0] + "\n";
                sVer += "  Provider: " + splitarr[1] + "\n";
                sVer += "  Serial Number: " + splitarr[3];
                sVer += "  Active Interface: " + splitarr[0].Split(' ')[1] + "\n";

                // Overwrites the model taken from -server with the probe name.
                sModel = splitarr[0];
                Globals.mACCESS.sWigglerSN = splitarr[3];

                int fam;
                try
                {
                    status = connectDevice(nServerID);
                    if (status != DAS_NO_ERROR)
                    {
                        Console.WriteLine("DASWRAPPER::No DUT hardware found\n");
                        return bConnected;
                    }

                    fam = getFamily(nServerID);

                    // An unknown family logs an abort and returns false, ending the connect.
                    switch (fam)
                    {
                        case (int)DAS_IFX_DEVICE_FAMILY_XC800:
                            sDUTFamily = "XC800";
                            break;
                        case (int)DAS_IFX_DEVICE_FAMILY_XC166:
                            sDUTFamily = "XC166";
                            break;
                        case (int)DAS_IFX_DEVICE_FAMILY_XE166:
                            sDUTFamily = "XE166";
                            break;
                        case (int)DAS_IFX_DEVICE_FAMILY_TRICORE:
                            sDUTFamily = "TRICORE";
                            break;
                        case (int)DAS_IFX_DEVICE_FAMILY_XMC1000:
                            sDUTFamily = "XMC1000";
                            break;
                        case (int)DAS_IFX_DEVICE_FAMILY_XMC4000:
                            sDUTFamily = "XMC4000";
                            break;
                        case (int)DAS_IFX_DEVICE_FAMILY_CORTEX:
                            sDUTFamily = "CORTEX";
                            break;
                        case (int)DAS_IFX_DEVICE_UNKNOWN:
                        default:
                            sDUTFamily = "UNKNOWN";
                            Globals.myLogger.AddAbort("::Error: impossible to determine device Family type");
                            return false;
                    }
                }
                catch (System.AccessViolationException)
                {
                    // An access violation from the native calls is treated as no target being
                    // attached.
                    Console.WriteLine("No DUT hardware found.\nPlease connect a device and perform the JAZZ connection sequence.\n");
                    return bConnected;
                }

                status = initDevice(nServerID, uiOpt);
                if (status != DAS_NO_ERROR)
                {
                    Console.WriteLine("DASWRAPPER::No " + uiOpt + "\n");
                    return bConnected;
                }
            }
            catch
            {
                // Any other exception returns false. The finally below frees the three unmanaged
                // strings on every path, including the early returns.
                return bConnected;
            }
            finally
            {
                Marshal.FreeHGlobal(pHost);
                Marshal.FreeHGlobal(pServer);
                Marshal.FreeHGlobal(pBuffer);
            }

            // bConnected must be true before the chip ID read, because read32 skips the hardware
            // when not connected.
            bConnected = true;
            this.getDeviceCHIP_ID();

            return bConnected;
        }

        private void getDeviceCHIP_ID()
        {
            // Reads through Globals.pACCESS rather than this instance, and gets _MemoryResetValue
            // if the read fails.
            uiCHIP_ID = Globals.pACCESS.read32(IFXCHIP_ID);
        }
        #endregion
    }
}
