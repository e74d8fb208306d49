/*
 * Programs, erases and reads back an AURIX target's program flash through Globals.pACCESS, whose
 * read32 and write32 reach target addresses. Initialize must run first: it identifies the device
 * from the flash ID register, builds the physical and logical sector tables and the page count
 * that the other public methods rely on, and halts CPU0. Erase and program steps wrap their flash
 * command writes to fixed 0xAF00xxxx addresses between clearing and setting ENDINIT through the
 * watchdog control registers, then poll and check the flash status register. FlashIt ends by
 * setting CPU0's program counter and releasing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AurixFlasher.Helper;
using System.Threading;

namespace AurixFlasher.FLASH
{
    /// <summary>
    /// After Initialize, every scan, erase and copy here stays inside [_uiAddrStart, _uiAddrEnd)
    /// and works on 256-byte pages or whole sectors taken from the two sector tables.
    /// </summary>
    public class AurixFlash : Flash
    {
        //********************************************************************
        // defines for TC29x/TC27x
        private const uint IFXFLASH_CMD_BASE_ADDRESS = 0xAF000000;
        /// <summary>
        /// Flash status register. IfxFlash_waitUnbusy polls it, and IfxFlash_checkFSR and the erase
        /// routines decode it.
        /// </summary>
        private const uint IFXFLASH_FSR = 0xF8002010;
        /// <summary>
        /// Initialize uses only the upper 16 bits of this register, to pick the device model.
        /// </summary>
        private const uint IFXFLASH_ID = 0xF8002008;

        /// <summary>
        /// SCU_WDTS_CON0 serves the safety ENDINIT helpers and SCU_WDTCPU_CON0 serves the CPU ones.
        /// Each helper reads the register, rewrites it and reads it back to check bit 0.
        /// </summary>
        private const uint SCU_WDTS_CON0 = 0xF00360F0;
        private const uint SCU_WDTCPU_CON0 = 0xF0036100;

        /// <summary>
        /// Used as the sleep per poll in milliseconds by IfxFlash_waitUnbusy. That method sleeps at
        /// most 11 times, so an erase can wait about 11 s before it fails.
        /// </summary>
        private const int ERASE_TIME_OUT = 1000; //execution time value defined as 10s

        /// <summary>
        /// cpu0_halt and cpu0_release write their values to CPU0_DBGSR, and cpu0_set_pc writes the
        /// restart address to CPU0_PC.
        /// </summary>
        private const uint CPU0_DBGSR = 0xF881FD00;
        private const uint CPU0_PC = 0xF881FE08;

        /// <summary>
        /// Starts as the constructor argument and is replaced from the ID register in Initialize.
        /// </summary>
        string  _sType;
        /// <summary>
        /// Set to 2 or 4 for supported devices; it decides how many 2 MiB banks Initialize adds to
        /// the sector tables.
        /// </summary>
        uint _nFlashBanks;
        /// <summary>
        /// Flash span divided by _nAssBufferSize. FlashIt uses it as an upper bound on the number
        /// of pages it visits.
        /// </summary>
        uint _nPages;
        /// <summary>
        /// Exclusive end of the flash range. It stays 0 until Initialize succeeds, which makes
        /// checkHexProgram reject every address and makes the scans and Copy visit nothing.
        /// </summary>
        uint    _uiAddrEnd;
        /// <summary>
        /// Physical sector start addresses, ascending and 0x80000 apart. EraseOnlyNeeded relies on
        /// this order when it places a page between two neighbouring entries.
        /// </summary>
        List<uint> _Sectors = new List<uint>();
        /// <summary>
        /// Logical sector start addresses of unequal size, also ascending, with 27 entries per bank
        /// built by addLogicalSectors.
        /// </summary>
        List<uint> _LogicalSectors = new List<uint>();
        uint _nAssBufferSize = 256;//page addressed is only byte line offset = 0x00 and 0x40 for TC27x/TC29X. asserting Burst-Start command
        /// <summary>
        /// Sets the page buffer length and the bound of the page loops. Those loops step j by 2 and
        /// move the address by 2 × _uiAddrStep per step; with a step of 4 that is 32 pairs, or 256
        /// bytes, which matches _nAssBufferSize.
        /// </summary>
        uint _nPageSize = 64; //64 words = 256Byte bank A,B,C ..., it is 32 words = 128byte in bank Pf0, Pf1, Pf2 Pf3, general the DOuble word.
		uint _uiAddrStart = 0xA0000000;
		/// <summary>
		/// Read from Globals.mDUT when the object is constructed, so mDUT must be set before an
		/// AurixFlash is created. Every loop in this class uses it as the address distance between
		/// consecutive 32-bit words.
		/// </summary>
		uint _uiAddrStep = Globals.mDUT.uiAddrStep;
        //********************************************************************

        public AurixFlash(string sType)
        {
            // GetModel reports this name only until Initialize replaces it from the hardware ID.
            _sType = sType;
           
        }
        /// <summary>
        /// Returns true only for the two supported IDs, and only if the CPU0 halt write succeeds.
        /// Any exception is logged as an abort and gives false.
        /// </summary>
        public override bool Initialize(uint uiChipId)
        {
            bool result = false;
            try
            {
                uint value = 0;
                // The model code is the upper half of the ID word. For example, a read of
                // 0x00DB1234 shifts to 0xDB, which is 219.
                value = Globals.pACCESS.read32(IFXFLASH_ID);
                value = value >> 16;

                // An unknown code or the TC26x code returns false before any sector table is
                // built, so _uiAddrEnd stays 0.
                switch (value)
                {
                    case 221:
                        _sType = "TC29x";
                        _nFlashBanks = 4;
                        break;
                    case 219:
                        _sType = "TC27x";
                        _nFlashBanks = 2;
                        break;
                    case 217:
                        _sType = "TC26x";
                        _nFlashBanks = 1;
                        Globals.myLogger.AddAbort("::Error: TC26x not yet supported");
                        return false;
                    default:
                        _sType = "unknown";
                        Globals.myLogger.AddAbort("::Error: impossible to determine AURIX device type");
                        return false;
                }

                Console.Write(_sType);
                Console.WriteLine();
                Globals.myLogger.AddInfo("Identified Flash Memory Model as " + _sType);

                // Each bank adds 4 physical sectors of 0x80000 bytes and 27 logical sectors, and
                // moves _uiAddrEnd 0x200000 further. For example, TC27x with 2 banks gets 8
                // physical sectors from 0xA0000000 to 0xA0380000 and an end of 0xA0400000.
                if (_nFlashBanks > 0)
                {
                    _uiAddrStart = 0xA0000000;
                    _Sectors.Add(0xA0000000);
                    addLogicalSectors(0xA0000000);
                    _Sectors.Add(0xA0080000);
                    _Sectors.Add(0xA0100000);
                    _Sectors.Add(0xA0180000);
                    _uiAddrEnd = 0xA0200000;
                }
                if (_nFlashBanks >= 2)
                {
                    _Sectors.Add(0xA0200000);
                    addLogicalSectors(0xA0200000);
                    _Sectors.Add(0xA0280000);
                    _Sectors.Add(0xA0300000);
                    _Sectors.Add(0xA0380000);
                    _uiAddrEnd = 0xA0400000;
                }
                if (_nFlashBanks >= 3)
                {
                    _Sectors.Add(0xA0400000);
                    addLogicalSectors(0xA0400000);
                    _Sectors.Add(0xA0480000);
                    _Sectors.Add(0xA0500000);
                    _Sectors.Add(0xA0580000);
                    _uiAddrEnd = 0xA0600000;
                }
                if (_nFlashBanks >= 4)
                {
                    _Sectors.Add(0xA0600000);
                    addLogicalSectors(0xA0600000);
                    _Sectors.Add(0xA0680000);
                    _Sectors.Add(0xA0700000);
                    _Sectors.Add(0xA0780000);
                    _uiAddrEnd = 0xA0800000;
                }

                // TC27x gives (0xA0400000 - 0xA0000000) / 256 = 16384 pages; TC29x gives 0x800000
                // / 256 = 32768 pages.
                _nPages = (_uiAddrEnd - _uiAddrStart) / _nAssBufferSize;

                // The result of the halt write becomes Initialize's result. CPU0 stays halted
                // until FlashIt sets its PC and releases it.
                result = cpu0_halt();
            }
            catch (Exception ex)
            {
                // Any exception is logged as an abort together with the name of the method that
                // threw it.
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                result = false;
            }
            return result;
        }
        //.........................................................................
        public override string GetModel()
        {
            // Before Initialize this is the constructor argument. Afterwards it is TC29x or TC27x,
            // or TC26x or unknown if identification failed.
            return _sType;
        }
        //................................................................
        public override bool EraseALL()
        {
            bool result = true;
            
            // Erases every physical sector in table order. Because && short-circuits, nothing
            // after a failed sector is erased, and the break also stops the progress dots. With an
            // empty table, as before Initialize, it returns true without erasing anything.
            foreach (uint item in _Sectors)
            {
                result = result && IfxFlash_erasePhysicalSector(item);
                if (result == false)
                    break;
                Console.Write(".");
            }
            Console.WriteLine();
            return result;
        }


        //................................................................
        public override bool EraseOnlyNeeded(MemoryImage pMem)
        {
            bool result = true;
            // Distinct sector starts that hold non-zero data, in the order they are first found;
            // only these sectors get erased.
            List<uint> uiSectorAddresses = new List<uint>();

            // Appending _uiAddrEnd as a sentinel gives the last sector an upper bound for the
            // range test below. It is removed again at once, so _Sectors keeps only real starts
            // while pageAddrs keeps the bound.
            _Sectors.Add(_uiAddrEnd);
            uint[] pageAddrs = _Sectors.ToArray();
            _Sectors.Remove(_uiAddrEnd);

            uint addr = _uiAddrStart;
            uint lastAddress = _uiAddrEnd;

            ulong sum = 0;

            uint index = addr;
            uint[] i = new uint[_nPageSize];
            
            uint iPageStep = _uiAddrStep * 2;
            
            // When the image ends inside flash, the scan stops one word past the image's last
            // address; otherwise it runs to the flash end.
            if (pMem.LastAddress() < _uiAddrEnd)
                lastAddress = pMem.LastAddress() + _uiAddrStep;

            // Each pass reads one page starting at addr. Afterwards addr points either at the next
            // page or at the start of the next sector.
            while (addr < lastAddress)
            {
                sum = 0;
                index = addr;

                // Reads the page as 32 word pairs, moving 2 × _uiAddrStep per pair. A ulong sum of
                // 64 uint values cannot overflow, so the sum is non-zero exactly when some word is
                // non-zero.
                for (uint j = 0; j < _nPageSize; j+=2)
                {
                    sum += i[j] = pMem.read32(addr);
                    sum += i[j + 1] = pMem.read32(addr + _uiAddrStep);
                    addr += iPageStep;
                }
                
                // An all-zero page counts as blank and does not mark its sector.
                if (sum != 0)
                {
                    // Looks for j with pageAddrs[j] <= index < pageAddrs[j+1]. Once that sector is
                    // recorded, addr jumps to the next sector start, because the sector's
                    // remaining pages cannot add anything. Example: data at 0xA0000100 records
                    // 0xA0000000, and scanning resumes at 0xA0080000.
                    for (int j = 0; j <= pageAddrs.Length - 2; j++)
                    {
                        if (index >= pageAddrs[j] && index < pageAddrs[j + 1])
                        {
                            if (uiSectorAddresses.Contains(pageAddrs[j]) == false)
                            {
                                uiSectorAddresses.Add(pageAddrs[j]);
                                addr = pageAddrs[j + 1];
                            }
                            break;
                        }
                    }
                }
            }

            // Uses the same short-circuit rule as EraseALL: erasing stops at the first sector that
            // fails.
            foreach(uint item in uiSectorAddresses)
            {
                result = result && IfxFlash_erasePhysicalSector(item);
                if (result == false)
                    break;
                Console.Write(".");
            }
            Console.WriteLine();
            return result;
        }

        //................................................................
        public override bool EraseOnlyNeededLogicalSectors(MemoryImage pMem)
        {
            bool result = true;
            //Logical sectors have inequal sizes 
            List<uint> uiSectorAddresses = new List<uint>();

            // The same sentinel, applied to the logical table; the unequal sizes need no special
            // handling because each range test uses neighbouring entries.
            _LogicalSectors.Add(_uiAddrEnd);
            uint[] pageAddrs = _LogicalSectors.ToArray();
            _LogicalSectors.Remove(_uiAddrEnd);

            uint addr = _uiAddrStart;
            uint lastAddress = _uiAddrEnd;

            ulong sum = 0;

            uint index = addr;
            uint[] i = new uint[_nPageSize];
            
            uint iPageStep = _uiAddrStep * 2;
            
            if (pMem.LastAddress() < _uiAddrEnd)
                lastAddress = pMem.LastAddress() + _uiAddrStep;

            // The scan matches EraseOnlyNeeded and only the table differs. For example, data at
            // 0xA0021000 marks the 32 KiB sector at 0xA0020000, and scanning resumes at
            // 0xA0028000.
            while (addr < lastAddress)
            {
                sum = 0;
                index = addr;

                for (uint j = 0; j < _nPageSize; j+=2)
                {
                    sum += i[j] = pMem.read32(addr);
                    sum += i[j + 1] = pMem.read32(addr + _uiAddrStep);
                    addr += iPageStep;
                }
                
                if (sum != 0)
                {
                    for (int j = 0; j <= pageAddrs.Length - 2; j++)
                    {
                        if (index >= pageAddrs[j] && index < pageAddrs[j + 1])
                        {
                            if (uiSectorAddresses.Contains(pageAddrs[j]) == false)
                            {
                                uiSectorAddresses.Add(pageAddrs[j]);
                                addr = pageAddrs[j + 1];
                            }
                            break;
                        }
                    }
                }
            }

            // Erases the marked logical sectors with IfxFlash_eraseLogicalSector and stops at the
            // first failure.
            foreach(uint item in uiSectorAddresses)
            {
                result = result && IfxFlash_eraseLogicalSector(item);
                if (result == false)
                    break;
                Console.Write(".");
            }
            Console.WriteLine();
            return result;
        }

        //................................................................
        public override bool FlashIt(MemoryImage pMem)
        {
            //Reset flash access state machine
            IfxFlash_resetToRead();
            //Clear the flash status registers
            IfxFlash_clearStatus();
            
            //unprotect flash from host
            IfxScuWdt_clearCpuEndinit();
            // ENDINIT stays cleared from here until the two set calls after the page loop, so all
            // pages are programmed within one unprotected window.
            IfxScuWdt_clearSafetyEndinit();

            try
            {
                bool result = true;
                
                uint addr = _uiAddrStart;
                uint lastAddress = _uiAddrEnd;
                // Each step writes a lower/upper word pair, so the address advances by two words.
                uint pageStep = _uiAddrStep * 2  ;
                uint[] i = new uint[_nPageSize];
                ulong sum = 0;
                uint sourceAddr = addr;
                uint destAddr = addr;
                uint counter = 0;
                ushort indicator = 0;
                
                // Uses the same end rule as the erase scans. The start, however, is always
                // _uiAddrStart, not the image's first address.
                if (pMem.LastAddress() < _uiAddrEnd)
                    lastAddress = pMem.LastAddress() + _uiAddrStep;
                
                // Visits at most _nPages pages. It stops early at the end address, or after the
                // first page operation that fails.
                for (uint j = 0; result && j < _nPages && addr < lastAddress; j++)
                {
                    sum = 0;
                    sourceAddr = addr;

                    for (uint j2 = 0; result && j2 < _nPageSize; j2+=2)
                    {
                        sum += i[j2] = pMem.read32(addr);
                        sum += i[j2 + 1] = pMem.read32(addr + _uiAddrStep);
                        addr += pageStep;
                    }
                    //Skip blank pages
                    if (sum != 0)
                    {
                        // For each page it programs, the steps are: clear status, enter page mode,
                        // push the 32 word pairs in ascending address order, issue the burst
                        // command with the page's start address, then wait until the flash is
                        // idle.
                        if (result)
                        {
                        //Clear the flash status registers
                        IfxFlash_clearStatus();

                             //Initiate the page mode
                             //Assert Enter Page Mode
                        result = result && IfxFlash_enterPageMode(sourceAddr);                       
                                      
                        //Load the page
                        destAddr = sourceAddr;
                        //load the double word to the page register
                        for(uint j3 = 0; result && j3 < _nPageSize; j3+=2)
                        {
                            // i[j3] and i[j3 + 1] are the pair that was read at the matching
                            // offset from sourceAddr, so the load order follows address order.
                            result = result && IfxFlash_loadPage(destAddr, i[j3], i[j3 + 1]);
                            destAddr += pageStep;
                        }

                        // &= evaluates its right side even after a failure, so the burst and the
                        // wait still run. The loop test then stops any further pages.
                        result &= IfxFlash_writeBurst(sourceAddr);
                        // Polls every 1 ms and gives up after 11 sleeps.
                        result &= IfxFlash_waitUnbusy(1);
                        counter++;
                        // Prints one progress dot per 5 programmed pages; skipped blank pages are
                        // not counted.
                        if (counter % 5 == 0)
                        {
                            Console.Write(".");
                            indicator++;
                       }
                      }
		            }
                  }
                Console.WriteLine();
                //Checks FSR bits and resets error bits
                result &= IfxFlash_checkFSR(Globals.pACCESS.read32(IFXFLASH_FSR));

                //Protect flash from host
                IfxScuWdt_setCpuEndinit();
                IfxScuWdt_setSafetyEndinit();
                
                //set PC
                result &= cpu0_set_pc(0xA0000020);
                // Because &= always evaluates its right side, CPU0 gets the fixed PC and is
                // released even when programming reported a failure.
                result &= cpu0_release();
                return result;
                
                
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }
        //.........................................................................
        public override bool checkHexProgram(MemoryImage firmware)
        {
            // Checks every image address against the flash range and logs each one outside it
            // rather than stopping at the first. It returns true only when all addresses lie
            // inside. Before Initialize the range is empty, so any non-empty image fails.
            bool result = true;

            // FlashIt programs only [_uiAddrStart, _uiAddrEnd)
            foreach (KeyValuePair<uint, uint> pair in firmware.getDictionary())
            {
                if (pair.Key < _uiAddrStart || pair.Key >= _uiAddrEnd)
                {
                    Globals.myLogger.AddWarning(Globals.sAppName + "::Warning: HEX file data outside the flash memory (0x" + Convert.ToString(pair.Key, 16) + ": 0x" + Convert.ToString(pair.Value, 16) + ") is not programmed.");
                    result = false;
                }
            }
            return result;
        }
        //.........................................................................
        public override bool Copy(MemoryImage pMem)
        {
            try
            {
                bool result = true;
                uint addr = _uiAddrStart;
                uint lastAddress = _uiAddrEnd;
                // For a non-empty image, the read window is narrowed to the image. It starts at
                // the later of the image's first address and the flash start, and it ends one word
                // past the image's last address when that lies inside flash. Example with step 4:
                // an image covering 0xA0001000 to 0xA0001FFC reads 1024 words. An empty image
                // reads the whole flash range.
                if (pMem.Size() > 0)
                {
                    if (pMem.LastAddress() < _uiAddrEnd)
                        lastAddress = pMem.LastAddress() + _uiAddrStep;

                    if (pMem.FirstAddress() > _uiAddrStart)
                        addr = pMem.FirstAddress();
                }
                //Reset flash access state machine
                IfxFlash_resetToRead();
                //Clear the flash status registers
                IfxFlash_clearStatus();

                Globals.myLogger.AddInfo("::Flash memory copy executed from [" + String.Format(Globals.mDUT.sAddrBusFormat, addr) + "]");

                // Copies one word per _uiAddrStep and ends after the first read that fails.
                while (result && (addr < lastAddress))  //_uiAddrEnd
                {
                    // This read32 overload reports success and returns the word through out,
                    // unlike the value-returning form used elsewhere.
                    result &= Globals.pACCESS.read32(addr, out uint value);
                    
                    // The failed address is logged, and the loop exits after this word.
                    if (result == false)
                        Globals.myLogger.AddError(Globals.sAppName + "::Error: R32 @ (" + String.Format(Globals.mDUT.sAddrBusFormat, addr) + ")");
                    
                    pMem.write32(addr, value);

                    // Prints one dot on each 16 KiB address boundary; with a step of 4 that is
                    // every 4096 reads.
                    if (addr % 16384 == 0)
                        Console.Write(".");

                    addr += _uiAddrStep;
                }

                // Logs the exclusive end address that was reached.
                Globals.myLogger.AddInfo("::Flash memory copy executed till [" + String.Format(Globals.mDUT.sAddrBusFormat, addr) + "]");

                Console.WriteLine();
                return result;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }
        //.........................................................................
        private bool IfxFlash_erasePhysicalSector(uint uiSectorAddr)
        {
            //Reset flash access state machine
            IfxFlash_resetToRead();
            //Clear the flash status registers
            IfxFlash_clearStatus();

            //unprotect flash from host
            IfxScuWdt_clearCpuEndinit();
            IfxScuWdt_clearSafetyEndinit();

            try
            {
                // Command sequence: the sector address goes to 0xAF00AA50 and 1 to 0xAF00AA58,
                // then 0x80 and 0x5A are written one after the other to the same address
                // 0xAF00AAA8. Only the last value differs from IfxFlash_eraseLogicalSector.
                bool result = false;
                uint addr0 = 0xAF00AA50;
                uint addr1 = 0xAF00AA58;
                uint addr2 = 0xAF00AAA8;
                uint addr3 = 0xAF00AAA8;
           
                result = Globals.pACCESS.write32(addr0, uiSectorAddr);            
                result &= Globals.pACCESS.write32(addr1, 0x0001);
                result &= Globals.pACCESS.write32(addr2, 0x80);
                result &= Globals.pACCESS.write32(addr3, 0x5a);

                // Waits up to 11 polls of ERASE_TIME_OUT ms for the low seven FSR bits to clear.
                result &= IfxFlash_waitUnbusy(ERASE_TIME_OUT); 

                // FSR is read once after the wait. Bit 8 (0x100) must be set, otherwise the erase
                // counts as not performed, and IfxFlash_checkFSR then decodes the same value.
                uint FSR = Globals.pACCESS.read32(IFXFLASH_FSR);
                if ((FSR & 0x00000100) != 0x00000100)
                {
                    result = false;
                    Globals.myLogger.AddError(Globals.sAppName + "::Error: Erase Operation not performed. FSR = [" + String.Format(Globals.mDUT.sAddrBusFormat, FSR) + "]");
                }

                result &= IfxFlash_checkFSR(FSR);
                
                //protect flash from host
                IfxScuWdt_setCpuEndinit();
                // ENDINIT is set again before returning; the results of these calls do not affect
                // the return value.
                IfxScuWdt_setSafetyEndinit();
                
                return result;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort( Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }
        //.........................................................................
        private bool IfxFlash_eraseLogicalSector(uint uiSectorAddr)
        {
            //Reset flash access state machine
            IfxFlash_resetToRead();
            //Clear the flash status registers
            IfxFlash_clearStatus();

            //unprotect flash from host
            IfxScuWdt_clearCpuEndinit();
            IfxScuWdt_clearSafetyEndinit();

            try
            {
                bool result = false;
                uint addr0 = 0xAF00AA50;
                uint addr1 = 0xAF00AA58;
                uint addr2 = 0xAF00AAA8;
                uint addr3 = 0xAF00AAA8;

                // Same sequence as the physical erase except for the final value 0x50. Callers
                // pass start addresses from _LogicalSectors.
                result = Globals.pACCESS.write32(addr0, uiSectorAddr);
                result &= Globals.pACCESS.write32(addr1, 0x0001);
                result &= Globals.pACCESS.write32(addr2, 0x80);
                result &= Globals.pACCESS.write32(addr3, 0x50);

                // Uses the same wait and the same bit 8 check as the physical erase.
                result &= IfxFlash_waitUnbusy(ERASE_TIME_OUT); 

                uint FSR = Globals.pACCESS.read32(IFXFLASH_FSR);
                if ((FSR & 0x00000100) != 0x00000100)
                {
                    result = false;
                    Globals.myLogger.AddError(Globals.sAppName + "::Error: Erase Operation not performed. FSR = [" + String.Format(Globals.mDUT.sAddrBusFormat, FSR) + "]");
                }

                result &= IfxFlash_checkFSR(FSR);
                
                //protect flash from host
                IfxScuWdt_setCpuEndinit();
                IfxScuWdt_setSafetyEndinit();
                return result;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }
        //.........................................................................
        private bool IfxFlash_resetToRead()
        {
            try
            {
                bool result = false;
                // One command write. 0xAF005554 is also the command address for clearStatus (0xFA)
                // and enterPageMode (0x50).
                uint addr = 0xAF005554;
                
                result = Globals.pACCESS.write32(addr, 0xF0);
                
                return result;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }
        //.........................................................................
        private bool IfxFlash_clearStatus()
        {
            try
            {
                bool result = false;
                uint addr = 0xAF005554;
                
                // Called before each erase and before each page is programmed.
                result = Globals.pACCESS.write32(addr, 0xFA);
                
                return result;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }
        //.........................................................................
        private bool IfxScuWdt_clearSafetyEndinit()
        {
            try
            {
                bool result = true;
                //read current watchdog control register value
                uint wdtRegVal = Globals.pACCESS.read32(SCU_WDTS_CON0);
                // The read value is reused to build both writes: bits 2..15 with their low six
                // bits inverted, bit 1 as a condition, and bits 16..31 unchanged. Example:
                // 0x00FC00F2 gives relAdjRegVal 0x3C ^ 0x3F = 0x03, enBitRegVal 1 and password
                // 0xFC, so the writes are 0x00FC000D and then 0x00FC000E.
                uint relAdjRegVal = ((wdtRegVal >> 2) & 0x3FFF) ^ 0x3F;
                uint enBitRegVal = (wdtRegVal >> 1) & 1;
                uint password = (wdtRegVal >> 16) & 0xFFFF;
                uint writeValAuxS = 0;
                //check correct watchdof mode
                //write the new control register value
                if (enBitRegVal == 1)
                {
                    // Only when bit 1 read as set, a first write with low bits 01 comes before the
                    // final one.
                    writeValAuxS = 1 | (relAdjRegVal << 2) | (password << 16);
                    result &= Globals.pACCESS.write32(SCU_WDTS_CON0, writeValAuxS);
                }
                // The final write has low bits 10: bit 0 cleared and bit 1 set.
                writeValAuxS = 2 | (relAdjRegVal << 2) | (password << 16);
                result &= Globals.pACCESS.write32(SCU_WDTS_CON0, writeValAuxS);

                Thread.Sleep(1);

                //Check results
                wdtRegVal = Globals.pACCESS.read32(SCU_WDTS_CON0);

                // Success needs every write to succeed and bit 0 to read back as 0 after the 1 ms
                // pause.
                if ((wdtRegVal & 0x01) == 1)
                {
                    result = false;
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }
        //.........................................................................
        private bool IfxScuWdt_setSafetyEndinit()
        {
            try
            {
                bool result = true;
                //read current watchdog control register value
                uint wdtRegVal = Globals.pACCESS.read32(SCU_WDTS_CON0);
                uint relAdjRegVal = ((wdtRegVal >> 2) & 0x3FFF) ^ 0x3F;
                uint enBitRegVal = (wdtRegVal >> 1) & 1;
                uint password = (wdtRegVal >> 16) & 0xFFFF;
                uint writeValAuxS = 0;
                //check correct watchdof mode
                //write the new control register value
                if (enBitRegVal == 1)
                {
                    writeValAuxS = 1 | (relAdjRegVal << 2) | (password << 16);
                    result &= Globals.pACCESS.write32(SCU_WDTS_CON0, writeValAuxS);
                }
                // Same computation as IfxScuWdt_clearSafetyEndinit. Only the final low bits are
                // 11, setting bit 0.
                writeValAuxS = 3 | (relAdjRegVal << 2) | (password << 16);
                result &= Globals.pACCESS.write32(SCU_WDTS_CON0, writeValAuxS);

                Thread.Sleep(1);

                //Check results
                wdtRegVal = Globals.pACCESS.read32(SCU_WDTS_CON0);

                // Here success needs bit 0 to read back as 1.
                if ((wdtRegVal & 0x01) == 0)
                {
                    result = false;
                }
                return result;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort( Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }
        //.........................................................................
        private bool IfxScuWdt_clearCpuEndinit()
        {
            try
            {
                bool result = true;
                //read current watchdog control register value
                uint wdtRegVal = Globals.pACCESS.read32(SCU_WDTCPU_CON0);
                uint relAdjRegVal = ((wdtRegVal >> 2) & 0x3FFF) ^ 0x3F;
                uint enBitRegVal = (wdtRegVal >> 1) & 1;
                uint password = (wdtRegVal >> 16) & 0xFFFF;
                uint writeValAuxS = 0;
                //check correct watchdof mode
                //write the new control register value
                if (enBitRegVal == 1)
                {
                    writeValAuxS = 1 | (relAdjRegVal << 2) | (password << 16);
                    result &= Globals.pACCESS.write32(SCU_WDTCPU_CON0, writeValAuxS); 
                }
                writeValAuxS = 2 | (relAdjRegVal << 2) | (password << 16);
                result &= Globals.pACCESS.write32(SCU_WDTCPU_CON0, writeValAuxS); 

                Thread.Sleep(1);

                //Check results
                wdtRegVal = Globals.pACCESS.read32(SCU_WDTCPU_CON0);

                if ((wdtRegVal & 0x01) == 1)
                {
                    result = false;
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }
        //.........................................................................
        private bool IfxScuWdt_setCpuEndinit()
        {
            try
            {
                bool result = true;
                //read current watchdog control register value
                uint wdtRegVal = Globals.pACCESS.read32(SCU_WDTCPU_CON0);
                uint relAdjRegVal = ((wdtRegVal >> 2) & 0x3FFF) ^ 0x3F;
                uint enBitRegVal = (wdtRegVal >> 1) & 1;
                uint password = (wdtRegVal >> 16) & 0xFFFF;
                uint writeValAuxS = 0;
                //check correct watchdof mode
                //write the new control register value
                if (enBitRegVal == 1)
                {
                    writeValAuxS = 1 | (relAdjRegVal << 2) | (password << 16);
                    result &= Globals.pACCESS.write32(SCU_WDTCPU_CON0, writeValAuxS); 
                }
                // Low bits 11 set bit 0 here, and the read-back below must show it as 1.
                writeValAuxS = 3 | (relAdjRegVal << 2) | (password << 16);
                result &= Globals.pACCESS.write32(SCU_WDTCPU_CON0, writeValAuxS); 

                Thread.Sleep(1);

                //Check results
                wdtRegVal = Globals.pACCESS.read32(SCU_WDTCPU_CON0);

                if ((wdtRegVal & 0x01) == 0)
                {
                    result = false;
                }

                return result;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }
        //.........................................................................
        private bool IfxFlash_enterPageMode(uint pageAddr)
        {
            try
            {
                bool result = false;
                // Writes 0x50 to the shared command address. FlashIt follows this with the
                // IfxFlash_loadPage calls for one page.
                uint addr = 0xAF005554;
                result = Globals.pACCESS.write32(addr, 0x50);
                return result;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort( Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }
        //.........................................................................
        private bool IfxFlash_loadPage(uint pageAddr, uint wordL, uint wordU)
        {
            try
            {
                bool result = true;
                // The lower word goes to 0xAF0055F0 and the upper word one _uiAddrStep above it.
                // FlashIt makes 32 such calls per page in ascending address order before
                // IfxFlash_writeBurst.
                uint addr = 0xAF0055F0;

                result &= Globals.pACCESS.write32(addr, wordL);
                result &= Globals.pACCESS.write32(addr + _uiAddrStep, wordU);

                return result;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }
        //.........................................................................
        private bool IfxFlash_writeBurst(uint pageAddr)
        {
            try
            {
                bool result = false;

        
                uint addr0 = 0xAF00AA50;
                uint addr1 = 0xAF00AA58;
                uint addr2 = 0xAF00AAA8;
                uint addr3 = 0xAF00AAA8;

                // Only issues the burst command and does not wait, so the caller must follow it
                // with IfxFlash_waitUnbusy.
                result = Globals.pACCESS.write32(addr0, pageAddr);
                result &= Globals.pACCESS.write32(addr1, 0x0);
                result &= Globals.pACCESS.write32(addr2, 0xa0);
                result &= Globals.pACCESS.write32(addr3, 0x7a);
                

                return result;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }
        //.........................................................................
        private bool IfxFlash_waitUnbusy(int iWait)
        {
            uint numIters;

            try
            {
                numIters = 0;
                // Returns true as soon as the low seven FSR bits read zero, with no sleep if they
                // are clear on the first read. Otherwise it sleeps iWait ms per poll and gives up
                // after the 11th sleep without a final read. Example: iWait of 1000 allows about
                // 11 s.
                while ((Globals.pACCESS.read32(IFXFLASH_FSR) & 0x0000007F) != 0)   // BSY|OPER|SQER|PROER|PFPAGE|ESQER|PFSBER
                {
                    Thread.Sleep(iWait);
                    if (++numIters > 10)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }

        }
        //.........................................................................
        private bool IfxFlash_checkFSR(uint uiFSR)
        {
            try
            {
                bool result = true;
                
                // Each flagged condition is logged separately, so several can be reported at once.
                // OPER, PROER, PRER and SQER fail the result.
                if ((uiFSR & 0x00000800) != 0)   //OPER
                {
                    Globals.myLogger.AddError(Globals.sAppName + "::Error: Flash Operation Error (OPER) error. FSR = [" + String.Format(Globals.mDUT.sAddrBusFormat, uiFSR) + "]");
                    result = false;
                }
                
                if ((uiFSR & 0x00002000) != 0)   // PROER
                {
                    Globals.myLogger.AddError(Globals.sAppName + "::Error: Flash Protection Error (PROER) error. FSR = [" + String.Format(Globals.mDUT.sAddrBusFormat, uiFSR) + "]");
                    result = false;
                }

                if ((uiFSR & 0x02000000) != 0)   // PRER
                {
                    Globals.myLogger.AddError(Globals.sAppName + "::Error: Flash Program Verify Error (PRER) error. FSR = [" + String.Format(Globals.mDUT.sAddrBusFormat, uiFSR) + "]");
                    result = false;
                }
                
                // EVER is only logged as a warning and leaves the result unchanged.
                if ((uiFSR & 0x00001000) != 0)   // EVER
                {
                    Globals.myLogger.AddWarning(Globals.sAppName + "::Error: Flash Erase Verify Error (EVER) error. FSR = [" + String.Format(Globals.mDUT.sAddrBusFormat, uiFSR) + "]");
                }

                if ((uiFSR & 0x04000000) != 0)  //SQER
                {
                    Globals.myLogger.AddError(Globals.sAppName + "::Error: Flash Command Sequence Error (SQER) error. FSR = [" + String.Format(Globals.mDUT.sAddrBusFormat, uiFSR) + "]");
                    result = false;
                }
                return result;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes 0x17 to CPU0_DBGSR; Initialize returns the result of this write.
        /// </summary>
        private bool cpu0_halt()
        {
            try
            {
                bool result = true;

                result &= Globals.pACCESS.write32(CPU0_DBGSR, 0x00000017);

                return result;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes 0x05 to CPU0_DBGSR. FlashIt calls this last, after setting the PC.
        /// </summary>
        private bool cpu0_release()
        {
            try
            {
                bool result = true;

                result &= Globals.pACCESS.write32(CPU0_DBGSR, 0x00000005);

                return result;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes uiAddr to CPU0_PC. FlashIt passes a fixed flash address here before releasing
        /// CPU0.
        /// </summary>
        private bool cpu0_set_pc(uint uiAddr)
        {
            try
            {
                bool result = true;

                //set program counter
                result &= Globals.pACCESS.write32(CPU0_PC, uiAddr);

                return result;
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds the 27 logical sector starts of one 2 MiB bank as offsets from _startingPF: 8 × 16
        /// KiB up to 0x20000, 8 × 32 KiB up to 0x60000, 4 × 64 KiB up to 0xA0000, 3 × 128 KiB up to
        /// 0x100000 and 4 × 256 KiB up to 0x200000. Those sizes sum to 0x200000, which is where the
        /// next bank's entries or the _uiAddrEnd sentinel begin, so the list stays ascending.
        /// </summary>
        private void addLogicalSectors(uint _startingPF)
        {
            _LogicalSectors.Add(_startingPF);
            _LogicalSectors.Add(_startingPF + 0x4000);
            _LogicalSectors.Add(_startingPF + 0x8000);
            _LogicalSectors.Add(_startingPF + 0xC000);
            _LogicalSectors.Add(_startingPF + 0x10000);
            _LogicalSectors.Add(_startingPF + 0x14000);
            _LogicalSectors.Add(_startingPF + 0x18000);
            _LogicalSectors.Add(_startingPF + 0x1C000);
            _LogicalSectors.Add(_startingPF + 0x20000);
            _LogicalSectors.Add(_startingPF + 0x28000);
            _LogicalSectors.Add(_startingPF + 0x30000);
            _LogicalSectors.Add(_startingPF + 0x38000);
            _LogicalSectors.Add(_startingPF + 0x40000);
            _LogicalSectors.Add(_startingPF + 0x48000);
            _LogicalSectors.Add(_startingPF + 0x50000);
            _LogicalSectors.Add(_startingPF + 0x58000);
            _LogicalSectors.Add(_startingPF + 0x60000);
            _LogicalSectors.Add(_startingPF + 0x70000);
            _LogicalSectors.Add(_startingPF + 0x80000);
            _LogicalSectors.Add(_startingPF + 0x90000);
            _LogicalSectors.Add(_startingPF + 0xa0000);
            _LogicalSectors.Add(_startingPF + 0xc0000);
            _LogicalSectors.Add(_startingPF + 0xe0000);
            _LogicalSectors.Add(_startingPF + 0x100000);
            _LogicalSectors.Add(_startingPF + 0x140000);
            _LogicalSectors.Add(_startingPF + 0x180000);
            _LogicalSectors.Add(_startingPF + 0x1C0000);
        }
    }
}
