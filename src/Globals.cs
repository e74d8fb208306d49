/*
 * Holds the process-wide state that the flasher's parts share: the logger, device layouts read
 * from devices.json, the target description, link settings, the memory image, job flags and the
 * progress window. Globals_init must run first. It sets sAppPath, deserializes devices.json into
 * devices, and fills mDUT, mACCESS and the job flags with fixed values, overwriting anything set
 * before. InitForm then builds a dialog with erase, flash and verify bars whose labels depend on
 * those flags, and shows it on its own thread. Every field is public static with no locking, so
 * any code can change it at any time.
 */
using System;
using System.IO;
using System.Reflection;
using LATTE;
using System.Collections.Generic;
using AurixFlasher.ACCESS;
using AurixFlasher.FLASH;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using Newtonsoft.Json;
using AurixFlasher.Helper;

namespace AurixFlasher
{
    public static class Globals
    {
        // APP
        public static string sAppName = "AurixFlasher";
        public static string sAppPath = null;
        /// <summary>
        /// Created during static initialization of Globals, before Globals_init runs, so it exists
        /// even if devices.json fails to load; it is stamped with the executing assembly's version.
        /// </summary>
        public static Logger myLogger = new Logger(sAppName, Assembly.GetExecutingAssembly().GetName().Version.ToString(), "Logger.xsl");    //Setting up the logger
        /// <summary>
        /// Joins the file's product version with the link time that SupportClass.GetLinkerTime
        /// reads from the executable's PE header, formatted with the current culture's general
        /// date/time pattern "G".
        /// </summary>
        public static string sVer = "Aurix Flasher " + System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion + ", built on " + SupportClass.GetLinkerTime().ToString("G", System.Globalization.CultureInfo.CurrentCulture);

        // DUT & JSON Configuration
        public static Helper.Devices devices = null;
        /// <summary>
        /// Globals_init fills its fields with fixed values, except sProduct, which comes from
        /// deviceFamily in devices.json.
        /// </summary>
        public static DUT mDUT = new DUT();

        // DEVICE
        public static bool bConnectOnly = false;                // launch flashing but burning nothing - Usefull when just a device connection is required, no job is done on the board. - Parameter -connect 
        public static bool bEraseAll = false;                   // Erase all memory before flashing - Parameter -erase
        public static bool bEraseOnlyUsed = false;              // Erase only used memory at flashing - if bEraseAll is true, bEraseOnlyUsed has no effect - Parameter -erase_used
        public static bool bFlashIt = false;                    // Flash the file on the device - If false, only connection, erasing and verifying could be done - Parameter -flash
        public static bool bVerify = false;                     // Verify at the end of the flashing - Parameter -verify
        public static bool bCopy = false;                       // Copy flax sections to PFlash before programming - necessary if DAS
        public static bool bFast = false;                       // Do it as fast as possible => With DAS, do not break emulation until end of programming - Parameter -fast
        
        // Access
        public static List<ARGV> cArgv = new List<ARGV>();
        public static ACCESS_Conf mACCESS = new ACCESS_Conf();
        public static ACCESS.ACCESS pACCESS = null;
        public static string sAccessParams = "";

        // MEMORY
        public static MemoryImage mMEM = new MemoryImage();
        public static UInt32 uiBackgroundValue = 0x00000000;
        public static Devices.Device connectedDevice = null;

        // FLASHER
        public static FLASH.Flash pFLASH = null;

        // GUI
        public static bool bEnableGUI = false;
        public static bool bBackground = false;
        /// <summary>
        /// Created by InitForm; this form and the bars and labels below stay null until then, so
        /// code touching them must run after InitForm.
        /// </summary>
        public static Form statusForm = null;
        public static ProgressBar eraseBar = null;
        public static ProgressBar flashBar = null;
        public static ProgressBar verifyBar = null;
        public static Label eraseBarLabel = null;
        public static string eraseDefaultText = "Erase";
        public static Label flashBarLabel = null;
        public static string flashDefaultText = "Flash";
        public static Label verifyBarLabel = null;
        public static string verifyDefaultText = "Verify";
        public static string DUT_sEmptyDescription = ".... .... .... .... .... .... .... ....";
        public static string DMW_AppNote = "http://docs.example/communities/JAZZ/Shared Documents/05_Application_notes/APJAZZ_000042.pdf";
        /// <summary>
        /// Runs the status dialog's message loop once InitForm has started it.
        /// </summary>
        public static Thread GUIThread = null;
        public static bool GUI_SaveSpt = false;

        /// <summary>
        /// Reads the device layouts and sets every default. Any value assigned to these fields
        /// before this call is lost.
        /// </summary>
        public static void Globals_init()
        {
            sAppPath = AppDomain.CurrentDomain.BaseDirectory;

            // Throws if devices.json is missing or unreadable in the application directory;
            // nothing here catches it, so mDUT and the flags are then left as they were.
            string json = System.IO.File.ReadAllText(sAppPath + "\\devices.json", System.Text.Encoding.UTF8);
            // Json.NET binds keys to the Devices property names; a file holding only null leaves
            // devices null, and the next line then throws.
            Globals.devices = JsonConvert.DeserializeObject<AurixFlasher.Helper.Devices>(json);
          
            mDUT.sProduct = Convert.ToString(devices.deviceFamily);
            mDUT.sDefaultAddress = "0xA0000000";
            mDUT.uiBusWidth = 32; //bits
            mDUT.sAddrBusFormat = "0x{0:X8}";
            // 32 / 8 = 4, so consecutive words are 4 bytes apart; MemoryImage.write32 uses the
            // same width to find unaligned addresses.
            mDUT.uiAddrStep = mDUT.uiBusWidth / 8;   // Number of byte between 2 addresses 
            mDUT.uiCHIP_ID = 0;
            mDUT.uiDASPortNumber = 0;

            mACCESS.sType = "DAS";
            mACCESS.sFreq = "5000";
            mACCESS.sServerIP = "localhost";
            mACCESS.sServer = "UDAS";

            bConnectOnly = false;
            bEraseAll = false;
            bEraseOnlyUsed = true;
            bFlashIt = true;
            bVerify = false;
            bCopy = false;
            bFast = true;

            bEnableGUI = false;
            bBackground = false;
        }
        
        /// <summary>
        /// Label texts take the flags as they are at this call; changing a flag later doesn't
        /// update them, so set the flags before calling.
        /// </summary>
        public static void InitForm()
        {
            statusForm = new Form();
            eraseBarLabel = new Label();
            eraseBar = new ProgressBar();
            flashBarLabel = new Label();
            flashBar = new ProgressBar();
            verifyBarLabel = new Label();
            verifyBar = new ProgressBar();
            int barSpace = 25;
            int barMargin = 40;
            int labelSpace = 10;
            int labelMargin = 10;
            int barLabelSpaceFix = 1;

            statusForm.Text = Application.ProductName + " " + Application.ProductVersion + " - " + Application.CompanyName;
            statusForm.Width = 500;
            statusForm.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            statusForm.FormBorderStyle = FormBorderStyle.FixedDialog;
            statusForm.MaximizeBox = false;
            statusForm.MinimizeBox = false;

            // Inicializacija Erase ProgressBara
            eraseBarLabel.Text = eraseDefaultText + (bEraseAll || bEraseOnlyUsed ? "" : " - Not required");
            eraseBarLabel.Location = new Point(labelMargin, labelSpace);
            eraseBar.Style = ProgressBarStyle.Continuous;
            // 500 - 25 - 40 = 435 pixels; all three bars and labels share this width, with bars at
            // x = 25 and labels at x = 10.
            eraseBar.Width = statusForm.Width - barSpace - barMargin;
            eraseBarLabel.Width = eraseBar.Width;
            // Each bar sits 1 pixel below its label, and each next label sits 10 pixels below the
            // previous bar, so the stack flows downward from y = 10.
            eraseBar.Location = new Point(barSpace, eraseBarLabel.Location.Y + eraseBarLabel.Height + barLabelSpaceFix);

            // Inicializacija Flash ProgressBara
            flashBarLabel.Text = flashDefaultText + (bFlashIt ? "" : " - Not required");
            flashBarLabel.Location = new Point(labelMargin, eraseBar.Location.Y + eraseBar.Height + labelSpace);
            flashBar.Style = ProgressBarStyle.Continuous;
            flashBar.Width = statusForm.Width - barSpace - barMargin;
            flashBarLabel.Width = eraseBar.Width;
            flashBar.Location = new Point(barSpace, flashBarLabel.Location.Y + flashBarLabel.Height + barLabelSpaceFix);

            // Inicializacija Verify ProgressBara
            verifyBarLabel.Text = verifyDefaultText + (bVerify ? "" : " - Not required");
            verifyBarLabel.Location = new Point(labelMargin, flashBar.Location.Y + flashBar.Height + labelSpace);
            verifyBar.Style = ProgressBarStyle.Continuous;
            verifyBar.Width = statusForm.Width - barSpace - barMargin;
            verifyBarLabel.Width = eraseBar.Width;
            verifyBar.Location = new Point(barSpace, verifyBarLabel.Location.Y + verifyBarLabel.Height + barLabelSpaceFix);

            // Dodavanje ProgressBar-ova na formu
            statusForm.Controls.Add(eraseBarLabel);
            statusForm.Controls.Add(eraseBar);
            statusForm.Controls.Add(flashBarLabel);
            statusForm.Controls.Add(flashBar);
            statusForm.Controls.Add(verifyBarLabel);
            // Once all controls are placed, the form height becomes the verify bar's bottom edge
            // plus 2 × 10 + 40 pixels of padding.
            statusForm.Controls.Add(verifyBar);
            // Opti velicina forme
            statusForm.Height = verifyBar.Location.Y + verifyBar.Height + 2 * labelSpace + barMargin;
            // Prikazivanje forme
            GUIThread = new Thread(() => statusForm.ShowDialog());
            // ShowDialog runs a modal loop on this new thread, which then owns the form and its
            // controls, so updates from other threads must go through Control.Invoke. Because the
            // thread is a foreground thread, it keeps the process alive until the dialog closes.
            GUIThread.Start();
        }
    }
}
