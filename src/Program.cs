/*
 * Runs a command-line tool that connects to a target device through an access layer and then,
 * depending on options, copies, erases, programs and verifies its flash from an Intel HEX or ELF
 * image, ending with an exit code. Main turns recognised options into Globals flags and queues
 * every other option with its parameter in Globals.cArgv. That queue is read twice: once to build
 * the access-layer parameter string, and again by ManageCommandLine, which loads images into
 * Globals.mMEM or dumps it. One bRet flag is passed through the stages so that most of them are
 * skipped after a failure. Logger abort and error state, together with bRet, decide the exit code,
 * and an XML log is written at the end if one was requested.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;

namespace AurixFlasher
{
    class Program
    {
        static int Main(string[] args)
        {
            // Carries success from stage to stage; once false, the stages guarded by it are
            // skipped, but execution still reaches the exit-code logic at the end.
            bool bRet = true;
            string ss = "";
            bool isLogFileSpecified = false;
            string XMLlogFile = "";
            // Started before any parsing, so the reported overall time covers the whole run,
            // connection and flashing included.
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // INITIALIZING

                Globals.Globals_init();

                // The version is printed to the console before the logger is initialised and is
                // logged only after Init has run.
                System.Console.WriteLine(Globals.sVer);
                Globals.myLogger.Init();
                Globals.myLogger.AddInfo(Globals.sVer);

                // Parsing Command Line

                if (args.Length >= 1)   // The application may have command line parameters
                {
                    // Any exception while parsing is logged as an abort and clears bRet. Examples
                    // are an option given as the last argument, which makes args[i + 1] go out of
                    // range, or a non-numeric -background value. The connection and every later
                    // stage guarded by bRet are then skipped.
                    try
                    {
                        // Collects one echo line per option so the full option list can be printed
                        // and logged once parsing has finished.
                        string saArgsCmdLine = "";
                        for (int i = 0; i < args.Length; i++)
                        {
                            // Only tokens starting with "-" are options. Each option reads its
                            // value from the next token, and the loop then reaches that token and
                            // ignores it because it has no dash. For example, "-erase all" is
                            // handled at i = 0 with "all", and i = 1 is skipped.
                            if (args[i].StartsWith("-"))
                            {
                                // Option names are matched in lower case, so "-HEX" equals "-hex".
                                // Values in the nested switches are also lower-cased, while the
                                // default case keeps the parameter's original case so file paths
                                // stay intact.
                                switch (args[i].ToLower())
                                {
                                    // Help prints and returns 0 at once, so the summary, the
                                    // exit-status line and any log file are skipped. The -hex,
                                    // -elf and -log entries listed here reach the default case or
                                    // the -log case below.
                                    case "-help":
                                    case "-h":
                                        System.Console.WriteLine(Globals.sAppName + " HELP:");
                                        System.Console.WriteLine("    help options:");
                                        System.Console.WriteLine("     -detect[/-d]      -> to connect and detect AURIX device");
                                        System.Console.WriteLine("         -only to connect and detect AURIX device, no other Flasher operation");
                                        System.Console.WriteLine("         -on   to connect, detect and flash (default)");
                                        System.Console.WriteLine("     -hex [file]       -> to specify Flash memory programming content by selecting an INTEL_HEX");
                                        System.Console.WriteLine("     -elf [file]       -> to specify Flash memory programming content by selecting a .elf file");
                                        System.Console.WriteLine("     -erase[/-e]       -> to specify Flash memory erasing options");
                                        System.Console.WriteLine("         -on  to erase only the used Flash memory (default)");
                                        System.Console.WriteLine("         -all to erase all Flash Memory before to the Flash operation");
                                        System.Console.WriteLine("         -off to disable erase operation");
                                        System.Console.WriteLine("     -ver[/-v]         -> to specify Flash memory post verification options");
                                        System.Console.WriteLine("         -on  to enable Flash memory verify operation");
                                        System.Console.WriteLine("         -off to disable Flash memory verify operation (default)");
                                        System.Console.WriteLine("     -log [file.xml]   -> to store tool debug log file into given XML file");
                                        System.Console.WriteLine("\n");
                                        return 0;

                                    case "-detect":
                                    case "-d":
                                        // A value other than "only" or "on" leaves every flag
                                        // unchanged. Options apply from left to right, so a later
                                        // -erase or -ver can set its flag again after "only".
                                        // Those stages still do not run, because the connect-only
                                        // check skips them all.
                                        switch (args[i + 1].ToLower())
                                        {
                                            case "only":
                                                Globals.bConnectOnly = true;
                                                Globals.bVerify = false;
                                                Globals.bFlashIt = false;
                                                Globals.bEraseAll = false;
                                                Globals.bEraseOnlyUsed = false;
                                                Globals.bCopy = false;
                                                break;
                                            case "on":
                                                Globals.bConnectOnly = false;
                                                break;
                                        }
                                        break;

                                    case "-fast":
                                    case "-f":
                                        switch (args[i + 1].ToLower())
                                        {
                                            case "on":
                                                Globals.bFast = true;
                                                break;
                                            case "off":
                                                Globals.bFast = false;
                                                break;
                                        }
                                        break;

                                    case "-erase":
                                    case "-e":
                                        // Keeps the two erase flags mutually exclusive: "all"
                                        // erases everything, "on" erases only used sectors, and
                                        // "off" erases nothing.
                                        switch (args[i + 1].ToLower())
                                        {
                                            case "all":
                                                Globals.bEraseAll = true;
                                                Globals.bEraseOnlyUsed = false;
                                                break;
                                            case "off":
                                                Globals.bEraseAll = false;
                                                Globals.bEraseOnlyUsed = false;
                                                break;
                                            case "on":
                                                Globals.bEraseAll = false;
                                                Globals.bEraseOnlyUsed = true;
                                                break;
                                        }
                                        break;
                                    case "-prog":
                                    case "-p":
                                        switch (args[i + 1].ToLower())
                                        {
                                            case "on":
                                                Globals.bFlashIt = true;
                                                break;

                                            case "off":
                                                Globals.bFlashIt = false;
                                                break;
                                        }
                                        break;

                                    case "-ver":
                                    case "-v":
                                        switch (args[i + 1].ToLower())
                                        {
                                            case "on":
                                                Globals.bVerify = true;
                                                break;

                                            case "off":
                                                Globals.bVerify = false;
                                                break;
                                        }
                                        break;

                                    case "-copy":
                                    case "-c":
                                        // Copy mode clears the verify, program and erase flags.
                                        // Because options apply in order, any of these options
                                        // given after "-copy on" turns its stage back on.
                                        switch (args[i + 1].ToLower())
                                        {
                                            case "on":
                                                Globals.bCopy = true;
                                                Globals.bVerify = false;
                                                Globals.bFlashIt = false;
                                                Globals.bEraseAll = false;
                                                Globals.bEraseOnlyUsed = false;
                                                break;

                                            case "off":
                                                Globals.bCopy = false;
                                                break;
                                        }
                                        break;

                                    case "-access":
                                    case "-a":
                                        // Any value containing the lower-case text "dummy" selects
                                        // "DummyAccess". The argument is rewritten so the echo
                                        // line below shows the normalised type name.
                                        if(args[i + 1].Contains("dummy")) // dummy of dummyaccess
                                        {
                                            Globals.mACCESS.sType = "DummyAccess";
                                            args[i + 1] = Globals.mACCESS.sType; // override the value from command line to always log the accesss type
                                        }
                                        else
                                            Globals.mACCESS.sType = args[i + 1];
                                        break;
                                    // The path is stored exactly as given and used only at the end
                                    // of the run, when the XML log is written.
                                    case "-log":
                                        isLogFileSpecified = true;
                                        XMLlogFile = args[i + 1];
                                        break;

                                    case "-gui":
                                        switch (args[i + 1].ToLower())
                                        {
                                            case "on":
                                                Globals.bEnableGUI = true;
                                                break;

                                            case "off":
                                                Globals.bEnableGUI = false;
                                                break;
                                        }
                                        break;

                                    // The value must parse as an unsigned decimal number.
                                    // Otherwise uint.Parse throws into the parsing catch. The flag
                                    // later makes image loading call addBackgroundToFirmware.
                                    case "-background":
                                        Globals.bBackground = true;
                                        Globals.uiBackgroundValue = uint.Parse(args[i + 1].ToLower());
                                        break;

                                    default:
                                        // Every other option is queued for later processing with a
                                        // lower-cased name and an unchanged parameter. This covers
                                        // -hex, -elf, -dump and the access options such as -ip and
                                        // -freq.
                                        Globals.cArgv.Add(new ARGV() { Option = args[i].ToLower(), Parameter = args[i + 1] });
                                        break;
                                }

                                // Produces lines such as "Arg[0-1] = [-erase all]", with the
                                // option shown as typed and the value lower-cased. Tokens without
                                // a dash add nothing here.
                                saArgsCmdLine += "    Arg[" + i + "-" + (i + 1) + "] = [" + args[i] + " " + args[i + 1].ToLower() + "]\n";
                            }
                        }
                        System.Console.WriteLine("Given Command Lines Parameters: ");
                        Globals.myLogger.AddInfo(Globals.sAppName + " Given Command Lines Parameters <<\n" + saArgsCmdLine + "\n>>");
                        System.Console.Write(saArgsCmdLine);
                    }
                    catch (Exception e)
                    {
                        Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::Error: " + e.Message);
                        bRet = false;
                    }
                }

                // Computing the argument parameters for the ACCESS layer

                Globals.sAccessParams = "";
                // we check if the command line overrides the default config.ini
                bool isCommandLineOverridingConfigIni = false;
                // The access options are joined as "option=value " pieces, for example "-freq=1000
                // ". Giving any one of them suppresses every default from the access and DUT
                // settings. Passing only -freq therefore also drops the default -ip, -server and
                // -id.
                foreach (ARGV a in Globals.cArgv)
                {
                    switch (a.Option)
                    {
                        case "-ip":
                        case "-id":
                        case "-server":
                        case "-cb":
                        case "-dut":
                        case "-freq":
                            Globals.sAccessParams += a.Option + "=" + a.Parameter + " ";
                            isCommandLineOverridingConfigIni = true;
                            break;
                    }
                }
                if (isCommandLineOverridingConfigIni == false)
                {
                    // Fallback used only when no access option was given on the command line. The
                    // DAS port number is passed as the -id value.
                    Globals.sAccessParams += "-ip=" + Globals.mACCESS.sServerIP
                                   + " -server=" + Globals.mACCESS.sServer
                                   + " -id=" + Globals.mDUT.uiDASPortNumber;

                }

                // FORM INITIALIZATION

                if (Globals.bEnableGUI) Globals.InitForm();

                // CONNECT TO THE TARGET

                ss = "Connecting to " + Globals.mACCESS.sType + "...";
                Globals.myLogger.AddInfo(ss);

                // The temporary instance exists to call Create, which returns the object chosen by
                // the access type name. That returned object is the one used from here on.
                Globals.pACCESS = new AurixFlasher.ACCESS.ACCESS();
                Globals.pACCESS.SetVerbose(0);
                Globals.pACCESS = Globals.pACCESS.Create(Globals.mACCESS.sType);
                // Because of the short-circuit &&, Initialize is not called at all when parsing
                // has already failed.
                bRet = bRet && Globals.pACCESS.Initialize(Globals.sAccessParams);

                // Family and chip ID are read only after a successful initialisation. Flash model
                // creation below depends on both values.
                if (bRet)
                {
                    Globals.mDUT.sProductFamily = Globals.pACCESS.GetDUTFamily();
                    Globals.mDUT.uiCHIP_ID = Globals.pACCESS.GetCHIP_ID();

                    ss = "Connected to DUT... [" + Globals.mDUT.sProductFamily + "]";
                    Globals.myLogger.AddInfo(ss);
                }

                // In connect-only mode, everything from flash model creation to verification is
                // skipped. Only log file generation remains.
                if (!Globals.bConnectOnly)
                {
                    // FLASH INITIALIZATION (after the connection has been done to get the product family info)

                    if (bRet)
                    {
                        ss = "::Creating Flash Memory Model for " + Globals.mDUT.sProductFamily + ": ";
                        System.Console.Write(ss);
                        Globals.myLogger.AddInfo(ss);
    
                        Globals.pFLASH = new AurixFlasher.FLASH.Flash();
                        // Uses the same factory pattern as the access layer: the product family
                        // selects the flash model, which is then initialised with the chip ID.
                        Globals.pFLASH = Globals.pFLASH.Create(Globals.mDUT.sProductFamily);
                        bRet = bRet && Globals.pFLASH.Initialize(Globals.mDUT.uiCHIP_ID);
                    
                    }

                    // FLASH COPY

                    if (bRet && Globals.bCopy)
                    {
                        ss = "::Flash memory copy ";
                        System.Console.Write(ss);
                        Globals.myLogger.AddInfo(ss);
                        bRet = bRet && Globals.pFLASH.Copy(Globals.mMEM);
                        ss = "::Flash memory copy executed";
                        System.Console.WriteLine(ss);
                        Globals.myLogger.AddInfo(ss);
                    }

                    // COMMAND LINE MANAGEMENT

                    bRet &= ManageCommandLine(bRet);

                    // CHECKING HEX PROGRAMM at anonymous addresses

                    if (bRet)
                    {
                        ss = "::Checking address map .......... ";
                        System.Console.Write(ss);
                        Globals.myLogger.AddInfo(ss);
                        // A false result only suppresses the "(Done)" and "Firmware OK" messages.
                        // bRet is not changed, so erasing and programming still go ahead.
                        if (Globals.pFLASH.checkHexProgram(Globals.mMEM))
                        {
                            ss = "Firmware OK";
                            System.Console.WriteLine("(Done)");
                            Globals.myLogger.AddInfo(ss);
                        }
                    }

                    if (bRet)
                    {
                        // If both erase flags were set, erase-all would win, but parsing keeps
                        // them exclusive. "(Done)" is printed even when the erase returned false.
                        // The false bRet then blocks programming.
                        if (Globals.bEraseAll || Globals.bEraseOnlyUsed)
                        {
                            ss = "::Flash memory erase .......... ";
                            System.Console.Write(ss);
                            Globals.myLogger.AddInfo(ss);
                            if (Globals.bEraseAll)
                            {
                                bRet = bRet && Globals.pFLASH.EraseALL();
                            }
                            else if (Globals.bEraseOnlyUsed)
                            {
                                bRet = bRet && Globals.pFLASH.EraseOnlyNeededLogicalSectors(Globals.mMEM);
                            }
                            ss = "::Flash memory erase executed";
                            System.Console.WriteLine("(Done)");
                            Globals.myLogger.AddInfo(ss);
                        }

                    }

                    // Programming also needs a non-empty image. With no -hex or -elf loaded,
                    // Size() is 0 and the step is skipped without a message.
                    if (bRet && Globals.bFlashIt && Globals.mMEM.Size() > 0)
                    {
                        ss = "::Flash memory program ";
                        System.Console.Write(ss);
                        Globals.myLogger.AddInfo(ss);

                        bRet = bRet && Globals.pFLASH.FlashIt(Globals.mMEM);

                        ss = "::Flash memory program executed";
                        // On failure the " (Done)" text is not printed, and the console line
                        // started above stays open.
                        if (bRet)
                        {
                            System.Console.WriteLine(" (Done)");
                            Globals.myLogger.AddInfo(ss);
                        }
                    }

                    if (bRet && Globals.bVerify)
                    {
                        ss = "::Flash memory content verification ";
                        System.Console.Write(ss);
                        Globals.myLogger.AddInfo(ss);
                        // A plain assignment is used here, which is equivalent to && because bRet
                        // is already true inside this block.
                        bRet = Globals.pFLASH.Verify(Globals.mMEM);

                        ss = "::Memory content verification executed";

                        if (bRet)
                        {
                            System.Console.WriteLine(" (Done)");
                            Globals.myLogger.AddInfo(ss);
                        }

                        // Combined with the verify result, so PASS requires both to succeed. A
                        // FAILED result is logged as an error, which makes the exit code 1.
                        bRet &= Globals.pFLASH.checkDifferences();
                        if (bRet)
                        {
                            ss = "::Flash memory content verification PASS";
                            Globals.myLogger.AddInfo(ss);
                        }
                        else
                        {
                            ss = "::Flash memory content verification FAILED";
                            Globals.myLogger.AddError(ss);
                        }
                    }

                }
                // Runs whatever mode was chosen and whatever the outcome of the earlier stages, as
                // long as no exception has jumped to the outer catch.
                if (isLogFileSpecified)
                {
                    System.Console.Write("::Generating the log file: " + XMLlogFile + " .......... ");

                    // For a bare file name such as "run.xml" the directory is empty, so no folder
                    // is created and no stylesheet is copied. For "logs\run.xml", the "logs"
                    // folder is created if it is missing.
                    string path = System.IO.Path.GetDirectoryName(XMLlogFile);
                    if (path != "")
                    {
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                    }

                    // Written after all stages, so the XML holds every entry logged during the run
                    // up to this point.
                    Globals.myLogger.ToXml(XMLlogFile);

                    // Copy the xsl file next to the generated log if it is not there yet
                    if (path != "")
                        if (!File.Exists(path + "\\Logger.xsl"))
                        {
                            // Copied only if no stylesheet exists yet. Because existence is
                            // checked first, the overwrite flag never replaces an existing file.
                            File.Copy(Globals.sAppPath + "Logger.xsl", path + "\\Logger.xsl", true);
                        }

                    System.Console.WriteLine("(Done)");
                }
            }
            catch (Exception e)
            {
                // Any unhandled exception is logged as an abort, which yields exit code 2 even if
                // bRet is still true.
                Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::Error: " + e.Message);
                System.Console.WriteLine(" ::Error: " + Globals.sAppName + "::" + e.TargetSite.Name + "::Error: " + e.Message);
            }

            // DISPLAY RESULTS

            int ret = 0;
            // Exit codes: 2 for an abort, 1 for a logged error or a false bRet, and 0 otherwise.
            // Abort is checked first, so it takes precedence.
            if (Globals.myLogger.IsAbort())
            {
                ret = 2;
            }
            else
                if (Globals.myLogger.IsError())
                {
                    ret = 1;
                }
                else
                    if (bRet == false)
                        ret = 1;

            // SUMMARY

            stopWatch.Stop();
            Console.WriteLine("Overall time: " + stopWatch.ElapsedMilliseconds + " ms");
            // Any non-zero exit code is reported as "fail", with no distinction between 1 and 2.
            Console.WriteLine(Globals.sAppName + " Exit Status: " + (ret == 0 ? "pass" : "fail"));

            // A GUI thread that exists and is still running is aborted before Main returns its
            // code.
            if (Globals.GUIThread != null)
            {
                if (Globals.GUIThread.IsAlive)
                {
                    Globals.GUIThread.Abort();
                }
            }
            return ret;
        }

        /// <summary>
        /// Processes the queued options in command-line order, so "-dump x -hex y" dumps mMEM
        /// before the HEX content is loaded. It receives the current success flag and returns it,
        /// updated with its own failures.
        /// </summary>
        static bool ManageCommandLine(bool bRet)
        {

            foreach (ARGV a in Globals.cArgv)
            {
                switch (a.Option)
                {
                    case "-hex":
                        try
                        {
                            // The extension check is a case-insensitive suffix match on "hex". A
                            // parameter with any other ending is skipped with no message and no
                            // error.
                            if ((bRet) && (a.Parameter.ToLower().EndsWith("hex")))
                            {
                                string ss = "";

                                ss = "::HEX file parsing .......... ";
                                System.Console.Write(ss);
                                Globals.myLogger.AddInfo(ss);

                                // CheckSum runs even when OpenFileHex returned false, and the
                                // background fill is added after the checksum has been computed.
                                bRet = bRet && IntelHexSupport.OpenFileHex(a.Parameter, Globals.mMEM);

                                Globals.mMEM.CheckSum();

                                if (Globals.bBackground)
                                {
                                    Globals.pFLASH.addBackgroundToFirmware(Globals.mMEM);
                                }
                                ss = "::HEX file parsing executed";
                                System.Console.WriteLine("(Done)");
                                Globals.myLogger.AddInfo(ss);
                            }
                        }
                        catch (Exception)
                        {
                            // Any exception is logged as an error naming the file and clears bRet.
                            // The logged error alone is enough to make the exit code 1.
                            Globals.myLogger.AddError("HEX Parse::Error [" + a.Parameter + "]");

                            bRet = false;
                        }

                        break;

                    case "-elf":
                        try
                        {
                            if ((bRet) && (a.Parameter.ToLower().EndsWith("elf")))
                            {
                                string ss = "";

                                ss = "::ELF file parsing .......... ";
                                System.Console.Write(ss);
                                Globals.myLogger.AddInfo(ss);

                                Process firmwareConvert;
                                // The ELF file is converted to Intel HEX by the external
                                // tricore-objcopy with "-O ihex", written to a fixed temporary
                                // file name that each run reuses. The converter's exit code is not
                                // checked. Success depends only on OpenFileHex reading the
                                // temporary file.
                                string fwTempFile = Path.GetTempPath() + "temporaryHexFile.hex";
                                string FWConvertArgs = "\"" + a.Parameter + "\" -O ihex \"" + fwTempFile + "\"";
                                firmwareConvert = Process.Start("tricore-objcopy.exe", FWConvertArgs);
                                firmwareConvert.WaitForExit();

                                bRet = bRet && IntelHexSupport.OpenFileHex(fwTempFile, Globals.mMEM);

                                Globals.mMEM.CheckSum();

                                if (Globals.bBackground)
                                {
                                    Globals.pFLASH.addBackgroundToFirmware(Globals.mMEM);
                                }

                                ss = "::ELF file parsing executed";
                                // The temporary HEX file is deleted only on this success path. An
                                // exception earlier in the branch leaves it in the temp folder.
                                File.Delete(fwTempFile);
                                System.Console.WriteLine("(Done)");
                                Globals.myLogger.AddInfo(ss);
                            }
                        }
                        catch (Exception)
                        {
                            Globals.myLogger.AddError("ELF Parse::Error [" + a.Parameter + "]");

                            bRet = false;
                        }

                        break;

                    // Runs regardless of bRet. A failure is logged as an abort rather than an
                    // error, so a failed dump leads to exit code 2.
                    case "-dump":
                        try
                        {
                            string ss = "::Memory Image dump to ......... [" + a.Parameter + "]";
                            System.Console.WriteLine(ss);
                            Globals.myLogger.AddInfo(ss);
                            Globals.mMEM.Dump(a.Parameter);
                        }
                        catch (Exception e)
                        {
                            Globals.myLogger.AddAbort(Globals.sAppName + "::" + e.TargetSite.Name + "::Error: " + e.Message);
                            bRet = false;
                        }

                        break;
                }
            }

            // The loop never stops early on failure, so every queued option is visited. -dump
            // options after a failed load still execute.
            return bRet;
        }
    }
}
