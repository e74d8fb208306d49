/*
 * Calls IntelHexSupport.OpenFileHex in process on small files built from Record and checks the
 * words, the start address and the logged aborts it produces. It reads static state, the logger
 * and the flash window, so the constructor sets that state again for each test.
 */
using System.IO;
using AurixFlasher.Helper;
using Xunit;

namespace AurixFlasher.Tests
{
    public class IntelHexTests : Flasher
    {
        public IntelHexTests()
        {
            Globals.Globals_init();
            Globals.myLogger.Init();
            // the cached flash window that AurixFAMOS takes from devices.json
            IntelHexSupport.uiFlashStartAddr = 0x80000000;
            IntelHexSupport.uiFlashEndAddr = 0x80400000;
            IntelHexSupport.uiFlashOffset = 0x20000000;
        }

        string Write(params string[] lines)
        {
            // A random name gives each call a new file in the test's folder.
            string file = In(Path.GetRandomFileName() + ".hex");
            File.WriteAllLines(file, lines);
            return file;
        }

        [Fact]
        public void OpenFileHex_PacksRecordsIntoWordsAtTheExtendedAddress()
        {
            var image = new MemoryImage();

            bool ok = IntelHexSupport.OpenFileHex(Write(
                Record(4, 0, 0x80, 0x01),
                Record(0, 0x0010, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66),
                Record(4, 0, 0x70, 0x00),
                Record(0, 0x0100, 0x01, 0x02, 0x03, 0x04),
                Record(2, 0, 0x10, 0x00),
                Record(0, 0x0004, 0x05, 0x06, 0x07, 0x08),
                Record(5, 0, 0x80, 0x01, 0x00, 0x20),
                Record(1, 0)), image);

            Assert.True(ok);
            Assert.Equal(4, image.Size());
            // With base 0x80010000, bytes 11 to 66 at 0x10 fill the word at 0x80010010, stored at
            // 0xA0010010. The two bytes left over go into the next word, padded with zero.
            Assert.Equal(0x44332211u, image.read32(0xA0010010));
            Assert.Equal(0x00006655u, image.read32(0xA0010014));
            // 0x70000100 lies outside the flash window, so it keeps its address.
            Assert.Equal(0x04030201u, image.read32(0x70000100));
            // A type 2 record shifts 0x1000 left by 4, so the base is 0x10000, and the data lands
            // at 0x00010004.
            Assert.Equal(0x08070605u, image.read32(0x00010004));
            // The start address 0x80010020 is moved by the same offset.
            Assert.Equal(0xA0010020u, image.uiPC);
            Assert.False(Globals.myLogger.IsAbort());
        }

        [Fact]
        public void OpenFileHex_WrongChecksumOrMalformedLine_ReturnsFalseAndLogsAnAbort()
        {
            string good = Record(0, 0, 0x11, 0x22, 0x33, 0x44);
            // The good record's checksum is 0x52, so 00 is wrong. The second line loses its
            // leading colon, and the third has fewer than the 11 characters a record needs.
            foreach (string bad in new[] { good.Substring(0, good.Length - 2) + "00", good.Substring(1), ":0400" })
            {
                // The logger is reset for each line, so IsAbort sees only this file's entries.
                Globals.myLogger.Init();
                Assert.False(IntelHexSupport.OpenFileHex(Write(Record(4, 0, 0x80, 0x00), bad, Record(1, 0)), new MemoryImage()));
                Assert.True(Globals.myLogger.IsAbort());
            }
        }
    }
}
