/*
 * Detects the mainboard model over WMI and the attached LED controller MCUs (plus an optional OLED
 * controller) over HID. It then matches them with firmware .bin files in the program folder,
 * compares versions and flashes newer images. The constructor runs CheckModel, CheckConnect,
 * CheckBinfile, CheckVersion and CheckUpdatable in that order on a pool thread, because each reads
 * fields the earlier ones set: board model, MCU VID/PID and bin versions. It then hands the
 * results to the UI thread. Command-line flags choose between a visible window whose buttons start
 * BackgroundWorker flashes, a silent registry report (-v), a silent flash (-f) and a
 * board-specific path (-7c35) that ends the process with an exit code. Progress reaches the bar
 * through the static ProgressChanged event, and outcomes go to OLED.log and to registry values.
 */
using Microsoft.Win32;
using PelravelHid;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VelvoVo
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Caption for every MessageBox, so all dialogs carry the same title as the window.
        /// </summary>
        internal const string AppName = "LED Update Tool";

        /// <summary>
        /// Holds the executable path at index 0, followed by the arguments; the constructor
        /// lowercases every entry in place so the Array.IndexOf flag lookups ignore case.
        /// </summary>
        String[] pargs = Environment.GetCommandLineArgs();
        /// <summary>
        /// Modal warning dialog, created only on the -7c35 path when the board passed the model and
        /// bin checks but no device answered.
        /// </summary>
        Window_7C35_Warning Window_7C35;

        /// <summary>
        /// Working folder for the hardware-reset helper files: JT1FileCreate writes them here after
        /// the first failed device scan, JT1Toucher runs JT1.vbs from it, and JT1FileDelete removes
        /// the whole folder.
        /// </summary>
        string JT1Path = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\Temp\\JT1Toucher\\";
        /// <summary>
        /// The two workers run the OLED and LED flashes off the UI thread and share
        /// FWUpdateCompletedEventHandler; their IsBusy flags block a second flash and also block
        /// closing the window while one runs.
        /// </summary>
        readonly BackgroundWorker FWUpdateWorker_OLED = new BackgroundWorker();
        readonly BackgroundWorker FWUpdateWorker_LED = new BackgroundWorker();
        /// <summary>
        /// Single log for every step of both the windowed and silent runs, whichever firmware is
        /// involved.
        /// </summary>
        LogWriter logW = new LogWriter("OLED.log");

        /// <summary>
        /// Address of the MCU the LED worker flashes next; the LED button sets it to MCU 1 and the
        /// completion handler switches it to MCU 2. LEDTarget_MCU1 says the target is MCU 1, which
        /// the PID cannot tell when both MCUs share one.
        /// </summary>
        UInt16 VID_Target;
        UInt16 PID_Target;
        bool LEDTarget_MCU1 = false;
        /// <summary>
        /// Addresses of the one or two LED controllers assigned by CheckConnect; PID 0x3F00 marks
        /// an MCU logged as LDROM, from which no version is read.
        /// </summary>
        UInt16 VID_MCU1;
        UInt16 PID_MCU1;
        UInt16 VID_MCU2;
        UInt16 PID_MCU2;
        /// <summary>
        /// Model number parsed from the LED bin file name, compared against MB_Model_hex by
        /// CheckBinfile and CheckUpdatable.
        /// </summary>
        UInt16 PID_BIN;
        int deviceNumber_APROM;
        int deviceNumber_LDROM;
        /// <summary>
        /// First four hex characters of the HID serial string of the 0x0076 device (checked against
        /// the 0x7863 device on MCU 2); for those PIDs the model comes from here rather than from
        /// the PID.
        /// </summary>
        UInt16 SerialNumberModel;
        string SerialNumberString = "";

        /// <summary>
        /// Full paths of the selected bin files, filled by CheckBinfile and read both by the silent
        /// flash and by the workers.
        /// </summary>
        string Binfile_LED = "";
        string Binfile_OLED = "";
        string Binfile_OLED_SPIFLASH = "";

        /// <summary>
        /// Read by FWUpdateCompletedEventHandler to pick the success or failure message; the LED
        /// worker sets it too, so it holds the result of whichever flash ran last, for the LED
        /// that of both MCUs.
        /// </summary>
        bool OLEDFWUpdateSuccess = true;
        bool LEDFWUpdateSuccess = true;

        /// <summary>
        /// Detection flags: MCU_1/MCU_2 come from CheckConnect, IsOLED and IsOLED_SPIFLASH come
        /// from MCU 1's PID, and the *_Bin flags mean CheckBinfile found a usable file for that
        /// part. The OLED counts as ready only when IsOLED and IsOLED_Bin hold and the two
        /// SPI-flash flags are equal.
        /// </summary>
        bool MCU_LDROM = false;
        bool MCU_1 = false;
        bool MCU_2 = false;
        bool IsLED = false;
        bool IsLED_Bin = false;
        bool IsOLED = false;
        bool IsOLED_Bin = false;
        bool IsOLED_SPIFLASH = false;
        bool IsOLED_SPIFLASH_Bin = false;

        /// <summary>
        /// Set by CheckConnect from MCU 1's PID and used as extra board rules in CheckBinfile and
        /// CheckUpdatable.
        /// </summary>
        bool Is7B17 = false;
        bool Is1720 = false;
        bool IsB926 = false;

        struct Struct_MB
        {
            public String Manufacturer;
            public String Model;
            public String PCBVersion;
            public int Model_hex;
        };

        string MB_Manufacturer = "";
        string MB_Model = "";
        string MB_PCBVersion = "";
        /// <summary>
        /// Versions are two hex digits built from a high and a low byte, and loader versions four.
        /// They start as "00" or "0000", so Convert.ToInt32(v, 16) yields 0 for any part never
        /// read, and a bin version of "01" then already counts as newer.
        /// </summary>
        string OLEDSPIFLASHVer_bin_APROM = "00";
        string OLEDSPIFLASHVer_FW_APROM = "00";
        string OLEDVer_bin_APROM = "00";
        string OLEDVer_FW_APROM = "00";
        string LEDVer_bin_APROM = "00";

        /// <summary>
        /// LED versions of MCU 1 and MCU 2 are read separately; WriteRegistry reports the lower of
        /// the two.
        /// </summary>
        string LEDVer_FW_APROM_1 = "00";
        string LEDVer_FW_APROM_2 = "00";

        string LDROMVer_1 = "0000";
        string LDROMVer_2 = "0000";

        public int _ProgressBar_Count = 0;
        /// <summary>
        /// The setter stores the value and posts the bar update to the UI thread with BeginInvoke,
        /// so the flash library's progress event can set it from a worker thread. The getter
        /// returns the stored value at once, even before the posted update has run.
        /// </summary>
        public int ProgressBar_Count
        {
            get { return _ProgressBar_Count; }
            set
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    ProgressBar_FWUpdate.Value = value;
                }));
                _ProgressBar_Count = value;
            }
        }

        /// <summary>
        /// Results of the startup checks; they gate the buttons, the silent paths and the registry
        /// write, and are refreshed after a silent flash.
        /// </summary>
        bool IsPassed_CheckModel = false;
        bool IsPassed_CheckConnect = false;
        bool IsPassed_CheckBinfile = false;
        bool IsPassed_CheckVersion = false;
        bool IsPassed_CheckSpecial = false;

        /// <summary>
        /// Board model as a number, e.g. Product "MS-7C35" gives 0x7C35 (31797); CheckModel may
        /// remap it to 0xB926 or 0x1720 for special boards.
        /// </summary>
        UInt16 MB_Model_hex;
        /// <summary>
        /// Set by -force: CheckBinfile then accepts a bin made for another model, and the window
        /// enables the buttons even when checks failed.
        /// </summary>
        bool MB_ForceUpdate = false;
        byte Updatable = 0; //0: disable, 1: Update LED, 2: Update OLED, 3: Update LED & OLED

        /// <summary>
        /// Names the Updatable values; CheckUpdatable sets 1 for LED and adds 2 for OLED, so 1 + 2
        /// gives UpdateLEDAndOLED.
        /// </summary>
        enum Enum_Updatable
        {
            Disable = 0,
            UpdateLED = 1,
            UpdateOLED = 2,
            UpdateLEDAndOLED = 3
        }

        /// <summary>
        /// IsScanFwError is set on the first failed device scan and makes both end paths switch the
        /// LED back on and delete the helper folder. JT1CreateOK says the helper files were
        /// written. JT1running is true while JT1.vbs runs, and Window_Closing waits on it.
        /// </summary>
        bool IsScanFwError = false;
        bool JT1CreateOK = false;
        bool JT1running = false;

        /// <summary>
        /// Set by CheckUpdatable for board 0x7E56 with certain firmware versions; WriteRegistry
        /// then writes Updatable as "1" whatever the bin check said.
        /// </summary>
        bool IsSpecialUpdate = false;

        public MainWindow()
        {
            InitializeComponent();
            // Shows the assembly version in the bottom corner of the window.
            TextBlock_APVersion.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            logW.Log_Write("//==================== Start Update Tool ====================//");

            // IsBusy stays 1 from here until Window_Closing writes 2, marking the tool as running
            // in between.
            CRegistry.SetKeyValue("", "IsBusy", 1, RegistryValueKind.DWord);
            // Subscribes to the flash library's static progress event; FWUpdateEventHandler reads
            // each percentage from the sender argument.
            Nuvoton_FW_Update.ProgressChanged += new EventHandler(FWUpdateEventHandler);
            FWUpdateWorker_LED.DoWork += new DoWorkEventHandler(LEDFWUpdate_Monitor);
            FWUpdateWorker_LED.RunWorkerCompleted += FWUpdateCompletedEventHandler;
            FWUpdateWorker_OLED.DoWork += new DoWorkEventHandler(OLEDFWUpdate_Monitor);
            FWUpdateWorker_OLED.RunWorkerCompleted += FWUpdateCompletedEventHandler;

            // Lowercasing lets "-V" or "-F" match the lowercase flags tested below.
            for (int i = 0; i < pargs.Length; i++)
                pargs[i] = pargs[i].ToLower();

            // Each index is -1 when that flag is absent.
            int CheckBinVersion = Array.IndexOf(pargs, "-v");
            int ForceUpdate = Array.IndexOf(pargs, "-f");
            int MS7C35 = Array.IndexOf(pargs, "-7c35");
            MB_ForceUpdate = Array.IndexOf(pargs, "-force") > -1;
            // The window is shown only when none of -v, -f and -7c35 is present; -force alone
            // still opens it. Hidden runs never wait for a click and end with Environment.Exit
            // below.
            bool bShowUI = CheckBinVersion == (-1) && ForceUpdate == (-1) && MS7C35 == (-1);

            if (!bShowUI)
                this.Visibility = Visibility.Hidden;

            // The checks run on a pool thread so the window can appear before the slow WMI and HID
            // queries finish. The order matters: CheckConnect's PIDs and OLED flags feed
            // CheckBinfile, and both feed CheckVersion and CheckUpdatable.
            Task.Run(() =>
            {
                IsPassed_CheckModel = CheckModel();
                IsPassed_CheckConnect = CheckConnect();
                IsPassed_CheckBinfile = CheckBinfile();
                IsPassed_CheckVersion = CheckVersion();

                CheckUpdatable();

                // Everything after the checks runs on the UI thread through a blocking Invoke,
                // including the silent flash, because dialogs and controls are touched here.
                Dispatcher.Invoke((Action)(() =>
                {
                    if (MS7C35 > (-1))
                    {
                        logW.Log_Write("// Command - MS7C35");

                        // Holds the warning dialog's answer, which is only logged; the exit code
                        // is decided later from re-run checks.
                        bool? check_result = false;

                        // The first character of the baseboard Version string selects the PCB
                        // revision; only revision 2 of board 0x7C35 takes this path.
                        if (MB_Model_hex == 0x7C35 && MB_PCBVersion.Substring(0, 1) == "2")  // PCB2.0
                        {
                            logW.Log_Write("// MS7C35 - PCB " + MB_PCBVersion);

                            // With every check passed the device is reachable, so ForceUpdate is
                            // set to 1. The -f branch below then flashes as if -f had been given,
                            // unless -v was also given, because that branch is tested first.
                            if (IsPassed_CheckModel && IsPassed_CheckConnect && IsPassed_CheckBinfile && IsPassed_CheckVersion)
                            {
                                logW.Log_Write("// MS7C35 - FW is working");
                                ForceUpdate = 1;
                            }
                            else if (IsPassed_CheckModel && IsPassed_CheckBinfile && !IsPassed_CheckVersion && !IsPassed_CheckConnect)
                            {
                                // Model and bin passed but no device answered, so a modal warning
                                // is shown on top of the hidden main window.
                                logW.Log_Write("// MS7C35 - FW Error, start scanning");

                                Window_7C35 = new Window_7C35_Warning();
                                Window_7C35.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                                check_result = Window_7C35.ShowDialog();
                                Window_7C35.Close();
                                logW.Log_Write("// MS7C35 - " + check_result);
                            }
                        }
                    }

                    // -v reports without flashing: any failed check clears Updatable. The registry
                    // is rewritten only when a device was found, so with no device the earlier
                    // values stay in place.
                    if (CheckBinVersion != (-1))
                    {
                        logW.Log_Write("// Command - v");

                        if (IsPassed_CheckModel == false ||
                            IsPassed_CheckConnect == false ||
                            IsPassed_CheckBinfile == false ||
                            IsPassed_CheckVersion == false)
                            Updatable = 0;

                        if (IsPassed_CheckConnect)
                        {
                            WriteRegistry(Updatable);
                        }
                    }
                    else if (ForceUpdate != (-1))
                    {
                        //"UpdateTool.exe -f"

                        logW.Log_Write("// Command - f");
                        // Flashing needs all four checks; if any failed, Updatable is cleared so
                        // neither flash branch below runs.
                        if (IsPassed_CheckModel &&
                            IsPassed_CheckConnect &&
                            IsPassed_CheckBinfile &&
                            IsPassed_CheckVersion)
                        {
                            if (Updatable > 0)
                            {
                                logW.Log_Write("// Start FW update.");
                            }
                            else
                            {
                                logW.Log_Write("// No need to update.");
                            }
                        }
                        else
                        {
                            Updatable = 0;
                            logW.Log_Write("// Check fail, stop FW update.");
                            this.Close();
                        }

                        // Ends the processes listed in KillExe and pauses two seconds before the
                        // first flash call.
                        KillExe();
                        Thread.Sleep(2000);

                        // The OLED is ready when its image is present and the SPI-flash image is
                        // present exactly when required. When this holds, the LED branch is
                        // skipped, so with Updatable 3 a silent run flashes only the OLED.
                        if ((IsOLED && IsOLED_Bin && !IsOLED_SPIFLASH && !IsOLED_SPIFLASH_Bin) ||
                            (IsOLED && IsOLED_Bin && IsOLED_SPIFLASH && IsOLED_SPIFLASH_Bin))
                        {
                            // The OLED is flashed only when bit 2 of Updatable is set, i.e. when
                            // the bin's OLED version is newer.
                            if (Updatable == (byte)Enum_Updatable.UpdateOLED || Updatable == (byte)Enum_Updatable.UpdateLEDAndOLED)
                            {
                                // A return value of 1 means success throughout; other values are
                                // turned into log text by GetErrorString.
                                int OLEDresult = Nuvoton_FW_Update.Set_OLED_UpdateAPROM(Binfile_OLED, VID_MCU1, PID_MCU1);

                                // The SPI-flash image is written only after the APROM image
                                // succeeded, with pauses before and after, and its result
                                // replaces the APROM one.
                                if (IsOLED_SPIFLASH && (OLEDresult == 1))
                                {
                                    Thread.Sleep(2000);
                                    OLEDresult = Nuvoton_FW_Update.Set_OLED_UpdateSPIFLASH(Binfile_OLED_SPIFLASH, VID_MCU1, PID_MCU1);
                                    Thread.Sleep(4000);
                                }

                                if (OLEDresult != 1)
                                {
                                    OLEDFWUpdateSuccess = false;
                                    this.logW.Log_Write("// UpdateOLED - " + Nuvoton_FW_Update.GetErrorString(OLEDresult));
                                }

                                // Disconnect and reset are sent after every OLED attempt, before
                                // the MCU itself is reset; a failed disconnect is kept over the
                                // reset's result.
                                OLEDresult = Nuvoton_FW_Update.Set_OLED_CMD_Disconnect(VID_MCU1, PID_MCU1);
                                int RESETresult = Nuvoton_FW_Update.Set_OLED_CMD_RESET(VID_MCU1, PID_MCU1);
                                if (OLEDresult == 1)
                                    OLEDresult = RESETresult;

                                // 7A41's OLED will response Disconnect command, not response RESET command

                                if (OLEDresult != 1)
                                {
                                    OLEDFWUpdateSuccess = false;
                                    this.logW.Log_Write("// UpdateOLED - " + Nuvoton_FW_Update.GetErrorString(OLEDresult));
                                }
                                else
                                {
                                    OLEDFWUpdateSuccess = true;

                                    this.logW.Log_Write("// UpdateOLED - " + Nuvoton_FW_Update.GetErrorString(OLEDresult));
                                }

                                Thread.Sleep(500);
                                // After the OLED commands the MCU is reset and given three seconds
                                // before the rescan below.
                                Nuvoton_FW_Update.Set_ResetMCU(VID_MCU1, PID_MCU1);
                                Thread.Sleep(3000);
                            }
                        }
                        else if (IsLED_Bin)
                        {
                            // LED flashing needs Updatable 1 or 3.
                            if (Updatable == (byte)Enum_Updatable.UpdateLED || Updatable == (byte)Enum_Updatable.UpdateLEDAndOLED)
                            {
                                // Each MCU gets the same LED image and is then told to jump from
                                // the loader to the application. The results are only logged;
                                // success is judged later by re-reading the versions.
                                this.logW.Log_Write("// UpdateLED - Update MCU_1");
                                int LEDresult = Nuvoton_FW_Update.UpdateAPROM(Binfile_LED, VID_MCU1, PID_MCU1);
                                this.logW.Log_Write("// UpdateLED - " + Nuvoton_FW_Update.GetErrorString(LEDresult));

                                LEDresult = Nuvoton_FW_Update.LDROM_GotoAPROM();

                                if (MCU_2)
                                {
                                    Thread.Sleep(500);

                                    this.logW.Log_Write("// UpdateLED - Update MCU_2");
                                    LEDresult = Nuvoton_FW_Update.UpdateAPROM(Binfile_LED, VID_MCU2, PID_MCU2);
                                    this.logW.Log_Write("// UpdateLED - " + Nuvoton_FW_Update.GetErrorString(LEDresult));

                                    LEDresult = Nuvoton_FW_Update.LDROM_GotoAPROM();
                                }

                                Thread.Sleep(1000);

                                this.logW.Log_Write("// UpdateLED - Reset MCU_1");
                                // Both MCUs are reset after both have been flashed, not between
                                // the two flashes.
                                LEDresult = Nuvoton_FW_Update.Set_ResetMCU(VID_MCU1, PID_MCU1);
                                this.logW.Log_Write("// UpdateLED - " + Nuvoton_FW_Update.GetErrorString(LEDresult));

                                if (MCU_2)
                                {
                                    this.logW.Log_Write("// UpdateLED - Reset MCU_2");
                                    LEDresult = Nuvoton_FW_Update.Set_ResetMCU(VID_MCU2, PID_MCU2);
                                    this.logW.Log_Write("// UpdateLED - " + Nuvoton_FW_Update.GetErrorString(LEDresult));
                                }
                            }
                        }

                        // Four seconds in all let the controllers re-enumerate before CheckConnect
                        // and CheckVersion run again, so WriteRegistry records the versions now on
                        // the devices.
                        Thread.Sleep(1000);
                        Thread.Sleep(3000);

                        IsPassed_CheckConnect = CheckConnect();
                        IsPassed_CheckVersion = CheckVersion();
                        WriteRegistry(Updatable);

                        // Close runs Window_Closing, which sets IsBusy to 2 and creates the T
                        // file; Environment.Exit below then ends the process.
                        this.Close();
                    }
                    else if (CheckBinVersion == (-1) &&
                            ForceUpdate == (-1) &&
                            MS7C35 == (-1))
                    {
                        // UI update

                        logW.Log_Write("// Command - UI");
                        // For PID 0x0076 the label shows the model from the serial number, for
                        // 0x3F00 the text LDROM, and otherwise the PID itself in hex, e.g. 0x7C35
                        // shows "7C35".
                        if (MCU_1)
                        {
                            if (PID_MCU1 == Nuvoton_FW_Update.PID_PELRAVEL_Common) //0x0076 (to PELRAVEL_SerialNumber_ProductID)
                                TextBlock_Model_MCU1.Text = SerialNumberModel.ToString("X");
                            else if (PID_MCU1 == Nuvoton_FW_Update.PID_LDROM) //0x3F00 (to PELRAVEL_SerialNumber_ProductID)
                                TextBlock_Model_MCU1.Text = "LDROM";
                            else
                                TextBlock_Model_MCU1.Text = PID_MCU1.ToString("X");

                            TextBlock_Ver_MCU1.Text = "v." + LEDVer_FW_APROM_1;
                        }
                        else
                        {
                            TextBlock_Model_MCU1.Text = "Not Connect";
                        }

                        // The MCU 2 row is collapsed in the XAML and made visible only when a
                        // second MCU was found.
                        if (MCU_2)
                        {
                            TextBlock_MCU2.Visibility = Visibility.Visible;
                            if (PID_MCU2 == Nuvoton_FW_Update.PID_PELRAVEL_Common_2) //0x7863 (to PELRAVEL_SerialNumber_ProductID)
                                TextBlock_Model_MCU2.Text = SerialNumberModel.ToString("X");
                            else if (PID_MCU2 == Nuvoton_FW_Update.PID_LDROM) //0x3F00 (to PELRAVEL_SerialNumber_ProductID)
                                TextBlock_Model_MCU2.Text = "LDROM";
                            else
                                TextBlock_Model_MCU2.Text = PID_MCU2.ToString("X");

                            TextBlock_Ver_MCU2.Text = "v." + LEDVer_FW_APROM_2;
                        }

                        // The Object row shows what the bin file offers: the model from its name
                        // and its version, e.g. "v.10".
                        TextBlock_Model_Object.Text = PID_BIN.ToString("X");
                        TextBlock_Ver_Object.Text = "v." + LEDVer_bin_APROM;

                        // The OLED rows and button stay collapsed unless MCU 1's PID has an OLED.
                        if (IsOLED)
                        {
                            TextBlock_OLED_Ver.Text = "v." + OLEDVer_FW_APROM;
                            TextBlock_OLED_Ver_Obj.Text = "v." + OLEDVer_bin_APROM;
                            TextBlock_OLED.Visibility = Visibility.Visible;
                            TextBlock_OLED_Obj.Visibility = Visibility.Visible;
                            TextBlock_OLED_Ver.Visibility = Visibility.Visible;
                            TextBlock_OLED_Ver_Obj.Visibility = Visibility.Visible;
                            Button_UpdateOLEDFW.Visibility = Visibility.Visible;
                        }

                        // The failure dialogs disable both buttons; the block below may enable
                        // them again when -force was given.
                        if (IsPassed_CheckModel == false)
                        {
                            MessageBox.Show("Not Supported this Model.", AppName);
                            Button_UpdateLEDFW.IsEnabled = false;
                            Button_UpdateOLEDFW.IsEnabled = false;
                        }

                        if (IsPassed_CheckConnect == false)
                        {
                            MessageBox.Show("Connect to device Fail.", AppName);
                            Button_UpdateLEDFW.IsEnabled = false;
                            Button_UpdateOLEDFW.IsEnabled = false;
                        }

                        if (IsPassed_CheckBinfile == false)
                        {
                            Button_UpdateLEDFW.IsEnabled = false;
                            Button_UpdateOLEDFW.IsEnabled = false;
                        }

                        // Buttons are enabled when model, connection and bin passed and either the
                        // versions were read or an MCU sits at 0x3F00, or whenever -force was
                        // given. The 0x3F00 case is allowed because CheckVersion fails when it
                        // cannot read a version there.
                        if ((IsPassed_CheckModel &&
                             IsPassed_CheckConnect &&
                             IsPassed_CheckBinfile &&
                             (IsPassed_CheckVersion || PID_MCU1 == Nuvoton_FW_Update.PID_LDROM || PID_MCU2 == Nuvoton_FW_Update.PID_LDROM)) ||
                             MB_ForceUpdate)
                        {
                            if (IsLED_Bin)
                            {
                                Button_UpdateLEDFW.IsEnabled = true;
                            }

                            // Same OLED-ready rule as in the silent flash and in CheckBinfile.
                            if ((IsOLED && IsOLED_Bin && !IsOLED_SPIFLASH && !IsOLED_SPIFLASH_Bin) ||
                                (IsOLED && IsOLED_Bin && IsOLED_SPIFLASH && IsOLED_SPIFLASH_Bin))
                            {
                                Button_UpdateOLEDFW.IsEnabled = true;
                            }
                        }
                    }

                    // Hidden runs end here with an exit code for the caller: 1 by default, and
                    // 31797 (0x7C35) in the board-specific cases below.
                    if (bShowUI == false)
                    {
                        int endcode = 1;

                        if (MS7C35 > (-1))
                        {
                            // The checks are repeated so that the exit code reflects the state
                            // after any flash done above.
                            IsPassed_CheckConnect = CheckConnect();
                            IsPassed_CheckBinfile = CheckBinfile();
                            IsPassed_CheckVersion = CheckVersion();

                            if (MB_Model_hex == 0x7C35 && MB_PCBVersion.Substring(0, 1) == "2")  // PCB2.0
                            {
                                if (IsPassed_CheckModel && IsPassed_CheckConnect && IsPassed_CheckBinfile && IsPassed_CheckVersion)
                                {
                                    // With every check passing, 31797 is returned only when MCU 1
                                    // reports version "A1".
                                    if (LEDVer_FW_APROM_1 == "A1")
                                    {
                                        endcode = 31797; //MS8 = 7C35
                                    }
                                }
                                else if (IsPassed_CheckModel && IsPassed_CheckBinfile && !IsPassed_CheckVersion && !IsPassed_CheckConnect)
                                {
                                    // Model and bin passed but the version could not be read: this
                                    // ends with 31797 whether or not a device was found, as the
                                    // next branch shows.
                                    endcode = 31797;
                                }
                                else if (IsPassed_CheckModel && IsPassed_CheckBinfile && !IsPassed_CheckVersion && IsPassed_CheckConnect)
                                {
                                    endcode = 31797;
                                }
                            }
                        }

                        // If the first device scan failed, the reset helper switched the LED off;
                        // it is switched back on and its folder deleted before exit.
                        if (IsScanFwError)
                        {
                            if (JT1CreateOK)
                            {
                                logW.Log_Write("// FW update END - Turn on LED switch");
                                JT1Toucher("/on");
                                Thread.Sleep(500);
                            }

                            logW.Log_Write("// FW update END - Delete HW Reset file");
                            JT1FileDelete();
                        }

                        // Close triggers Window_Closing (IsBusy 2, file T) before Environment.Exit
                        // ends the process with endcode.
                        this.Close();
                        Environment.Exit(endcode);
                    }
                }));
            }
            );
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Refuses to close while either worker is flashing; otherwise it waits for JT1.vbs to
            // finish and then marks the run as ended.
            if (FWUpdateWorker_OLED.IsBusy || FWUpdateWorker_LED.IsBusy)
            {
                MessageBox.Show("FW updating, please wait.", AppName);
                e.Cancel = true;
            }
            else
            {
                while (JT1running) // 等待 JT1.vbs 關閉，必須更換掉該檔案
                {
                    // The loop sleeps on the UI thread, so the window does not respond until
                    // JT1Toucher, running on another thread, clears the flag.
                    Thread.Sleep(50);
                }

                File.Create("T").Close(); // PELRAVEL_7B10_BIOS_Widget 使用
                // IsBusy 2 is the end marker matching the 1 written in the constructor.
                CRegistry.SetKeyValue("", "IsBusy", 2, RegistryValueKind.DWord);
                logW.Log_Write("//==================== End Update Tool ====================//");
            }
        }

        private void WriteRegistry(byte Updatable)
        {
            // Deleting first means that a value not written below, such as Updatable after a
            // failed bin check, is absent rather than stale.
            if (CRegistry.IsKeyExist(""))
            {
                CRegistry.DeleteAllKey("");
            }

            CRegistry.SetKeyValue("", "Model_MB", MB_Model_hex.ToString("X").PadLeft(4, '0'), RegistryValueKind.String);
            // Model_FW uses the serial-number model for PID 0x0076 and the PID otherwise; values
            // are padded to four hex digits, e.g. PID 0x76 is written as "0076".
            CRegistry.SetKeyValue("", "Model_FW", PID_MCU1 == Nuvoton_FW_Update.PID_PELRAVEL_Common ? SerialNumberModel.ToString("X").PadLeft(4, '0') : PID_MCU1.ToString("X").PadLeft(4, '0'), RegistryValueKind.String);
            CRegistry.SetKeyValue("", "PID", PID_MCU1.ToString("X").PadLeft(4, '0'), RegistryValueKind.String);

            // A special update forces "1"; otherwise Updatable is written only when a bin file
            // passed.
            if (IsSpecialUpdate)
            {
                CRegistry.SetKeyValue("", "Updatable", "1", RegistryValueKind.String);
            }
            else if (IsPassed_CheckBinfile)
            {
                CRegistry.SetKeyValue("", "Updatable", Updatable.ToString(), RegistryValueKind.String);
            }

            // Boards with a ready OLED report only the OLED version; all others report the LED and
            // loader versions.
            if (IsOLED && IsOLED_Bin &&
            IsOLED_SPIFLASH == IsOLED_SPIFLASH_Bin)
            {
                CRegistry.SetKeyValue("", "OLED Version", OLEDVer_FW_APROM, RegistryValueKind.String);
            }
            else
            {
                // Loader versions are compared as hex numbers, and with two MCUs the lower one is
                // written, e.g. "0102" (258) against "0101" (257) writes "0101".
                int LDROMVerInt_1 = Convert.ToInt32(LDROMVer_1, 16);
                int LDROMVerInt_2 = Convert.ToInt32(LDROMVer_2, 16);

                CRegistry.SetKeyValue("", "Loder Version", MCU_2 ? ((LDROMVerInt_1 < LDROMVerInt_2) ? LDROMVer_1 : LDROMVer_2) : LDROMVer_1, RegistryValueKind.String);

                int LEDVer_FW_APROM_1_int = Convert.ToInt32(LEDVer_FW_APROM_1, 16);
                int LEDVer_FW_APROM_2_int = Convert.ToInt32(LEDVer_FW_APROM_2, 16);

                // The same rule applies to the LED version: with two MCUs the lower of the two is
                // written.
                CRegistry.SetKeyValue("", "LED Version", MCU_2 ? ((LEDVer_FW_APROM_1_int < LEDVer_FW_APROM_2_int) ? LEDVer_FW_APROM_1 : LEDVer_FW_APROM_2) : LEDVer_FW_APROM_1, RegistryValueKind.String);
            }

            Version ReleaseVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            String ToolVersion = ReleaseVersion.Major.ToString() + "." + ReleaseVersion.Minor.ToString() + "." + ReleaseVersion.Build.ToString() + "." + ReleaseVersion.Revision.ToString("00");
            CRegistry.SetKeyValue("", "Tool Version", ToolVersion, RegistryValueKind.String);
        }
        /// <summary>
        /// Reads the baseboard over WMI, derives MB_Model_hex from the "MS-" number in the product
        /// name and applies two board remaps. It passes only when the manufacturer string contains
        /// one of the two accepted names.
        /// </summary>
        private bool CheckModel()
        {
            try
            {
                // https://stackoverflow.com/questions/1563638/how-to-get-motherboard-manufacturer

                ManagementObjectSearcher baseboardSearcher = new ManagementObjectSearcher("select * from Win32_baseboard");
                ManagementObjectSearcher computerSearcher = new ManagementObjectSearcher("select * from Win32_ComputerSystem");

                // With several baseboard objects the last one wins. Product "MS-7C35" yields
                // "7C35" and 0x7C35. A Product without "MS-" makes IndexOf return -1, so parsing
                // starts at index 2, and a non-hex result throws into the catch.
                foreach (ManagementObject queryObj in baseboardSearcher.Get())
                {
                    MB_Manufacturer = (string)queryObj["Manufacturer"];
                    MB_Model = (string)queryObj["Product"];
                    MB_PCBVersion = (string)queryObj["Version"];
                    MB_Model_hex = Convert.ToUInt16(MB_Model.Substring(MB_Model.IndexOf("MS-") + 3, 4), 16);
                }

                #region get model from model name in binfile for z390 gaming edge ac
                // GetUpperBound(0) is -1 for an empty array, so this tests that at least one B92
                // bin file sits next to the executable and that HID device 0x1452:0xB926 is
                // present. The system model name then decides whether the board counts as 0xB926.
                if (new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).GetFiles("PELRAVEL_MB_B92*.bin").GetUpperBound(0) > (-1) &&
                    HID_Basic.IsDeviceConnect(0x1452, 0xB926, 0, 0) > 0)
                {
                    foreach (ManagementObject queryObj in computerSearcher.Get())
                    {
                        if (((string)queryObj["Model"]).IndexOf("B924") >= 0 ||
                            ((string)queryObj["Model"]).IndexOf("B926") >= 0 ||
                            ((string)queryObj["Model"]).IndexOf("B929") >= 0)
                        {
                            MB_Model = (string)queryObj["Model"];
                            MB_Model_hex = 0xB926;
                        }
                    }
                }
                #endregion

                logW.Log_Write("// CheckModel - MB Manufacturer: " + MB_Manufacturer);
                logW.Log_Write("// CheckModel - MB Model: " + MB_Model);

                // Board 0x7B17 whose model string contains the tested board name is remapped to
                // 0x1720; CheckBinfile and CheckUpdatable then compare that value with the bin
                // model.
                if (MB_Model_hex == 0x7B17 && MB_Model.Contains("MPG Z390 GAMING EDGE AC"))
                {
                    MB_Model_hex = 0x1720;
                }

                // The model number alone does not pass; only the manufacturer string decides.
                if (MB_Manufacturer.Contains("PELRAVEL") || MB_Manufacturer.Contains("SyvaNo"))
                {
                    logW.Log_Write("// CheckModel - Pass.");
                    return true;
                }
                else
                {
                    logW.Log_Write("// CheckModel - Not PELRAVEL MB.");
                    return false;
                }
            }
            catch
            {
                // Any WMI or parsing failure clears the board fields, so later checks compare
                // against model 0, and the method falls through to the failure below.
                MB_Manufacturer = "";
                MB_Model = "";
                MB_PCBVersion = "";
                MB_Model_hex = 0;
            }

            logW.Log_Write("// CheckModel - Model Not Supported.");
            return false;
        }

        /// <summary>
        /// Counts matching HID devices per VID/PID and accepts one or two of them, in known
        /// combinations, as MCU 1 and MCU 2. It reads the serial-number model where needed and sets
        /// the OLED and special-board flags from MCU 1's PID. Up to three scans are made; after a
        /// failed scan the hardware-reset helper runs and the scan repeats two seconds later.
        /// </summary>
        private bool CheckConnect()
        {
            int RetryCount = 3;
            int VID_3F00_Count = 0;
            int VID_0076_Count = 0;
            int VID_7863_Count = 0;
            int VID_PELRAVEL_Count = 0;
            int VID_PELRAVEL_Count1 = 0;
            ushort MS_PID = 0;

            // Because the post-decrement sits in the condition, the body runs three times with
            // RetryCount 2, 1 and 0, so RetryCount == 2 below means the first failure.
            while ((RetryCount--) > 0)
            {
                // Each scan starts with no MCU, so an earlier scan's result does not carry over.
                MCU_1 = MCU_2 = false;
                VID_3F00_Count = HID_Basic.IsDeviceConnect_Number(Nuvoton_FW_Update.VID_Nuvoton, Nuvoton_FW_Update.PID_LDROM, 0, 0);
                VID_0076_Count = HID_Basic.IsDeviceConnect_Number(0x0DD8, Nuvoton_FW_Update.PID_PELRAVEL_Common, 0, 0);
                VID_7863_Count = HID_Basic.IsDeviceConnect_Number(0x0DD8, Nuvoton_FW_Update.PID_PELRAVEL_Common_2, 0, 0);

                //安全開機狀態下
                foreach (ushort SafeBoot in Nuvoton_FW_Update.List_Support_1)
                {
                    // The first listed PID found under VID 0x1452 becomes MS_PID and stops the
                    // search.
                    VID_PELRAVEL_Count = HID_Basic.IsDeviceConnect_Number(0x1452, SafeBoot, 0, 0); //安全開機狀態下
                    if (VID_PELRAVEL_Count > 0)
                    {
                        MS_PID = SafeBoot;
                        break;
                    }
                }

                // List_Support_2 is tried only if the first list found nothing. Each of its PIDs
                // is paired through Dict_PID with a second PID under VID 0x0DD8, and either device
                // being present selects it.
                if (VID_PELRAVEL_Count == 0)
                {
                    foreach (ushort SafeBoot in Nuvoton_FW_Update.List_Support_2)
                    {
                        VID_PELRAVEL_Count = HID_Basic.IsDeviceConnect_Number(0x1452, SafeBoot, 0, 0); //安全開機狀態下
                        VID_PELRAVEL_Count1 = HID_Basic.IsDeviceConnect_Number(0x0DD8, Nuvoton_FW_Update.Dict_PID[SafeBoot], 0, 0);
                        if (VID_PELRAVEL_Count > 0 || VID_PELRAVEL_Count1 > 0)
                        {
                            MS_PID = SafeBoot;
                            break;
                        }
                    }
                }

                // A single device becomes MCU 1. A lone 0x7863 device or a lone second-list
                // partner matches no branch and leaves MCU_1 false.
                if ((VID_3F00_Count + VID_0076_Count + VID_7863_Count + VID_PELRAVEL_Count + VID_PELRAVEL_Count1) == 1)
                {
                    MCU_1 = true;
                    if (VID_3F00_Count == 1 && (VID_0076_Count + VID_7863_Count + VID_PELRAVEL_Count + VID_PELRAVEL_Count1 == 0))
                    {
                        VID_MCU1 = Nuvoton_FW_Update.VID_Nuvoton;
                        PID_MCU1 = Nuvoton_FW_Update.PID_LDROM;
                    }
                    else if (VID_0076_Count == 1 && (VID_3F00_Count + VID_7863_Count + VID_PELRAVEL_Count + VID_PELRAVEL_Count1 == 0))
                    {
                        VID_MCU1 = 0x0DD8;
                        PID_MCU1 = Nuvoton_FW_Update.PID_PELRAVEL_Common;
                    }
                    else if (VID_PELRAVEL_Count == 1 && (VID_3F00_Count + VID_0076_Count + VID_7863_Count + VID_PELRAVEL_Count1 == 0))
                    {
                        VID_MCU1 = 0x1452;
                        PID_MCU1 = MS_PID;
                    }
                    else
                    {
                        MCU_1 = false;
                    }
                }
                else if ((VID_3F00_Count + VID_0076_Count + VID_7863_Count + VID_PELRAVEL_Count + VID_PELRAVEL_Count1) == 2)
                {
                    // Two devices become MCU 1 and MCU 2 in the listed pairings. In most mixed
                    // pairs the non-0x3F00 device is MCU 1; in the 0x3F00 + 0x7863 and 0x3F00 +
                    // partner pairs the 0x3F00 device is MCU 1.
                    MCU_1 = MCU_2 = true;
                    if (VID_3F00_Count == 2 && (VID_0076_Count + VID_7863_Count + VID_PELRAVEL_Count + VID_PELRAVEL_Count1 == 0))
                    {
                        VID_MCU1 = Nuvoton_FW_Update.VID_Nuvoton;
                        PID_MCU1 = Nuvoton_FW_Update.PID_LDROM;
                        VID_MCU2 = Nuvoton_FW_Update.VID_Nuvoton;
                        PID_MCU2 = Nuvoton_FW_Update.PID_LDROM;
                    }
                    else if (VID_3F00_Count == 1 && VID_0076_Count == 1 && (VID_7863_Count + VID_PELRAVEL_Count + VID_PELRAVEL_Count1 == 0))
                    {
                        VID_MCU1 = 0x0DD8;
                        PID_MCU1 = Nuvoton_FW_Update.PID_PELRAVEL_Common;
                        VID_MCU2 = Nuvoton_FW_Update.VID_Nuvoton;
                        PID_MCU2 = Nuvoton_FW_Update.PID_LDROM;
                    }
                    else if (VID_3F00_Count == 1 && VID_7863_Count == 1 && (VID_0076_Count + VID_PELRAVEL_Count + VID_PELRAVEL_Count1 == 0))
                    {
                        VID_MCU1 = Nuvoton_FW_Update.VID_Nuvoton;
                        PID_MCU1 = Nuvoton_FW_Update.PID_LDROM;
                        VID_MCU2 = 0x0DD8;
                        PID_MCU2 = Nuvoton_FW_Update.PID_PELRAVEL_Common_2;
                    }
                    else if (VID_3F00_Count == 1 && VID_PELRAVEL_Count == 1 && (VID_0076_Count + VID_7863_Count + VID_PELRAVEL_Count1 == 0))
                    {
                        VID_MCU1 = 0x1452;
                        PID_MCU1 = MS_PID;
                        VID_MCU2 = Nuvoton_FW_Update.VID_Nuvoton;
                        PID_MCU2 = Nuvoton_FW_Update.PID_LDROM;
                    }
                    else if (VID_3F00_Count == 1 && VID_PELRAVEL_Count1 == 1 && (VID_0076_Count + VID_7863_Count + VID_PELRAVEL_Count == 0))
                    {
                        VID_MCU1 = Nuvoton_FW_Update.VID_Nuvoton;
                        PID_MCU1 = Nuvoton_FW_Update.PID_LDROM;
                        VID_MCU2 = 0x0DD8;
                        PID_MCU2 = Nuvoton_FW_Update.Dict_PID[MS_PID];
                    }
                    else if (VID_0076_Count == 1 && VID_7863_Count == 1 && (VID_3F00_Count + VID_PELRAVEL_Count + VID_PELRAVEL_Count1 == 0))
                    {
                        VID_MCU1 = 0x0DD8;
                        PID_MCU1 = Nuvoton_FW_Update.PID_PELRAVEL_Common;
                        VID_MCU2 = 0x0DD8;
                        PID_MCU2 = Nuvoton_FW_Update.PID_PELRAVEL_Common_2;
                    }
                    else if (VID_PELRAVEL_Count == 1 && VID_PELRAVEL_Count1 == 1 && (VID_3F00_Count + VID_0076_Count + VID_7863_Count == 0))
                    {
                        VID_MCU1 = 0x1452;
                        PID_MCU1 = MS_PID;
                        VID_MCU2 = 0x0DD8;
                        PID_MCU2 = Nuvoton_FW_Update.Dict_PID[MS_PID];
                    }
                    else
                    {
                        MCU_1 = MCU_2 = false;
                    }
                }

                if (MCU_1)
                {
                    // For PID 0x0076 the board model is the first four hex characters of the HID
                    // serial string, e.g. a serial beginning "7C35" gives 0x7C35. The byte buffer
                    // is decoded with the system code page and its NUL padding removed.
                    if (PID_MCU1 == Nuvoton_FW_Update.PID_PELRAVEL_Common) //0x0076
                    {
                        byte[] SerialNumber = new byte[64];
                        IntPtr MyDev = HID_Basic.openMyDevice(0x0DD8, Nuvoton_FW_Update.PID_PELRAVEL_Common, 0, 0, 1);
                        HID_Basic.GetSerialNumberString(MyDev, SerialNumber, 64);
                        SerialNumberString = Encoding.Default.GetString(SerialNumber).Replace("\0", "");
                        SerialNumberModel = Convert.ToUInt16(SerialNumberString.Substring(0, 4), 16);
                        logW.Log_Write("// CheckConnect - MCU1 : APROM Connected: " + SerialNumberModel.ToString("X"));
                        HID_Basic.CloseDevice(MyDev);
                    }
                    else if (PID_MCU1 == Nuvoton_FW_Update.PID_LDROM) //0x3F00
                    {
                        logW.Log_Write("// CheckConnect - MCU1 : LDROM Connected.");
                    }
                    else
                    {
                        logW.Log_Write("// CheckConnect - MCU1 : APROM Connected: " + PID_MCU1.ToString("X"));
                    }
                }

                if (MCU_2)
                {
                    // The second 0x7863 device must report the same serial-number model as MCU 1;
                    // otherwise both MCUs are dropped and the scan counts as failed.
                    if (PID_MCU2 == Nuvoton_FW_Update.PID_PELRAVEL_Common_2) //0x7863
                    {
                        byte[] SerialNumber = new byte[64];
                        IntPtr MyDev = HID_Basic.openMyDevice(0x0DD8, PID_MCU2, 0, 0, 1);
                        HID_Basic.GetSerialNumberString(MyDev, SerialNumber, 64);

                        UInt16 SerialNumberModel_2 = Convert.ToUInt16(Encoding.Default.GetString(SerialNumber).Replace("\0", "").Substring(0, 4), 16);
                        if (SerialNumberModel_2 != SerialNumberModel)
                        {
                            logW.Log_Write("// CheckConnect - MCU2 : APROM Connected: " + SerialNumberModel_2.ToString("X") + " (Not match with MCU1)");
                            MCU_1 = MCU_2 = false;
                        }
                        else
                        {
                            logW.Log_Write("// CheckConnect - MCU2 : APROM Connected: " + SerialNumberModel_2.ToString("X") + " (MCU2)");
                        }
                        HID_Basic.CloseDevice(MyDev);
                    }
                    else if (PID_MCU2 == Nuvoton_FW_Update.PID_LDROM) //0x3F00
                    {
                        logW.Log_Write("// CheckConnect - MCU2 : LDROM Connected.");
                    }
                    else
                    {
                        logW.Log_Write("// CheckConnect - MCU2 : APROM Connected: " + PID_MCU2.ToString("X") + " (MCU2)");
                    }
                }

                // Finding MCU 1 ends the retries; otherwise the scan is repeated.
                if (MCU_1)
                {
                    break;
                }
                else
                {
                    logW.Log_Write("// CheckConnect - Fail");

                    // Only on the first failure are the helper files written and JT1.vbs run with
                    // /off. On every failure after a successful create, it is run without an
                    // argument to reset the hardware, and the attempt is logged as 3 - RetryCount,
                    // i.e. 1, 2 and 3.
                    if (RetryCount == 2)
                    {
                        IsScanFwError = true;

                        logW.Log_Write("// CheckConnect - Create HW Reset file");
                        JT1CreateOK = JT1FileCreate();
                        if (JT1CreateOK)
                        {
                            logW.Log_Write("// CheckConnect - Turn off LED switch");
                            JT1Toucher("/off");
                        }
                        else
                        {
                            logW.Log_Write("// CheckConnect - Fail to create HW Reset file");
                        }
                    }

                    if (JT1CreateOK)
                    {
                        logW.Log_Write("// CheckConnect - Do HW Reset : " + (3 - RetryCount));
                        JT1Toucher();
                    }

                    // Two seconds let the devices come back after the reset before the next scan.
                    Thread.Sleep(2000);
                    logW.Log_Write("// CheckConnect - Retry CheckConnect");
                }
            }

            #region check device for z390 gaming edge ac/7b17
            // The B92 rule overrides the scan: with a B92 bin file present and device
            // 0x1452:0xB926 connected, MCU 1 is set to that device and MCU 2 is dropped, whatever
            // the counts said.
            if (new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).GetFiles("PELRAVEL_MB_B92*.bin").GetUpperBound(0) > (-1) &&
                HID_Basic.IsDeviceConnect(0x1452, 0xB926, 0, 0) > 0)
            {
                VID_MCU1 = 0x1452;
                PID_MCU1 = 0xB926;
                MCU_1 = true;
                MCU_2 = false;
                logW.Log_Write("// CheckConnect - Contain bin file of B92X, run B92X rule");
            }
            #endregion

            #region 檢查 OLED
            // MCU 1's PID decides the OLED type and the special-board flags.
            switch (PID_MCU1)
            {
                case Nuvoton_FW_Update.PID_7B10:
                case 0x7C34:
                    IsOLED = true;
                    break;

                case 0x7C70:
                case 0x7D03:
                    IsOLED = IsOLED_SPIFLASH = true;
                    break;

                case 0x7B17:
                    Is7B17 = true;
                    break;

                case 0x1720:
                    Is1720 = true;
                    break;

                case 0xB926:
                    IsB926 = true;
                    break;
            }

            // The file name is a relative path, so WO is looked up in the current working
            // directory, not necessarily the program folder.
            if (File.Exists("WO")) //WO = WithoutOLED
            {
                IsOLED = IsOLED_SPIFLASH = false;
            }
            #endregion

            // The result depends only on the final counts: none or more than two devices fail, and
            // one or two pass here. Whether they were actually assigned is carried by MCU_1 and
            // MCU_2.
            if ((VID_3F00_Count + VID_0076_Count + VID_7863_Count + VID_PELRAVEL_Count + VID_PELRAVEL_Count1) == 0)
            {
                logW.Log_Write("// CheckConnect - Device not connected.");
                return false;
            }
            else if ((VID_3F00_Count + VID_0076_Count + VID_7863_Count + VID_PELRAVEL_Count + VID_PELRAVEL_Count1) > 2)
            {
                logW.Log_Write("// CheckConnect - Mutiple device connected.");
                return false;
            }

            logW.Log_Write("// CheckConnect - Pass.");
            return true;
        }
        /// <summary>
        /// Finds the LED, OLED and SPI-flash bin files next to the executable and takes versions
        /// and the model from their names. It passes when the LED image suits the board or the OLED
        /// images are complete. Each file type is loaded in its own try block, so a missing LED
        /// file does not stop the OLED search.
        /// </summary>
        private bool CheckBinfile()
        {
            DirectoryInfo Dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // A plain exception reused to jump from a rejected file name to the matching catch.
            Exception NewException = new Exception();

            try
            {
                // With several matches, the last entry GetFiles returns is used; with none, index
                // -1 throws into the catch.
                FileInfo[] Binfile = Dir.GetFiles("PELRAVEL_MB_*.bin");
                Binfile_LED = Binfile[Binfile.GetUpperBound(0)].FullName;

                String filename = Binfile[Binfile.GetUpperBound(0)].Name;
                // File names containing "cksum" are rejected.
                if (filename.IndexOf("cksum") != -1)
                    throw NewException;

                // For a name ending in "MB_7B18_v0100.bin", the characters 3 and 5 places after
                // "_v" are "1" and "0", giving LEDVer_bin_APROM "10"; the four characters after
                // "MB_" give PID_BIN 0x7B18.
                LEDVer_bin_APROM = filename.Substring(filename.IndexOf("_v") + 3, 1) + filename.Substring(filename.IndexOf("_v") + 5, 1);
                PID_BIN = Convert.ToUInt16(filename.Substring(filename.IndexOf("MB_") + 3, 4), 16);

                logW.Log_Write("// CheckBinfile - PID_BIN: " + PID_BIN.ToString("X"));
                logW.Log_Write("// CheckBinfile - LED: v" + LEDVer_bin_APROM);

                // The bin is usable when its model equals the board model, when -force was given,
                // or under the B926 rule below, which lets 0xB926 and 0xB929 boards and bins match
                // each other.
                if (MB_Model_hex == PID_BIN)
                {
                    logW.Log_Write("// CheckBinfile - MB & Binfile match.");
                    IsLED_Bin = true;
                }
                else if (MB_ForceUpdate)
                {
                    logW.Log_Write("// CheckBinfile - args : Force update");
                    IsLED_Bin = true;
                }
                else
                {
                    logW.Log_Write("// CheckBinfile - MB & Binfile not match.");
                }

                if (IsB926)
                {
                    if (MB_Model_hex == 0xB926 || MB_Model_hex == 0xB929)
                    {
                        if (PID_BIN == 0xB926 || PID_BIN == 0xB929)
                        {
                            logW.Log_Write("// CheckBinfile - B926 rule.");
                            IsLED_Bin = true;
                        }
                    }
                }

                // For board 0x7C35 the PCB revision and version digits are checked but only
                // logged, and IsLED_Bin is unchanged. PCB 1 expects a first digit below A and PCB
                // 2 a first digit from A to F, and on PCB 2 a second digit of 0 or 1 is logged as
                // unsupported. For example, "A1" on PCB 2 logs only the A1 message.
                if (MB_Model_hex == 0x7C35)
                {
                    if (MB_PCBVersion.Substring(0, 1) == "1")
                    {
                        if (Convert.ToUInt16(LEDVer_bin_APROM.Substring(0, 1), 16) >= 10)
                            logW.Log_Write("// CheckBinfile - PCB Version & Binfile not match.");
                    }
                    else if (MB_PCBVersion.Substring(0, 1) == "2")
                    {
                        if (Convert.ToUInt16(LEDVer_bin_APROM.Substring(0, 1), 16) < 10)
                            logW.Log_Write("// CheckBinfile - PCB Version & Binfile not match.");

                        if (Convert.ToUInt16(LEDVer_bin_APROM.Substring(1, 1), 16) <= 1)
                            logW.Log_Write("// CheckBinfile - Not support version A1.");
                    }
                }
            }
            catch
            {
                logW.Log_Write("// CheckBinfile - Load LED Binfile fail");
            }

            try
            {
                // The OLED image name embeds MCU 1's PID in hex, e.g. PID 0x7C34 searches
                // "MS7C34_OLED_*.bin". Its version is the two characters after "_v", so a name
                // ending "_v12.bin" gives "12".
                if (IsOLED)
                {
                    FileInfo[] Binfile = Dir.GetFiles("MS" + PID_MCU1.ToString("X") + "_OLED_*.bin");
                    Binfile_OLED = Binfile[Binfile.GetUpperBound(0)].FullName;

                    String filename = Binfile[Binfile.GetUpperBound(0)].Name;
                    if (filename.IndexOf("cksum") != -1)
                        throw NewException;

                    OLEDVer_bin_APROM = filename.Substring(filename.IndexOf("_v") + 2, 2);
                    logW.Log_Write("// CheckBinfile - OLED: v" + OLEDVer_bin_APROM);
                    IsOLED_Bin = true;
                }
            }
            catch
            {
                logW.Log_Write("// CheckBinfile - Load OLED Binfile fail");
            }

            try
            {
                // The SPI-flash image must carry the same two-character version after "_V" as the
                // OLED image. A mismatch throws, so IsOLED_SPIFLASH_Bin stays false and the OLED
                // is not treated as ready.
                if (IsOLED_SPIFLASH)
                {
                    FileInfo[] Binfile = Dir.GetFiles("MS_" + PID_MCU1.ToString("X") + "_MB_OLED_V*_SPIFLASH.bin");
                    Binfile_OLED_SPIFLASH = Binfile[Binfile.GetUpperBound(0)].FullName;

                    String filename = Binfile[Binfile.GetUpperBound(0)].Name;

                    OLEDSPIFLASHVer_bin_APROM = filename.Substring(filename.IndexOf("_V") + 2, 2);
                    logW.Log_Write("// CheckBinfile - SPIFLASH: v" + OLEDSPIFLASHVer_bin_APROM);

                    if (OLEDSPIFLASHVer_bin_APROM != OLEDVer_bin_APROM)
                    {
                        logW.Log_Write("// CheckBinfile - OLED & SPIFLASH not match.");
                        throw NewException;
                    }

                    IsOLED_SPIFLASH_Bin = true;
                }
            }
            catch
            {
                logW.Log_Write("// CheckBinfile - Load OLED_SPIFLASH Binfile fail");
            }

            // IsOLED_SPIFLASH == IsOLED_SPIFLASH_Bin holds both when no SPI-flash image is needed
            // and none was loaded, and when one is needed and was loaded.
            if (IsLED_Bin ||
                (IsOLED && IsOLED_Bin &&
                IsOLED_SPIFLASH == IsOLED_SPIFLASH_Bin))
            {
                logW.Log_Write("// CheckBinfile - Pass.");
            }
            else
            {
                logW.Log_Write("// CheckBinfile - fail.");
            }
            return IsLED_Bin || IsOLED && IsOLED_Bin &&
                        IsOLED_SPIFLASH == IsOLED_SPIFLASH_Bin;
        }
        /// <summary>
        /// Reads firmware versions from the devices CheckConnect assigned: the OLED version when
        /// the OLED is ready, otherwise the LED application and loader versions of each MCU. It
        /// fails when the last read did not return 1. Four named processes are ended first, and the
        /// HID reads run inside Mutex.MutexFunction.
        /// </summary>
        private bool CheckVersion()
        {
            int result = 0;
            // The last failed LED read, so that a later successful read does not hide it.
            int failResult = 1;
            byte highVer = 0;
            byte lowVer = 0;

            TaskKill.Taskkill("cpuz.exe");
            TaskKill.Taskkill("aida64.exe");
            TaskKill.Taskkill("HWMonitor*");
            TaskKill.Taskkill("ComputerZ*");

            // Init runs on every CheckVersion call, before the reads are wrapped in MutexFunction.
            Mutex.Init();

            if (IsOLED && IsOLED_Bin &&
                IsOLED_SPIFLASH == IsOLED_SPIFLASH_Bin)
            {
                lowVer = highVer = 0x00;

                // A short pause precedes the OLED version read.
                Thread.Sleep(100);
                Mutex.MutexFunction(() =>
                {
                    result = Nuvoton_FW_Update.Get_OLED_FwVersion(ref highVer, ref lowVer, VID_MCU1, PID_MCU1);
                });
                // Each byte is formatted without padding, so bytes 0x01 and 0x02 give "12", and
                // 0x0A and 0x01 give "A1".
                OLEDVer_FW_APROM = highVer.ToString("X") + lowVer.ToString("X");
                if (result != 1)
                {
                    logW.Log_Write("// CheckVersion - " + Nuvoton_FW_Update.GetErrorString(result));
                    return false;
                }
                else
                {
                    logW.Log_Write("// CheckVersion - OLED: v" + OLEDVer_FW_APROM);
                }
            }
            else
            {
                Mutex.MutexFunction(() =>
                {
                    // An MCU at PID 0x3F00 is skipped; if every MCU is skipped, result stays 0 and
                    // the method fails below.
                    if (MCU_1)
                    {
                        if (PID_MCU1 != Nuvoton_FW_Update.PID_LDROM)   //0x3F00
                        {
                            lowVer = highVer = 0x00;
                            result = Nuvoton_FW_Update.APROM_Get_FwVersion_APROM(ref highVer, ref lowVer, VID_MCU1, PID_MCU1);
                            LEDVer_FW_APROM_1 = highVer.ToString("X") + lowVer.ToString("X");
                            if (result != 1)
                                failResult = result;

                            lowVer = highVer = 0x00;
                            result = Nuvoton_FW_Update.APROM_Get_FwVersion_LDROM(ref highVer, ref lowVer, VID_MCU1, PID_MCU1);
                            // Each loader byte is prefixed with 0, so bytes 1 and 2 give "0102".
                            LDROMVer_1 = "0" + highVer.ToString("X1") + "0" + lowVer.ToString("X1");
                            if (result != 1)
                                failResult = result;
                        }
                        else
                        {
                            logW.Log_Write("// CheckVersion - MCU1 at LDROM.");
                        }
                    }
                    if (MCU_2)
                    {
                        if (PID_MCU2 != Nuvoton_FW_Update.PID_LDROM)   //0x3F00
                        {
                            lowVer = highVer = 0x00;
                            result = Nuvoton_FW_Update.APROM_Get_FwVersion_APROM(ref highVer, ref lowVer, VID_MCU2, PID_MCU2);
                            LEDVer_FW_APROM_2 = highVer.ToString("X") + lowVer.ToString("X");
                            if (result != 1)
                                failResult = result;

                            lowVer = highVer = 0x00;
                            result = Nuvoton_FW_Update.APROM_Get_FwVersion_LDROM(ref highVer, ref lowVer, VID_MCU2, PID_MCU2);
                            LDROMVer_2 = "0" + highVer.ToString("X1") + "0" + lowVer.ToString("X1");
                            if (result != 1)
                                failResult = result;
                        }
                        else
                        {
                            logW.Log_Write("// CheckVersion - MCU2 at LDROM.");
                        }
                    }
                });

                // result holds the last read made in the block above, or the last failed one.
                if (failResult != 1)
                    result = failResult;
                if (result != 1)
                {
                    logW.Log_Write("// CheckVersion - " + Nuvoton_FW_Update.GetErrorString(result));
                    return false;
                }
                else if (PID_MCU1 == Nuvoton_FW_Update.PID_LDROM ||  //0x3F00
                        PID_MCU2 == Nuvoton_FW_Update.PID_LDROM)  //0x3F00
                {
                    logW.Log_Write("// CheckVersion - " + Nuvoton_FW_Update.GetErrorString(0));
                    return false;
                }
                else
                {
                    if (MCU_1)
                    {
                        logW.Log_Write("// CheckVersion - MCU1 LED: v" + LEDVer_FW_APROM_1);
                    }
                    if (MCU_2)
                    {
                        logW.Log_Write("// CheckVersion - MCU2 LED: v" + LEDVer_FW_APROM_2);
                    }
                }
            }

            logW.Log_Write("// CheckVersion - Pass.");
            return true;
        }
        /// <summary>
        /// Decides which parts to flash by comparing bin and device versions as hex numbers, e.g.
        /// bin "A2" (162) against device "A1" (161) marks the LED updatable. The LED is considered
        /// only when the board, bin and device models agree, the OLED bit is added on top, and
        /// later board rules overwrite the value. Any failed model, connect or bin check clears it.
        /// </summary>
        private bool CheckUpdatable()
        {
            Updatable = 0;
            IsSpecialUpdate = false;

            // The device model comes from the PID itself, from the serial number for PID 0x0076,
            // or from the B926 rule.
            if (PID_MCU1 == MB_Model_hex && MB_Model_hex == PID_BIN)
            {
                if (Convert.ToInt32(LEDVer_bin_APROM, 16) > Convert.ToInt32(LEDVer_FW_APROM_1, 16))
                {
                    Updatable = (byte)Enum_Updatable.UpdateLED;
                }
            }
            else
            {
                if (PID_MCU1 == Nuvoton_FW_Update.PID_PELRAVEL_Common && MB_Model_hex == SerialNumberModel && MB_Model_hex == PID_BIN)  //PELRAVEL_SerialNumber_ProductID 
                {
                    if (Convert.ToInt32(LEDVer_bin_APROM, 16) > Convert.ToInt32(LEDVer_FW_APROM_1, 16))
                    {
                        Updatable = (byte)Enum_Updatable.UpdateLED;
                    }
                }
                else if (IsB926)
                {
                    if (MB_Model_hex == 0xB926 || MB_Model_hex == 0xB929)
                    {
                        if (Convert.ToInt32(LEDVer_bin_APROM, 16) > Convert.ToInt32(LEDVer_FW_APROM_1, 16))
                        {
                            Updatable = (byte)Enum_Updatable.UpdateLED;
                        }
                    }
                }
            }

            // For MCU 2 the expected PID is Dict_PID[MB_Model_hex] on a board that Dict_PID lists,
            // or 0x7863 with a matching serial model; a newer bin sets the LED bit even if MCU 1
            // is already current.
            if (MCU_2)
            {
                if (Nuvoton_FW_Update.Dict_PID.TryGetValue(MB_Model_hex, out ushort PID_Pair) && PID_MCU2 == PID_Pair && MB_Model_hex == PID_BIN)
                {
                    if (Convert.ToInt32(LEDVer_bin_APROM, 16) > Convert.ToInt32(LEDVer_FW_APROM_2, 16))
                    {
                        Updatable = (byte)Enum_Updatable.UpdateLED;
                    }
                }
                else if (PID_MCU2 == Nuvoton_FW_Update.PID_PELRAVEL_Common_2 && MB_Model_hex == SerialNumberModel && MB_Model_hex == PID_BIN)  //PELRAVEL_SerialNumber_ProductID 
                {
                    if (Convert.ToInt32(LEDVer_bin_APROM, 16) > Convert.ToInt32(LEDVer_FW_APROM_2, 16))
                    {
                        Updatable = (byte)Enum_Updatable.UpdateLED;
                    }
                }
            }

            if (IsOLED && IsOLED_Bin &&
                IsOLED_SPIFLASH == IsOLED_SPIFLASH_Bin &&
                Convert.ToInt32(OLEDVer_bin_APROM, 16) > Convert.ToInt32(OLEDVer_FW_APROM, 16))
            {
                // += keeps an LED bit already set, so LED 1 plus OLED 2 gives 3.
                Updatable += (byte)Enum_Updatable.UpdateOLED;
            }

            // These board rules assign rather than add, so any OLED bit is dropped. For 0x1720 the
            // LED is marked for flashing whatever the versions; for 0x7E56 it happens for the
            // listed firmware versions.
            if (Is7B17 && MB_Model_hex == 0x1720 && PID_BIN == 0x1720) // z390 gaming edge ac = 0x7B17 (安全開機下)
            {
                Updatable = (byte)Enum_Updatable.UpdateLED;
            }

            if (MB_Model_hex == 0x7E56)
            {
                string LED_Version = LEDVer_FW_APROM_1.ToUpper();

                if (LED_Version == "01" || LED_Version == "02" || LED_Version == "A1" || LED_Version == "A2")
                {
                    IsSpecialUpdate = true;
                    Updatable = (byte)Enum_Updatable.UpdateLED;
                }
            }

            // CheckVersion's result is not part of this reset; the -v and -f paths clear Updatable
            // themselves when versions could not be read.
            if (IsPassed_CheckModel == false ||
                IsPassed_CheckConnect == false ||
                IsPassed_CheckBinfile == false)
                Updatable = 0;

            logW.Log_Write("// CheckUpdatable - Updatable = " + Updatable);
            return true;
        }

        /// <summary>
        /// Accepts only board MS-7B18 with the exact 7B18 v0100 bin file, shows a dialog for each
        /// failure and disables both buttons; because it touches controls, it must run on the UI
        /// thread.
        /// </summary>
        private bool CheckSpecial()
        {
            IsPassed_CheckSpecial = true;
            if (!MB_Model.Contains("MS-7B18"))
            {
                logW.Log_Write("// CheckSpecial - Model error, please use MS-7B18.");
                MessageBox.Show("Unsupported model.", AppName);
                IsPassed_CheckSpecial = false;
            }

            if (!Binfile_LED.Contains("PELRAVEL_MB_7B18_v0100.bin"))
            {
                logW.Log_Write("// CheckSpecial - Binfile error, please use PELRAVEL_MB_7B18_v0100.bin.");
                logW.Log_Write("// CheckSpecial - " + Binfile_LED + ".");
                MessageBox.Show("Error bin file.", AppName);
                IsPassed_CheckSpecial = false;
            }

            if (!IsPassed_CheckSpecial)
            {
                logW.Log_Write("// CheckSpecial - false.");
                this.Button_UpdateLEDFW.IsEnabled = false;
                this.Button_UpdateOLEDFW.IsEnabled = false;
                return false;
            }

            logW.Log_Write("// CheckSpecial - Pass.");
            return true;
        }

        /// <summary>
        /// Runs on the UI thread after either worker ends. It refreshes the version labels and
        /// chains the LED flash to MCU 2 when MCU 1 was just done. Otherwise it finishes with
        /// cleanup, an MCU reset and a restart prompt, or re-enables the buttons after a failure.
        /// </summary>
        private void FWUpdateCompletedEventHandler(object sender, EventArgs e)
        {
            ProgressBar_FWUpdate.Value = 100;
            logW.Log_Write("// FW update UI - Completed");
            Thread.Sleep(500);

            // 更新畫面上的版本
            CheckVersion();
            // The preceding CheckVersion call re-reads the device versions and blocks the UI
            // thread during the HID reads.
            TextBlock_Ver_MCU1.Text = "v." + LEDVer_FW_APROM_1;
            if (MCU_2)
            {
                TextBlock_Ver_MCU2.Text = "v." + LEDVer_FW_APROM_2;
            }

            // The target is MCU 1 only after the first LED pass, so the worker runs once more for
            // MCU 2, and that run's completion goes to the else branch.
            if (MCU_2 && LEDTarget_MCU1)
            {
                VID_Target = VID_MCU2;
                PID_Target = PID_MCU2;
                LEDTarget_MCU1 = false;
                logW.Log_Write("// FW update UI - Start update MCU_2");

                ProgressBar_FWUpdate.Value = 0;
                ProgressBar_Count = 0;

                FWUpdateWorker_LED.RunWorkerAsync();
            }
            else
            {
                // Same cleanup as the silent end path: the LED is switched back on and the helper
                // folder removed, only after the last MCU was done.
                if (IsScanFwError)
                {
                    if (JT1CreateOK)
                    {
                        logW.Log_Write("// FW update UI - Turn on LED switch");
                        JT1Toucher("/on");
                    }

                    logW.Log_Write("// FW update UI - Delete HW Reset file");
                    JT1FileDelete();
                }

                // OLEDFWUpdateSuccess carries the result of whichever worker ran last.
                if (OLEDFWUpdateSuccess)
                {
                    MessageBox.Show("Completed!\n", AppName);
                    Thread.Sleep(500);
                    // After the success dialog both MCUs are reset; WindowsRestart.DoExitWin(2) is
                    // called only if the user answers Yes.
                    Nuvoton_FW_Update.Set_ResetMCU(VID_MCU1, PID_MCU1);
                    if (MCU_2)
                    {
                        Nuvoton_FW_Update.Set_ResetMCU(VID_MCU2, PID_MCU2);
                    }

                    Thread.Sleep(500);
                    //Remind users restart the system
                    MessageBoxResult result = MessageBox.Show("You must restart your system to take effect.\n" +
                                                                    " Click Yes to restart now or click No to restart later.",
                                                                    AppName, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (result == MessageBoxResult.Yes)
                    {
                        WindowsRestart.DoExitWin(2);
                    }

                    this.Close();
                }
                else
                {
                    MessageBox.Show("Update Fail.\n", AppName);
                    Button_UpdateLEDFW.IsEnabled = true;
                    Button_UpdateOLEDFW.IsEnabled = true;
                }
            }
        }

        private void FWUpdateEventHandler(object sender, EventArgs e)
        {
            // sender carries the progress value as a boxed int; the property setter posts it to
            // the bar on the UI thread.
            ProgressBar_Count = (int)sender;
        }

        /// <summary>
        /// Worker body for the OLED flash: writes the APROM image, then the SPI-flash image when
        /// needed, labelling the two phases (1/2) and (2/2), and sends disconnect and reset on
        /// success. Labels and dialogs go through Dispatcher.BeginInvoke because this runs on a
        /// pool thread.
        /// </summary>
        public void OLEDFWUpdate_Monitor(object sender, DoWorkEventArgs e)
        {
            int result = 0;

            if (IsOLED)
            {
                if (IsOLED_SPIFLASH)
                {
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        TextBlock_ProgressBar.Text = "(1/2)";
                        TextBlock_ProgressBar.Visibility = Visibility.Visible;
                    }));
                }

                result = Nuvoton_FW_Update.Set_OLED_UpdateAPROM(Binfile_OLED, VID_MCU1, PID_MCU1);
                Thread.Sleep(2000);

                // The SPI-flash result replaces the APROM one, so a failing SPI-flash write turns
                // the result into a failure.
                if (IsOLED_SPIFLASH && (result == 1))
                {
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        ProgressBar_FWUpdate.Value = 0;
                        TextBlock_ProgressBar.Text = "(2/2)";
                    }));

                    result = Nuvoton_FW_Update.Set_OLED_UpdateSPIFLASH(Binfile_OLED_SPIFLASH, VID_MCU1, PID_MCU1);
                }

                // The success flag is set from the flash result before disconnect and reset
                // overwrite result, so the dialog below reports on those two commands.
                if (result == 1)
                {
                    OLEDFWUpdateSuccess = true;

                    result = Nuvoton_FW_Update.Set_OLED_CMD_Disconnect(VID_MCU1, PID_MCU1);
                    int RESETresult = Nuvoton_FW_Update.Set_OLED_CMD_RESET(VID_MCU1, PID_MCU1);
                    if (result == 1)
                        result = RESETresult;

                    // 7A41's OLED will response Disconnect command, not response RESET command
                }
                else
                {
                    OLEDFWUpdateSuccess = false;
                }

                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (result != 1)
                        MessageBox.Show(Nuvoton_FW_Update.GetErrorString(result), AppName);
                }));
            }
        }
        /// <summary>
        /// Worker body for one LED flash on VID_Target/PID_Target: writes the image, switches the
        /// MCU from loader to application and logs the firmware checksum. A switch result of 8 is
        /// rechecked by polling for the device and comparing its version with the bin.
        /// </summary>
        public void LEDFWUpdate_Monitor(object sender, DoWorkEventArgs e)
        {
            // Progress reaches the bar through FWUpdateEventHandler while this call runs. The
            // write's result is kept apart, so a failed write is shown here and only a later
            // failure at the end.
            int result = Nuvoton_FW_Update.UpdateAPROM(Binfile_LED, VID_Target, PID_Target);
            int APROMresult = result;
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (APROMresult != 1)
                    MessageBox.Show(Nuvoton_FW_Update.GetErrorString(APROMresult), AppName);
            }));

            if (result == 1)
            {
                // The completion handler reads OLEDFWUpdateSuccess, so the LED result is stored in
                // that flag too; MCU 2's pass keeps a failure of MCU 1's.
                if (LEDTarget_MCU1)
                    OLEDFWUpdateSuccess = true;

                result = Nuvoton_FW_Update.LDROM_GotoAPROM();

                // 對於使用 硬體重啟 的硬板，會直接重啟，無需額外再設置任何參數
                // 但是對於使用 硬體重啟 卻無效的硬板，可改用 韌體重啟(LDROM_GotoAPROM) 來重啟
                if (result == 8)
                {
                    // Polls every 100 ms and gives up after the eleventh miss (about one second),
                    // leaving result at 8. If the device appears and its version equals the bin
                    // version, e.g. both "A2", the flash counts as successful.
                    logW.Log_Write("// UpdateLED - Switch to APROM fail");

                    int getcount;
                    int Count = 0;
                    do
                    {
                        getcount = HID_Basic.IsDeviceConnect(VID_Target, PID_Target, 0, 0);
                        if (getcount > 0)
                        {
                            byte Ver_H = 0, Ver_L = 0;
                            Nuvoton_FW_Update.APROM_Get_FwVersion_APROM(ref Ver_H, ref Ver_L, VID_Target, PID_Target);
                            String version = Ver_H.ToString("X") + Ver_L.ToString("X");

                            if (LEDVer_bin_APROM == version)
                            {
                                logW.Log_Write("               but update success");
                                result = 1;
                            }
                            else
                            {
                                logW.Log_Write("               and update fail");
                            }

                            logW.Log_Write("               BIN: v" + LEDVer_bin_APROM + "    FW: v" + version);

                            break;
                        }
                        else
                        {
                            if ((++Count) > 10) // time > 1s
                            {
                                logW.Log_Write("               Time out");   // keep 8 as end code
                                break;
                            }
                            Thread.Sleep(100);
                        }
                    } while (getcount < 1);
                }

                byte highVer = 0x00;
                byte lowVer = 0x00;
                Nuvoton_FW_Update.APROM_Get_FwCheckSum_APROM(ref highVer, ref lowVer, VID_Target, PID_Target);
                // High byte shifted left by 8 plus low byte, e.g. 0x12 and 0x34 give 0x1234,
                // logged as four hex digits.
                UInt16 FwCheckSum = (ushort)((highVer << 8) + lowVer);
                logW.Log_Write("// UpdateLED - FwCheckSum = 0x" + FwCheckSum.ToString("X").PadLeft(4, '0'));
            }
            else
            {
                OLEDFWUpdateSuccess = false;
            }

            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (result != 1 && APROMresult == 1)
                    MessageBox.Show(Nuvoton_FW_Update.GetErrorString(result), AppName);
            }));
        }
        /// <summary>
        /// Starts the LED flash for MCU 1 after ending the listed processes; the completion handler
        /// moves on to MCU 2.
        /// </summary>
        private void Button_UpdateLEDFW_Click(object sender, RoutedEventArgs e)
        {
            // A running worker of either kind blocks a new flash, since both use the same devices
            // and the same progress bar.
            if (!FWUpdateWorker_OLED.IsBusy && !FWUpdateWorker_LED.IsBusy)
            {
                Button_UpdateLEDFW.IsEnabled = false;
                KillExe();
                logW.Log_Write("// FW update UI - Start update LED");

                ProgressBar_FWUpdate.Value = 0;
                ProgressBar_Count = 0;

                VID_Target = VID_MCU1;
                PID_Target = PID_MCU1;
                LEDTarget_MCU1 = true;

                FWUpdateWorker_LED.RunWorkerAsync();
            }
            else
            {
                MessageBox.Show("FW updating, please wait.", AppName);
            }
        }
        /// <summary>
        /// Starts the OLED worker, which always addresses MCU 1, so no target is set here.
        /// </summary>
        private void Button_UpdateOLEDFW_Click(object sender, RoutedEventArgs e)
        {
            if (!FWUpdateWorker_OLED.IsBusy && !FWUpdateWorker_LED.IsBusy)
            {
                Button_UpdateOLEDFW.IsEnabled = false;
                KillExe();
                logW.Log_Write("// FW update UI - Start update OLED");

                ProgressBar_FWUpdate.Value = 0;
                ProgressBar_Count = 0;

                FWUpdateWorker_OLED.RunWorkerAsync();
            }
            else
            {
                MessageBox.Show("FW updating, please wait.", AppName);
            }
        }

        /// <summary>
        /// Runs JT1.vbs from JT1Path under wscript with the given argument (/on, /off or none) and
        /// waits up to five seconds, killing the script if it has not exited. JT1running is true
        /// during the run, so Window_Closing waits for it.
        /// </summary>
        private void JT1Toucher(string arg = "")
        {
            Process process = new Process();
            try
            {
                JT1running = true;
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "wscript",
                    Arguments = JT1Path + "JT1.vbs " + arg,
                    Verb = "runas",
                    UseShellExecute = false
                };

                if (process.Start() == false)
                {
                    logW.Log_Write("//                Process start failed");
                }
                else if (process.WaitForExit(5000) == false)
                {
                    logW.Log_Write("//                Not exited. Kill process.");
                    process.Kill();
                }

                JT1running = false;
            }
            catch (Exception err)
            {
                // The flag is cleared here too, or Window_Closing would wait on it forever; Kill
                // throws again when the script never started or has already ended.
                JT1running = false;
                try
                {
                    if (process != null)
                    {
                        process.Kill();
                    }
                }
                catch (Exception)
                {
                }

                logW.Log_Write("//                Failed : " + err);
            }
        }

        /// <summary>
        /// Writes the helper files from the JT1 resources into JT1Path, string values as text and
        /// byte arrays as binary, creating the folder first. The folder and each file get up to
        /// five attempts, and files already present are kept. When all exist, JT1.vbs is started
        /// with /del and this executable's module name, and the method returns true without waiting
        /// for it.
        /// </summary>
        private bool JT1FileCreate()
        {
            Dictionary<string, Object> FileList = new Dictionary<string, Object>
            {
                { "JT1.vbs", JT1.JT1_vbs },
                { "DelJT1.cmd", JT1.DelJT1_cmd },
                { "JT1Toucher.exe", JT1.JT1Toucher_exe },
                { "Driver_Engine_x64.dll", JT1.Driver_Engine_x64_dll },
                { "NTIOLib.sys", JT1.NTIOLib_sys },
                { "NTIOLib_X64.sys", JT1.NTIOLib_X64_sys }
            };

            int RetryCount = 5;

            // The post-decrement allows five attempts, and the logged 5 - RetryCount numbers them
            // 1 to 5.
            while (Directory.Exists(JT1Path) == false && (RetryCount--) > 0)
            {
                try
                {
                    Directory.CreateDirectory(JT1Path);
                }
                catch (Exception err)
                {
                    logW.Log_Write("//                Create directory failed : " + (5 - RetryCount) + "\n" +
                                  "                  " + err);
                }
            }

            if (Directory.Exists(JT1Path) == false)
            {
                logW.Log_Write("//                Create directory failed");
                return false;
            }

            bool AllFilesPass = true;

            for (int i = 0; i < FileList.Count; i++)
            {
                RetryCount = 5;

                while (File.Exists(JT1Path + FileList.ElementAt(i).Key) == false && (RetryCount--) > 0)
                {
                    try
                    {
                        // A value that is neither string nor byte[] writes nothing, so its five
                        // attempts pass and the file is reported as failed.
                        if (FileList.ElementAt(i).Value is string S)
                        {
                            File.WriteAllText(JT1Path + FileList.ElementAt(i).Key, S);
                        }
                        else if (FileList.ElementAt(i).Value is byte[] B)
                        {
                            File.WriteAllBytes(JT1Path + FileList.ElementAt(i).Key, B);
                        }
                    }
                    catch (Exception err)
                    {
                        logW.Log_Write("//                Create " + FileList.ElementAt(i).Key + " failed : " + (5 - RetryCount) + "\n" +
                                      "                  " + err);
                    }
                }

                if (File.Exists(JT1Path + FileList.ElementAt(i).Key) == false)
                {
                    AllFilesPass = false;
                    logW.Log_Write("//                Create " + FileList.ElementAt(i).Key + " failed");
                }
            }

            if (AllFilesPass == false)
            {
                return false;
            }
            else
            {
                Process process = new Process()
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "wscript",
                        Arguments = JT1Path + "JT1.vbs /del " + Process.GetCurrentProcess().MainModule.ModuleName,
                        Verb = "runas",
                        UseShellExecute = false
                    }
                };
                process.Start();
            }

            return true;
        }

        /// <summary>
        /// Removes the helper folder and everything in it; errors are ignored, e.g. when the folder
        /// does not exist.
        /// </summary>
        private void JT1FileDelete()
        {
            try
            {
                Directory.Delete(JT1Path, true);
            }
            catch { }
        }

        /// <summary>
        /// Copies a WPF resource, given by relative URI, into a file, overwriting any existing file
        /// of that name.
        /// </summary>
        private void CreateFileFromResource(string ResourceFullName, string FileFullName)
        {
            Stream sm = Application.GetResourceStream(new Uri(ResourceFullName, UriKind.Relative)).Stream;
            byte[] b = new byte[sm.Length];
            sm.Read(b, 0, (int)sm.Length);

            FileStream fs = new FileStream(FileFullName, FileMode.Create);
            fs.Write(b, 0, b.Length);

            sm.Close();
            fs.Close();
        }

        /// <summary>
        /// Ends a fixed set of processes by name, some with * as a wildcard, before any flash
        /// starts; CheckVersion ends four of the same names before reading versions.
        /// </summary>
        private void KillExe()
        {
            TaskKill.Taskkill("CC_Engine_*");
            TaskKill.Taskkill("LEDKeeper2.exe");
            TaskKill.Taskkill("cpuz.exe");
            TaskKill.Taskkill("aida64.exe");
            TaskKill.Taskkill("HWMonitor*");
            TaskKill.Taskkill("ComputerZ*");
        }
    }
}
