/*
 * Drives a flash-programming routine that runs on the target and is reached through
 * Globals.pACCESS reads and writes. Initialize matches the chip ID against the configured devices,
 * builds the flash and sector maps, loads the driver hex image into RAM, restarts CPU0 at its
 * entry point and polls until the driver reports ready. Erase, program and verify each write a
 * look-up table into driver RAM, post a command code to the FLAX_HS_ADDR word and poll
 * FLAX_RDY_ADDR and FLAX_RES_ADDR. Programming and verifying alternate between buffers A and B, so
 * the next block uploads while the previous one is processed. Initialize must run first, and
 * checkHexProgram must run before FlashIt or Verify to fill SRAM_firmware.
 */
using AurixFlasher.Helper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AurixFlasher.FLASH
{
    /// <summary>
    /// Holds per-device state that Initialize and createDeviceMemoryMap fill in: sector lists,
    /// flash bounds and the driver image. It also holds flags and counters shared by the erase,
    /// program and verify paths and by the progress display.
    /// </summary>
    class AurixFAMOS : Flash
    {
        /// <summary>
        /// Set from the constructor and then replaced in Initialize by the name of the matched
        /// device, which is printed and logged.
        /// </summary>
        String _sType;
        /// <summary>
        /// These addresses and the two below are declared here, but no method in this class reads
        /// or writes them.
        /// </summary>
        const uint IFXFLASH_CMD_BASE_ADDRESS = 0xAF000000;
        const uint IFXFLASH_FSR = 0xF8002010;
        const uint IFXFLASH_ID = 0xF8002008;

        const uint SCU_WDTS_CON0 = 0xF00360F0;
        const uint SCU_WDTCPU_CON0 = 0xF0036100;

        /// <summary>
        /// CPU0 debug status and program counter addresses, written by haltCPU, releaseCPU and
        /// cpu0_set_pc to stop CPU0, redirect it and let it run again.
        /// </summary>
        const uint CPU0_DBGSR = 0xF881FD00;
        const uint CPU0_PC = 0xF881FE08;
        const uint MASK_CHIPDID_REG = 0xFF01FFF0;

        // FLAX
        MemoryImage flaxMEM;
        /// <summary>
        /// Holds a relative default until createDeviceMemoryMap prefixes Globals.sAppPath to the
        /// matched device's flax file name.
        /// </summary>
        String flaxFile = "flax.hex";

        // sections start cached address
        List<uint> _PhysicalSectors = new List<uint>();
        /// <summary>
        /// Start addresses of the logical sectors, in the order the device configuration lists
        /// them. getEraseLUT and EraseOnlyNeededLogicalSectors expect them in ascending order,
        /// since both step forward through the list.
        /// </summary>
        List<uint> _LogicalSectors = new List<uint>();
        /// <summary>
        /// Default physical sector size; createDeviceMemoryMap replaces it with the first physical
        /// sector's size, and getEraseLUT then treats every physical sector as being that large.
        /// </summary>
        uint _physicalSectorDimension = 0x80000;
        /// <summary>
        /// Bytes of data per burst when verifying (32) and when programming (256); each burst in a
        /// look-up table also carries one extra address word in front.
        /// </summary>
        uint _pageDimension = 32;
        uint _pageBurstDimension = 256;

        /// <summary>
        /// Mailbox words in driver RAM: RES holds the result code, HS receives the command code,
        /// RDY is polled for the ready value, VERIFY holds the difference count after verification,
        /// and VER is logged as the driver version.
        /// </summary>
        const uint FLAX_RES_ADDR = 0x70000000;
        const uint FLAX_HS_ADDR = 0x70000004;
        const uint FLAX_RDY_ADDR = 0x70000008;
        const uint FLAX_VERIFY_ADDR = 0x70000010;
        const uint FLAX_VER_ADDR = 0x70100100;

        /// <summary>
        /// Look-up table addresses in driver RAM. The A and B programming tables lie 0x4000 bytes
        /// apart, which is the 16 KB limit that getBlocks keeps each block under.
        /// </summary>
        const uint FLAX_FLASH_ERASE_LUT_ADDRESS = 0x70005000;
        const uint FLAX_FLASH_PROG_A_LUT_ADDRESS = 0x70007000;
        const uint FLAX_FLASH_PROG_B_LUT_ADDRESS = 0x7000B000;
        const uint FLAX_FLASH_PROG_BMHD_LUT_ADDR = 0x7000F000;


        /// <summary>
        /// Command codes written to FLAX_HS_ADDR. The A or B code tells the driver which table
        /// buffer to work on.
        /// </summary>
        const uint FLAX_FLASH_ERASE = 14;
        const uint FLAX_FLASH_PROG_A = 10;
        const uint FLAX_FLASH_PROG_B = 11;

        const uint FLAX_FLASH_VERIFY_A = 0xAA;
        const uint FLAX_FLASH_VERIFY_B = 0xBB;

        /// <summary>
        /// Result codes compared against FLAX_RES_ADDR. FAMOS_poll tests for exact equality, so a
        /// value with more than one of these bits set counts as failure.
        /// </summary>
        const uint FLAX_NO_ERROR = 0;
        const uint FLAX_PROGRAM_ERROR = 1;
        const uint FLAX_ERASE_ERROR = 2;
        const uint FLAX_INPUT_ERROR = 4;
        const uint FLAX_VERIFY_ERROR = 8;

        const uint FLAX_TEST_TERMINATED_VALUE = 0xD0C0FFEE;
        const uint FLAX_TEST_READY_VALUE = 0xC0AC0A12;
        const uint FLAX_TEST_BUSY_VALUE = 0xC0DEC0DE;

        // marks an erase look-up table that must not be sent
        const uint ERASE_LUT_INVALID = 0xEEEEEEEE;

        // Modify at your own!
        uint _uiFlashAddrStart = 0xA0000000;
        /// <summary>
        /// Exclusive end of program flash (memoryEndAddress + 1), set in createDeviceMemoryMap.
        /// Range checks use start &lt;= addr &lt; end.
        /// </summary>
        uint _uiFlashAddrEnd;

        /// <summary>
        /// Cached-view bounds of the same flash; createDeviceMemoryMap copies them into
        /// IntelHexSupport together with their offset from the uncached addresses.
        /// </summary>
        uint _uiCachedFlashAddrStart = 0x80000000;
        uint _uiCachedFlashAddrEnd;
        /// <summary>
        /// Copied from Globals.mDUT.uiAddrStep when the object is built. The later assignment in
        /// Initialize does not reach this field, so it keeps the construction-time value.
        /// </summary>
        uint _uiAddrStep = Globals.mDUT.uiAddrStep;
        /// <summary>
        /// Difference count read back from the driver after flash verification, and the byte
        /// mismatches counted by verifySRAM; checkDifferences sums both.
        /// </summary>
        uint flashDifferences = 0;
        uint SRAMDifferences = 0;

        /// <summary>
        /// Maximum number of logical sectors one (start, count) pair of the erase table may cover.
        /// </summary>
        const uint A2G_MAX_ERASABLE_LOG_SECT = 32;
        /// <summary>
        /// Mark which operation is running. updateBar uses them to pick the progress bar, and
        /// FlashIt uses isErasing to wait for an erase that eraseMemory started but did not poll.
        /// </summary>
        bool isErasing = false;
        bool isFlashing = false;
        bool isVerifying = false;

        // SRAM
        MemoryImage SRAM_firmware = new MemoryImage();

        /// <summary>
        /// Number of progress dots already printed; Verify resets it to 0 before it starts.
        /// </summary>
        ushort writtenDotsFlash = 0;
        /// <summary>
        /// Count of header and terminator words that getBlocks added to the tables. It is
        /// subtracted from the totals so progress counts only image words.
        /// </summary>
        uint extraWordsCounter = 0;



        public AurixFAMOS(String sType)
        {
            _sType = sType;
        }
        // Initialize Flash and FLAX
        public override bool Initialize(uint uiChipId)
        {
            try
            {
                // Masks both the read ID and each configured ID with MASK_CHIPDID_REG, so the bits
                // this mask clears do not affect the match.
                uiChipId = uiChipId & MASK_CHIPDID_REG;
                #region My style
                
                // Scans every device's "ChipID" register values. A match sets
                // Globals.connectedDevice, which ends the scan through the checks after each inner
                // loop.
                foreach (Helper.Devices.Device dev in Globals.devices.devices)
                {
                    foreach (Helper.Devices.Device.Register reg in dev.registers)
                    {
                        if (reg.registerName.Equals("ChipID"))
                        {
                            foreach (String id in reg.registerValue)
                            {
                                uint readId = Convert.ToUInt32(id, 16) & MASK_CHIPDID_REG;
                                if (readId == uiChipId)
                                {
                                    _sType = dev.deviceName;
                                    Globals.mDUT.sProduct = _sType;
                                    Globals.connectedDevice = dev;
                                    Globals.mDUT.uiBusWidth = dev.busWidth;
                                    Globals.mDUT.uiAddrStep = dev.addressStep;
                                    createDeviceMemoryMap(Globals.connectedDevice);
                                    // This break only leaves the loop over ID strings; the two
                                    // connectedDevice checks below stop the register and device
                                    // loops.
                                    break;
                                }

                            }
                        }
                        if (Globals.connectedDevice != null) break;
                    }
                    if (Globals.connectedDevice != null) break;
                }
                // No configured ID matched, so the sector maps stay empty and the driver is not
                // loaded.
                if (Globals.connectedDevice == null)
                { // not found supported device
                    String auxMessage = " ::Error: " + Globals.sAppName + ":: The connected device is not supported yet.";
                    Console.WriteLine(auxMessage);
                    Globals.myLogger.AddAbort(auxMessage + " CHIP_ID: 0x" + Convert.ToString(uiChipId, 16), -1);
                    return false;
                }
                #endregion


                Console.Write(_sType);
                Console.WriteLine();
                Globals.myLogger.AddInfo("Identified Flash Memory Model as " + _sType, -1);
                // upload flax to SRAM
                return FAMOS_init();
            }
            catch (Exception e)
            {
                // Unexpected behavior
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::Error: " + e.Message, -1);
                // Any exception, including a malformed hex string in the configuration, is logged
                // as an abort and reported as false.
                return false;
            }
        }
        public override bool EraseALL()
        {
            // Passes every logical sector, in configured order, to getEraseLUT so that consecutive
            // sectors merge into as few runs as possible.
            MemoryImage eraseLUT = getEraseLUT(_LogicalSectors);
            return eraseMemory(eraseLUT);
        }
        /// <summary>
        /// Builds an ascending list of the logical sectors that hold at least one image word, then
        /// erases only those.
        /// </summary>
        public override bool EraseOnlyNeededLogicalSectors(MemoryImage firmware)
        {
            List<uint> logicalSectorsToErase = new List<uint>();
            // Temporarily appends the flash end as an upper bound, so the last logical sector also
            // has an [a, a+1) range in the search below; it is removed again before getEraseLUT
            // runs.
            _LogicalSectors.Add(_uiFlashAddrEnd);
            uint addr = firmware.FirstAddress();
            uint lastAddr = firmware.LastAddress();
            // Image words below flash start are not considered; the scan begins at the first flash
            // address.
            if (addr < _uiFlashAddrStart)
                addr = _uiFlashAddrStart;
            uint flashAddr = addr;
            bool status;
            while (flashAddr <= lastAddr)
            {
                status = true;
                // The read value is unused; only whether the image holds a word at flashAddr
                // matters.
                uint data = firmware.read32(flashAddr, out status);
                if (status)
                {

                    for (int a = 0; a <= _LogicalSectors.Count - 2; a++)
                    {

                        // Finds the logical sector whose [start, next start) range contains
                        // flashAddr.
                        if (flashAddr >= _LogicalSectors.ElementAt(a) && flashAddr < _LogicalSectors.ElementAt(a + 1))
                        {
                            if (!logicalSectorsToErase.Contains(_LogicalSectors.ElementAt(a)))
                            {
                                logicalSectorsToErase.Add(_LogicalSectors.ElementAt(a));
                                // Jumps to the last word of the sector just added, so the step
                                // below lands on the next sector's start and the remaining words
                                // of this sector are not scanned.
                                flashAddr = _LogicalSectors.ElementAt(a + 1) - _uiAddrStep;
                                break;
                            }
                        }
                    }
                }
                flashAddr += _uiAddrStep;
            }
            // Removes the sentinel so later users of _LogicalSectors see only real sector starts.
            _LogicalSectors.Remove(_uiFlashAddrEnd);
            MemoryImage eraseLUT = getEraseLUT(logicalSectorsToErase);
            return eraseMemory(eraseLUT);
        }
        /*******************************************************************************************
         * The max block is 256 bytes or 32 Words.
         *
         * IMPORTANT NOTE::: data blocks must not exceed 16kb since this is the limit for ACCESS memory.
         **************************************************************************************************/

        public override bool FlashIt(MemoryImage firmware)
        {
            try
            {
                bool status = true; // no error
                if (status == false)
                    return status;

                // to verify the progress on the terminal
                isFlashing = true;
                int headerItems = 0;
                // Block size in bytes for getBlocks: 256 data bytes plus one address word, for
                // example 260 with a 4-byte step.
                ushort maxOfPageBurst = (ushort)(_pageBurstDimension + _uiAddrStep);

                // Each array element is one table block, already addressed at the A or B table and
                // alternating between them, starting with A.
                MemoryImage[] queue = getBlocks(firmware, maxOfPageBurst);

                MemoryImage pMem = new MemoryImage();
                ushort itemsIndex = 0;
                bool isA = true;

                // write the first block before any command is given
                pMem = queue[itemsIndex++];
                // The first block is uploaded to table A before any command, and this can overlap
                // with an erase the driver is still running.
                status &= Globals.pACCESS.writeBlock32(pMem);
                // Counts the header words in this block. For example, three full bursts plus the
                // terminator give 3 * 65 + 1 = 196 words, and (196 * 4 - 4) / 260 = 3 headers.
                headerItems += (pMem.Size() * (int)_uiAddrStep - (int)_uiAddrStep) / maxOfPageBurst;

                // wait for a pending erase to finish
                if (status && isErasing)
                {
                    // Erase was only started by eraseMemory; this poll is where its completion and
                    // result are checked.
                    status &= FAMOS_poll("Wait for ready Erase");
                    isErasing = false;
                }

                // loop to program flash blocks;
                int toBeProgrammedItems = 0;
                int programmedItems = 0;
                int i = 0;
                // Total words of all blocks, headers, padding and terminators included; writeDots
                // later subtracts extraWordsCounter.
                for (i = 0; i < queue.Length; i++)
                    toBeProgrammedItems += queue[i].Size();

                // Each round commands the driver to program the buffer uploaded last time, uploads
                // the next block into the other buffer, and then waits for the commanded buffer to
                // finish.
                while (itemsIndex < queue.Length && status != false)
                {
                    //write high speed flashing instruction.
                    if (status)
                        status &= Globals.pACCESS.write32(FLAX_HS_ADDR, isA ? FLAX_FLASH_PROG_A : FLAX_FLASH_PROG_B);

                    // after writting the flash cmd write first block and flash it;
                    if (status)
                        status &= Globals.pACCESS.writeBlock32(queue[itemsIndex++]);

                    // unstall and wait to the process to finish
                    headerItems += (queue[itemsIndex - 1].Size() * (int)_uiAddrStep - (int)_uiAddrStep) / maxOfPageBurst;
                    if (status)
                        status &= FAMOS_poll(isA ? "Wait for A flash" : "Wait for B flash");

                    isA = !isA;

                    // After the upload, itemsIndex points two past the block just programmed, so
                    // queue[itemsIndex - 2] is that block.
                    programmedItems += queue[itemsIndex - 2].Size();

                    // to verify the progress on the terminal
                    if (status)
                        writeDots(programmedItems - headerItems, toBeProgrammedItems);
                }
                // if we have used A then use B and the otherway around
                if (status)
                    status &= Globals.pACCESS.write32(FLAX_HS_ADDR, isA ? FLAX_FLASH_PROG_A : FLAX_FLASH_PROG_B);

                // The command written just before this targets the buffer that holds the final
                // uploaded block, which no earlier command has covered.
                if (status)
                    status &= FAMOS_poll("Wait for last block flash: " + (isA ? "A buffer" : "B buffer"));

                // Adds the final block, so programmedItems now equals the sum of every block's
                // size.
                programmedItems += queue[itemsIndex - 1].Size();

                // to verify the progress on the terminal
                if (status)
                    writeDots(programmedItems - (int)extraWordsCounter, toBeProgrammedItems);

                // finish here only if no verification follows
                if (!Globals.bVerify)
                {
                    // check if need to write SRAM;
                    if (SRAM_firmware.Size() != 0)
                    {
                        // SRAM data is handled here only when no verification follows; otherwise
                        // Verify writes it. The driver image is zeroed, SRAM data written and CPU0
                        // restarted at firmware.uiPC instead of resetting the device.
                        if (status)
                            Console.WriteLine(" (Done)");
                        if (status)
                            status = eraseFlaxSRAM();
                        if (status)
                            status &= writeSRAM();
                        if (status)
                            status &= haltCPU();
                        if (status)
                            status &= cpu0_set_pc(firmware.uiPC);
                        if (status)
                            status &= releaseCPU();
                    }
                    // reset device.
                    else if (status)
                        status &= Globals.pACCESS.ResetDevice();
                }
                // Cleared only when the code reaches this line; a failed step returns with the
                // flag still set, while an exception skips this line.
                isFlashing = false;
                return status;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::Error: " + e.Message, -1);
                return false;
            }
        }


        #region Verify
        public override bool Verify(MemoryImage firmware)
        {
            try
            {
                bool status = true; // no error
                if (status == false)
                    return status;

                // to verify the progress on the terminal
                isVerifying = true;
                int headerItems = 0;
                // Verify uses 32-byte bursts: 32 + step bytes per burst, for example 36 with a
                // 4-byte step, that is, one address word and 8 data words.
                ushort maxOfPageBurst = (ushort)(_pageDimension + _uiAddrStep);

                MemoryImage[] queue = getBlocks(firmware, maxOfPageBurst);

                MemoryImage pMem = new MemoryImage();
                ushort itemsIndex = 0;                
                bool isA = true;

                writtenDotsFlash = 0;

                // write the first block before any command is given
                pMem = queue[itemsIndex++];
                status &= Globals.pACCESS.writeBlock32(pMem);
                // Same header count as in FlashIt, with 36-byte bursts; for example a block of 2
                // bursts plus the terminator is 19 words, and (76 - 4) / 36 = 2.
                headerItems += (pMem.Size() * (int)_uiAddrStep - (int)_uiAddrStep) / maxOfPageBurst;

                // Waits for the driver to be ready before the first verify command.
                if (status)
                    status &= FAMOS_poll("Wait for ready");

                // loop to verify flash blocks;
                int toBeVerifiedItems = 0;
                int verifiedItems = 0;
                int i = 0;
                for (i = 0; i < queue.Length; i++)
                    toBeVerifiedItems += queue[i].Size();

                while (itemsIndex < queue.Length && status != false)
                {
                    // Same A/B pipeline as FlashIt: verify the buffer uploaded before while the
                    // next block goes into the other buffer.
                    status &= Globals.pACCESS.write32(FLAX_HS_ADDR, isA ? FLAX_FLASH_VERIFY_A : FLAX_FLASH_VERIFY_B);

                    // after writting the verify cmd write the block and verify it;
                    if (status)
                        status &= Globals.pACCESS.writeBlock32(queue[itemsIndex++]);

                    // unstall and wait to the process to finish

                    headerItems += (queue[itemsIndex - 1].Size() * (int)_uiAddrStep - (int)_uiAddrStep) / maxOfPageBurst;
                    if (status)
                        status &= FAMOS_poll(isA ? "Wait for A verify" : "Wait for B verify");

                    isA = !isA;
                    // queue[itemsIndex - 2] is the block whose verification this poll has just
                    // confirmed.
                    verifiedItems += queue[itemsIndex - 2].Size();

                    // to verify the progress on the terminal
                    if (status)
                        writeDots(verifiedItems - headerItems, toBeVerifiedItems);
                }
                // if we have used A then use B and the otherway around
                if (status)
                    status &= Globals.pACCESS.write32(FLAX_HS_ADDR, isA ? FLAX_FLASH_VERIFY_A : FLAX_FLASH_VERIFY_B);
                if (status)
                    status &= FAMOS_poll("Wait for last block verify: " + (isA ? "A buffer" : "B buffer"));

                // Adds the final block, which the last verify command above covered.
                verifiedItems += queue[itemsIndex - 1].Size();

                // to verify the progress on the terminal
                if (status)
                    writeDots(verifiedItems - (int)extraWordsCounter, toBeVerifiedItems);


                // now check differences with saved firmware for verification
                saveFlashDifferences();


                // Restart device
                // only restart device if there is no SRAM firmware.
                if (SRAM_firmware.Size() != 0)
                {
                    // SRAM handling for verify runs. After the driver image is zeroed, SRAM data
                    // is both written and checked when programming also ran, because FlashIt
                    // skipped SRAM writing whenever verification was enabled.
                    if (status)
                        Console.WriteLine(" (Done)");
                    if (status)
                        status = eraseFlaxSRAM();
                    if (status)
                    {
                        if (Globals.bFlashIt) status &= writeAndVerifySRAM();
                        else status &= verifySRAM();
                    }

                    if (status)
                        status &= haltCPU();
                    if (status)
                        status &= cpu0_set_pc(firmware.uiPC);
                    if (status)
                        status &= releaseCPU();
                }
                else if (status)
                    status &= Globals.pACCESS.ResetDevice();
                isVerifying = false;
                return status;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::Error: " + e.Message, -1);
                return false;
            }
        }



        /// <summary>
        /// Reads the driver's difference counter. FAMOS_poll accepted FLAX_VERIFY_ERROR, so
        /// mismatches are reported here rather than failing the poll.
        /// </summary>
        private void saveFlashDifferences()
        {
            flashDifferences = Globals.pACCESS.read32(FLAX_VERIFY_ADDR);
        }

        public override bool checkDifferences()
        {
            // Uses the plural for 0 and for counts above 1, for example "0 Bytes", "1 Byte", "3
            // Bytes".
            String auxMessage = "::Flash memory differences found: " + flashDifferences + " " + ((flashDifferences > 1 || flashDifferences == 0) ? "Bytes" : "Byte");
            if (SRAM_firmware.Size() != 0)
                auxMessage += "\n::SRAM memory differences found: " + SRAMDifferences + " " + ((SRAMDifferences > 1 || SRAMDifferences == 0) ? "Bytes" : "Byte");

            Console.WriteLine(auxMessage);

            if (Globals.bEnableGUI)
                GUIshowDifferences((int)(flashDifferences + SRAMDifferences));

            // Passes only when flash and SRAM mismatches are both zero; otherwise it logs an error
            // and returns false.
            if (flashDifferences + SRAMDifferences == 0)
            {
                Globals.myLogger.AddInfo(auxMessage, -1);
                return true;
            }
            else
            {
                Globals.myLogger.AddError(auxMessage, -1);
                return false;
            }
        }
        #endregion

        // fill every unused flash word with the background value
        public override void addBackgroundToFirmware(MemoryImage firmware)
        {
            // Walks every word address in [flash start, flash end) and writes the background value
            // wherever the image has no word, so every flash word exists afterwards and getBlocks
            // emits full bursts.
            uint addr = _uiFlashAddrStart;
            while (addr < _uiFlashAddrEnd)
            {
                bool exists = true;
                firmware.read32(addr, out exists);
                if (!exists)
                    firmware.write32(addr, Globals.uiBackgroundValue);
                addr += _uiAddrStep;
            }
        }

        // split SRAM data off the firmware and drop data on reserved addresses
        public override bool checkHexProgram(MemoryImage firmware)
        {
            // Copies each SRAM word into SRAM_firmware and collects addresses outside every
            // physical sector and SRAM range; the console warning is printed once, while each
            // skipped word is logged.
            SortedDictionary<uint, uint> dictionary = firmware.getDictionary();
            List<uint> reservedAddresses = new List<uint>();
            bool reservedFound = false;
            String auxMessage = "";
            foreach (KeyValuePair<uint, uint> pair in dictionary)
            {
                // SRAM words are copied to SRAM_firmware; they are not taken out of the
                // dictionary.
                if (isSRAMAddress(pair.Key))
                {
                    SRAM_firmware.write32(pair.Key, pair.Value);
                }
                else if (isReservedAddress(pair.Key))
                {
                    // Reserved addresses are removed only after the loop, because changing a
                    // SortedDictionary while enumerating it throws InvalidOperationException.
                    reservedAddresses.Add(pair.Key);
                    auxMessage = "::Warning: HEX file is trying to write on a reserved area (0x" + Convert.ToString(pair.Key, 16) + ": 0x" + Convert.ToString(pair.Value, 16) + "), skipped.";
                    Globals.myLogger.AddWarning(Globals.sAppName + auxMessage, -1);
                    if (!reservedFound)
                    {
                        auxMessage = " ::Warning: The given program file is trying to write on reserved memory addresses, which will be skipped.";
                        Console.WriteLine();
                        Console.WriteLine(auxMessage);
                        reservedFound = true;
                    }
                }
            }
            if (SRAM_firmware.Size() != 0)
            {
                auxMessage = "Found Data to write/verify in SRAM, the device will not be reset at the end of the process";
                Console.WriteLine();
                Console.WriteLine(auxMessage);
                Globals.myLogger.AddInfo(auxMessage, -1);
            }
            foreach (uint address in reservedAddresses)
                dictionary.Remove(address);

            firmware = new MemoryImage(dictionary);
            // Returns true only when no reserved address was found and no SRAM data was collected.
            return !reservedFound && SRAM_firmware.Size() == 0;
        }

        // build the A/B look-up table blocks: each burst starts with its destination address
        private MemoryImage[] getBlocks(MemoryImage firmware, ushort uiMaxBlockSize)
        {
            // Builds the table blocks that FlashIt and Verify upload. Each burst is one
            // destination word followed by window-size bytes of data, and words missing inside a
            // burst are sent as 0. A block is closed with a 0 word before it reaches 0x4000 bytes,
            // and the next block targets the other buffer.
            MemoryImage block = new MemoryImage();
            List<MemoryImage> blocks = new List<MemoryImage>();
            bool isA = true;
            bool inBurst = false;
            uint firstAddr = firmware.FirstAddress();
            uint burstAddr = firstAddr;
            uint lastAddr = firmware.LastAddress();
            ushort wordIndex = 0;
            extraWordsCounter = 0;
            // Fill limit in bytes: a new burst may start only while at most 0x4000 -
            // uiMaxBlockSize bytes are used, so header, data and the closing word stay within 16
            // KB.
            uint maxBlockFill = 0x4000 - (uint)uiMaxBlockSize;

            uint addr = firstAddr;
            while (addr <= lastAddr)
            {
                bool exists = true;
                uint data = 0;
                // Only addresses inside program flash go into the tables; SRAM and other words are
                // skipped here.
                if (addr >= _uiFlashAddrStart && addr < _uiFlashAddrEnd)
                {
                    // True at the start of a block and after each complete burst: each burst is
                    // uiMaxBlockSize bytes, so wordIndex * step is a multiple of it only at burst
                    // boundaries.
                    if (wordIndex * _uiAddrStep % uiMaxBlockSize == 0)
                    {
                        burstAddr = addr;
                        // Aligns the burst start down to the window size, for example 0xA0000010
                        // becomes 0xA0000000 with 256-byte windows.
                        while (burstAddr % (uiMaxBlockSize - _uiAddrStep) != 0)
                            burstAddr -= _uiAddrStep;
                        inBurst = false;

                        // block is full: close it and switch buffers
                        if (wordIndex * _uiAddrStep >= maxBlockFill)
                        {
                            // Ends the current block with a 0 word, counted as extra, then starts
                            // an empty block for the other buffer.
                            block.write32((isA ? FLAX_FLASH_PROG_A_LUT_ADDRESS : FLAX_FLASH_PROG_B_LUT_ADDRESS) + wordIndex++ * _uiAddrStep, 0);
                            extraWordsCounter++;
                            blocks.Add(block);
                            block = new MemoryImage();
                            wordIndex = 0;
                            isA = !isA;
                        }
                    }
                    exists = true;
                    data = firmware.read32(addr, out exists);
                    if (exists || inBurst)
                    {
                        if (!inBurst)
                        {
                            // Opens a burst: the aligned window address first, then 0 words for
                            // the window addresses before addr. For example, if data starts at
                            // window + 0x10, a 4-byte step gives 4 zero words.
                            block.write32((isA ? FLAX_FLASH_PROG_A_LUT_ADDRESS : FLAX_FLASH_PROG_B_LUT_ADDRESS) + wordIndex++ * _uiAddrStep, burstAddr);
                            extraWordsCounter++;
                            for (uint fillAddr = burstAddr; fillAddr < addr; fillAddr += _uiAddrStep)
                                block.write32((isA ? FLAX_FLASH_PROG_A_LUT_ADDRESS : FLAX_FLASH_PROG_B_LUT_ADDRESS) + wordIndex++ * _uiAddrStep, 0);
                            inBurst = true;
                        }
                        // Once a burst is open, every following address in the window is written,
                        // using 0 where the image has no word.
                        block.write32((isA ? FLAX_FLASH_PROG_A_LUT_ADDRESS : FLAX_FLASH_PROG_B_LUT_ADDRESS) + wordIndex++ * _uiAddrStep, data);
                    }
                    // When addr reaches burstAddr plus one window, burstAddr moves to that next
                    // window and the burst is closed, so the next existing word opens a new
                    // header.
                    if (addr == burstAddr + (uiMaxBlockSize - _uiAddrStep))
                    {
                        burstAddr += uiMaxBlockSize - _uiAddrStep;
                        inBurst = false;
                    }
                }
                addr += _uiAddrStep;
            }
            // Pads the last burst with 0 words up to a full uiMaxBlockSize, then adds a 0
            // terminator word, counted as extra. An image with no flash words yields an empty
            // array.
            if (wordIndex != 0)
            {
                while (wordIndex * _uiAddrStep % uiMaxBlockSize != 0)
                    block.write32((isA ? FLAX_FLASH_PROG_A_LUT_ADDRESS : FLAX_FLASH_PROG_B_LUT_ADDRESS) + wordIndex++ * _uiAddrStep, 0);
                block.write32((isA ? FLAX_FLASH_PROG_A_LUT_ADDRESS : FLAX_FLASH_PROG_B_LUT_ADDRESS) + wordIndex++ * _uiAddrStep, 0);
                extraWordsCounter++;
                blocks.Add(block);
            }
            return blocks.ToArray();
        }

        /// <summary>
        /// Starts an erase without waiting for it; the completion poll happens in FlashIt. A table
        /// carrying the ERASE_LUT_INVALID marker stops the upload.
        /// </summary>
        private bool eraseMemory(MemoryImage logicalSectorsToBeErased)
        {
            // getEraseLUT writes ERASE_LUT_INVALID at address ERASE_LUT_INVALID when a requested
            // address is not a logical sector start; finding that value refuses the table.
            bool status = logicalSectorsToBeErased.read32(ERASE_LUT_INVALID) != ERASE_LUT_INVALID;
            if (status)
                status &= Globals.pACCESS.writeBlock32(logicalSectorsToBeErased);
            if (status)
                status &= Globals.pACCESS.write32(FLAX_HS_ADDR, FLAX_FLASH_ERASE);

            // Set even when the upload failed, so updateBar draws on the erase bar and FlashIt
            // will poll before programming.
            isErasing = true;
            if (status && Globals.bEnableGUI)
                updateBar(Globals.eraseBar.Maximum, Globals.eraseBar.Maximum);

            if (status)
            {
                // Reads and logs the mailbox right after the command; these are snapshots, not the
                // erase result.
                uint res = Globals.pACCESS.read32(FLAX_RES_ADDR);
                uint hs = Globals.pACCESS.read32(FLAX_HS_ADDR);
                uint rdy = Globals.pACCESS.read32(FLAX_RDY_ADDR);
                Globals.myLogger.AddInfo("Erase status: RES = 0x" + Convert.ToString(res, 16) + " HS = 0x" + Convert.ToString(hs, 16) + " RDY = 0x" + Convert.ToString(rdy, 16), -1);
            }
            return status;
        }

        // erase table: pairs of start sector and count of consecutive logical sectors, ended by two zeros
        private MemoryImage getEraseLUT(List<uint> sectors)
        {
            // Table layout from FLAX_FLASH_ERASE_LUT_ADDRESS onward: start, count, start, count,
            // and so on, ended by 0, 0. For example, three consecutive logical sectors in one
            // physical sector give S0, 3, 0, 0.
            MemoryImage eraseLUT = new MemoryImage();
            ushort sectorCount = 0;
            ushort logicalIndex;
            uint nextSector = 0;
            ushort lutIndex = 0;
            ushort physicalIndex = 0;

            // Moves physicalIndex to the physical sector containing the first requested sector;
            // sectors must be in ascending order because the index never moves back.
            while (sectors.Count > 0 && sectors.ElementAt(0) >= _PhysicalSectors.ElementAt(physicalIndex) + _physicalSectorDimension)
                physicalIndex++;

            for (int s = 0; s < sectors.Count; s++)
            {
                // Each requested address must equal a logical sector start exactly, otherwise the
                // table is marked invalid and returned.
                if (_LogicalSectors.IndexOf(sectors.ElementAt(s)) != -1)
                {
                    logicalIndex = (ushort)_LogicalSectors.IndexOf(sectors.ElementAt(s));
                }
                else
                {
                    Globals.myLogger.AddAbort(Globals.sAppName + "::Error: given address '0x" + Convert.ToString(sectors.ElementAt(s), 16) + "' is not a logical sector.", -1);
                    eraseLUT.write32(ERASE_LUT_INVALID, ERASE_LUT_INVALID);
                    return eraseLUT;
                }

                // Extends the current run only if this sector directly follows the previous one in
                // _LogicalSectors, stays within the current physical sector and the run has fewer
                // than 32 sectors.
                if (nextSector == sectors.ElementAt(s)
                    && sectors.ElementAt(s) < _PhysicalSectors.ElementAt(physicalIndex) + _physicalSectorDimension
                    && sectorCount < A2G_MAX_ERASABLE_LOG_SECT)
                {
                    sectorCount++;
                }
                else
                {
                    // Starting a new run: advances to the physical sector holding this sector,
                    // writes the previous run's count if a run exists, then writes the new start.
                    while (sectors.ElementAt(s) >= _PhysicalSectors.ElementAt(physicalIndex) + _physicalSectorDimension)
                        physicalIndex++;

                    if (lutIndex != 0)
                        eraseLUT.write32(FLAX_FLASH_ERASE_LUT_ADDRESS + lutIndex++ * _uiAddrStep, sectorCount);
                    eraseLUT.write32(FLAX_FLASH_ERASE_LUT_ADDRESS + lutIndex++ * _uiAddrStep, sectors.ElementAt(s));
                    sectorCount = 1;
                }

                // Remembers which sector would continue the run; the last logical sector leaves
                // nextSector unchanged.
                if (logicalIndex + 1 != _LogicalSectors.Count)
                    nextSector = _LogicalSectors.ElementAt(logicalIndex + 1);
            }
            // Writes the open run's count; an empty sector list writes only the 0, 0 terminator.
            if (sectorCount != 0)
                eraseLUT.write32(FLAX_FLASH_ERASE_LUT_ADDRESS + lutIndex++ * _uiAddrStep, sectorCount);
            eraseLUT.write32(FLAX_FLASH_ERASE_LUT_ADDRESS + lutIndex++ * _uiAddrStep, 0);
            eraseLUT.write32(FLAX_FLASH_ERASE_LUT_ADDRESS + lutIndex++ * _uiAddrStep, 0);
            return eraseLUT;
        }

        // CORE TC2xx
        private bool haltCPU()
        {
            try
            {
                bool status = true;
                // Writes 7 to CPU0_DBGSR to stop CPU0 before its RAM or program counter is
                // changed.
                status &= Globals.pACCESS.write32(CPU0_DBGSR, 7);
                return status;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::Error: " + e.Message, -1);
                return false;
            }
        }
        private bool releaseCPU()
        {
            try
            {
                bool status = true;
                // Writes 5 to CPU0_DBGSR after the program counter was set, so CPU0 runs from that
                // address.
                status &= Globals.pACCESS.write32(CPU0_DBGSR, 5);// start execution after reset
                return status;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::Error: " + e.Message, -1);
                return false;
            }
        }
        private bool cpu0_set_pc(uint uiAddr)
        {
            try
            {
                bool status = true;
                // Writes the new entry address into CPU0's program counter register; haltCPU must
                // come first.
                status &= Globals.pACCESS.write32(CPU0_PC, uiAddr);
                return status;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::Error: " + e.Message, -1);
                return false;
            }
        }

        /// <summary>
        /// Parses the driver hex file into flaxMEM, uploads it to RAM and restarts CPU0 at the
        /// image's uiPC, then waits for the driver's ready value and logs the mailbox and version.
        /// </summary>
        private bool FAMOS_init()
        {
            try
            {
                bool status = true; // no error
                String auxMessage = "";

                // upload flax to data RAM and clock CPU
                flaxMEM = new MemoryImage();
                auxMessage = "::Flax HEX file parsing from ...    [" + flaxFile + "]";
                Globals.myLogger.AddInfo(auxMessage, -1);

                // A file that cannot be opened or parsed ends setup with false before CPU0 is
                // halted.
                status &= IntelHexSupport.OpenFileHex(flaxFile, flaxMEM);
                flaxMEM.CheckSum();

                if (status == false)
                    return status;
                // stall and upload flax to SRAM
                auxMessage = "::Flax HEX file uploading to SRAM ...";
                Globals.myLogger.AddInfo(auxMessage, -1);

                // Halt, upload, set PC, release: each step runs only if the previous succeeded.
                status &= haltCPU();
                if (status)
                    status &= Globals.pACCESS.writeBlock32(flaxMEM);
                if (status)
                    status &= cpu0_set_pc(flaxMEM.uiPC);
                if (status)
                    status &= releaseCPU();

                // wait until the driver reports ready
                if (status)
                    status &= FAMOS_poll("Wait Driver Up");

                if (status)
                {
                    // Values are only logged; the ready check is FAMOS_poll's job.
                    uint res = Globals.pACCESS.read32(FLAX_RES_ADDR);
                    uint hs = Globals.pACCESS.read32(FLAX_HS_ADDR);
                    uint rdy = Globals.pACCESS.read32(FLAX_RDY_ADDR);
                    uint ver = Globals.pACCESS.read32(FLAX_VER_ADDR);

                    Globals.myLogger.AddInfo("Driver version 0x" + Convert.ToString(ver, 16) + " running - RES = 0x" + Convert.ToString(res, 16) + " HS = 0x" + Convert.ToString(hs, 16) + " RDY = 0x" + Convert.ToString(rdy, 16), -1);
                }

                return status;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::Error: " + e.Message, -1);
                return false;
            }
        }
        private bool FAMOS_poll(String cmd)
        {
            // Reads FLAX_RDY_ADDR until it equals FLAX_TEST_READY_VALUE, then judges the result
            // word. cmd is used only in the timeout message.
            ulong count = 0;
            uint rdy = 0, res = 0, hs = 0;

            ulong MAXIMUM_WAIT_RDY = 500000;

            // Up to 500001 reads; there is no delay between them, so the wait time depends on how
            // long each access takes.
            for (count = 0; count <= MAXIMUM_WAIT_RDY; count++)
            {
                rdy = Globals.pACCESS.read32(FLAX_RDY_ADDR);
                if (rdy == FLAX_TEST_READY_VALUE)
                    break;
            }

            // RES is read after the ready loop, whether or not the ready value was seen.
            res = Globals.pACCESS.read32(FLAX_RES_ADDR);
            if (count >= MAXIMUM_WAIT_RDY)
            {
                hs = Globals.pACCESS.read32(FLAX_HS_ADDR);
                rdy = Globals.pACCESS.read32(FLAX_RDY_ADDR);
                Globals.myLogger.AddAbort(Globals.sAppName + "::Error: Command '" + cmd + "' finished after " + count + " loops. RES = 0x" + Convert.ToString(res, 16) + ", HS = 0x" + Convert.ToString(hs, 16) + ", RDY = 0x" + Convert.ToString(rdy, 16), -1);
                return false;
            }

            // FLAX_VERIFY_ERROR counts as success so that verification continues; the difference
            // count is read later by saveFlashDifferences.
            return (res == FLAX_NO_ERROR || res == FLAX_VERIFY_ERROR);
        }

        /// <summary>
        /// Converts the selected device's hex-string memory map into numbers: flash and cached
        /// bounds, sector start lists, and numeric copies kept in the device's Memory and Sector
        /// objects for the address checks.
        /// </summary>
        private void createDeviceMemoryMap(Helper.Devices.Device device)
        {
            // Set FLAX Path file
            flaxFile = Globals.sAppPath + device.flaxFileName;

            // Get addresses from memory map in digital base
            device.memory = device.memory.OrderBy(x => x.memoryStartAddress).ToList();
            // Memories with "ProgramFlash" in their name define the flash bounds and sector lists;
            // SRAM memories only get their numeric range and size.
            foreach (Helper.Devices.Device.Memory mem in device.memory)
            {
                if (mem.memoryName.Contains("ProgramFlash"))
                {
                    // Physical sectors size 
                    _physicalSectorDimension = Convert.ToUInt32(mem.physicalSectors[0].sectorSize, 16);
                    // Cached accesses to match the flash in byte basis
                    _uiCachedFlashAddrStart = Convert.ToUInt32(mem.memoryStartCachedAddress, 16);
                    // End addresses are stored exclusive by adding 1, for example an end of
                    // "A00FFFFF" becomes 0xA0100000, while mem.uiMemoryEndAddress keeps the
                    // inclusive value.
                    _uiCachedFlashAddrEnd = (Convert.ToUInt32(mem.memoryEndCachedAddress, 16)) + 1;
                    // Flash addresses
                    _uiFlashAddrStart = Convert.ToUInt32(mem.memoryStartAddress, 16);
                    mem.uiMemoryStartAddress = _uiFlashAddrStart;
                    _uiFlashAddrEnd = (Convert.ToUInt32(mem.memoryEndAddress, 16)) + 1;
                    mem.uiMemoryEndAddress = Convert.ToUInt32(mem.memoryEndAddress, 16);
                    // Offset to translate mem addresses to cache addresses
                    IntelHexSupport.uiFlashOffset = (uint)Math.Abs((long)(_uiFlashAddrStart - _uiCachedFlashAddrStart));
                    // Read inside Flash
                    IntelHexSupport.uiFlashStartAddr = _uiCachedFlashAddrStart;
                    IntelHexSupport.uiFlashEndAddr = _uiCachedFlashAddrEnd;

                    // physical sectors to list of sectors
                    foreach (Helper.Devices.Device.Memory.Sector sect in mem.physicalSectors)
                    {
                        // Appends to the lists without clearing them first, so they follow the
                        // configured sector order.
                        _PhysicalSectors.Add(Convert.ToUInt32(sect.sectorStartAddress, 16));
                        sect.uiSectorStartAddress = Convert.ToUInt32(sect.sectorStartAddress, 16);
                        sect.uiSectorEndAddress = Convert.ToUInt32(sect.sectorEndAddress, 16);
                        sect.uiSectorSize = Convert.ToUInt32(sect.sectorSize, 16);
                    }
                    // logical sectors to list of sectors
                    foreach (Helper.Devices.Device.Memory.Sector sect in mem.logicalSectors)
                    {
                        _LogicalSectors.Add(Convert.ToUInt32(sect.sectorStartAddress, 16));
                        sect.uiSectorStartAddress = Convert.ToUInt32(sect.sectorStartAddress, 16);
                        sect.uiSectorEndAddress = Convert.ToUInt32(sect.sectorEndAddress, 16);
                        sect.uiSectorSize = Convert.ToUInt32(sect.sectorSize, 16);
                    }
                }
                // SRAM ranges filled here are what isSRAMAddress and isReservedAddress compare
                // against.
                if (mem.isSRAM)
                {
                    mem.uiMemoryStartAddress = Convert.ToUInt32(mem.memoryStartAddress, 16);
                    mem.uiMemoryEndAddress = Convert.ToUInt32(mem.memoryEndAddress, 16);
                    mem.uiMemorySize = Convert.ToUInt32(mem.memorySize, 16);
                }
            }
        }

        /// <summary>
        /// True when the address lies inside any SRAM memory's inclusive range.
        /// </summary>
        private bool isSRAMAddress(uint address)
        {
            foreach (Helper.Devices.Device.Memory mem in Globals.connectedDevice.memory)
            {
                if (mem.isSRAM && (address >= mem.uiMemoryStartAddress && address <= mem.uiMemoryEndAddress))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// An address counts as reserved unless it falls inside a physical sector of a non-SRAM
        /// memory or inside an SRAM memory's range; bounds are inclusive.
        /// </summary>
        private bool isReservedAddress(uint address)
        {
            foreach (Helper.Devices.Device.Memory mem in Globals.connectedDevice.memory)
            {
                // Static check: data memories do not have physical sectors list
                if (!mem.isSRAM)
                {
                    // Uses the numeric sector bounds set in createDeviceMemoryMap, which fills
                    // them only for memories whose names contain "ProgramFlash".
                    foreach (Helper.Devices.Device.Memory.Sector sect in mem.physicalSectors)
                    {
                        if (address >= sect.uiSectorStartAddress && address <= sect.uiSectorEndAddress)
                            return false;                        
                    }
                }
                else
                {
                    if (address >= mem.uiMemoryStartAddress && address <= mem.uiMemoryEndAddress)
                        return false;
                }                
            }
            return true;
        }

        /// <summary>
        /// Returns the next word address in the memory map: one step ahead inside a memory, the
        /// next memory's start when the address lies in a gap, the first memory's start below
        /// everything, or 0 otherwise. It depends on device.memory being in ascending address
        /// order.
        /// </summary>
        private uint getNextWritableAddress(uint address)
        {
            if (address < Globals.connectedDevice.memory.ElementAt(0).uiMemoryStartAddress)
                return Globals.connectedDevice.memory.ElementAt(0).uiMemoryStartAddress;

            for (int i = 0; i < Globals.connectedDevice.memory.Count - 1; i++)
            {

                // Inside memory i with at least one more word left: the next word is address +
                // step.
                if (address >= Globals.connectedDevice.memory.ElementAt(i).uiMemoryStartAddress && address < Globals.connectedDevice.memory.ElementAt(i).uiMemoryEndAddress + 1 - _uiAddrStep)
                {
                    return address + _uiAddrStep;
                }
                // Between memory i's inclusive end and memory i+1's start: jumps to the start of
                // memory i+1.
                if (address >= Globals.connectedDevice.memory.ElementAt(i).uiMemoryEndAddress + 1 && address < Globals.connectedDevice.memory.ElementAt(i + 1).uiMemoryStartAddress)
                {
                    return Globals.connectedDevice.memory.ElementAt(i + 1).uiMemoryStartAddress;
                }
            }
            if (address >= Globals.connectedDevice.memory.ElementAt(Globals.connectedDevice.memory.Count - 1).uiMemoryStartAddress && address < Globals.connectedDevice.memory.ElementAt(Globals.connectedDevice.memory.Count - 1).uiMemoryEndAddress + 1 - _uiAddrStep)
            {
                return address + _uiAddrStep;
            }
            // 0 stands for "no next address"; verifySRAM then keeps its own address.
            return 0;
        }

        // replace the flax image with zeros at the same addresses
        private void clearFlaxMemoryImage()
        {
            // Builds a new image with the same addresses as the driver image, every value 0;
            // uploading it clears the RAM the driver used.
            SortedDictionary<uint, uint>  auxDictionary = flaxMEM.getDictionary();
            MemoryImage auxFlaxMEM = new MemoryImage();
            foreach (KeyValuePair<uint, uint> pair in auxDictionary)
            {
                auxFlaxMEM.write32(pair.Key, 0);
            }
            flaxMEM = auxFlaxMEM;
        }

        /// <summary>
        /// Prints one dot per 10% of progress and updates the GUI bar. hexSize is reduced by the
        /// header and terminator words first.
        /// </summary>
        private void writeDots(int programmed, int hexSize)
        {
            hexSize -= (int)extraWordsCounter;
            // For example, programmed 500 of a reduced total of 1000 gives 500 * 100 / 1000 / 10 =
            // 5 dots. Dots already printed are not repeated.
            for (int i = writtenDotsFlash; i < ((programmed * 100) / hexSize / 10) && writtenDotsFlash <= 10; i++)
            {
                Console.Write(".");
                writtenDotsFlash++;
            }
            if (Globals.bEnableGUI)
                updateBar(programmed, hexSize);
        }

        // delegate
        private delegate void updateBarCallback(int programmed, int hexSize);
        /// <summary>
        /// Updates the progress bar of each operation whose flag is set. When called off the UI
        /// thread it re-invokes itself on the bar's thread with the same arguments and returns.
        /// </summary>
        private void updateBar(int programmed, int hexSize)
        {
            try
            {
                if (isErasing)
                {
                    if (Globals.eraseBar.InvokeRequired)
                    {
                        updateBarCallback callback = new updateBarCallback(updateBar);
                        Globals.eraseBar.Invoke(callback, new object[] { programmed, hexSize });
                        return;
                    }
                    else
                    {
                        // Scales programmed into the bar's range; eraseMemory passes Maximum for
                        // both arguments, so the erase bar jumps straight to full and turns green.
                        Globals.eraseBar.Value = programmed * (Globals.eraseBar.Maximum - Globals.eraseBar.Minimum) / hexSize;
                        if (programmed == hexSize)
                        {
                            Globals.eraseBar.ForeColor = System.Drawing.Color.Green;
                            Globals.eraseBarLabel.Text += " - Success.";
                        }

                    }
                }
                if (isFlashing)
                {
                    if (Globals.flashBar.InvokeRequired)
                    {
                        updateBarCallback callback = new updateBarCallback(updateBar);
                        Globals.flashBar.Invoke(callback, new object[] { programmed, hexSize });
                        return;
                    }
                    else
                    {
                        Globals.flashBar.Value = programmed * (Globals.flashBar.Maximum - Globals.flashBar.Minimum) / hexSize;
                        // Labels show bytes as words times 4.
                        Globals.flashBarLabel.Text = Globals.flashDefaultText + ": " + (programmed * 4) + "/" + (hexSize * 4) + " Bytes";

                        if (programmed == hexSize)
                        {
                            Globals.flashBar.ForeColor = System.Drawing.Color.Green;
                            Globals.flashBarLabel.Text += " - Success.";
                        }

                    }
                }
                if (isVerifying)
                {
                    if (Globals.verifyBar.InvokeRequired)
                    {
                        updateBarCallback callback = new updateBarCallback(updateBar);
                        Globals.verifyBar.Invoke(callback, new object[] { programmed, hexSize });
                        return;
                    }
                    else
                    {
                        Globals.verifyBar.Value = programmed * (Globals.verifyBar.Maximum - Globals.verifyBar.Minimum) / hexSize;
                        Globals.verifyBarLabel.Text = Globals.verifyDefaultText + ": " + (programmed * 4) + "/" + (hexSize * 4) + " Bytes";
                        if (programmed == hexSize)
                            Globals.verifyBar.ForeColor = System.Drawing.Color.Green;
                    }
                }
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::Error: " + e.Message, -1);
            }
        }
        // delegate
        private delegate void GUIshowDifferencesCallback(int nDifferences);
        /// <summary>
        /// Appends the difference count to the verify label on the UI thread and turns both label
        /// and bar red when the count is above zero.
        /// </summary>
        private void GUIshowDifferences(int nDifferences)
        {
            try
            {
                if (Globals.verifyBarLabel.InvokeRequired)
                {
                    GUIshowDifferencesCallback callback = new GUIshowDifferencesCallback(GUIshowDifferences);
                    Globals.verifyBarLabel.Invoke(callback, new object[] { nDifferences });
                }
                else
                {
                    Globals.verifyBarLabel.Text += " - " + nDifferences + " different " + ((nDifferences > 1 || nDifferences == 0) ? "Bytes" : "Byte") + " found.";
                    if (nDifferences > 0)
                    {
                        Globals.verifyBarLabel.ForeColor = System.Drawing.Color.Red;
                        Globals.verifyBar.ForeColor = System.Drawing.Color.Red;
                    }
                }
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::Error: " + e.Message, -1);
            }
        }



        // SRAM VERIFICATION

        private bool writeAndVerifySRAM()
        {
            // verifySRAM runs only after a successful write.
            bool status = writeSRAM();
            if (status)
            {
                status &= verifySRAM();
            }
            return status;
        }
        private bool writeSRAM()
        {
            String auxMessage = "::Writing SRAM .......... ";
            Console.Write(auxMessage);
            Globals.myLogger.AddInfo(Globals.sAppName + auxMessage, -1);
            // Uploads every collected SRAM word in one block write.
            bool status = Globals.pACCESS.writeBlock32(SRAM_firmware);
            if (status)
                Console.WriteLine("(Done)");
            else
                Console.WriteLine();

            return status;
        }
        /// <summary>
        /// Zeroes the RAM that the driver image occupied before user SRAM data is written. flaxMEM
        /// is replaced by the zeroed image, so a later setup must reload the driver from its file.
        /// </summary>
        private bool eraseFlaxSRAM()
        {
            clearFlaxMemoryImage();
            bool status = Globals.pACCESS.writeBlock32(flaxMEM);
            return status;
        }
        /// <summary>
        /// Reads SRAM back in bursts and counts each mismatching byte in SRAMDifferences. It
        /// returns false only if a block read fails; mismatches show up in checkDifferences
        /// instead.
        /// </summary>
        private bool verifySRAM()
        {

            Console.Write("::SRAM memory content verification ");
            uint verifyAddr;
            // Span used for the ten dots; it measures the distance from the first to the last
            // image address.
            uint totalBytes = SRAM_firmware.LastAddress() - SRAM_firmware.FirstAddress();
            ushort i = 0;
            bool cacheResult = true;

            SortedDictionary<uint, uint> finalDictionary = SRAM_firmware.getDictionary();
            verifyAddr = SRAM_firmware.FirstAddress();
            while (verifyAddr <= SRAM_firmware.LastAddress())
            {
                // Reserved addresses are stepped over one word at a time without any device read.
                if (isReservedAddress(verifyAddr))
                {
                    verifyAddr += _uiAddrStep;
                    continue;
                }
                else if (verifyAddr >= _uiFlashAddrStart && verifyAddr < _uiFlashAddrEnd)
                {
                    // Addresses in program flash are skipped by jumping to the first address after
                    // the flash end; if getNextWritableAddress gives 0, verifyAddr stays and the
                    // step below moves on one word.
                    uint nextAddress = getNextWritableAddress(_uiFlashAddrEnd);
                    verifyAddr = nextAddress == 0 ? verifyAddr : nextAddress;
                }
                else
                {
                    bool dataExists = false;
                    uint readData = SRAM_firmware.read32(verifyAddr, out dataExists);
                    if (dataExists)
                    {
                        // Starts at 1024 bytes and shrinks one word at a time until the address
                        // just past the burst is not reserved.
                        uint BURST_SIZE = 1024; // amount of bytes to be sent throguth cache

                        // shrink the burst so that it does not reach a reserved area
                        while (isReservedAddress(verifyAddr + BURST_SIZE))
                        {
                            BURST_SIZE -= _uiAddrStep;
                        }


                        byte[] read = new byte[BURST_SIZE];
                        ushort j = 0;
                        // Once a block read has failed, the next burst returns false instead of
                        // reading again.
                        if (cacheResult)
                            cacheResult &= Globals.pACCESS.readBlock(verifyAddr, read, BURST_SIZE);
                        else
                            return cacheResult;

                        uint burstEndAddr = verifyAddr;

                        // Compares each image word in the burst with 4 read bytes, lowest byte
                        // first; words missing from the image skip their 4 bytes. For example,
                        // 0x11223344 must read back as 44 33 22 11.
                        while (verifyAddr < burstEndAddr + BURST_SIZE)
                        {
                            dataExists = false;
                            readData = SRAM_firmware.read32(verifyAddr, out dataExists);
                            if (dataExists)
                            {
                                for (int k = 0; k < 4; k++)
                                {
                                    if (read[j++] != (readData & (0xFF << k * 8)) >> k * 8)
                                        SRAMDifferences++;
                                }
                            }
                            else
                                j += 4;
                            // draw dots as verification indicator
                            for (int k = i; k < ((verifyAddr - SRAM_firmware.FirstAddress()) * 10 / totalBytes) && i < 10; i++, k++)
                            {
                                Console.Write(".");
                            }
                            // Moves one word per compared word; after the burst verifyAddr is at
                            // burstEndAddr + BURST_SIZE.
                            verifyAddr += _uiAddrStep;
                        }
                        // Skips the step at the loop end, because the inner loop has already moved
                        // past the burst.
                        continue;
                    }
                }
                verifyAddr += _uiAddrStep;
            }
            // True unless a block read failed.
            return cacheResult;
        }
    }
}
