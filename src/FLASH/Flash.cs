/*
 * Chooses and drives a flash programming algorithm for the target. Flash.Create maps a
 * device-family string to a concrete subclass, and the base class's virtual operations throw
 * NotSupportedException unless a subclass overrides them. AudoFutureFlash identifies the device
 * from its ID register, then erases sectors, programs 256-byte pages and reads flash back into a
 * MemoryImage. It does all of this by writing command sequences to fixed addresses in the flash
 * command window through Globals.pACCESS. Initialize must run first, because it fills the sector
 * list, address range and page count that EraseALL, FlashIt and Copy iterate over.
 */
using System;
using System.Collections.Generic;

using AurixFlasher.Helper;

namespace AurixFlasher.FLASH
{
    public class Flash
    {
        private string _sType;
        /// <summary>
        /// Instance factory: it records sType on the instance it is called on and returns a new
        /// object. AURIX or TRICORE prefixes give AurixFAMOS when Globals.bFast is set and
        /// AurixFlash otherwise, AUDO or TC1 prefixes give AudoFutureFlash, and any other string
        /// gives null. The prefix tests are case-sensitive.
        /// </summary>
        public Flash Create(String sType)
        {
            try
            {
                _sType = sType;
                if (sType.StartsWith("AURIX") == true
                    || sType.StartsWith("TRICORE") == true)
                {
                    if (Globals.bFast == true)
                    {
                        return new AurixFAMOS(sType);
                    }
                    return new AurixFlash(sType);
                }
                else if (sType.StartsWith("AUDO") == true
                    || sType.StartsWith("TC1") == true)
                {
                    return new AudoFutureFlash(sType);
                }
                return null;
            }
            catch
            {
                // A null sType throws in StartsWith and ends here, returning null and marking this
                // instance "NONE".
                _sType = "NONE";
                return null;
            }
        }

        public struct Memory_Region 
        {
            public uint StartingAddress;
            public uint EndAddress;
            public bool EMEM; // True if EMEM, false if internal flash
        }

        // inherited classes
        public virtual bool Initialize(uint uiChipId) { throw new NotSupportedException(); }
        /// <summary>
        /// Any operation a subclass does not override throws NotSupportedException when called;
        /// AudoFutureFlash, for example, does not override EraseOnlyNeeded, Verify or
        /// checkHexProgram.
        /// </summary>
        public virtual string GetModel() { throw new NotSupportedException(); }
        public virtual bool EraseALL() { throw new NotSupportedException(); }
        public virtual bool EraseOnlyNeeded(MemoryImage pMem) { throw new NotSupportedException(); }
        public virtual bool EraseOnlyNeededLogicalSectors(MemoryImage pMem) { throw new NotSupportedException(); }
        public virtual bool FlashIt(MemoryImage pMem) { throw new NotSupportedException(); }
        public virtual bool Verify(MemoryImage pMem) { throw new NotSupportedException(); }
        public virtual bool Copy(MemoryImage pMem) { throw new NotSupportedException(); }
		public virtual bool checkDifferences() { throw new NotSupportedException(); }
		public virtual void addBackgroundToFirmware(MemoryImage firmware) { throw new NotSupportedException(); }
		public virtual bool checkHexProgram(MemoryImage firmware) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Driver for AUDO-F parts. After Initialize, _Sectors holds the erase targets, and
    /// _uiAddrStart, _uiAddrEnd and _nPages define the range that is programmed and read back.
    /// </summary>
    public class AudoFutureFlash : Flash
    {
        // Address Constants - FLASH MEMORY OF UC
        private const uint IFXFLASH_CMD_BASE_ADDRESS = 0xA0000000; // P1 Window
        private const uint IFXFLASH_FSR = 0xF8002010; // Flash status register
        private const uint IFXFLASH_ID = 0xF8002008; // Device ID Code Register
        private string _sType;
        private uint _nSectors;
        private uint _nPages;
        private uint _nPageSize = 64;// Page Size fFixed for AUDO-F [256Bytes = 32 x 64bits] Every 8 bytes index++
        private uint _uiAddrStart = IFXFLASH_CMD_BASE_ADDRESS;
        private uint _uiAddrEnd;
        /// <summary>
        /// Taken from Globals.mDUT when the object is built, so the DUT address step must be
        /// configured before Create runs; with a step of 4, one page-loop iteration covers 8 bytes.
        /// </summary>
        private uint _uiAddrStep = Globals.mDUT.uiAddrStep;
        private List<uint> _Sectors = new List<uint>();

        public AudoFutureFlash(String sType)
        {
            _sType = sType;
        }

        public override bool Initialize(uint uiChipId)
        {
            try
            {
                uint retVal = 0;
                // The device ID is the upper 16 bits of the ID register. Only 0x0053 and 0x0055
                // are accepted; anything else aborts with false.
                retVal = Globals.pACCESS.read32(IFXFLASH_ID) >> 16;
                switch (retVal)
                {
                    case 0x0053:
                        {
                            _sType = "TC1767";
                            _nSectors = 1;
                            break;
                        }
                    case 0x0055:
                        {
                            _sType = "TC1797";
                            _nSectors = 2;
                            break;
                        }
                    default:
                        {
                            _sType = "unknown";
                            Globals.myLogger.AddAbort("::Error: impossible to determine AUDO-F device type", -1);
                            return false;
                        }
                }
                Console.Write(_sType);
                Console.WriteLine();
                Globals.myLogger.AddInfo("Identified Flash Memory Model as " + _sType, -1);

                // Both accepted devices get the same ten sector start addresses and a range ending
                // at 0xA0200000, 2 MB above the base; _nSectors only gates this block.
                if (_nSectors > 0)
                {
                    _uiAddrStart=IFXFLASH_CMD_BASE_ADDRESS;
                    _Sectors.Add(IFXFLASH_CMD_BASE_ADDRESS);
                    _Sectors.Add(0xA0010000);
                    _Sectors.Add(0xA0020000);
                    _Sectors.Add(0xA0040000);
                    _Sectors.Add(0xA0080000);
                    _Sectors.Add(0xA00C0000);
                    _Sectors.Add(0xA0100000);
                    _Sectors.Add(0xA0140000);
                    _Sectors.Add(0xA0180000);
                    _Sectors.Add(0xA01C0000);
                    _uiAddrEnd=0xA0200000;
                }

                // (0xA0200000 - 0xA0000000) / 256 gives 8192 pages for FlashIt.
                _nPages = (_uiAddrEnd - _uiAddrStart) / 256; // always 256 bytes sectors
                return true;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::"
                                          + e.TargetSite.Name + "::"
                                          + "Error: " + e.Message, -1);
                return false;
            }
        }

        public override string GetModel() { return _sType; }
        public override bool EraseALL() // ERASE TC1767 FLASH MEMORY PFLASHx
        {
            bool bResult = true;
            // Every sector is attempted even after a failure; the &= keeps any failure in the
            // final result.
            foreach(uint sAddr in _Sectors)
            {
                bResult &= IfxFlash_erasePhysicalSector(sAddr);
                Console.Write(".");
            }
            Console.WriteLine();
            return bResult;
        }
        public override bool FlashIt(MemoryImage pMem) // PROGRAM FLASH MEMORY PFLASHx Writable
        {
            try
            {
                bool bResult = true;
                uint uiPageAddress = _uiAddrStart; 
                // The loop condition tests bResult, so programming stops after the first failed
                // page.
                for (uint ucPage = 0; bResult == true && ucPage < _nPages; ucPage++)
                {
                    ulong AddrData = 0;
                    uint uiPageStart = uiPageAddress;
                    // Status is cleared and page mode entered before the loads. Each of the 32
                    // inner iterations loads two image words, wordL at the current address and
                    // wordU one step above, so with a step of 4 a page covers 32 x 8 = 256 bytes.
                    IfxFlash_clearStatus();
                    bResult &= IfxFlash_enterPageMode(uiPageAddress);
                    // AUDO-FUTURE 32 Words Page Write --> 32 x 8bytes/Word = 256 bytes/page
                    for (uint ucLocationInPage = 0; bResult == true && ucLocationInPage < _nPageSize; ucLocationInPage += 2)
                    {
                        // Write Each Word (LOW-HIGH)   -> 8 bytes total (2 sequential 32 bit addresses)
                        //      Must be Sequential Address, with increment +4 bytes Ex. 0xA0000000-0xA0000004\n\r
                        uint wordL = pMem.read32(uiPageAddress); uint wordU = pMem.read32(uiPageAddress + _uiAddrStep);
                        AddrData += (ulong)wordU + wordL;
                        bResult &= IfxFlash_loadPage(uiPageAddress, wordL, wordU);
                        uiPageAddress += (_uiAddrStep << 1);
                    }
                    // A page whose summed words are zero, such as an all-zero area of the image,
                    // gets no write burst. uiPageAddress has already moved 256 bytes on, so the
                    // next page still lines up.
                    if (AddrData == 0) continue;
                    if (bResult == true)
                    {
                        // After 1 Page copied into temp registers, write the data in the FLASH Physical page;
                        bResult &= IfxFlash_writeBurst(uiPageStart);
                        // Polls the status register every 1 ms until the page write finishes,
                        // before the next page begins.
                        bResult &= IfxFlash_waitUnbusy(1);
                        Console.Write(".");
                    }
                }
                Console.WriteLine();
                return bResult;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::"
                                          + e.TargetSite.Name + "::"
                                          + "Error: " + e.Message, -1);
                return false;
            }
        }
        public override bool Copy(MemoryImage pMem)
        {
            try
            {
                bool bResult=true;
                IfxFlash_clearStatus();
                IfxFlash_resetToRead(); // Reset FSM to V.READ MODE
                // Reads every word from _uiAddrStart up to _uiAddrEnd in _uiAddrStep steps and
                // stores it at the same address in pMem, printing a dot at each 16 KB boundary
                // such as 0xA0004000.
                uint uiAddr=_uiAddrStart;
                while (bResult == true && uiAddr < _uiAddrEnd)
                {
                    uint wordx;
                    bResult &= Globals.pACCESS.read32(uiAddr, out wordx);
                    // A failed read is logged and its word is still stored; the loop then ends
                    // because bResult is false.
                    if (bResult != true)
                    {
                        Globals.myLogger.AddError(Globals.sAppName + "::Error: "
                                         + "R32 @ (" + String.Format(Globals.mDUT.sAddrBusFormat, uiAddr) + ")", -1); // optional
                    }
                    // wordx contains read 32-bit word
                    pMem.write32(uiAddr, wordx);
                    // Point to next address
                    if ((uiAddr % (16*1024)) == 0) Console.Write(".");
                    uiAddr += _uiAddrStep;
                }
                Console.WriteLine();
                return bResult;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::"
                                          + e.TargetSite.Name + "::"
                                          + "Error: " + e.Message, -1);
                return false;
            }
        }
        /////////////////////////////////////////////////////////////////
        // ERASE Physical Sector. Ex. 0xA0000000 ->P0 Sector Min.. Or 0x80000000 -> P0 Sector Center (P2)
        //                       Ex. 0xA0010000 -> P1 Sector A01. Or 0x80001000 -> P0 Sector A01 (P2)
        /////////////////////////////////////////////////////////////////
        private bool IfxFlash_erasePhysicalSector(uint uiSectorAddr)
        {
            IfxFlash_clearStatus();
            try
            {
                bool bResult = false;
                // The command cycles go to two fixed offsets in the base window, and the final
                // cycle writes to the sector's own address, which selects the sector to erase. The
                // six writes must keep this order.
                uint uiFADDR0 = IFXFLASH_CMD_BASE_ADDRESS + (0x5554);
                uint uiFADDR1 = IFXFLASH_CMD_BASE_ADDRESS + (0xAAA8);
                bResult = Globals.pACCESS.write32(uiFADDR0, 0xAA);  // Sequence1
                bResult &= Globals.pACCESS.write32(uiFADDR1, 0x55); // Sequence2
                bResult &= Globals.pACCESS.write32(uiFADDR0, 0x80);  // Command
                bResult &= Globals.pACCESS.write32(uiFADDR0, 0xAA);  // Sequence3
                bResult &= Globals.pACCESS.write32(uiFADDR1, 0x55);  // Sequence4
                bResult &= Globals.pACCESS.write32(uiSectorAddr, 0x40);  // Sequence5
                // Sleeps 1000 ms between status polls, compared with 1 ms after a page write.
                bResult &= IfxFlash_waitUnbusy(1000);
                return bResult;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::"
                                          + e.TargetSite.Name + "::"
                                          + "Error: " + e.Message, -1);
                return false;
            }
        }
        private bool IfxFlash_resetToRead()
        {
            try
            {
                bool bResult = false;
                uint uiFADDR0 = IFXFLASH_CMD_BASE_ADDRESS + (0x5554);
                // A single command cycle, 0xF0 written to base+0x5554, which Copy issues before
                // reading flash back.
                bResult = Globals.pACCESS.write32(uiFADDR0, 0xF0);
                return bResult;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::"
                                          + e.TargetSite.Name + "::"
                                          + "Error: " + e.Message, -1);
                return false;
            }
        }
        /// <summary>
        /// Called before each erase and each page program so that a fail flag from an earlier
        /// operation does not carry over.
        /// </summary>
        private bool IfxFlash_clearStatus()
        {
            try
            {
                bool bResult = false;
                uint uiFADDR0 = IFXFLASH_CMD_BASE_ADDRESS + (0x5554);
                bResult = Globals.pACCESS.write32(uiFADDR0, 0xF5); // Reset + Clear Fail Status
                return bResult;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::"
                                          + e.TargetSite.Name + "::"
                                          + "Error: " + e.Message, -1);
                return false;
            }
        }
        /////////////////////////////////////////////////////////////////
        // ENTER PAGE MODE. Ex. 0xA0000000 ->P0 Page Min.. Or 0x80000000 -> P2
        /////////////////////////////////////////////////////////////////////////
        private bool IfxFlash_enterPageMode(uint pageAddr)
        {
            try
            {
                bool bResult = false;
                uint uiFADDR0 = IFXFLASH_CMD_BASE_ADDRESS + (0x5554);
                // A single command write to base+0x5554; the page itself is selected later by the
                // address passed to IfxFlash_writeBurst.
                bResult = Globals.pACCESS.write32(uiFADDR0, 0x50);
                return bResult;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::"
                                          + e.TargetSite.Name + "::"
                                          + "Error: " + e.Message, -1);
                return false;
            }
        }

        /////////////////////////////////////////////////////////////////
        // LOAD SINGLE PARAMETER INTO Page Registers for WRITE 
        /////////////////////////////////////////////////////////////////
        private bool IfxFlash_loadPage(uint pageAddr, uint wordL, uint wordU)
        {
            try
            {
                bool bResult = false;
                // Each pair goes to the fixed load address base+0x55F0 and to one step above it,
                // whatever the page address.
                uint uiFADDR0 = IFXFLASH_CMD_BASE_ADDRESS + (0x55F0); // Start Address
                bResult = Globals.pACCESS.write32(uiFADDR0, wordL);
                // Last Word
                bResult &= Globals.pACCESS.write32(uiFADDR0 + _uiAddrStep, wordU); // uiFADDR0 = @Start
                return bResult;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::"
                                          + e.TargetSite.Name + "::"
                                          + "Error: " + e.Message, -1);
                return false;
            }
        }

        /////////////////////////////////////////////////////////////////
        // ENTER WRITE  MODE. Ex. 0xA0000000 ->P0 Page Min.. Or 0x80000000 -> P2
        /////////////////////////////////////////////////////////////////
        private bool IfxFlash_writeBurst(uint pageAddr)
        {
            try
            {
                bool bResult = false;
                uint uiFADDR0 = IFXFLASH_CMD_BASE_ADDRESS + (0x5554);
                uint uiFADDR1 = IFXFLASH_CMD_BASE_ADDRESS + (0xAAA8);

                bResult = Globals.pACCESS.write32(uiFADDR0, 0xAA);  // Sequence1
                bResult &= Globals.pACCESS.write32(uiFADDR1, 0x55); // Sequence2
                bResult &= Globals.pACCESS.write32(uiFADDR0, 0xA0);  // Sequence3
                // The last cycle writes to the first address of the page, which names the page to
                // be programmed.
                bResult &= Globals.pACCESS.write32(pageAddr, 0xAA);  // Sequence4
                return bResult;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::"
                                          + e.TargetSite.Name + "::"
                                          + "Error: " + e.Message, -1);
                return false;
            }
        }

        /////////////////////////////////////////////////////////////////
        // READING Status Register.. Waiting for an Idle State
        /////////////////////////////////////////////////////////////////
        private bool IfxFlash_waitUnbusy(int iWait)
        {
            try
            {
                // Loops until the low four bits of the flash status register read zero, sleeping
                // iWait ms between reads. There is no count limit, so it returns true only once
                // the flash is idle, and false only if an access throws.
                while ((Globals.pACCESS.read32(IFXFLASH_FSR) & 0x0000000F) != 0)
                {
                    System.Threading.Thread.Sleep(iWait);
                }
                return true;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::"
                                          + e.TargetSite.Name + "::"
                                          + "Error: " + e.Message, -1);
                return false;
            }
        }
    }
}
