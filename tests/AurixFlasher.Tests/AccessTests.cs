/*
 * Runs the built flasher over the MCD and dummy access layers and with the legacy flash driver
 * (-fast off), then checks the exit code, the printed text, the XML log and, through a later
 * verify run, what the part holds.
 */
using System.IO;
using Xunit;

namespace AurixFlasher.Tests
{
    /// <summary>
    /// The MCD and dummy access layers, and the legacy flash driver (-fast off).
    /// </summary>
    public class AccessTests : Flasher
    {
        [Theory]
        [InlineData("MCD")]
        [InlineData("dummy")]
        public void DetectOnly_ReportsTheAurixFamily(string access)
        {
            var (code, output) = Run("-access", access, "-detect", "only", "-log", "logs/run.xml");

            Assert.Equal(0, code);
            Assert.Contains("Exit Status: pass", output);
            // MCD and dummy name the part AURIX, while the default DAS run in FlasherJobTests logs
            // TRICORE.
            Assert.Contains("Connected to DUT... [AURIX]", Read("logs/run.xml"));
        }

        [Fact]
        public void Dummy_Hex_EndsInNotSupported()
        {
            WriteApp(App);

            var (code, output) = Run("-access", "dummy", "-hex", App);

            // Over the dummy layer, programming is expected to stop with exit code 2.
            Assert.Equal(2, code);
            Assert.Contains("The connected device is not supported yet.", output);
        }

        [Theory]
        [InlineData("DAS")]
        [InlineData("MCD")]
        public void FastOff_ErasesAndProgramsTheImage(string access)
        {
            WriteApp(App);
            // Flash.hex holds the same words at the uncached 0xA0000000, so a clean verify against
            // App.hex at 0x80000000 shows both windows reach the same flash.
            WriteApp(In("Flash.hex"), 0xA000);

            var (code, output) = Run("-access", access, "-fast", "off", "-hex", In("Flash.hex"), "-log", "logs/run.xml");

            Assert.Equal(0, code);
            Assert.Contains("::Flash memory erase .......... .", output);
            Assert.Contains("Firmware OK", Read("logs/run.xml"));
            Assert.Contains(NoDifference, VerifyApp().output);
        }

        [Fact]
        public void FastOff_WordsOutsideTheFlash_AreWarnedOf()
        {
            WriteApp(App);

            var (code, _) = Run("-fast", "off", "-hex", App, "-log", "logs/run.xml");

            Assert.Equal(0, code);
            string log = Read("logs/run.xml");
            // 0x80004ffc is the image's last word, 0x80000000 + 4 × 5119; the run still exits 0
            // but logs no Firmware OK.
            Assert.Contains("outside the flash memory (0x80004ffc", log);
            Assert.DoesNotContain("Firmware OK", log);
        }

        [Fact]
        public void FastOff_Copy_DumpsWhatThePartHolds()
        {
            WriteApp(App);
            Assert.Equal(0, Run("-hex", App).code);

            Assert.Equal(0, Run("-fast", "off", "-copy", "on", "-dump", In("Flash.txt")).code);

            var lines = File.ReadAllLines(In("Flash.txt"));
            // the two flash banks of the TC27x, 4 MB
            Assert.Equal(0x100000, lines.Length);
            for (uint i = 0; i < AppWords; i++)
                Assert.Equal(string.Format("0x{0:X8}, 0x{1:X8}", 0xA0000000 + 4 * i, AppWord(i)), lines[i]);
            Assert.Equal("0xA0005000, 0x00000000", lines[AppWords]);
        }
    }
}
