/*
 * Keeps the image to write as a sparse map from aligned address to 32-bit word. The map is sorted,
 * so every pass over it runs in ascending address order. Writes merge unaligned data into
 * neighbouring aligned words, and reads return 0 for addresses never written. The same map drives
 * Dump to a text file, an additive checksum, Verify against device reads, and SimulateWrite
 * through an ACCESS object. Address format and alignment width come from Globals.mDUT, so
 * Globals_init must have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using AurixFlasher;
using LATTE;
using AurixFlasher.ACCESS;

namespace AurixFlasher.Helper
{
    [Serializable]
    public class MemoryImage
    {
        private SortedDictionary<UInt32, UInt32> _MEM = new SortedDictionary<UInt32, UInt32>();

        public UInt32 uiPC { get; set; }
        private UInt64 _uiCRC = 0;

        public MemoryImage()
        {

        }

        /// <summary>
        /// Keeps the caller's dictionary itself, not a copy, so later changes through either
        /// reference show in both.
        /// </summary>
        public MemoryImage(SortedDictionary<UInt32, UInt32> memory)
        {
            _MEM = memory;
        }

        /// <summary>
        /// Counts stored words, not bytes: 3 entries hold 12 bytes of image.
        /// </summary>
        public Int32 Size()
        {
            return _MEM.Count();
        }

        /// <summary>
        /// On an empty image First() throws and the catch returns "na"; otherwise it returns the
        /// lowest address, e.g. "0xA0000000" with format 0x{0:X8}.
        /// </summary>
        public string First()
        {
            try
            {
                return String.Format(Globals.mDUT.sAddrBusFormat, _MEM.First().Key);
            }
            catch
            {
                return "na";
            }
        }

        public UInt32 FirstAddress()
        {
            try
            {
                return _MEM.First().Key;
            }
            catch
            {
                // An empty image falls back to 0xA0000000, the same value Globals_init sets as
                // mDUT.sDefaultAddress.
                return 0xA0000000;
            }
        }

        public string Last()
        {
            try
            {
                return String.Format(Globals.mDUT.sAddrBusFormat, _MEM.Last().Key);
            }
            catch
            {
                return "na";
            }
        }

        public UInt32 LastAddress()
        {
            try
            {
                return _MEM.Last().Key;
            }
            catch
            {
                return 0xA0000000;
            }
        }

        /// <summary>
        /// Stores one word, and the offset within a bus word (OWA) decides how. With OWA 0 the word
        /// is added or replaces an existing one. With OWA above 0 the data is split across the
        /// aligned word below and the next one, but only if the word below already exists.
        /// Otherwise nothing is stored and true is still returned. False means the low part would
        /// overlap bits already set.
        /// </summary>
        public bool write32(UInt32 address, UInt32 data)
        {
            Int32 BYTE = (Int32) Globals.mDUT.uiBusWidth / 8;
            // With a 32-bit bus BYTE is 4, so 0xA0000006 gives OWA 2 and 0xA0000008 gives 0.
            Int32 OWA = (Int32) ((long)address % BYTE);

            // Detekcija greske ako je address 12-Byte -> ne postoji interni BYTE u ovom slucaju
            if (OWA < 0)
            {
                return false;
            }
            // Rezeguli se sporo u nenultim condicijama
            if (OWA == 0)
            {
                // adresa je adekvatno poravnata => upisujemo 32-bitnu rec            
                try
                {
                    // Add throws on a duplicate key and the catch then replaces the word, so the
                    // last write to an address wins.
                    _MEM.Add(address, data);
                }
                catch
                {
                    _MEM.Remove(address);
                    _MEM.Add(address, data);
                }
            }
            else
            {
                // Ukoliko 0x??34 postoji u .flax fajlu
                if(_MEM.ContainsKey(address - (UInt32)OWA)) 
                {
                    // 0x2000 0000 če postati 0x0000 2000
                    UInt32 LS_Data = data << (OWA * 8);
                    // 0x3456 7890 če postati 0x0000 3456 (ostali delovi 32-bitne reči se odsecaju
                    UInt32 MS_Data = data >> ((BYTE - OWA) * 8);

                    // Maskiranje sa neinicijalizovanim bitima
                    UInt32 mask = LS_Data & _MEM[(UInt32)(address - OWA)];

                    // Ako je rezultat nenulta, postoji kolizija i flax file nije dobro uradjen!
                    if (mask != 0x00000000)
                    {
                        // Overlap is judged by bits, not bytes: a byte already written as 0x00
                        // counts as free.
                        return false;
                    }
                    else
                    {
                        try
                        {
                            // Example: address 0xA0000002 with data 0x12345678, and 0x0000ABCD
                            // stored at 0xA0000000. LS_Data is 0x56780000 and its AND with
                            // 0x0000ABCD is 0, so the stored word becomes 0x5678ABCD. MS_Data
                            // 0x00001234 then goes to 0xA0000004.
                            _MEM[(UInt32)(address - OWA)] |= LS_Data;
                            // The high part replaces the whole next word rather than merging into
                            // it. If Add fails, the catch does the replacement, and the OR above
                            // has already been applied.
                            _MEM.Add(address + (UInt32)(BYTE-OWA), MS_Data);
                        }
                        catch
                        {
                            _MEM.Remove(address + (UInt32)(BYTE - OWA));
                            _MEM.Add(address + (UInt32)(BYTE - OWA), MS_Data);
                        }
                    }
                }
            }
            return true;
        }

        public bool write16(UInt32 address, UInt16 data)
        {
            // Zero-extends to 32 bits and stores through write32, so at an aligned address the
            // whole word is replaced and its upper 16 bits become 0.
            return write32(address, data);
        }

        public bool write8(UInt32 address, byte data)
        {
            // write8(0xA0000000, 0xAB) stores 0x000000AB, replacing all four bytes of that word.
            return write32(address, data);
        }

        public UInt32 read32(UInt32 address)
        {
            UInt32 temp = 0xEEEEEEEE;
            // TryGetValue sets temp to 0 on a miss, so the 0xEEEEEEEE start value is never
            // returned; absent addresses read as 0.
            if (_MEM.TryGetValue(address, out temp))
            {
                return temp;
            }
            else
            {
                return 0x00000000;
            }
        }

        public UInt32 read32(UInt32 address, out bool isOnHex)
        {
            UInt32 temp = 0xEEEEEEEE;
            // isOnHex lets callers tell a stored 0 from an address the image doesn't contain.
            isOnHex = _MEM.TryGetValue(address, out temp);
            if (isOnHex)
            {
                return temp;
            }
            else
            {
                return 0x00000000;
            }
        }

        public UInt16 read16(UInt32 address)
        {
            // Truncates the word stored at exactly this address; an unaligned address has no key
            // and reads 0.
            return (UInt16)read32(address);
        }

        public byte read8(UInt32 address)
        {
            return (byte)read32(address);
        }

        public void Dump(string sFilePath)
        {
            // Any existing file at the path is replaced.
            if (File.Exists(sFilePath))
            {
                File.Delete(sFilePath);
            }

            using (FileStream fs = File.Create(sFilePath))
            {
                string line = "";
                foreach (KeyValuePair<UInt32, UInt32> kvPair in _MEM)
                {
                    // One line per word in address order, e.g. "0xA0000000, 0x12345678", with both
                    // values formatted by sAddrBusFormat.
                    line = String.Format(Globals.mDUT.sAddrBusFormat, kvPair.Key) + ", " + String.Format(Globals.mDUT.sAddrBusFormat, kvPair.Value) + "\n";
                    AddText(fs, line);
                }
            }
        }

        public UInt64 CheckSum()
        {
            // Recomputed from zero on each call as a 64-bit sum of word values: 0xFFFFFFFF +
            // 0x00000001 gives 0x100000000, with no wrap at 32 bits.
            _uiCRC = 0;
            try
            {

                foreach (KeyValuePair<UInt32, UInt32> kvPair in _MEM)
                {
                    _uiCRC = _uiCRC + kvPair.Value;
                }
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
            }
            return _uiCRC;
        }

        public bool Verify(ACCESS.ACCESS pACCESS)
        {
            bool res = true;
            try
            {
                UInt32 uiRead = 0U;
                foreach (KeyValuePair<UInt32, UInt32> kvPair in _MEM)
                {
                    // Each stored address is read back from the device in ascending order.
                    // Mismatches are logged and checking continues, so one call reports every
                    // differing word.
                    uiRead = pACCESS.read32(kvPair.Key);
                    if (uiRead != kvPair.Value)
                    {
                        res = false;
                        Globals.myLogger.AddError("::VER @" + String.Format(Globals.mDUT.sAddrBusFormat, kvPair.Key) + "-" + String.Format(Globals.mDUT.sAddrBusFormat, kvPair.Value) + " != " + String.Format(Globals.mDUT.sAddrBusFormat, uiRead));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop; it is logged as an abort and the words left unchecked
                // make the result false.
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                res = false;
            }

            return res;
        }

        public bool SimulateWrite(ACCESS.ACCESS pACCESS)
        {
            bool res = true;
            try
            {
                foreach (KeyValuePair<UInt32, UInt32> kvPair in _MEM)
                {
                    // &= keeps writing after a failed word, so every word is attempted and the
                    // result is false if any write failed.
                    res &= pACCESS.write32(kvPair.Key, kvPair.Value);
                }
            }
            catch (Exception ex)
            {
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + ex.TargetSite.Name + "::Error: " + ex.Message);
                res = false;
            }
            if (!res) Globals.myLogger.AddError(":PRG Error in DummyAccess mode");
            return res;
        }

        public SortedDictionary<UInt32, UInt32> getDictionary()
        {
            // Returns the live map, not a copy, so changes made through it alter this image.
            return _MEM;
        }

        public void setDictionary(SortedDictionary<UInt32, UInt32> newDictionary)
        {
            _MEM = newDictionary;
        }

        static void AddText(FileStream fs, string value)
        {
            // GetBytes adds no byte-order mark, so the file is plain UTF-8 text.
            byte[] info = new UTF8Encoding(true).GetBytes(value);
            fs.Write(info, 0, info.Length);
        }
    }
}
