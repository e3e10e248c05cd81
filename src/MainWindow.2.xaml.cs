/*
 * Detects the motherboard through WMI and finds the one or two connected HID MCUs, each either in
 * its application image or in 0x3F00 loader mode. It then picks matching LED and OLED firmware
 * images from the current directory, reads the devices' firmware versions and decides whether LED
 * and/or OLED firmware can be flashed. The constructor runs CheckModel, CheckConnect,
 * CheckBinfile, CheckVersion and CheckUpdatable in that order on a background task, because each
 * check reads fields written by the earlier ones (MB_Model_hex, PID_MCU1, IsOLED, the version
 * strings). Back on the UI thread it acts on the command line. -v writes the result to the
 * registry, -f flashes without UI and -7C35 has its own board rule. With none of these it shows
 * the window, whose buttons start BackgroundWorkers. The shared completion handler re-reads
 * versions, chains the second MCU, resets the devices and offers a restart.
 */
using System;
using System.IO;
using System.Windows;
using System.Diagnostics;
using System.ComponentModel;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Threading;
using System.Management;

namespace VelvoVo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Caption passed to every MessageBox.Show call in this class, so all dialogs of the tool
        /// carry the same title.
        /// </summary>
        private const string AppName = "LED Update Tool";

        /// <summary>
        /// Modal dialog created only on the -7C35 path, when the board passes the model and image
        /// checks but neither connects nor reports a version.
        /// </summary>
        private Window_7C35_Warning Window_7C35;

        /// <summary>
        /// Captured once at construction. Element 0 is the executable path, so Array.IndexOf
        /// returns -1 only when a switch is really absent, and any other index (even the 1 assigned
        /// later to arg_f) just means "present".
        /// </summary>
        private string[] pargs = Environment.GetCommandLineArgs();

        /// <summary>
        /// Both update workers are checked with IsBusy by the button handlers and by
        /// Window_Closing, so only one flash runs at a time and the window cannot close mid-flash.
        /// Both report to FWUpdateCompletedEventHandler.
        /// </summary>
        private readonly BackgroundWorker FWUpdateWorker_OLED = new BackgroundWorker();
        private readonly BackgroundWorker FWUpdateWorker_LED = new BackgroundWorker();

        /// <summary>
        /// Relative file name, so the log lands in whatever the current directory is when LogWriter
        /// opens it.
        /// </summary>
        private LogWriter logW = new LogWriter("OLED.log");

        /// <summary>
        /// Folder for the extracted hardware-reset helper files. Path.GetTempPath ends in a
        /// separator, so plain concatenation yields a valid folder path ending in a backslash.
        /// </summary>
        private string JT1Path = Path.GetTempPath() + @"JT1Toucher\";

        /// <summary>
        /// Device the LED worker flashes. The LED button sets it to MCU1, and
        /// FWUpdateCompletedEventHandler switches it to MCU2 for the second pass.
        /// </summary>
        private ushort VID_Target;
        private ushort PID_Target;
        /// <summary>
        /// True while the first of a possibly two-step LED update (MCU1) is running, so the
        /// completion handler knows MCU2 is still to be done.
        /// </summary>
        private bool LEDTarget_MCU1;
        /// <summary>
        /// USB IDs of the first and second MCU as chosen by CheckConnect. A PID of 0x3F00 is
        /// treated throughout as "device sits in loader (LDROM) mode".
        /// </summary>
        private ushort VID_MCU1;
        private ushort PID_MCU1;
        private ushort VID_MCU2;
        private ushort PID_MCU2;
        /// <summary>
        /// Model ID parsed from the LED image name: the four hex digits after "MB_".
        /// </summary>
        private ushort PID_BIN;
        private int deviceNumber_APROM = 0;
        private int deviceNumber_LDROM = 0;
        /// <summary>
        /// Model ID read from the serial string of a 0x76 device (its first four characters as
        /// hex). It stands in for PID_MCU1 when that PID is the shared 0x76 value.
        /// </summary>
        private ushort SerialNumberModel = 0;
        private string SerialNumberString = "";
        /// <summary>
        /// MCU_1/MCU_2 say how many usable devices CheckConnect accepted. Later checks, the UI and
        /// the update paths all branch on them.
        /// </summary>
        private bool MCU_LDROM = false;
        private bool MCU_1 = false;
        private bool MCU_2 = false;

        /// <summary>
        /// Full paths of the chosen image files. They stay empty when CheckBinfile finds no usable
        /// file.
        /// </summary>
        private string Binfile_LED = "";
        private string Binfile_OLED = "";
        private string Binfile_OLED_SPIFLASH = "";

        /// <summary>
        /// IsOLED and IsOLED_SPIFLASH come from the device PID in CheckConnect, and the *_Bin flags
        /// say CheckBinfile found the matching file. The recurring test IsOLED &amp;&amp;
        /// IsOLED_Bin &amp;&amp; IsOLED_SPIFLASH == IsOLED_SPIFLASH_Bin means the OLED set is
        /// complete.
        /// </summary>
        private bool IsLED = false;
        private bool IsLED_Bin = false;
        private bool IsOLED = false;
        private bool IsOLED_Bin = false;
        private bool IsOLED_SPIFLASH = false;
        private bool IsOLED_SPIFLASH_Bin = false;
        private bool Is7B17 = false;
        private bool Is1720 = false;
        private bool IsB926 = false;
        /// <summary>
        /// Despite its name, both the OLED and the LED worker write this flag, and
        /// FWUpdateCompletedEventHandler reads it to choose between the success and failure
        /// messages.
        /// </summary>
        private bool OLEDFWUpdateSuccess = true;
        private bool LEDFWUpdateSuccess = true;
        public int _ProgressBar_Count = 0;
        /// <summary>
        /// Progress value that can be set from any thread. The setter posts the bar update through
        /// Dispatcher.BeginInvoke instead of touching the control directly, so worker threads and
        /// the library's progress event can assign it.
        /// </summary>
        public int ProgressBar_Count
        {
            get { return _ProgressBar_Count; }
            set
            {
                Dispatcher.BeginInvoke(new Action(() => ProgressBar_FWUpdate.Value = value));
                _ProgressBar_Count = value;
            }
        }

        //CheckResult
        private bool IsPassed_CheckModel = false;
        /// <summary>
        /// Results of the four checks, written once by the constructor's background task (and again
        /// for -7C35 before exit). The UI branch, -v and -f all gate on them.
        /// </summary>
        private bool IsPassed_CheckConnect = false;
        private bool IsPassed_CheckBinfile = false;
        private bool IsPassed_CheckVersion = false;
        private bool IsPassed_CheckSpecial = false;

        //MB Information
        private struct Struct_MB
        {
            public string Manufacturer;
            public string Model;
            public string PCBVersion;
            public int Model_hex;
        }

        /// <summary>
        /// Board model as a number: the four hex digits after "MS-" in the baseboard product
        /// string, for example "...MS-ABCD..." gives 0xABCD. CheckModel's special rules may replace
        /// it with 0xB926 or 0x1720.
        /// </summary>
        private ushort MB_Model_hex = 0;

        private string MB_Manufacturer = "";
        private string MB_Model = "";
        private string MB_PCBVersion = "";

        //Version
        private string OLEDSPIFLASHVer_bin_APROM = "00";
        /// <summary>
        /// Version strings hold hex digits. The defaults "00" and "0000" parse as 0, so a version
        /// that was never read compares as 0: an image "12" (0x12 = 18) against a default "00"
        /// counts as newer.
        /// </summary>
        private string OLEDSPIFLASHVer_FW_APROM = "00";
        private string OLEDVer_bin_APROM = "00";
        private string OLEDVer_FW_APROM = "00";
        private string LEDVer_bin_APROM = "00";
        private string LEDVer_FW_APROM_1 = "00";
        private string LEDVer_FW_APROM_2 = "00";
        private string LDROMVer_1 = "0000";
        private string LDROMVer_2 = "0000";

        /// <summary>
        /// Bit combination from Enum_Updatable: CheckUpdatable sets 1 for LED and adds 2 for OLED,
        /// so 3 means both.
        /// </summary>
        private byte Updatable = 0;
        private enum Enum_Updatable
        {
            Disable = 0,
            UpdateLED = 1,
            UpdateOLED = 2,
            UpdateLEDAndOLED = 3,
        }

        /// <summary>
        /// Set when the first CheckConnect attempt fails and the reset helper is extracted. The
        /// completion handler then turns the LED switch back on and deletes the helper folder.
        /// </summary>
        private bool IsScanFwError = false;
        /// <summary>
        /// True while the helper script process runs. Window_Closing spins on it so the window does
        /// not close under a running reset.
        /// </summary>
        private bool JT1running = false;
        public MainWindow()
        {
            InitializeComponent();

            //Set Title
            TextBlock_APVersion.Text = this.GetType().Assembly.GetName().Version.ToString();

            logW.Log_Write("//==================== Start Update Tool ====================//");
            // IsBusy = 1 marks the tool as running. Window_Closing writes 2 at the end.
            CRegistry.SetKeyValue("", "IsBusy", 1, RegistryValueKind.DWord);
            // Library progress events feed ProgressBar_Count, whose setter handles the
            // cross-thread update.
            Nuvoton_FW_Update.ProgressChanged += FWUpdateEventHandler;
            // The two workers use different DoWork methods but share one completion handler, which
            // tells them apart only through LEDTarget_MCU1 and MCU_2.
            FWUpdateWorker_LED.DoWork += LEDFWUpdate_Monitor;
            FWUpdateWorker_LED.RunWorkerCompleted += FWUpdateCompletedEventHandler;
            FWUpdateWorker_OLED.DoWork += OLEDFWUpdate_Monitor;
            FWUpdateWorker_OLED.RunWorkerCompleted += FWUpdateCompletedEventHandler;

            int arg_v = Array.IndexOf(pargs, "-v");
            int arg_f = Array.IndexOf(pargs, "-f");
            int arg_7C35 = Array.IndexOf(pargs, "-7C35");
            // The window is shown only when none of -v, -f and -7C35 is given. Other switches such
            // as -force leave the UI mode on.
            bool bShowUI = (arg_v == -1 && arg_f == -1 && arg_7C35 == -1);

            if (!bShowUI)
            {
                Visibility = Visibility.Hidden;
            }

            // The checks do WMI queries, HID I/O, process kills, retries and multi-second sleeps,
            // so they run off the UI thread, and only the results are handed to the dispatcher
            // below.
            Task.Run(() =>
            {
                // Order matters: CheckConnect uses nothing from CheckModel, but CheckBinfile
                // compares against MB_Model_hex and PID_MCU1, CheckVersion needs the MCU and OLED
                // flags, and CheckUpdatable needs all of them.
                IsPassed_CheckModel = CheckModel();
                IsPassed_CheckConnect = CheckConnect();
                IsPassed_CheckBinfile = CheckBinfile();
                IsPassed_CheckVersion = CheckVersion();
                CheckUpdatable();
                // Dispatcher.Invoke blocks the background task until this UI-side block, including
                // any dialog it shows, has finished.
                Dispatcher.Invoke(new Action(() =>
                {
                    //7C35
                    if (arg_7C35 > -1)
                    {
                        logW.Log_Write("// Command - MS7C35");
                        bool? r = false;
                        // The -7C35 rule applies only when the board model is 0x7C35 and the PCB
                        // version string starts with "2".
                        if (MB_Model_hex == 0x7C35 && MB_PCBVersion.Substring(0, 1) == "2")
                        {
                            logW.Log_Write("// MS7C35 - PCB " + MB_PCBVersion);
                            // When all four checks pass, setting arg_f to a non -1 value makes the
                            // -f branch below run, so this board is flashed exactly as if -f had
                            // been given.
                            if (IsPassed_CheckModel && IsPassed_CheckConnect && IsPassed_CheckBinfile && IsPassed_CheckVersion)
                            {
                                logW.Log_Write("// MS7C35 - FW is working");
                                arg_f = 1;
                            }
                            else if (IsPassed_CheckModel && IsPassed_CheckBinfile && IsPassed_CheckVersion == false && IsPassed_CheckConnect == false)
                            {
                                logW.Log_Write("// MS7C35 - FW Error, start scanning");
                                Window_7C35 = new Window_7C35_Warning();
                                Window_7C35.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                                r = Window_7C35.ShowDialog();
                                Window_7C35.Close();
                                logW.Log_Write("// MS7C35 - " + r);
                            }
                        }
                    }

                    //arg -v for detecting
                    if (arg_v != -1)
                    {
                        logW.Log_Write("// Command - v");
                        if (!IsPassed_CheckModel || !IsPassed_CheckConnect || !IsPassed_CheckBinfile || !IsPassed_CheckVersion)
                        {
                            Updatable = 0;
                        }
                        WriteRegistry(Updatable);
                        Close();
                    }

                    //arg -f for update FW
                    else if (arg_f != -1)
                    {
                        logW.Log_Write("// Command - f");
                        // A device already up to date is still taken through the steps below.
                        // Nothing is flashed then, because every flashing branch requires the
                        // matching Updatable bit.
                        if (IsPassed_CheckModel && IsPassed_CheckConnect && IsPassed_CheckBinfile && IsPassed_CheckVersion)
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
                            // With Updatable set to 0, neither flashing branch below passes its
                            // Updatable test, so after Close the code only kills processes and
                            // sleeps before closing again.
                            Updatable = 0;
                            logW.Log_Write("// Check fail, stop FW update.");
                            Close();
                        }
                        // The processes listed in KillExe are ended before the device is touched,
                        // followed by a 2 s pause.
                        KillExe();
                        Thread.Sleep(2000);
                        //Run
                        if ((IsOLED && IsOLED_Bin && IsOLED_SPIFLASH == false && IsOLED_SPIFLASH_Bin == false) ||
                            (IsOLED && IsOLED_Bin && IsOLED_SPIFLASH && IsOLED_SPIFLASH_Bin))
                        {
                            if (Updatable == (int)Enum_Updatable.UpdateOLED ||
                                Updatable == (int)Enum_Updatable.UpdateLEDAndOLED)
                            {
                                int ret = 0;
                                // The application image is written first. The SPI flash image
                                // follows only if that succeeded, with 2 s and 4 s pauses around
                                // it.
                                ret = Nuvoton_FW_Update.Set_OLED_UpdateAPROM(Binfile_OLED, VID_MCU1, PID_MCU1);

                                //Update SPIFLASH
                                if (IsOLED_SPIFLASH && ret == (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                                {
                                    Thread.Sleep(2000);
                                    ret = Nuvoton_FW_Update.Set_OLED_UpdateSPIFLASH(Binfile_OLED_SPIFLASH, VID_MCU1, PID_MCU1);
                                    Thread.Sleep(4000);
                                }
                                //check
                                if (ret != (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                                {
                                    OLEDFWUpdateSuccess = false;
                                    logW.Log_Write("// UpdateOLED - " + Nuvoton_FW_Update.GetErrorString(ret));
                                }

                                //Exit
                                ret = Nuvoton_FW_Update.Set_OLED_CMD_Disconnect(VID_MCU1, PID_MCU1);
                                int resetRet = Nuvoton_FW_Update.Set_OLED_CMD_RESET(VID_MCU1, PID_MCU1);
                                if (ret == (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                                {
                                    ret = resetRet;
                                }
                                if (ret != (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                                {
                                    OLEDFWUpdateSuccess = false;
                                    logW.Log_Write("// UpdateOLED - " + Nuvoton_FW_Update.GetErrorString(ret));
                                }
                                else
                                {
                                    OLEDFWUpdateSuccess = true;
                                    logW.Log_Write("// UpdateOLED - " + Nuvoton_FW_Update.GetErrorString(ret));

                                }
                                //Reset
                                Thread.Sleep(500);
                                Nuvoton_FW_Update.Set_ResetMCU(VID_MCU1, PID_MCU1);
                                Thread.Sleep(3000);
                            }
                        }
                        else if (IsLED_Bin && (Updatable == (int)Enum_Updatable.UpdateLED ||
                                 Updatable == (int)Enum_Updatable.UpdateLEDAndOLED))
                        {
                            // LED update for MCU1, then LDROM_GotoAPROM, then the same for MCU2
                            // when present. Each result is only logged and never stops the
                            // sequence.
                            int ret = 0;
                            logW.Log_Write("// UpdateLED - Update MCU_1");
                            ret = Nuvoton_FW_Update.UpdateAPROM(Binfile_LED, VID_MCU1, PID_MCU1);
                            logW.Log_Write("// UpdateLED - " + Nuvoton_FW_Update.GetErrorString(ret));
                            //GotoAPROM
                            ret = Nuvoton_FW_Update.LDROM_GotoAPROM();
                            if (MCU_2)
                            {
                                Thread.Sleep(500);
                                logW.Log_Write("// UpdateLED - Update MCU_2");
                                ret = Nuvoton_FW_Update.UpdateAPROM(Binfile_LED, VID_MCU2, PID_MCU2);
                                logW.Log_Write("// UpdateLED - " + Nuvoton_FW_Update.GetErrorString(ret));
                                //GotoAPROM
                                ret = Nuvoton_FW_Update.LDROM_GotoAPROM();
                            }

                            //Reset
                            Thread.Sleep(1000);
                            logW.Log_Write("// UpdateLED - Reset MCU_1");
                            ret = Nuvoton_FW_Update.Set_ResetMCU(VID_MCU1, PID_MCU1);
                            logW.Log_Write("// UpdateLED - " + Nuvoton_FW_Update.GetErrorString(ret));
                            if (MCU_2)
                            {
                                logW.Log_Write("// UpdateLED - Reset MCU_2");
                                ret = Nuvoton_FW_Update.Set_ResetMCU(VID_MCU2, PID_MCU2);
                                logW.Log_Write("// UpdateLED - " + Nuvoton_FW_Update.GetErrorString(ret));
                            }
                        }

                        Close();

                    }
                    else if (arg_v == -1 && arg_f == -1 && arg_7C35 == -1)
                    {
                        logW.Log_Write("// Command - UI");
                        // MCU1 label: a 0x76 device shows its serial-derived model, a loader
                        // device shows "LDROM", any other shows its PID in hex (0x7C34 shows
                        // "7C34"). The version label uses whatever CheckVersion read, "00" if
                        // nothing.
                        if (MCU_1)
                        {
                            if (PID_MCU1 == 0x76)
                            {
                                TextBlock_Model_MCU1.Text = SerialNumberModel.ToString("X");
                            }
                            else if (PID_MCU1 == 0x3F00)
                            {
                                TextBlock_Model_MCU1.Text = "LDROM";
                            }
                            else
                            {
                                TextBlock_Model_MCU1.Text = PID_MCU1.ToString("X");
                            }

                            TextBlock_Ver_MCU1.Text = "v." + LEDVer_FW_APROM_1;
                        }
                        else
                        {
                            TextBlock_Model_MCU1.Text = "Not Connect";
                        }

                        // MCU2 label follows the same scheme, with 0x7863 as the shared PID. Its
                        // model shown is MCU1's SerialNumberModel, which CheckConnect required
                        // MCU2's serial to match.
                        if (MCU_2)
                        {
                            TextBlock_MCU2.Visibility = Visibility.Visible;
                            if (PID_MCU2 == 0x7863)
                            {
                                TextBlock_Model_MCU2.Text = SerialNumberModel.ToString("X");
                            }
                            else if (PID_MCU2 == 0x3F00)
                            {
                                TextBlock_Model_MCU2.Text = "LDROM";
                            }
                            else
                            {
                                TextBlock_Model_MCU2.Text = PID_MCU2.ToString("X");
                            }

                            TextBlock_Ver_MCU2.Text = "v." + LEDVer_FW_APROM_2;
                        }

                        // Right-hand column shows the model and version parsed from the LED image
                        // name.
                        TextBlock_Model_Object.Text = PID_BIN.ToString("X");
                        TextBlock_Ver_Object.Text = "v." + LEDVer_bin_APROM;

                        // OLED rows and the OLED button stay hidden unless CheckConnect marked the
                        // device as having an OLED.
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

                        //CheckResult
                        if (!IsPassed_CheckModel)
                        {
                            MessageBox.Show("Not Supported this Model.", AppName);
                            Button_UpdateLEDFW.IsEnabled = false;
                            Button_UpdateOLEDFW.IsEnabled = false;
                        }
                        if (!IsPassed_CheckConnect)
                        {
                            MessageBox.Show("Connect to device Fail.", AppName);
                            Button_UpdateLEDFW.IsEnabled = false;
                            Button_UpdateOLEDFW.IsEnabled = false;
                        }
                        if (!IsPassed_CheckBinfile)
                        {
                            Button_UpdateLEDFW.IsEnabled = false;
                            Button_UpdateOLEDFW.IsEnabled = false;
                        }
                        // Buttons are re-enabled when the base checks pass and either the version
                        // read succeeded or a device sits in loader mode. CheckVersion returns
                        // false for a loader device, so this exception is what lets such a device
                        // be flashed.
                        if (IsPassed_CheckModel && IsPassed_CheckConnect && IsPassed_CheckBinfile && (IsPassed_CheckVersion || PID_MCU1 == 0x3F00 || PID_MCU2 == 0x3F00))
                        {
                            // Enabling does not look at Updatable, so the user can flash even when
                            // the image is not newer.
                            if (IsLED_Bin)
                            {
                                Button_UpdateLEDFW.IsEnabled = true;
                            }
                            if ((IsOLED && IsOLED_Bin && IsOLED_SPIFLASH == false && IsOLED_SPIFLASH_Bin == false) ||
                                (IsOLED && IsOLED_Bin && IsOLED_SPIFLASH && IsOLED_SPIFLASH_Bin))
                            {
                                Button_UpdateOLEDFW.IsEnabled = true;
                            }
                        }
                        else if (Array.IndexOf(pargs, "-force") > -1)
                        {
                            Button_UpdateLEDFW.IsEnabled = true;
                        }

                    }
                    // Command modes end the process here. Exit code 1 is the default, and 0x7C35
                    // is returned for the board rule cases below.
                    if (bShowUI == false)
                    {
                        int arg_return = 1;
                        if (arg_7C35 > -1)
                        {
                            // Connect, image and version checks are run again after any flashing
                            // above, so the exit code reflects the device state now rather than
                            // before the update.
                            IsPassed_CheckConnect = CheckConnect();
                            IsPassed_CheckBinfile = CheckBinfile();
                            IsPassed_CheckVersion = CheckVersion();
                            //7C35
                            if (MB_Model_hex == 0x7C35 && MB_PCBVersion.Substring(0, 1) == "2")
                            {
                                if (IsPassed_CheckModel && IsPassed_CheckConnect && IsPassed_CheckBinfile && IsPassed_CheckVersion)
                                {
                                    // After a successful -f flash the 0x7C35 code is returned only
                                    // if MCU1 now reports version "A1".
                                    if (LEDVer_FW_APROM_1 == "A1")
                                    {
                                        arg_return = 0x7C35;
                                    }
                                }
                                else if (IsPassed_CheckModel && IsPassed_CheckBinfile && IsPassed_CheckVersion == false && IsPassed_CheckConnect == false)
                                {
                                    arg_return = 0x7C35;
                                }
                                else if (IsPassed_CheckModel && IsPassed_CheckBinfile && IsPassed_CheckVersion == false && IsPassed_CheckConnect == true)
                                {
                                    arg_return = 0x7C35;
                                }
                            }
                        }

                        Close();
                        // Environment.Exit ends the process with arg_return right after Close, so
                        // nothing after this line in the block matters.
                        Environment.Exit(arg_return);
                    }
                }));
            });
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is refused while either worker is flashing. The user gets a message and the
            // window stays open.
            if (FWUpdateWorker_OLED.IsBusy || FWUpdateWorker_LED.IsBusy)
            {
                MessageBox.Show("FW updating, please wait.", AppName);
                e.Cancel = true;
                return;
            }

            // Busy-wait on the UI thread until the helper script started from CheckConnect has
            // exited.
            while (JT1running)
            {
                Thread.Sleep(50);
            }
            // Creates or truncates an empty file named "T" in the current directory. Close
            // releases the handle File.Create returns.
            File.Create("T").Close();
            // IsBusy = 2 marks that the tool has finished.
            CRegistry.SetKeyValue("", "IsBusy", 2, RegistryValueKind.DWord);
            logW.Log_Write("//==================== End Update Tool ====================//");
        }

        /// <summary>
        /// Publishes the detection result for -v under the tool's registry key. The parameter
        /// shadows the field, so callers pass the already adjusted value.
        /// </summary>
        private void WriteRegistry(byte Updatable)
        {
            //Check exist and delete
            if (CRegistry.IsKeyExist("") == true)
            {
                CRegistry.DeleteAllKey("");
            }

            //PID, Model name
            CRegistry.SetKeyValue("", "PID", PID_MCU1.ToString("X"), RegistryValueKind.String);

            //Updatable
            CRegistry.SetKeyValue("", "Updatable", Updatable.ToString(), RegistryValueKind.String);

            //Version
            if (IsOLED && IsOLED_Bin && IsOLED_SPIFLASH == IsOLED_SPIFLASH_Bin)
            {
                CRegistry.SetKeyValue("", "OLED Version", OLEDVer_FW_APROM, RegistryValueKind.String);
            }
            else
            {
                #region Check LDROM, LED equal
                // With two MCUs the lower version is stored, compared as hex numbers: loader
                // "0102" (258) against "0103" (259) stores "0102". With one MCU, MCU1's value is
                // used as is.
                int LDROMVer_1_int = Convert.ToInt32(LDROMVer_1, 16);
                int LDROMVer_2_int = Convert.ToInt32(LDROMVer_2, 16);
                CRegistry.SetKeyValue("", "Loder Version", MCU_2 ? ((LDROMVer_1_int < LDROMVer_2_int) ? LDROMVer_1 : LDROMVer_2) : LDROMVer_1, RegistryValueKind.String);

                // Same rule for the LED version: "A2" (162) and "A1" (161) store "A1".
                int LEDVer_1_int = Convert.ToInt32(LEDVer_FW_APROM_1, 16);
                int LEDVer_2_int = Convert.ToInt32(LEDVer_FW_APROM_2, 16);
                CRegistry.SetKeyValue("", "LED Version", MCU_2 ? ((LEDVer_1_int < LEDVer_2_int) ? LEDVer_FW_APROM_1 : LEDVer_FW_APROM_2) : LEDVer_FW_APROM_1, RegistryValueKind.String);
                #endregion
            }
            Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string APVersion = ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString() + "." + ver.Revision.ToString("00");
            CRegistry.SetKeyValue("", "Tool Version", APVersion, RegistryValueKind.String);
        }
        /// <summary>
        /// Check WIN32_BaseBoard and connect device is correct
        /// </summary>
        /// <returns></returns>
        private bool CheckModel()
        {
            // Any exception, such as a null WMI property, a product string too short for Substring
            // or non-hex digits, lands in the catch. The catch clears the board fields, and the
            // method returns false.
            try
            {
                ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("select * from Win32_baseboard");
                ManagementObjectSearcher moSearcher2 = new ManagementObjectSearcher("select * from Win32_ComputerSystem");
                // Each baseboard instance overwrites the fields, so with several results the last
                // one wins. The model is the four characters after "MS-", parsed as hex.
                foreach (ManagementObject mo in moSearcher.Get())
                {
                    MB_Manufacturer = ((string)mo["Manufacturer"]);
                    MB_Model = ((string)mo["Product"]);
                    MB_PCBVersion = ((string)mo["Version"]);
                    MB_Model_hex = Convert.ToUInt16(MB_Model.Substring(MB_Model.IndexOf("MS-") + 3, 4), 16);
                }

                #region Special Rule
                //检测是否存在指定文件
                var dirctory = new DirectoryInfo(Environment.CurrentDirectory);
                // GetUpperBound(0) is -1 for an empty array, so this is true when at least one
                // file matches the B92* pattern.
                if (dirctory.GetFiles("PELRAVEL_MB_B92*.bin").GetUpperBound(0) > -1)
                {
                    //检测设备是否连接
                    int devpidB924 = HID_Basic.IsDeviceConnect(0x1462, 0xB926, 0, 0);
                    if (devpidB924 > 0)
                    {
                        foreach (ManagementObject mo in moSearcher2.Get())
                        {
                            if (((string)mo["Model"]).IndexOf("B924") >= 0 || ((string)mo["Model"]).IndexOf("B926") >= 0 || ((string)mo["Model"]).IndexOf("B929") >= 0)
                            {
                                MB_Model = ((string)mo["Model"]);
                                MB_Model_hex = 0xB926;
                            }
                        }
                    }
                }
                #endregion

                logW.Log_Write("// CheckModel - MB Manufacturer: " + MB_Manufacturer);
                logW.Log_Write("// CheckModel - MB Model: " + MB_Model);
                #region Special Rule: PCB Version H
                // Board 0x7B17 with this product string is treated as model 0x1720.
                // CheckUpdatable's 7B17 rule relies on this remapping.
                if (MB_Model_hex == 0x7B17 && MB_Model.Contains("MPG Z390 GAMING EDGE AC"))
                {
                    MB_Model_hex = 0x1720;
                }
                #endregion

                // The manufacturer must contain one of the two strings, and the model must be in
                // one of the four support lists. A known manufacturer with an unlisted model falls
                // through to the final false.
                if (MB_Manufacturer.Contains("PELRAVEL") || MB_Manufacturer.Contains("SyvaNo"))
                {
                    if (Nuvoton_FW_Update.List_Support_1.Contains(MB_Model_hex) ||
                        Nuvoton_FW_Update.List_Support_2.Contains(MB_Model_hex) ||
                        Nuvoton_FW_Update.List_Support_Common_1.Contains(MB_Model_hex) ||
                        Nuvoton_FW_Update.List_Support_Common_2.Contains(MB_Model_hex))
                    {
                        logW.Log_Write("// CheckModel - Pass.");
                        return true;
                    }
                }
                else
                {
                    logW.Log_Write("// CheckModel - Model Not Supported.");
                    return false;
                }


            }
            catch
            {
                MB_Manufacturer = "";
                MB_Model = "";
                MB_PCBVersion = "";
                MB_Model_hex = 0;
            }

            logW.Log_Write("// CheckModel - Model Not Supported.");
            return false;
        }

        /// <summary>
        /// Enumerates devices up to three times, maps the counted devices onto MCU1/MCU2, validates
        /// serial-derived models and, between failed attempts, runs the hardware-reset helper
        /// script.
        /// </summary>
        private bool CheckConnect()
        {
            int rety = 3;
            int devnum_LDROM = 0;
            int devnum_CoreDisplay = 0;
            int devnum_CoreDisplay_LDROM = 0;
            int devnum = 0;
            int devnum_APROM2 = 0;
            ushort PID_Support = 0;

            // rety-- > 0 runs the body with rety at 2, 1 and 0, so "rety == 2" below means the
            // first failed attempt and the logged reset number 3 - rety counts 1, 2, 3.
            while (rety-- > 0)
            {
                // Each call returns how many devices with that VID/PID are present. They are
                // summed below to tell one-MCU from two-MCU layouts.
                devnum_LDROM = HID_Basic.IsDeviceConnect_Number(0x0416, 0x3F00);
                devnum_CoreDisplay = HID_Basic.IsDeviceConnect_Number(0x0DB0, 0x76);
                devnum_CoreDisplay_LDROM = HID_Basic.IsDeviceConnect_Number(0x0DB0, 0x7863);
                // The first PID of List_Support_1 with a device present wins. If none is found,
                // devnum ends as 0.
                foreach (var support in Nuvoton_FW_Update.List_Support_1)
                {
                    devnum = HID_Basic.IsDeviceConnect_Number(0x1462, support);
                    if (devnum > 0)
                    {
                        PID_Support = support;
                        break;
                    }
                }
                if (devnum == 0)
                {
                    // List_Support_2 entries are also searched by their paired PID from Dict_PID
                    // under the other VID. Every entry of List_Support_2 therefore needs a
                    // Dict_PID key, or the indexer throws KeyNotFoundException.
                    foreach (var support in Nuvoton_FW_Update.List_Support_2)
                    {
                        devnum = HID_Basic.IsDeviceConnect_Number(0x1462, support);
                        devnum_APROM2 = HID_Basic.IsDeviceConnect_Number(0x0DB0, Nuvoton_FW_Update.Dict_PID[support]);
                        if (devnum > 0 || devnum_APROM2 > 0)
                        {
                            PID_Support = support;
                            break;
                        }
                    }
                }
                // Exactly one device. Only a lone loader, a lone 0x76 device or a lone supported
                // PID is accepted. A lone 0x7863 or paired-PID device leaves MCU_1 false.
                if ((devnum_LDROM + devnum_CoreDisplay + devnum_CoreDisplay_LDROM + devnum + devnum_APROM2) == 1)
                {
                    MCU_1 = true;
                    //LDROM
                    if (devnum_LDROM == 1 && (devnum_CoreDisplay + devnum_CoreDisplay_LDROM + devnum + devnum_APROM2) == 0)
                    {
                        VID_MCU1 = 0x0416;
                        PID_MCU1 = 0x3F00;
                    }
                    else if (devnum_CoreDisplay == 1 && (devnum_LDROM + devnum_CoreDisplay_LDROM + devnum + devnum_APROM2) == 0)
                    {
                        VID_MCU1 = 0xDB0;
                        PID_MCU1 = 0x76;
                    }
                    else if (devnum == 1 && (devnum_LDROM + devnum_CoreDisplay + devnum_CoreDisplay_LDROM + devnum_APROM2) == 0)
                    {
                        VID_MCU1 = 0x1462;
                        PID_MCU1 = PID_Support;
                    }
                    else
                    {
                        MCU_1 = false;
                    }
                }
                else if ((devnum_LDROM + devnum_CoreDisplay + devnum_CoreDisplay_LDROM + devnum + devnum_APROM2) == 2)
                {
                    MCU_1 = MCU_2 = true;
                    //LDROM X 2
                    if (devnum_LDROM == 2 && (devnum_CoreDisplay + devnum_CoreDisplay_LDROM + devnum + devnum_APROM2) == 0)
                    {
                        VID_MCU1 = VID_MCU2 = 0x0416;
                        PID_MCU1 = PID_MCU2 = 0x3F00;
                    }
                    //LDROM, LED
                    else if (devnum_LDROM == 1 && devnum_CoreDisplay == 1 && (devnum_CoreDisplay_LDROM + devnum + devnum_APROM2) == 0)
                    {
                        VID_MCU1 = 0xDB0;
                        PID_MCU1 = 0x76;
                        VID_MCU2 = 0x0416;
                        PID_MCU2 = 0x3F00;
                    }
                    //LDROM, LED_LDROM
                    else if (devnum_LDROM == 1 && devnum_CoreDisplay_LDROM == 1 && (devnum_CoreDisplay + devnum + devnum_APROM2) == 0)
                    {
                        VID_MCU1 = 0x0416;
                        PID_MCU1 = 0x3F00;
                        VID_MCU2 = 0x0DB0;
                        PID_MCU2 = 0x7863;
                    }
                    //LDROM, APROM
                    else if (devnum_LDROM == 1 && devnum == 1 && (devnum_CoreDisplay + devnum_CoreDisplay_LDROM + devnum_APROM2) == 0)
                    {
                        VID_MCU1 = 0x1462;
                        PID_MCU1 = PID_Support;
                        VID_MCU2 = 0x0416;
                        PID_MCU2 = 0x3F00;
                    }
                    //LDROM, APROM of MCU_2
                    else if (devnum_LDROM == 1 && devnum_APROM2 == 1 && (devnum_CoreDisplay + devnum_CoreDisplay_LDROM + devnum) == 0)
                    {
                        VID_MCU1 = 0x0416;
                        PID_MCU1 = 0x3F00;
                        VID_MCU2 = 0x0DB0;
                        PID_MCU2 = Nuvoton_FW_Update.Dict_PID[PID_Support];
                    }
                    //LED, LED_LDROM
                    else if (devnum_CoreDisplay == 1 && devnum_CoreDisplay_LDROM == 1 && (devnum_LDROM + devnum + devnum_APROM2) == 0)
                    {
                        VID_MCU1 = 0xDB0;
                        PID_MCU1 = 0x76;
                        VID_MCU2 = 0xDB0;
                        PID_MCU2 = 0x7863;
                    }
                    //LED_APROM X 2
                    else if (devnum == 1 && devnum_APROM2 == 1 && (devnum_LDROM + devnum_CoreDisplay + devnum_CoreDisplay_LDROM) == 0)
                    {
                        VID_MCU1 = 0x1462;
                        PID_MCU1 = PID_Support;
                        VID_MCU2 = 0x0DB0;
                        PID_MCU2 = Nuvoton_FW_Update.Dict_PID[PID_Support];
                    }
                    else
                    {
                        MCU_1 = MCU_2 = false;
                    }
                }

                #region Read Serial Number
                // A 0x76 device is identified by its serial string. The 64-byte buffer is decoded,
                // NULs are removed, and the first four characters are read as hex, so "ABCD1234"
                // gives model 0xABCD, which must be in a common support list.
                if (MCU_1)
                {
                    if (PID_MCU1 == 0x76)
                    {
                        //HIDIAPI
                        IntPtr deviceHandle = HID_Basic.openMyDevice(0xDB0, 0x76, 0, 0, 1);
                        byte[] RptSerialNumber = new byte[64];
                        HID_Basic.GetSerialNumberString(deviceHandle, RptSerialNumber, 64);
                        SerialNumberString = System.Text.Encoding.Default.GetString(RptSerialNumber).Replace("\0", "");
                        SerialNumberModel = Convert.ToUInt16(SerialNumberString.Substring(0, 4), 16);
                        if (Nuvoton_FW_Update.List_Support_Common_1.Contains(SerialNumberModel))
                        {
                            logW.Log_Write("// CheckConnect - MCU1 : APROM Connected: " + SerialNumberModel.ToString("X"));
                        }
                        else if (Nuvoton_FW_Update.List_Support_Common_2.Contains(SerialNumberModel))
                        {
                            logW.Log_Write("// CheckConnect - MCU1 : APROM Connected: " + SerialNumberModel.ToString("X"));
                            
                        }
                        else
                        {
                            logW.Log_Write("// CheckConnect - MCU1 : Common ID APROM connected but not in support list: " + SerialNumberModel.ToString("X"));
                            MCU_1 = false;
                        }
                        // The handle opened above is closed before the next step, on both the
                        // accepted and the rejected path.
                        HID_Basic.CloseDevice(deviceHandle);
                    }
                    else if (PID_MCU1 == 0x3F00)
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
                    // A second 0x7863 device must carry the same serial-derived model as MCU1 and
                    // be in List_Support_Common_2. Otherwise both MCU flags are cleared, so a
                    // mismatched pair counts as not connected.
                    if (PID_MCU2 == 0x7863)
                    {
                        //HIDIAPI
                        IntPtr deviceHandle = HID_Basic.openMyDevice(0xDB0, 0x7863, 0, 0, 1);
                        byte[] RptSerialNumber = new byte[64];
                        HID_Basic.GetSerialNumberString(deviceHandle, RptSerialNumber, 64);
                        ushort SerialNumberModel_2 = Convert.ToUInt16(System.Text.Encoding.Default.GetString(RptSerialNumber).Replace("\0", "").Substring(0, 4), 16);
                        if (SerialNumberModel_2 != SerialNumberModel)
                        {
                            logW.Log_Write("// CheckConnect - MCU2 : APROM Connected: " + SerialNumberModel_2.ToString("X") + " (Not match with MCU1)");
                            MCU_1= MCU_2 = false;
                        }
                        else if (Nuvoton_FW_Update.List_Support_Common_2.Contains(SerialNumberModel_2))
                        {
                            logW.Log_Write("// CheckConnect - MCU2 : APROM Connected: " + SerialNumberModel_2.ToString("X") + " (MCU2)");
                        }
                        else
                        {
                            logW.Log_Write("// CheckConnect - MCU2 : Common ID APROM connected but not in support list: " + SerialNumberModel_2.ToString("X"));
                            MCU_1 = MCU_2 = false;
                        }
                        HID_Basic.CloseDevice(deviceHandle);
                    }
                    else if (PID_MCU2 == 0x3F00)
                    {
                        logW.Log_Write("// CheckConnect - MCU2 : LDROM Connected.");
                    }
                    else
                    {
                        logW.Log_Write("// CheckConnect - MCU2 : APROM Connected: " + PID_MCU2.ToString("X") + " (MCU2)");
                    }
                }
                #endregion

                // Success ends the retry loop. On failure, the first attempt extracts the helper
                // files and runs the script with "/off". Every failed attempt then runs it with no
                // argument, which blocks until the script exits, and waits 2 s before retrying.
                if (MCU_1)
                {
                    break;
                }
                else
                {
                    logW.Log_Write("// CheckConnect - Fail");
                    if (rety == 2)
                    {
                        IsScanFwError = true;
                        logW.Log_Write("// CheckConnect - Create HW Reset file");
                        JT1FileCreate();

                        logW.Log_Write("// CheckConnect - Turn off LED switch");
                        JT1Toucher("/off");
                    }
                    logW.Log_Write("// CheckConnect - Do HW Reset : " + (3 - rety));
                    JT1Toucher();
                    Thread.Sleep(2000);
                    logW.Log_Write("// CheckConnect - Retry CheckConnect");
                }
            }

            #region Special Rule
            //检测是否存在指定文件
            var dirctory = new DirectoryInfo(Environment.CurrentDirectory);
            // The B92 file rule overrides the loop's result: when such an image and the device are
            // present, MCU1 is set to that device and MCU2 is dropped.
            if (dirctory.GetFiles("PELRAVEL_MB_B92*.bin").GetUpperBound(0) > -1)
            {
                //检测设备是否连接
                int devpidB924 = HID_Basic.IsDeviceConnect(0x1462, 0xB926, 0, 0);
                if (devpidB924 > 0)
                {
                    VID_MCU1 = 0x1462;
                    PID_MCU1 = 0xB926;
                    MCU_1 = true;
                    MCU_2 = false;
                    logW.Log_Write("// CheckConnect - Contain bin file of B92X, run B92X rule");
                }
            }
            #endregion
            // Per-PID features. These flags are only ever set true here, never reset, so a second
            // CheckConnect call cannot clear them.
            switch (PID_MCU1)
            {
                case 0x7B10:
                case 0x7C34:
                    IsOLED = true;
                    break;
                case 0x7C70:
                case 0x7D03:
                    IsOLED = true;
                    IsOLED_SPIFLASH = true;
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
                default:
                    break;
            }
            // A file named "WO" in the current directory turns OLED handling off after detection.
            if (File.Exists("WO"))//Workaround-No OLED
            {
                IsOLED = false;
                IsOLED_SPIFLASH = false;
            }

            // The return value depends on the device count from the last attempt only. MCU_1 is
            // not consulted here, so an unaccepted pair of two devices still returns true.
            if (devnum_LDROM + devnum_CoreDisplay + devnum_CoreDisplay_LDROM + devnum + devnum_APROM2 == 0)
            {
                logW.Log_Write("// CheckConnect - Device not connected.");
                return false;
            }
            else if (devnum_LDROM + devnum_CoreDisplay + devnum_CoreDisplay_LDROM + devnum + devnum_APROM2 > 2)
            {
                logW.Log_Write("// CheckConnect - Please connect only one device.");
                return false;
            }

            logW.Log_Write("// CheckConnect - Pass.");
            return true;
        }

        /// <summary>
        /// 檢查指定目錄內是否有對應bin
        /// </summary>
        private bool CheckBinfile()
        {
            // Each section below picks the last file returned by GetFiles for its pattern. An
            // empty result indexes -1, which throws into that section's catch and leaves its *_Bin
            // flag false.
            var dirctory = new DirectoryInfo(Environment.CurrentDirectory);
            // One shared Exception instance is thrown only to jump to the current section's catch.
            var exc = new Exception();

            #region LED
            try
            {
                var fis = dirctory.GetFiles("PELRAVEL_MB_*.bin");
                Binfile_LED = fis[fis.GetUpperBound(0)].FullName;
                string binFile = fis[fis.GetUpperBound(0)].Name;
                // Image names containing "cksum" are rejected.
                if (binFile.IndexOf("cksum") != -1)
                    throw exc;

                //version
                LEDVer_bin_APROM = binFile.Substring(binFile.IndexOf("_v") + 3, 1) + binFile.Substring(binFile.IndexOf("_v") + 5, 1);

                //PID
                PID_BIN = Convert.ToUInt16(binFile.Substring(binFile.IndexOf("MB_") + 3, 4), 16);

                logW.Log_Write("// CheckBinfile - PID_BIN: " + PID_BIN.ToString("X"));

                logW.Log_Write("// CheckBinfile - LED: v" + LEDVer_bin_APROM);

                //Compare ModelID
                if (MB_Model_hex == PID_BIN)
                {
                    logW.Log_Write("// CheckBinfile - MB & Binfile match.");
                    IsLED_Bin = true;
                }
                else
                {
                    logW.Log_Write("// CheckBinfile - MB & Binfile not match.");
                }

                #region Special Rule for B926
                // B926 rule: 47398 is 0xB926 and 47401 is 0xB929, so either board accepts an image
                // for either model.
                if (IsB926)
                {
                    if(MB_Model_hex == 47398 || MB_Model_hex == 47401)
                    {
                        if(PID_BIN == 47398 || PID_BIN == 47401)
                        {
                            logW.Log_Write("// CheckBinfile - B926 rule.");
                            IsLED_Bin = true;
                        }
                    }
                }
                #endregion
                #region Special Rule for H, A1
                // For board 0x7C35 the PCB version is checked against the image's first version
                // digit: 10 or more (A–F) on PCB "2", below 10 on PCB "1". These checks only log;
                // IsLED_Bin keeps the value set above.
                if (MB_Model_hex == 0x7C35)
                {
                    if (MB_PCBVersion.Substring(0, 1) == "1")
                    {
                        if (Convert.ToUInt16(LEDVer_bin_APROM.Substring(0, 1), 16) >= 10)
                        {
                            logW.Log_Write("// CheckBinfile - PCB Version & Binfile not match.");
                        }
                    }
                    else if (MB_PCBVersion.Substring(0, 1) == "2")
                    {
                        if (Convert.ToUInt16(LEDVer_bin_APROM.Substring(0, 1), 16) < 10)
                        {
                            logW.Log_Write("// CheckBinfile - PCB Version & Binfile not match.");
                        }
                        if (Convert.ToUInt16(LEDVer_bin_APROM.Substring(1, 1), 16) <= 1)
                        {
                            logW.Log_Write("// CheckBinfile - Not support version A1.");
                        }
                    }
                }
                #endregion
            }
            catch
            {
                logW.Log_Write("// CheckBinfile - Load LED Binfile fail");
            }
            #endregion

            #region OLED
            try
            {
                if (IsOLED)
                {
                    // The OLED image is named after MCU1's PID in unpadded hex, for example PID
                    // 0x7B10 matches "MS7B10_OLED_*.bin". Its version is the two characters after
                    // "_v".
                    var fis = dirctory.GetFiles("MS" + PID_MCU1.ToString("X") + "_OLED_*.bin");
                    Binfile_OLED = fis[fis.GetUpperBound(0)].FullName;
                    string binFile = fis[fis.GetUpperBound(0)].Name;
                    if (binFile.IndexOf("cksum") != -1)
                        throw exc;

                    OLEDVer_bin_APROM = binFile.Substring(binFile.IndexOf("_v") + 2, 2);
                    logW.Log_Write("// CheckBinfile - OLED: v" + OLEDVer_bin_APROM);

                    IsOLED_Bin = true;
                }
            }
            catch
            {
                logW.Log_Write("// CheckBinfile - Load OLED Binfile fail");
            }
            #endregion

            #region OLED_SPIFLASH
            try
            {
                if (IsOLED_SPIFLASH)
                {
                    // The SPI flash image must carry the same two-character version as the OLED
                    // image. On a mismatch the shared exception is thrown, and IsOLED_SPIFLASH_Bin
                    // stays false.
                    var fis = dirctory.GetFiles("MS_" + PID_MCU1.ToString("X") + "_MB_OLED_V*_SPIFLASH.bin");
                    Binfile_OLED_SPIFLASH = fis[fis.GetUpperBound(0)].FullName;
                    string binFile = fis[fis.GetUpperBound(0)].Name;

                    OLEDSPIFLASHVer_bin_APROM = binFile.Substring(binFile.IndexOf("_V") + 2, 2);
                    logW.Log_Write("// CheckBinfile - SPIFLASH: v" + OLEDSPIFLASHVer_bin_APROM);

                    //檢查與OLED是否一致
                    if (OLEDSPIFLASHVer_bin_APROM != OLEDVer_bin_APROM)
                    {
                        logW.Log_Write("// CheckBinfile - OLED & SPIFLASH not match.");
                        throw exc;
                    }
                    IsOLED_SPIFLASH_Bin = true;
                }
            }
            catch
            {
                logW.Log_Write("// CheckBinfile - Load OLED_SPIFLASH Binfile fail");
            }
            #endregion

            if (IsLED_Bin || (IsOLED && IsOLED_Bin && IsOLED_SPIFLASH == IsOLED_SPIFLASH_Bin))
                logW.Log_Write("// CheckBinfile - Pass.");
            else
                logW.Log_Write("// CheckBinfile - fail.");
            // Passes when the LED image matched the board or the OLED set is complete.
            return (IsLED_Bin || (IsOLED && IsOLED_Bin && IsOLED_SPIFLASH == IsOLED_SPIFLASH_Bin));
        }

        private bool CheckVersion()
        {
            int Ret = 0;
            int failRet = 1;
            byte VerH = 0;
            byte VerL = 0;

            //Check software kills
            TaskKill.Taskkill("cpuz.exe");
            TaskKill.Taskkill("aida64.exe");
            TaskKill.Taskkill("HWMonitor*");
            TaskKill.Taskkill("ComputerZ*");
            Mutex.Init();

            // A board with a complete OLED set reads only the OLED version. The LED version fields
            // keep their previous values.
            if (IsOLED && IsOLED_Bin && IsOLED_SPIFLASH == IsOLED_SPIFLASH_Bin)
            {
                VerL = VerH = 0;
                Thread.Sleep(100);
                Mutex.MutexFunction(() =>
                {
                    Ret = Nuvoton_FW_Update.Get_OLED_FwVersion(ref VerH, ref VerL, VID_MCU1, PID_MCU1);
                });

                // Bytes are formatted without padding: VerH 1 and VerL 0x0A give "1A", while VerH
                // 0x12 and VerL 3 give "123".
                OLEDVer_FW_APROM = VerH.ToString("X") + VerL.ToString("X");
                if (Ret != (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                {
                    logW.Log_Write("// CheckVersion - " + Nuvoton_FW_Update.GetErrorString(Ret));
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
                    if (MCU_1)
                    {
                        // Loader-mode devices are skipped because the version reads need the
                        // application image. The method still returns false for them further down.
                        if (PID_MCU1 != 0x3F00)
                        {
                            VerL = VerH = 0;
                            Ret = Nuvoton_FW_Update.APROM_Get_FwVersion_APROM(ref VerH, ref VerL, VID_MCU1, PID_MCU1);
                            LEDVer_FW_APROM_1 = VerH.ToString("X") + VerL.ToString("X");
                            if (Ret != (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                            {
                                // failRet keeps the last non-success code from the up to four
                                // reads, so one failed read fails the whole check even if later
                                // reads succeed.
                                failRet = Ret;
                            }

                            VerL = VerH = 0;
                            Ret = Nuvoton_FW_Update.APROM_Get_FwVersion_LDROM(ref VerH, ref VerL, VID_MCU1, PID_MCU1);
                            // Loader version as four characters, with each byte's hex prefixed by
                            // "0": VerH 1 and VerL 2 give "0102".
                            LDROMVer_1 = "0" + VerH.ToString("X1") + "0" + VerL.ToString("X1");
                            if (Ret != (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                            {
                                failRet = Ret;
                            }
                        }
                        else
                        {
                            logW.Log_Write("// CheckVersion - MCU1 at LDROM.");
                        }
                    }

                    if (MCU_2)
                    {
                        if (PID_MCU2 != 0x3F00)
                        {
                            VerL = VerH = 0;
                            Ret = Nuvoton_FW_Update.APROM_Get_FwVersion_APROM(ref VerH, ref VerL, VID_MCU2, PID_MCU2);
                            LEDVer_FW_APROM_2 = VerH.ToString("X") + VerL.ToString("X");
                            if (Ret != (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                            {
                                failRet = Ret;
                            }

                            VerL = VerH = 0;
                            Ret = Nuvoton_FW_Update.APROM_Get_FwVersion_LDROM(ref VerH, ref VerL, VID_MCU2, PID_MCU2);
                            LDROMVer_2 = "0" + VerH.ToString("X1") + "0" + VerL.ToString("X1");
                            if (Ret != (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                            {
                                failRet = Ret;
                            }
                        }
                        else
                        {
                            logW.Log_Write("// CheckVersion - MCU2 at LDROM.");
                        }
                    }
                });

                if (failRet != (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                {
                    Ret = failRet;
                }
                if (Ret != (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                {
                    logW.Log_Write("// CheckVersion - " + Nuvoton_FW_Update.GetErrorString(Ret));
                    return false;
                }
                else if (PID_MCU1 == 0x3F00 || PID_MCU2 == 0x3F00)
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
        /// Derives Updatable from the versions read and the image versions. It always returns true;
        /// the decision is only in the field.
        /// </summary>
        private bool CheckUpdatable()
        {
            // Starts from 0 so a previous result never leaks into this decision.
            Updatable = 0;

            #region Version comparison
            //For MCU_1, the customized case checks both device PID and model PID, the common case accepts the common ID APROM
            if (PID_MCU1 == PID_BIN && MB_Model_hex == PID_BIN)
            {
                if (Convert.ToInt32(LEDVer_bin_APROM, 16) > Convert.ToInt32(LEDVer_FW_APROM_1, 16))
                {
                    Updatable = (byte)Enum_Updatable.UpdateLED;
                }
            }
            else if (PID_MCU1 == 0x76 && SerialNumberModel == PID_BIN && MB_Model_hex == PID_BIN)
            {
                if (Convert.ToInt32(LEDVer_bin_APROM, 16) > Convert.ToInt32(LEDVer_FW_APROM_1, 16))
                {
                    Updatable = (byte)Enum_Updatable.UpdateLED;
                }
            }
            #region Special Rule for B926
            else if (IsB926)
            {
                if (MB_Model_hex == 47398 || MB_Model_hex == 47401)
                {
                    if (Convert.ToInt32(LEDVer_bin_APROM, 16) > Convert.ToInt32(LEDVer_FW_APROM_1, 16))
                    {
                        Updatable = (byte)Enum_Updatable.UpdateLED;
                    }
                }
            }
            #endregion

            // MCU2 can set the LED bit on its own, when its PID is the image model's pair in
            // Dict_PID (or the shared 0x7863 with matching serial model) and its version is older.
            if (MCU_2)
            {
                //For MCU_2
                if (Nuvoton_FW_Update.Dict_PID.TryGetValue(PID_BIN, out ushort PID_Pair) && PID_MCU2 == PID_Pair && MB_Model_hex == PID_BIN)
                {
                    if (Convert.ToInt32(LEDVer_bin_APROM, 16) > Convert.ToInt32(LEDVer_FW_APROM_2, 16))
                    {
                        Updatable = (byte)Enum_Updatable.UpdateLED;
                    }
                }
                else if (PID_MCU2 == 0x7863 && SerialNumberModel == PID_BIN && MB_Model_hex == PID_BIN)
                {
                    if (Convert.ToInt32(LEDVer_bin_APROM, 16) > Convert.ToInt32(LEDVer_FW_APROM_2, 16))
                    {
                        Updatable = (byte)Enum_Updatable.UpdateLED;
                    }
                }
            }

            // The OLED bit is added to any LED bit, so an older LED and an older OLED give 1 + 2 =
            // 3.
            if (IsOLED && IsOLED_Bin && IsOLED_SPIFLASH == IsOLED_SPIFLASH_Bin)
            {
                if (Convert.ToInt32(OLEDVer_bin_APROM, 16) > Convert.ToInt32(OLEDVer_FW_APROM, 16))
                {
                    Updatable += (byte)Enum_Updatable.UpdateOLED;
                }
            }

            #region Special Rule for 7B17
            // Device PID 0x7B17 on a board remapped to 0x1720 with a 0x1720 image forces LED-only.
            // This drops any OLED bit and skips the version comparison.
            if (Is7B17 == true)
            {
                if (MB_Model_hex == 0x1720 && PID_BIN == 0x1720)
                {
                    Updatable = 0x01;
                }
            }
            #endregion
            #endregion


            // Failed model, connect or image checks zero the result. A failed version check is
            // handled by the callers instead.
            if (IsPassed_CheckModel == false || IsPassed_CheckConnect == false || IsPassed_CheckBinfile == false)
            {
                Updatable = 0;
            }
            logW.Log_Write("// CheckUpdatable - Updatable = " + Updatable.ToString());
            return true;
        }

        /// <summary>
        /// Requires the board model string to contain "MS-7B18" and the LED image path to contain
        /// one fixed file name. It shows message boxes and disables both buttons, so it must run on
        /// the UI thread.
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
                Button_UpdateLEDFW.IsEnabled = false;
                Button_UpdateOLEDFW.IsEnabled = false;
                return false;
            }

            logW.Log_Write("// CheckSpecial - Pass.");
            return true;
        }
        /// <summary>
        /// Runs on the UI thread after either worker. It shows 100 %, re-reads versions (blocking
        /// HID I/O on this thread) and refreshes the labels.
        /// </summary>
        private void FWUpdateCompletedEventHandler(object sender, EventArgs e)
        {
            ProgressBar_FWUpdate.Value = 100;
            logW.Log_Write("// FW update UI - Completed");
            Thread.Sleep(500);
            CheckVersion();
            TextBlock_Ver_MCU1.Text = "v." + LEDVer_FW_APROM_1;
            if (MCU_2)
            {
                TextBlock_Ver_MCU2.Text = "v." + LEDVer_FW_APROM_2;
            }

            // After MCU1's LED pass, a second MCU is flashed by pointing the target at MCU2 and
            // restarting the same worker. The return defers every message until that pass
            // completes.
            if (MCU_2 && LEDTarget_MCU1)
            {
                VID_Target = VID_MCU2;
                PID_Target = PID_MCU2;
                LEDTarget_MCU1 = false;
                logW.Log_Write("// FW update UI - Start update MCU_2");
                ProgressBar_FWUpdate.Value = 0;
                ProgressBar_Count = 0;
                FWUpdateWorker_LED.RunWorkerAsync();
                return;
            }

            // When the connect retries used the reset helper, its LED switch is turned back on and
            // the extracted folder is deleted.
            if (IsScanFwError)
            {
                logW.Log_Write("// FW update UI - Turn on LED switch");
                JT1Toucher("/on");
                logW.Log_Write("// FW update UI - Delete HW Reset file");
                JT1FileDelete();
            }

            // The same flag covers LED and OLED outcomes. On success both MCUs are reset, and the
            // user may restart Windows through WindowsRestart.DoExitWin before the window closes.
            if (OLEDFWUpdateSuccess == true)
            {
                MessageBox.Show("Completed!" + "\n", AppName);
                Thread.Sleep(500);
                Nuvoton_FW_Update.Set_ResetMCU(VID_MCU1, PID_MCU1);
                if (MCU_2)
                {
                    Nuvoton_FW_Update.Set_ResetMCU(VID_MCU2, PID_MCU2);
                }
                Thread.Sleep(500);
                MessageBoxResult rr = MessageBox.Show("You must restart your system to take effect.\n Click Yes to restart now or click No to restart later.", AppName, MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                if (rr == MessageBoxResult.Yes)
                {
                    WindowsRestart.DoExitWin(2);
                }
                Close();
            }
            else
            {
                // On failure both buttons are re-enabled so the update can be retried without
                // restarting the tool.
                MessageBox.Show("Update Fail." + "\n", AppName);
                Button_UpdateLEDFW.IsEnabled = true;
                Button_UpdateOLEDFW.IsEnabled = true;
            }
        }

        /// <summary>
        /// The library passes the progress value as the event sender, so it is unboxed to int. Any
        /// other sender type would throw here.
        /// </summary>
        private void FWUpdateEventHandler(object sender, EventArgs e)
        {
            ProgressBar_Count = (int)sender;
        }

        /// <summary>
        /// Worker-thread OLED flash: application image, then SPI flash when the device needs it.
        /// Every UI change is posted through the dispatcher.
        /// </summary>
        public void OLEDFWUpdate_Monitor(object sender, DoWorkEventArgs e)
        {
            int ret = 0;

            if (IsOLED)
            {
                // A two-stage update labels the bar "(1/2)" and "(2/2)" and resets it to 0 between
                // stages.
                if (IsOLED_SPIFLASH)
                {
                    Dispatcher.BeginInvoke(new Action(() => TextBlock_ProgressBar.Text = "(1/2)"));
                    Dispatcher.BeginInvoke(new Action(() => TextBlock_ProgressBar.Visibility = Visibility.Visible));
                }

                ret = Nuvoton_FW_Update.Set_OLED_UpdateAPROM(Binfile_OLED, VID_MCU1, PID_MCU1);

                // A 2 s pause between the application image and the SPI flash stage.
                Thread.Sleep(2000);
                //Update SPIFLASH
                if (IsOLED_SPIFLASH && ret == (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                {
                    Dispatcher.BeginInvoke(new Action(() => ProgressBar_FWUpdate.Value = 0));
                    Dispatcher.BeginInvoke(new Action(() => TextBlock_ProgressBar.Text = "(2/2)"));
                    ret = Nuvoton_FW_Update.Set_OLED_UpdateSPIFLASH(Binfile_OLED_SPIFLASH, VID_MCU1, PID_MCU1);
                }
                // Disconnect and reset are sent only after a successful flash. Their combined
                // result, not the flash result, then decides the message below, while the success
                // flag already reflects the flash.
                if (ret == (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                {
                    OLEDFWUpdateSuccess = true;
                    ret = Nuvoton_FW_Update.Set_OLED_CMD_Disconnect(VID_MCU1, PID_MCU1);
                    int resetRet = Nuvoton_FW_Update.Set_OLED_CMD_RESET(VID_MCU1, PID_MCU1);
                    if (ret == (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                    {
                        ret = resetRet;
                    }
                }
                else
                {
                    OLEDFWUpdateSuccess = false;
                }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ret != (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                    {
                        MessageBox.Show(Nuvoton_FW_Update.GetErrorString(ret), AppName);
                    }
                }));
            }
        }
        /// <summary>
        /// Worker-thread LED flash of VID_Target/PID_Target. The flash result is kept in apromRet
        /// so later steps can overwrite ret without losing it.
        /// </summary>
        public void LEDFWUpdate_Monitor(object sender, DoWorkEventArgs e)
        {
            int ret = 0;

            ret = Nuvoton_FW_Update.UpdateAPROM(Binfile_LED, VID_Target, PID_Target);
            int apromRet = ret;
            // A failed flash is reported right away. The final message below is limited to
            // failures after a successful flash, so one error is never shown twice.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (apromRet != (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                {
                    MessageBox.Show(Nuvoton_FW_Update.GetErrorString(apromRet), AppName);
                }
            }));

            
            if (ret == (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
            {
                OLEDFWUpdateSuccess = true;
                ret = Nuvoton_FW_Update.LDROM_GotoAPROM();
                // If switching to the application fails, the device is polled for up to 11 checks
                // with 100 ms sleeps in between (about 1 s). If it appears and its version string
                // equals the image version (bytes 1 and 2 give "12", matching an image "12"), the
                // update counts as successful.
                if (ret == (int)Nuvoton_FW_Update.HIDReturn.HID_RET_GOTOAPROM_FAIL)
                {
                    logW.Log_Write("// UpdateLED - Switch to APROM fail");
                    int tmr = 0;
                    int _deviceNumber_APROM;
                    do
                    {
                        _deviceNumber_APROM = HID_Basic.IsDeviceConnect(VID_Target, PID_Target);
                        if (_deviceNumber_APROM > 0)
                        {
                            byte verH = 0, verL = 0;
                            Nuvoton_FW_Update.APROM_Get_FwVersion_APROM(ref verH, ref verL, VID_Target, PID_Target);
                            string fw_version = verH.ToString("X") + verL.ToString("X");
                            if (LEDVer_bin_APROM == fw_version)
                            {
                                logW.Log_Write("               but update success");
                                ret = (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS;
                            }
                            else
                            {
                                logW.Log_Write("               and update fail");
                            }
                            logW.Log_Write("               BIN: v" + LEDVer_bin_APROM + "    FW: v" + fw_version);

                            break;
                        }
                        else
                        {
                            if (++tmr > 10)
                            {
                                logW.Log_Write("               Time out");
                                break;
                            }
                            Thread.Sleep(100);
                        }
                    }
                    while ((_deviceNumber_APROM < 1));
                }


                // The two checksum bytes are combined into one 16-bit value and logged padded to
                // four digits: 0x00 and 0xAB log as "00AB".
                byte ChkH, ChkL;
                ChkL = ChkH = 0;
                Nuvoton_FW_Update.APROM_Get_FwCheckSum_APROM(ref ChkH, ref ChkL, VID_Target, PID_Target);
                ushort CRC_16 = (ushort)((ChkH << 8) + ChkL);
                logW.Log_Write("// UpdateLED - FwCheckSum = 0x" + CRC_16.ToString("X").PadLeft(4, '0'));
            }
            else
            {
                OLEDFWUpdateSuccess = false;
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ret != (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS &&
                    apromRet == (int)Nuvoton_FW_Update.HIDReturn.HID_RET_SUCCESS)
                {
                    MessageBox.Show(Nuvoton_FW_Update.GetErrorString(ret), AppName);
                }
            }));
        }

        /// <summary>
        /// Starts an LED update only when no worker is busy. It targets MCU1 and sets
        /// LEDTarget_MCU1, so the completion handler goes on to MCU2 when present.
        /// </summary>
        private void Button_UpdateLEDFW_Click(object sender, RoutedEventArgs e)
        {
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
        /// Starts an OLED update under the same rule that no worker may be busy. The OLED worker
        /// always uses MCU1's IDs.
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
        /// Runs the extracted JT1.vbs through wscript with an optional argument and blocks until it
        /// exits. JT1running is raised meanwhile for Window_Closing, and a 1 s wait follows.
        /// Exceptions are swallowed, so a failed run just leads to the next retry.
        /// </summary>
        private void JT1Toucher(string arg = "")
        {
            try
            {
                Process proc = new Process();
                proc.StartInfo.FileName = "wscript";
                proc.StartInfo.Arguments = "\"" + JT1Path + "JT1.vbs\" " + arg;
                proc.StartInfo.Verb = "runas";
                proc.StartInfo.UseShellExecute = false;
                proc.Start();
                JT1running = true;
                proc.WaitForExit();
                JT1running = false;
                Thread.Sleep(1000);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Extracts six embedded resources into JT1Path, then starts JT1.vbs with "/del" and this
        /// process's module name without waiting for it. The first failing copy skips everything
        /// after it, silently.
        /// </summary>
        private void JT1FileCreate()
        {
            try
            {
                Directory.CreateDirectory(JT1Path);
                CreateFileFromResource(@"/JT1Toucher/JT1.vbs", JT1Path + @"JT1.vbs");
                CreateFileFromResource(@"/JT1Toucher/DelJT1.cmd", JT1Path + @"DelJT1.cmd");
                CreateFileFromResource(@"/JT1Toucher/JT1Toucher.exe", JT1Path + @"JT1Toucher.exe");
                CreateFileFromResource(@"/JT1Toucher/Driver_Engine_x64.dll", JT1Path + @"Driver_Engine_x64.dll");
                CreateFileFromResource(@"/JT1Toucher/NTIOLib.sys", JT1Path + @"NTIOLib.sys");
                CreateFileFromResource(@"/JT1Toucher/NTIOLib_X64.sys", JT1Path + @"NTIOLib_X64.sys");
                Process proc = new Process();
                proc.StartInfo.FileName = "wscript";
                proc.StartInfo.Arguments = "\"" + JT1Path + "JT1.vbs\" /del \"" + Process.GetCurrentProcess().MainModule.ModuleName + "\"";
                proc.StartInfo.Verb = "runas";
                proc.StartInfo.UseShellExecute = false;
                proc.Start();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Deletes the helper folder recursively, and any error, such as the folder not existing,
        /// is ignored.
        /// </summary>
        private void JT1FileDelete()
        {
            try
            {
                Directory.Delete(JT1Path, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies a WPF resource given by relative URI into a file. The whole stream is read into
        /// one buffer sized by its Length, and FileMode.Create overwrites any existing file.
        /// Exceptions propagate to JT1FileCreate's catch.
        /// </summary>
        private void CreateFileFromResource(string ResourceFullName, string FileFullName)
        {
            Stream rsStream = Application.GetResourceStream(new System.Uri(ResourceFullName, System.UriKind.Relative)).Stream;
            byte[] ByteData = new byte[rsStream.Length];
            rsStream.Read(ByteData, 0, (int)rsStream.Length);
            FileStream fsStream = new FileStream(FileFullName, FileMode.Create);
            fsStream.Write(ByteData, 0, ByteData.Length);
            rsStream.Close();
            fsStream.Close();
        }

        /// <summary>
        /// Ends the processes matched by these names or patterns before flashing. The list adds two
        /// entries to the four that CheckVersion kills.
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
