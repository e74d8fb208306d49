/*
 * Parses an Intel HEX file record by record into a MemoryImage. The extended address comes from
 * address records, and each data record is packed into bus-width words before it is stored.
 * Addresses inside the configured flash window are stored with the flash offset ORed in, and the
 * start-address record sets the image's program counter the same way. The three static window
 * properties and Globals.mDUT must be set before OpenFileHex runs, since every stored address and
 * word size depends on them.
 */
using System;
using System.IO;
using AurixFlasher.Helper;
namespace AurixFlasher
{
    class IntelHexSupport
    {
        // Open FILE & Copy into PC
        public static uint uiFlashOffset { get; set; } // Aurix Flash Offset
        /// <summary>
        /// The window is start-inclusive and end-exclusive: an address A is remapped only when
        /// uiFlashStartAddr &lt;= A &lt; uiFlashEndAddr, and the remap is an OR with uiFlashOffset,
        /// so bits already set in A stay set.
        /// </summary>
        public static uint uiFlashStartAddr { get; set; } // Aurix Flash Start Addr
        public static uint uiFlashEndAddr { get; set; } // Aurix Flash End Addr
        /// <summary>
        /// Returns false if the file cannot be opened, parsing throws or a word collides with data
        /// already stored, which also ends the loop; otherwise true.
        /// </summary>
        public static bool OpenFileHex(string sFilePath, MemoryImage pMEM)
        {
            bool bResult = true;
            IntelHex Hex;
            StreamReader bFile = null;
            try
            {
                bFile = new StreamReader(sFilePath);
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::"
                                          + e.TargetSite.Name + "::"
                                          + "Error opening file: "
                                          + e.Message, -1);
                return false;
            }
            uint uiExtAddress, offsetAddr;
            uint uiIndex;
            ushort sWord;
            uint uiWord;
            uint uiWordIndex;
            IntelHexStructure retVal;
            try
            {
                uiExtAddress = 0;
                offsetAddr = 0;
                uiIndex = 0;
                Hex = new IntelHex();
                while (bResult)
                {
                    retVal = Hex.Read(bFile);
                    if (retVal == null)
                    {                        
                        break; // end of HEX FILE
                    }
                    switch (Hex.irec.type)
                    {
                        case (byte)RecType.rExtSegment:
                        case (byte)RecType.rExtLinear:
                            {
                                // An extended linear record's two data bytes are the upper 16
                                // address bits, e.g. bytes 0x80,0x01 give 0x80010000; an extended
                                // segment record's are a segment, 4 bits up: 0x10,0x00 give 0x10000.
                                // Later data records add their own 16-bit address to this base.
                                uiExtAddress = (((uint)Hex.irec.data[0] << 8) + Hex.irec.data[1]) << (Hex.irec.type == (byte)RecType.rExtSegment ? 4 : 16);
                                offsetAddr = uiExtAddress;
                                break;
                            }
                        case (byte)RecType.rStartLinear:
                            {
                                // The four data bytes are read big-endian, e.g.
                                // 0xA0,0x00,0x00,0x20 give 0xA0000020, before the same
                                // flash-window remap as data.
                                uiIndex = (uint)((Hex.irec.data[0] << 24) | (Hex.irec.data[1] << 16) | (Hex.irec.data[2] << 8) | (Hex.irec.data[3]));
                                if (uiIndex >= uiFlashStartAddr && uiIndex < uiFlashEndAddr)
                                {
                                    pMEM.uiPC = uiIndex | uiFlashOffset;
                                }
                                else
                                {
                                    pMEM.uiPC = uiIndex;
                                }
                                break;
                            }
                        case (byte)RecType.rData:
                            {
                                {
                                    offsetAddr = uiExtAddress + Hex.irec.address;
                                    sWord = 0; uiWord = 0;
                                    // Walks the record in chunks of uiBusWidth/8 bytes; with a
                                    // 32-bit bus a 16-byte record yields four words.
                                    for (uiWordIndex = 0; uiWordIndex < Hex.irec.dataLen; uiWordIndex += (Globals.mDUT.uiBusWidth / 8))
                                    {
                                        uiWord = 0;
                                        // this is to manipulate each internal 32bit word
                                        for (sWord = 0; sWord < (Globals.mDUT.uiBusWidth / 8) 
                                                        && (uiWordIndex + sWord) < Hex.irec.dataLen; sWord++)
                                        {
                                            // Packs little-endian: byte k lands at bit 8*k, so
                                            // bytes 11 22 33 44 give 0x44332211. A short final
                                            // chunk leaves its upper bytes zero.
                                            uiWord += ((uint)Hex.irec.data[uiWordIndex + sWord] << 8 * sWord);
                                        }
                                        if (offsetAddr >= uiFlashStartAddr && offsetAddr < uiFlashEndAddr)
                                        {
                                            bResult &= pMEM.write32(offsetAddr | uiFlashOffset, uiWord);
                                        }
                                        else
                                        {
                                            bResult &= pMEM.write32(offsetAddr, uiWord);
                                        }

                                        // The address advances by uiAddrStep per word rather than
                                        // by bytes consumed, so the step must match the bus width
                                        // for contiguous output.
                                        offsetAddr += Globals.mDUT.uiAddrStep;
                                    }
                                }
                                break;
                            }
                        default:
                            break;
                    }

                }

                // Size() is multiplied by four to give the logged byte count.
                Globals.myLogger.AddInfo("::HEX file size = " + (pMEM.Size() << 2) + "[Bytes]", -1);
                Globals.myLogger.AddInfo("::HEX file Min Address = " + pMEM.First(), -1);
                Globals.myLogger.AddInfo("::HEX file Max Address = " + pMEM.Last(), -1);
                bFile.Close();
                return bResult;
            }
            catch (Exception e)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::"
                                          + e.TargetSite.Name + "::"
                                          + "Error: " + e.Message, -1);
                bFile.Close();
                return false;
            }
        }
    }
}
