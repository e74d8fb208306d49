/*
 * Runs the flasher with its default options against the probe in stubs/ and checks exit codes,
 * printed lines, the XML log, the device image and dump files. A part starts blank, so tests that
 * expect content either program it first or count how far a blank part differs. Exit code 0 stands
 * for a pass, 1 for a failed verify, and 2 for a run stopped by bad input or an unsupported part.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace AurixFlasher.Tests
{
    /// <summary>
    /// The default jobs (-access DAS, -fast on) against the probe stand-in in stubs/.
    /// </summary>
    public class FlasherJobTests : Flasher
    {
        // bytes of the program image that differ from a blank (all zero) part
        static int AppNonZeroBytes => Enumerable.Range(0, (int)AppWords)
            .Sum(i => BitConverter.GetBytes(AppWord((uint)i)).Count(b => b != 0));

        /// <summary>
        /// AppWord(0) = 0x11110000 is stored as 00 00 11 11 and counts 2 bytes; AppWord(1) =
        /// 0x11110007 counts 3. Since 7 × 5119 stays below 0x10000, the two high bytes of every
        /// word are 0x11.
        /// </summary>
        [Fact]
        public void Help_PrintsTheOptionsAndExitsZero()
        {
            foreach (string option in new[] { "-help", "-h" })
            {
                // Both spellings must print the same help text and exit 0.
                var (code, output) = Run(option);
                Assert.Equal(0, code);
                Assert.Contains("AurixFlasher HELP:", output);
                Assert.Contains("-log [file.xml]", output);
            }
        }

        [Fact]
        public void DetectOnly_ConnectsAndWritesTheXmlLogWithItsStylesheet()
        {
            var (code, output) = Run("-detect", "only", "-log", "logs/run.xml");

            Assert.Equal(0, code);
            Assert.Contains("Exit Status: pass", output);
            var log = XDocument.Load(In("logs/run.xml"));
            // The log references its stylesheet through a processing instruction, and the run
            // copies Logger.xsl next to the log in logs/ so the link resolves there.
            Assert.Contains("href=\"Logger.xsl\"", log.Nodes().OfType<XProcessingInstruction>().Single().Data);
            Assert.Equal("AurixFlasher", (string)log.Root.Attribute("application"));
            Assert.Contains(log.Root.Elements("Entry"), e => e.Value == "Connected to DUT... [TRICORE]" && (string)e.Attribute("kind") == "Info");
            Assert.True(File.Exists(In("logs/Logger.xsl")));
            // Detect-only connects and logs, but never erases.
            Assert.DoesNotContain("Flash memory erase", output);
        }

        [Fact]
        public void Hex_ProgramsTheImageThatAVerifyRunThenFinds()
        {
            WriteApp(App);

            var (code, output) = Run("-hex", App);
            Assert.Equal(0, code);
            Assert.Contains("::Flash memory erase", output);
            Assert.Contains("Exit Status: pass", output);

            (code, output) = VerifyApp();
            Assert.Contains(NoDifference, output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void Verify_OnABlankPart_CountsTheDifferingBytesAndFails()
        {
            WriteApp(App);

            var (code, output) = Run("-prog", "off", "-ver", "on", "-hex", App, "-log", "logs/run.xml");

            // The erase stays on, and the part is blank, so every non-zero image byte is counted;
            // a failed verify exits 1.
            Assert.Contains("::Flash memory differences found: " + AppNonZeroBytes + " Bytes", output);
            Assert.Contains("::Flash memory content verification FAILED", Read("logs/run.xml"));
            Assert.Equal(1, code);
        }

        [Fact]
        public void Hex_WordOutsideEveryMemory_IsSkippedWithAWarning()
        {
            // The extra record sets the base to 0x90000000 and adds one word, bytes 01 02 03 04,
            // which reads as 0x4030201. It lies in no memory the flasher knows, so that word is
            // skipped and the rest of the image is still written.
            WriteApp(App, 0x8000, Record(4, 0, 0x90, 0x00), Record(0, 0, 1, 2, 3, 4));

            var (code, output) = Run("-hex", App, "-log", "logs/run.xml");

            Assert.Equal(0, code);
            Assert.Contains("trying to write on reserved memory addresses", output);
            Assert.Contains("reserved area (0x90000000: 0x4030201), skipped.", Read("logs/run.xml"));
            Assert.Contains(NoDifference, VerifyApp().output);
        }

        [Fact]
        public void Hex_LineWithAWrongChecksum_Fails()
        {
            string file = WriteApp(App);
            var lines = File.ReadAllLines(file);
            // lines[0] is the extended-address record, so lines[3] is the third data record; its
            // last two hex digits, the checksum, become 00.
            lines[3] = lines[3].Substring(0, lines[3].Length - 2) + "00";
            File.WriteAllLines(file, lines);

            var (code, output) = Run("-hex", App);

            Assert.Equal(2, code);
            Assert.Contains("Exit Status: fail", output);
            // The bad line stops the run before anything is programmed.
            Assert.DoesNotContain("::Flash memory program", output);
        }

        [Fact]
        public void Elf_ProgramsTheSameContentAsTheHexFile()
        {
            WriteApp(App);
            Assert.Equal(0, Run("objcopy", new[] { "-I", "ihex", "-O", "elf32-little", App, In("App.elf") }).code);
            using (var elf = File.OpenWrite(In("App.elf")))
            {
                // e_machine is a 16-bit field; in elf32-little its low byte sits at offset 18, and
                // the flasher rejects an ELF file without the TriCore machine value.
                elf.Position = 18;    // e_machine: TriCore
                elf.WriteByte(44);
            }

            var (code, output) = Run("-elf", In("App.elf"));
            Assert.Contains("::ELF file parsing .......... (Done)", output);
            Assert.Equal(0, code);

            Assert.Contains(NoDifference, VerifyApp().output);
        }

        [Fact]
        public void EraseAll_ErasesBeforeProgramming()
        {
            WriteApp(App);

            var (code, output) = Run("-erase", "all", "-hex", App, "-log", "logs/run.xml");

            Assert.Equal(0, code);
            Assert.Contains("::Flash memory erase", output);
            // The erase status logged by the probe for an erase-all run.
            Assert.Contains("Erase status: RES = 0x0 HS = 0xe", Read("logs/run.xml"));
        }

        [Theory]
        // a word at 0xA0000000, and the first word alone of the next logical sector, 0xA0004000
        [InlineData(new uint[] { 0xA0000000, 0xA0004000 }, new uint[] { 0xA0000000, 2, 0, 0 })]
        // the last logical sector of the first physical sector and the first of the next
        [InlineData(new uint[] { 0xA0070000, 0xA0080000 }, new uint[] { 0xA0070000, 1, 0xA0080000, 1, 0, 0 })]
        // no flash data: nothing to erase
        [InlineData(new uint[0], new uint[] { 0, 0 })]
        public void EraseOn_ErasesTheLogicalSectorsThatHoldData(uint[] words, uint[] table)
        {
            // Each word gets its own extended linear record for the upper 16 bits and a 4-byte
            // data record at the lower 16 bits. The file has no start address record.
            var lines = words.SelectMany(a => new[] { Record(4, 0, (byte)(a >> 24), (byte)(a >> 16)), Record(0, (ushort)a, 1, 2, 3, 4) });
            File.WriteAllLines(App, lines.Concat(new[] { Record(1, 0) }));

            Assert.Equal(0, Run("-hex", App).code);

            // the erase table the driver got at 0x70005000, in the part's memory as stubs/probe.c keeps it
            using (var image = new BinaryReader(File.OpenRead(In("device.img"))))
            {
                // The device image holds pages as a 4-byte page number, the address shifted right
                // by 12, followed by 4096 bytes. This loop skips pages until it reaches 0x70005;
                // it throws at the end of the file if that page is missing.
                while (image.ReadUInt32() != 0x70005000 >> 12)
                    image.ReadBytes(4096);
                // The table lists pairs of a start address and a count of logical sectors, ended
                // by 0, 0. Sectors in one physical sector are merged into one pair, so 0xA0000000
                // and 0xA0004000 give 2, while sectors across the 0xA0080000 boundary give two
                // pairs of 1.
                Assert.Equal(table, Enumerable.Range(0, table.Length).Select(_ => image.ReadUInt32()));
            }
        }

        [Fact]
        public void EraseOffAndProgOff_LeaveThePartAsItWas()
        {
            WriteApp(App);

            var (code, output) = Run("-erase", "off", "-prog", "off", "-hex", App);

            Assert.Equal(0, code);
            Assert.DoesNotContain("::Flash memory erase", output);
            Assert.DoesNotContain("::Flash memory program", output);
            // The part stays blank, so the verify run still counts every non-zero image byte.
            Assert.Contains("differences found: " + AppNonZeroBytes, VerifyApp().output);
        }

        [Fact]
        public void Background_FillsEveryUnusedFlashWord()
        {
            WriteApp(App);

            Assert.Equal(0, Run("-background", "7", "-hex", App).code);

            // The verify run gets the same -background value, because without it the filled words
            // would count as differences.
            var (code, output) = VerifyApp("-background", "7");
            Assert.Contains(NoDifference, output);
            Assert.Equal(0, code);

            // a last option without its value stops the run before it erases
            (code, output) = Run("-erase", "all", "-hex", App, "-background");
            Assert.DoesNotContain("::Flash memory erase", output);
            Assert.Equal(2, code);
        }

        [Fact]
        public void Dump_WritesTheImageAsAddressDataLines()
        {
            WriteApp(App);

            Assert.Equal(0, Run("-prog", "off", "-hex", App, "-dump", In("Image.txt")).code);

            Assert.Contains(In("Image.txt"), Directory.GetFiles(Folder));
            var lines = File.ReadAllLines(In("Image.txt"));
            Assert.Equal((int)AppWords, lines.Length);
            // Only the image's own words are dumped: its 0x80000000 addresses appear at
            // 0xA0000000, one line per word.
            Assert.Equal("0xA0000000, 0x11110000", lines[0]);
            Assert.Equal(string.Format("0xA0004FFC, 0x{0:X8}", AppWord(AppWords - 1)), lines.Last());
        }

        [Fact]
        public void Gui_OpensTheProgressWindowAndEndsByItself()
        {
            WriteApp(App);

            // xvfb-run -a gives the window a virtual X display. The run must close on its own, or
            // the test never returns.
            var (code, output) = Run("xvfb-run", new[] { "-a", "mono", Exe, "-gui", "on", "-hex", App, "-ver", "on" });

            Assert.Contains(NoDifference, output);
            Assert.Contains("Exit Status: pass", output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void SramData_IsWrittenAndVerifiedAfterFlashing()
        {
            // Three words, 1, 2 and 3, at 0x70010000 land in SRAM, outside the flash.
            WriteApp(App, 0x8000, Record(4, 0, 0x70, 0x01), Record(0, 0, 1, 0, 0, 0, 2, 0, 0, 0, 3, 0, 0, 0));

            var (code, output) = Run("-hex", App, "-ver", "on");

            Assert.Contains("::Writing SRAM .......... (Done)", output);
            // The flash verify line is expected right before the SRAM one, split by a single "\n".
            Assert.Contains(NoDifference + "\n::SRAM memory differences found: 0 Bytes", output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void SramVerify_ChecksEveryWordOfABlankPart()
        {
            // 1040 bytes of 0x11: one 1024-byte read-back burst and the four words after it
            var sram = Enumerable.Range(0, 65).Select(i => Record(0, i * 16, Enumerable.Repeat((byte)0x11, 16).ToArray()));
            WriteApp(App, 0x8000, new[] { Record(4, 0, 0x70, 0x01) }.Concat(sram).ToArray());

            // The part is blank and is never programmed, so all 1040 SRAM bytes differ, along with
            // the flash, and the run exits 1.
            var (code, output) = VerifyApp();

            Assert.Contains("::SRAM memory differences found: 1040 Bytes", output);
            Assert.Equal(1, code);
        }
    }
}
