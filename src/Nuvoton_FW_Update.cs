/*
 * Drives firmware updates over USB HID through two report layouts. The bootloader layout is used
 * by UpdateAPROM and the LDROM_* methods: 65 bytes, report ID 0 at byte 0, command at byte 1,
 * packet number at bytes 5–6 and payload from byte 9. The ISP layout is used by the Set_OLED_*
 * methods: 64 bytes, report ID 2 at byte 0, command at byte 4, packet number at bytes 8–9 and
 * payload from byte 12. Each small helper opens its own HID_Basic handle, exchanges one or a few
 * reports, closes the handle and returns an ErrorCode as int. The three file-update routines chain
 * these helpers in a fixed order with sleeps between, then keep one handle open while streaming
 * the file and raising ProgressChanged with a percentage. Queries to the running application
 * (versions, checksums, reset) use 64-byte reports with report ID 1 or 0xD0 at byte 0 and read
 * results at fixed offsets.
 */
using PelravelHid;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace VelvoVo
{
    partial class Nuvoton_FW_Update
    {
        /// <summary>
        /// Command codes of the bootloader protocol, written at byte 1 of a 65-byte report by the
        /// LDROM_* methods. The Set_OLED_* methods write several of them at byte 4 of a 64-byte
        /// report, and UpdateAPROM writes CMD_RESEND_PACKET at byte 4 when it resends a packet.
        /// </summary>
        private enum LDROM_CMD
        {
            CMD_GET_VERSION = 0xA6,         // Version to update
            CMD_UPDATE_APROM = 0xA0,        // Update APROM data
            CMD_SYNC_PACKNO = 0xA4,         // Update packet number
            CMD_UPDATE_CONFIG = 0xA1,    // Burn Config
            CMD_UPDATE_WOERASE = 0xC2,    // Burn WOERASE
            CMD_READ_CHECKSUM = 0xC8,    // Read CheckSum value
            CMD_WRITE_CHECKSUM = 0xC9,    // Write CheckSum value
            CMD_ERASE_ALL = 0xA3,         // Erase data
            CMD_READ_CONFIG = 0xA2,      // Read Config value (user Config values)
            CMD_APROM_SIZE = 0xAA,       // Get APROM size
            /* ICP only command */
            CMD_GET_DEVICEID = 0xB1,    // Get device ID
            CMD_GET_FLASH_DID = 0xB2,    // Get Flash ID
            CMD_RUN_APROM = 0xAB,       // Run APROM
            CMD_RUN_LDROM = 0xAC,       // Run LDROM
            CMD_RESET = 0xAD,       // Reset
            CMD_CONNECT = 0xAE,   // Connect
            CMD_DISCONNECT = 0xAF,   // Disconnect

            CMD_UPDATE_DATAFLASH = 0xC3,   // Update Data flash data
            CMD_RESEND_PACKET = 0xFF,    // Resend packet
            CMD_ERASE_SPIFLASH= 0xD0,    // Erase spi flash
            CMD_UPDATE_SPIFLASH= 0xD1    //  Update spi flash data
        }

        /* device vid pid */
        public const ushort VID_Nuvoton = 0x0416;
        /// <summary>
        /// Product ID the device reports while running its bootloader. Every LDROM_* method, and
        /// UpdateAPROM after the switch, opens the device by this PID and the bootloader vendor ID
        /// above, not by the caller's vid/pid.
        /// </summary>
        public const ushort PID_LDROM = 0x3F00;
        public const ushort VID_PELRAVEL = 0x1462;
        public const ushort VID_PELRAVEL_2 = 0x0DB0;
        public const ushort PID_7B10 = 0x7B10;
        public const ushort VID_PELRAVEL_Common = 0x0DB0;
        public const ushort PID_PELRAVEL_Common = 0x0076;
        public const ushort PID_PELRAVEL_Common_2 = 0x7863;
        public const ushort PID_7D26 = 0x7D26;
        public const ushort PID_7D26_2 = 0x77A5;
        public const ushort PID_7D68 = 0x7D68;
        public const ushort PID_7D68_2 = 0x0ABE;
        public const ushort PID_7D85 = 0x7D85;
        public const ushort PID_7D85_2 = 0xE777;

        /// <summary>
        /// Pairs each key PID with a second PID value; its three keys are exactly the members of
        /// Enum_Support_2. The indexer throws KeyNotFoundException for an unlisted key, so use
        /// TryGetValue or ContainsKey for PIDs that may not be listed.
        /// </summary>
        public static Dictionary<ushort, ushort> Dict_PID = new Dictionary<ushort, ushort>()
        {
            { PID_7D26, PID_7D26_2 },
            { PID_7D68, PID_7D68_2 },
            { PID_7D85, PID_7D85_2 }
        };

        /// <summary>
        /// Product IDs grouped for the support lists. The ushort base type is what lets the
        /// List_Support_* initialisers below cast the result of Enum.GetValues to ushort[].
        /// </summary>
        public enum Enum_Support_1 : ushort
        {
            MS_7B16= 0x7B16,
            MS_7B10= 0x7B10,
            MS_7B17= 0x7B17,
            MS_1720= 0x1720,
            MS_7B12= 0x7B12,
            MS_7B18= 0x7B18,
            MS_7B21= 0x7B21,
            MS_7B50= 0x7B50,
            MS_7B92= 0x7B92,
            MS_7C05= 0x7C05,
            MS_7C06= 0x7C06,
            MS_7C67= 0x7C67,
            MS_7B93= 0x7B93,
            MS_7B94= 0x7B94,
            MS_7B96= 0x7B96,
            MS_7C59= 0x7C59,
            MS_7C60= 0x7C60,
            MS_7D66= 0x7D66,
            MS_7B85 = 0x7B85,
            MS_7C87= 0x7C87,
            MS_7C34= 0x7C34,
            MS_7C35= 0x7C35,
            MS_7C36= 0x7C36,
            MS_7C37= 0x7C37,
            MS_7C42= 0x7C42,
            MS_7C84= 0x7C84,
            MS_7D49= 0x7D49,
            MS_7D50= 0x7D50,
            MS_7D51= 0x7D51,
            MS_7D52= 0x7D52,
            MS_7D53= 0x7D53,
            MS_7D54= 0x7D54,
            MS_7D55= 0x7D55,
            MS_7D67= 0x7D67,
            MS_7D69= 0x7D69,
            MS_7D70= 0x7D70,
            MS_7D71= 0x7D71,
            MS_7D72= 0x7D72,
            MS_7D73= 0x7D73,
            MS_7D74= 0x7D74,
            MS_7D75= 0x7D75,
            MS_7D76= 0x7D76,
            MS_7D77= 0x7D77,
            MS_7D78= 0x7D78,
            MS_7D79= 0x7D79,
            MS_7D80= 0x7D80,
            MS_7E09= 0x7E09,
            MS_7E10= 0x7E10,
            MS_7C70= 0x7C70,
            MS_7C71= 0x7C71,
            MS_7C73= 0x7C73,
            MS_7C75= 0x7C75,
            MS_7C76= 0x7C76,
            MS_7C77= 0x7C77,
            MS_7C79= 0x7C79,
            MS_7C80= 0x7C80,
            MS_7C98= 0x7C98,
            MS_7C99= 0x7C99,
            MS_7C81= 0x7C81,
            MS_7C82= 0x7C82,
            MS_7C83= 0x7C83,
            MS_7C85= 0x7C85,
            MS_7C86= 0x7C86,
            MS_7C88= 0x7C88,
            MS_7C89= 0x7C89,
            MS_7C90= 0x7C90,
            MS_7C91= 0x7C91,
            MS_7C92= 0x7C92,
            MS_7C94= 0x7C94,
            MS_7C95= 0x7C95,
            MS_7C96= 0x7C96,
            MS_7C56= 0x7C56,
            MS_7D13= 0x7D13,
            MS_7D14= 0x7D14,
            MS_7D03= 0x7D03,
            MS_7D04= 0x7D04,
            MS_7D05= 0x7D05,
            MS_7D06= 0x7D06,
            MS_7D07= 0x7D07,
            MS_7D08= 0x7D08,
            MS_7D09= 0x7D09,
            MS_7D10= 0x7D10,
            MS_7D11= 0x7D11,
            MS_7D12= 0x7D12,
            MS_7D38= 0x7D38,
            MS_7D15= 0x7D15,
            MS_7D16= 0x7D16,
            MS_7D17= 0x7D17,
            MS_7D18= 0x7D18,
            MS_7D19= 0x7D19,
            MS_7D20= 0x7D20,
            MS_7D21= 0x7D21,
            MS_7D22= 0x7D22,
            MS_7D25= 0x7D25,
            MS_7D27= 0x7D27,
            MS_7D28= 0x7D28,
            MS_7D29= 0x7D29,
            MS_7D30= 0x7D30,
            MS_7D31= 0x7D31,
            MS_7D32= 0x7D32,
            MS_7D33= 0x7D33,
            MS_7D36= 0x7D36,
            MS_7D24= 0x7D24,
            MS_7D37= 0x7D37,
            MS_7D39= 0x7D39,
            MS_7D40= 0x7D40,
            MS_7D41= 0x7D41,
            MS_7D42= 0x7D42,
            MS_7D43= 0x7D43,
            MS_7D44= 0x7D44,
            MS_7D45= 0x7D45,
            MS_7D46= 0x7D46,
            MS_7D47= 0x7D47,
            MS_7D48= 0x7D48,
            MS_7D56= 0x7D56,
            MS_7D59 = 0x7D59,
            MS_7D60= 0x7D60,
            MS_7D84= 0x7D84,
            MS_7D63= 0x7D63,
            MS_7D86= 0x7D86,
            MS_7D88= 0x7D88,
            MS_7D89= 0x7D89,
            MS_7D90= 0x7D90,
            MS_7D91= 0x7D91,
            MS_7D93= 0x7D93,
            MS_7D94= 0x7D94,
            MS_7D96= 0x7D96,
            MS_7D97= 0x7D97,
            MS_7D98= 0x7D98,
            MS_7D99= 0x7D99,
            MS_7E01= 0x7E01,
            MS_7E02= 0x7E02,
            MS_7E03= 0x7E03,
            MS_7E06= 0x7E06,
            MS_7E07= 0x7E07,
            MS_B924= 0xB924,
            MS_B926= 0xB926,
            MS_B929= 0xB929,
            MS_B931= 0xB931,
            MS_905D= 0x905D,
        }

        /// <summary>
        /// Three PIDs kept in their own list; they are the same values as the keys of Dict_PID.
        /// </summary>
        public enum Enum_Support_2 : ushort
        {
            MS_7D26= 0x7D26,
            MS_7D68= 0x7D68,
            MS_7D85= 0x7D85,
        }

        public enum Enum_Support_Common_1 : ushort
        {
            MS_7E11 = 0x7E11,
            MS_7E12= 0x7E12,
            MS_7E13= 0x7E13,
            MS_7E14= 0x7E14,
            MS_7E16= 0x7E16,
            MS_7E18= 0x7E18,
            MS_7E23= 0x7E23,
            MS_7E24= 0x7E24,
            MS_7E25= 0x7E25,
            MS_7E26= 0x7E26,
            MS_7E27= 0x7E27,
            MS_7E28= 0x7E28,
            MS_7E29= 0x7E29,
            MS_7E30= 0x7E30,
            MS_7E31= 0x7E31,
            MS_7E36= 0x7E36,
        }

        public enum Enum_Support_Common_2 : ushort
        {
        }

        /// <summary>
        /// Each list is filled once, at type initialisation, from its enum. Enum.GetValues returns
        /// values sorted by unsigned magnitude, not in declaration order, so MS_1720 comes first in
        /// List_Support_1 even though it is declared fourth. The lists are public and mutable, so
        /// any code that adds or removes entries changes what every later lookup sees.
        /// </summary>
        public static List<ushort> List_Support_1 = new List<ushort>((ushort[])Enum.GetValues(typeof(Enum_Support_1)));
        public static List<ushort> List_Support_2 = new List<ushort>((ushort[])Enum.GetValues(typeof(Enum_Support_2)));
        public static List<ushort> List_Support_Common_1 = new List<ushort>((ushort[])Enum.GetValues(typeof(Enum_Support_Common_1)));
        public static List<ushort> List_Support_Common_2 = new List<ushort>((ushort[])Enum.GetValues(typeof(Enum_Support_Common_2)));

        /// <summary>
        /// Status values that every public method returns as int. Success is 1. The methods AND
        /// each call's result into a running status, so once a call returns a value with bit 0
        /// clear, such as 0, the running value can never return to Success.
        /// </summary>
        public enum ErrorCode
        {
            UnknowError         = 0,
            Success             = 1,
            NoDeviceConnected   = 2,
            OpenDeviceFail      = 3,
            CloseDeviceFail     = 4,
            DeviceIsNotOpen     = 5,
            SearchDeviceError   = 6,
            SwitchToLDROMFail   = 7,
            SwitchToAPROMFail   = 8,
            SendCommandFail     = 9,
            GetBinFileFail      = 10,
            SendDataFail        = 11,
            ReadDataFail        = 12,
            SyncPackNumberFail  = 13,
            CheckSumFail        = 14
        }

        /// <summary>
        /// Progress event raised by the three file-update methods after each packet. The sender is
        /// the boxed integer percentage (0–100) and the EventArgs is null. It is invoked directly,
        /// so a handler must be attached before an update starts.
        /// </summary>
        public static event EventHandler ProgressChanged;
        /// <summary>
        /// Maps a status code to display text. Any value outside the enum falls through to the
        /// default text.
        /// </summary>
        public static string GetErrorString(int error)
        {
            switch (error)
            {
                case (int)ErrorCode.UnknowError:
                    return "Unknow error.";
                case (int)ErrorCode.Success:
                    return "Success.";
                case (int)ErrorCode.NoDeviceConnected:
                    return "No device connected.";
                case (int)ErrorCode.OpenDeviceFail:
                    return "Open device fail.";
                case (int)ErrorCode.CloseDeviceFail:
                    return "Close device fail.";
                case (int)ErrorCode.DeviceIsNotOpen:
                    return "Device is not open.";
                case (int)ErrorCode.SearchDeviceError:
                    return "Search device error.";
                case (int)ErrorCode.SwitchToLDROMFail:
                    return "Switch to LDROM fail.";
                case (int)ErrorCode.SwitchToAPROMFail:
                    return "Switch to APROM fail.";
                case (int)ErrorCode.SendCommandFail:
                    return "Send command fail.";
                case (int)ErrorCode.GetBinFileFail:
                    return "Get bin file fail.";
                case (int)ErrorCode.SendDataFail:
                    return "Send data fail.";
                case (int)ErrorCode.ReadDataFail:
                    return "Read data fail.";
                case (int)ErrorCode.SyncPackNumberFail:
                    return "Sync packet number fail.";
                case (int)ErrorCode.CheckSumFail:
                    return "Check sum fail.";
                default:
                    return "Unknow Error.";
            }
        }

        /**
         *  Update LED APROM Code
         *
         * @param fileName      Bin file path
         * @param vid           USB vendor ID
         * @param pid           USB product ID
         *
         * @returns
         */
        public static int UpdateAPROM(string fileName, ushort vid, ushort pid)
        {
            // Flashes a .bin image through the bootloader. It reads the file and, if the
            // application at vid/pid is running, asks it to switch to the bootloader. It then
            // waits for the bootloader PID, erases, writes configuration and synchronises packet
            // numbers. Finally it streams the file in 65-byte reports, each acknowledged before
            // the next is sent. It returns the first failing ErrorCode or Success and does not
            // switch the device back to its application; LDROM_GotoAPROM or Set_ResetMCU does
            // that.
            int result = (int)ErrorCode.Success;
            int fileLength = 0;
            byte[] fileData;
            byte[] byteSendData = new byte[65];
            byte[] byteInData = new byte[65];
            int PacketNo = 2;

            try
            {
                //讀取檔案中的Byte Array
                FileStream fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read);
                BinaryReader r = new BinaryReader(fileStream);
                // Convert.ToInt32 throws OverflowException for files of 2 GiB or more, and the
                // catch below turns that into GetBinFileFail.
                fileLength = Convert.ToInt32(fileStream.Length);

                fileData = r.ReadBytes(fileLength);

                r.Close();
                fileStream.Close();
            }
            catch
            {
                // Any exception while opening or reading the file, such as a missing path or a
                // locked file, is reported as GetBinFileFail.
                return (int)ErrorCode.GetBinFileFail;
            }

            // ReadBytes can return fewer bytes than requested if the stream ends early; a short
            // read is reported as GetBinFileFail rather than sending a truncated image.
            if (fileData.Length != fileLength)
            {
                return (int)ErrorCode.GetBinFileFail;
            }

            // The jump request is sent only when the application-mode device is present. If the
            // device is already in the bootloader, this is skipped and the polling below finds it
            // on the first check. The polling loop, not APROM_GotoLDROM's return value, decides
            // whether the switch worked.
            if (HID_Basic.IsDeviceConnect(vid, pid, 0, 0) > 0)
            {
                APROM_GotoLDROM(vid, pid);
                Thread.Sleep(200);


            }
            // One initial check plus up to five more, one second apart, so about 5 s of waiting
            // before OpenDeviceFail. Example: if the bootloader appears on the third check, count
            // has gone 5→4→3 and the loop exits.
            int count = 5;

            while (HID_Basic.IsDeviceConnect(VID_Nuvoton, PID_LDROM, 0, 0) <= 0)
            {
                if (count > 0)
                {
                    count--;
                    Thread.Sleep(1000);
                }
                else
                {
                    return (int)ErrorCode.OpenDeviceFail;
                }
            }
            Thread.Sleep(200);

            // The erase must come before any data packet. Each helper from here talks to the
            // bootloader's fixed IDs and opens and closes its own handle.
            if (LDROM_EraseAll() != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SendCommandFail;
            }

            Thread.Sleep(200);

            // Writes the fixed CONFIG0/CONFIG1 pair, using the byte layout of LDROM_UpdateConfig,
            // before the packet sequence is synchronised.
            if (LDROM_UpdateConfig(0xFF4FFB7E, 0x0001F800) != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SendCommandFail;
            }

            Thread.Sleep(200);

            // Sync sends packet number 1 and expects 2 back; the data stream continues the
            // sequence from 3.
            if (LDROM_Set_SyncPackno() != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SyncPackNumberFail;
            }

            // One handle stays open for the whole packet stream, unlike the helpers, which open
            // one per exchange.
            IntPtr hidHandle = HID_Basic.openMyDevice_Read(VID_Nuvoton, PID_LDROM, 0, 0, 1);

            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }


            // The counter restarts at 2 and is incremented before each send, so on a clean run
            // packets go out as 3, 5, 7, …. After each send it is incremented again to the number
            // the reply must echo: 4, 6, 8, ….
            PacketNo = 2;
            // Each pass builds and sends one report. len advances only by the bytes actually
            // copied, so the loop ends exactly at fileLength, and an empty file sends no packets.
            for (int len = 0; len < fileLength;)
            {
                // Set by either echo check below and cleared at the start of each resend, so it
                // always reflects the most recent reply.
                bool byteSendFail = false;
                Array.Clear(byteSendData, 0, byteSendData.Length);

                // Payload capacity is 56 bytes (bytes 9–64). Example: a 100-byte file sends 48
                // bytes in the first report and 52 in the second.
                int length = fileLength - len;

                if (length > 56)
                {
                    length = 56;
                }

                // The first report also carries the command and the total file length, which takes
                // 8 bytes of its capacity. Bytes 9–12 stay zero, the length sits at bytes 13–16,
                // and data starts at byte 17 (17 + 48 = 65). Later reports carry no command byte,
                // only data.
                if (len == 0)
                {
                    length = length - 8;

                    byteSendData[1] = (byte)LDROM_CMD.CMD_UPDATE_APROM;

                    // Little-endian length: fileLength 0x0001A2B4 is written to bytes 13–16 as B4
                    // A2 01 00.
                    byteSendData[5 + 8] = (byte)((fileLength >> 0) & 0x000000ff);
                    byteSendData[6 + 8] = (byte)((fileLength & 0x0000ff00) >> 8);
                    byteSendData[7 + 8] = (byte)((fileLength & 0x00ff0000) >> 16);
                    byteSendData[8 + 8] = (byte)((fileLength & 0xff000000) >> 24);

                    Array.Copy(fileData, len, byteSendData, (5 + 8 + 4), length);
                }
                else
                {
                    // Continuation data fills bytes 9–64, since 9 + 56 = 65, the report's full
                    // length.
                    Array.Copy(fileData, len, byteSendData, (1 + 8), length);
                }
                len = len + length;

                PacketNo = PacketNo + 1;
                // Packet number low byte goes to byte 5 and high byte to byte 6; 259 (0x0103) is
                // written as 03 01.
                byteSendData[5] = (byte)(PacketNo & 0xff);
                byteSendData[6] = (byte)((PacketNo >> 8) & 0xff);

                // Additive checksum over all 65 bytes, report ID included. Only its low 16 bits
                // are compared with reply bytes 1–2: a sum of 0x1234A must come back as 4A at byte
                // 1 and 23 at byte 2.
                int inCheckSum = 0x00;
                for (int i = 0; i < byteSendData.Length; i++)
                {
                    inCheckSum = inCheckSum + byteSendData[i];
                }

                // A write followed by a blocking read on the same handle. If either transfer
                // fails, the whole update ends at once without a resend.
                result = result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length);
                if (result != (int)ErrorCode.Success)
                {
                    HID_Basic.CloseDevice(hidHandle);
                    return (int)ErrorCode.SendDataFail;
                }

                result = result & HID_Basic.ReadDeviceInput(hidHandle, byteInData, (ulong)byteInData.Length);
                if (result != (int)ErrorCode.Success)
                {
                    HID_Basic.CloseDevice(hidHandle);
                    return (int)ErrorCode.ReadDataFail;
                }
                // The reply must echo the next packet number (sent + 1) at bytes 5–6 and the
                // checksum at bytes 1–2. A mismatch in either marks the packet for resending.
                PacketNo = PacketNo + 1;
                if ((byteInData[5] != (byte)(PacketNo & 0xff)) || (byteInData[6] != (byte)((PacketNo >> 8) & 0xff)))
                {
                    byteSendFail = true;
                }

                if ((byteInData[1] != (byte)(inCheckSum & 0xff)) || (byteInData[2] != (byte)((inCheckSum >> 8) & 0xff)))
                {
                    byteSendFail = true;
                }

                // Up to ten resends of the same report, each logged to OLED.log. All ten
                // iterations run, but each acts only if the previous attempt failed, so the first
                // good reply stops further resends.
                for (int p = 0; p < 10; p++)
                {
                    if (byteSendFail == true)
                    {
                        LogWriter log = new LogWriter("OLED.log");
                        log.Log_Write("// UpdateLED - Resend data: " + (p + 1).ToString());

                        byteSendFail = false;

                        // Byte 4 set to CMD_RESEND_PACKET marks the report as a resend; the payload
                        // is sent as before, under the next packet number, and the checksum is
                        // summed again over the changed report.
                        byteSendData[4] = (byte)LDROM_CMD.CMD_RESEND_PACKET;
                        byteSendData[5] = (byte)(PacketNo & 0xff);
                        byteSendData[6] = (byte)((PacketNo >> 8) & 0xff);

                        inCheckSum = 0x00;
                        for (int i = 0; i < byteSendData.Length; i++)
                        {
                            inCheckSum = inCheckSum + byteSendData[i];
                        }

                        result = result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length);
                        if (result != (int)ErrorCode.Success)
                        {
                            HID_Basic.CloseDevice(hidHandle);
                            return (int)ErrorCode.SendDataFail;
                        }

                        result = result & HID_Basic.ReadDeviceInput(hidHandle, byteInData, (ulong)byteInData.Length);
                        Thread.Sleep(1);
                        if (result != (int)ErrorCode.Success)
                        {
                            HID_Basic.CloseDevice(hidHandle);
                            return (int)ErrorCode.ReadDataFail;
                        }

                        // The reply must echo the resend's number plus one and its checksum, at
                        // the same bytes 5–6 and 1–2 as the first reply.
                        PacketNo = PacketNo + 1;
                        if ((byteInData[5] != (byte)(PacketNo & 0xff)) || (byteInData[6] != (byte)((PacketNo >> 8) & 0xff)))
                        {
                            byteSendFail = true;
                        }

                        if ((byteInData[1] != (byte)(inCheckSum & 0xff)) || (byteInData[2] != (byte)((inCheckSum >> 8) & 0xff)))
                        {
                            byteSendFail = true;
                        }
                    }
                }

                // Still failing after ten resends aborts with CheckSumFail, leaving the device in
                // the bootloader with part of the image written.
                if (byteSendFail == true)
                {
                    HID_Basic.CloseDevice(hidHandle);
                    return (int)ErrorCode.CheckSumFail;
                }

                // Integer percentage of bytes sent: for the 100-byte example it reports 48, then
                // 100. len * 100 stays within int for files smaller than about 21 MB.
                ProgressChanged.Invoke(len * 100 / fileLength, null);
            }

            HID_Basic.CloseDevice(hidHandle);
            return (int)ErrorCode.Success;
        }

        /**
        *  Update LED APROM Code
        *
        * @param vid      USB vendor ID 
        * @param pid      USB product ID
        *
        * @returns
        */
        public static int APROM_GotoLDROM(ushort vid, ushort pid)
        {
            // Asks the running application to jump to its bootloader. It sends a 64-byte report
            // with report ID 1 and 0xA0 at byte 1, and nothing is read back. This method does not
            // wait for the switch; UpdateAPROM polls for the bootloader PID afterwards.
            int result = (int)ErrorCode.Success;

            IntPtr hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            // Application-side reports are 64 bytes with the report ID in byte 0, one byte shorter
            // than the bootloader's 65-byte reports.
            Byte[] byteSendData = new Byte[64];

            byteSendData[0] = 0x01;
            byteSendData[1] = 0xA0;

            result = result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length);
            if (result != (int)ErrorCode.Success)
            {
                HID_Basic.CloseDevice(hidHandle);
                return (int)ErrorCode.SwitchToLDROMFail;
            }

            if (HID_Basic.CloseDevice(hidHandle) != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.CloseDeviceFail;
            }

            return (int)ErrorCode.Success;
        }

        /**
         *  Update LED APROM Code
         *
         * @returns
         */
        public static int LDROM_GotoAPROM()
        {
            // Tells the bootloader to start the application with CMD_RUN_APROM. It is write only,
            // and failures are reported as SwitchToAPROMFail.
            int result = (int)ErrorCode.Success;
            IntPtr hidHandle = HID_Basic.openMyDevice_Read(VID_Nuvoton, PID_LDROM, 0, 0, 1);
            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            Byte[] byteSendData = new Byte[65];

            byteSendData[0] = 0x00;
            byteSendData[1] = (byte)LDROM_CMD.CMD_RUN_APROM;

            result = result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length);
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SwitchToAPROMFail;
            }

            if (HID_Basic.CloseDevice(hidHandle) != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.CloseDeviceFail;
            }

            return (int)ErrorCode.Success;
        }

        /**
         *  Update LED APROM Code
         *  
        *  _________________________________
        *  Direction   | Byte  | Status
         * =================================
        *  OUTPUT (0)  |  65   | { \0, 0xA3, 0x00 ... 0x00 }
        *  _________________________________
        *  INPUT  (0)  |  65   | { \0, 0xA3, CHECKSUM[1:0], PacketNO, 0x00 ... 0x00 }
        *  _________________________________
         *
         * @returns
         */
        public static int LDROM_EraseAll()
        {
            // Sends CMD_ERASE_ALL to the bootloader and waits for a reply. The reply is read into
            // the same buffer, and only whether the read succeeded is checked, not the reply's
            // content. Both transfer failures are reported as SwitchToLDROMFail.
            int result = (int)ErrorCode.Success;
            IntPtr hidHandle = HID_Basic.openMyDevice_Read(VID_Nuvoton, PID_LDROM, 0, 0, 1);
            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            Byte[] byteSendData = new Byte[65];

            byteSendData[0] = 0x00;
            byteSendData[1] = (byte)LDROM_CMD.CMD_ERASE_ALL;

            // Write
            byteSendData[5] =  0x00;
            result = result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length);
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SwitchToLDROMFail;
            }

            // Short pauses between the write and the read, and again before closing the handle.
            Thread.Sleep(1);
            // Read
            result = result & HID_Basic.ReadDeviceInput(hidHandle, byteSendData, (ulong)byteSendData.Length);
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SwitchToLDROMFail;
            }

            Thread.Sleep(1);

            if (HID_Basic.CloseDevice(hidHandle) != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.CloseDeviceFail;
            }

            return (int)ErrorCode.Success;
        }

        /**
         *  Update LED APROM Code
        *  _________________________________
        *  Direction   | Byte  | Status
         * =================================
        *  OUTPUT (0)  |  65   | { \0, 0xA6, 0x00 ... 0x00 }
        *  _________________________________
        *  INPUT  (0)  |  65   | { \0, 0xA6, CHECKSUM[1:0], PacketNO, Veriosn, 0x00 ... 0x00 }
        *  _________________________________
         *
         * @returns
        */
        public static int LDROM_Get_FwVersion_LDROM(ref byte Version_LDROM)
        {
            // Reads the bootloader's version with CMD_GET_VERSION. The version is the first
            // payload byte of the reply, byte 9 in the 65-byte layout. Version_LDROM is assigned
            // only after both transfers succeed, so on any failure the caller's value is
            // unchanged.
            int result = (int)ErrorCode.Success;
            IntPtr hidHandle = HID_Basic.openMyDevice_Read(VID_Nuvoton, PID_LDROM, 0, 0, 1);
            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            Byte[] byteSendData = new Byte[65];

            byteSendData[0] = 0x00;
            byteSendData[1] = (byte)LDROM_CMD.CMD_GET_VERSION;

            // Write
            byteSendData[5] = 0x00;
            result = result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length);
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SwitchToLDROMFail;
            }

            // Read
            result = result & HID_Basic.ReadDeviceInput(hidHandle, byteSendData, (ulong)byteSendData.Length);
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SwitchToLDROMFail;
            }


            Version_LDROM = byteSendData[9];

            if (HID_Basic.CloseDevice(hidHandle) != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.CloseDeviceFail;
            }

            return (int)ErrorCode.Success;
        }

        /**
         *  Update LED APROM Code
        *  _________________________________
        *  Direction   | Byte  | Status
         * =================================
        *  OUTPUT (0)  |  65   | { \0, 0xA4, 0x00 ... 0x00 }
        *  _________________________________
        *  INPUT  (0)  |  65   | { \0, 0xA4, CHECKSUM[1:0], PacketNO, 0x00 ... 0x00 }
        *  _________________________________
         *
         * @returns
        */
        public static int LDROM_Set_SyncPackno()
        {
            // Synchronises packet numbering before a stream. It sends CMD_SYNC_PACKNO with packet
            // number 1 at byte 5 and 1 as the first payload byte at byte 9.
            int result = (int)ErrorCode.Success;
            IntPtr hidHandle = HID_Basic.openMyDevice_Read(VID_Nuvoton, PID_LDROM, 0, 0, 1);
            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            Byte[] byteSendData = new Byte[65];
            Byte[] byteInData = new Byte[65];

            byteSendData[0] = 0x00;
            byteSendData[1] = (byte)LDROM_CMD.CMD_SYNC_PACKNO;

            // Write
            byteSendData[5] = 0x01;
            byteSendData[9] = 0x01;

            result = result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length);
            if (result != (int)ErrorCode.Success)
            {
                HID_Basic.CloseDevice(hidHandle);
                return (int)ErrorCode.SendDataFail;
            }

            // 5 ms pause before reading the reply.
            Thread.Sleep(5);
            // Read
            result = result & HID_Basic.ReadDeviceInput(hidHandle, byteInData, (ulong)byteInData.Length);
            if (result != (int)ErrorCode.Success)
            {
                HID_Basic.CloseDevice(hidHandle);
                return (int)ErrorCode.ReadDataFail;
            }

            // The reply's packet number at byte 5 must be 2, one more than the number sent, or the
            // method returns SyncPackNumberFail.
            if ((byteInData[1] != (byte)LDROM_CMD.CMD_GET_VERSION) || (byteInData[5] != (byteSendData[5] + 1)))
            {
                HID_Basic.CloseDevice(hidHandle);
                return (int)ErrorCode.SyncPackNumberFail;
            }

            if (HID_Basic.CloseDevice(hidHandle) != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.CloseDeviceFail;
            }

            return (int)ErrorCode.Success;
        }

        /**
         *  Update LED APROM Code
         * _________________________________
         * Direction   | Value | Status
         * =================================
         *  OUTPUT (0)	|  64	| { 0x01, 0xD0, 0x00 ... 0x00 }
         * =================================
         *
         * @param vid      USB vendor ID 
         * @param pid      USB product ID
         * @returns
        */
        public static int Set_ResetMCU(ushort vid, ushort pid)
        {
            // Resets whichever form of the device is present. If the application at vid/pid is
            // present, it gets a 64-byte report with ID 1 and 0xD0 at byte 1; otherwise the
            // bootloader gets CMD_RESET in a 65-byte report. Neither path reads a reply, and with
            // neither device present the method returns DeviceIsNotOpen. IsDeviceConnect must
            // return exactly 1 here, whereas UpdateAPROM accepts any positive value.
            int result = (int)ErrorCode.Success;
            IntPtr hidHandle = IntPtr.Zero;

            if (HID_Basic.IsDeviceConnect(vid, pid, 0, 0) == 1)
            {
                hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
                if (hidHandle == IntPtr.Zero)
                {
                    return (int)ErrorCode.OpenDeviceFail;
                }

                Byte[] byteSendData = new Byte[64];

                byteSendData[0] = 0x01;
                byteSendData[1] = 0xD0;

                result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));

                // The handle is closed before the status is checked, so it is released whether the
                // write succeeded or not.
                HID_Basic.CloseDevice(hidHandle);
                if (result != (int)ErrorCode.Success)
                {
                    return (int)ErrorCode.SendCommandFail;
                }
            }
            else if (HID_Basic.IsDeviceConnect(VID_Nuvoton, PID_LDROM, 0, 0) == 1)
            {
                hidHandle = HID_Basic.openMyDevice_Read(VID_Nuvoton, PID_LDROM, 0, 0, 1);
                if (hidHandle == IntPtr.Zero)
                {
                    return (int)ErrorCode.OpenDeviceFail;
                }

                Byte[] byteSendData = new Byte[65];

                byteSendData[0] = 0x00;
                byteSendData[1] = (byte)LDROM_CMD.CMD_RESET;

                result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));

                HID_Basic.CloseDevice(hidHandle);
                if (result != (int)ErrorCode.Success)
                {
                    return (int)ErrorCode.SendCommandFail;
                }
            }
            else
            {
                return (int)ErrorCode.DeviceIsNotOpen;
            }

            // Reached only with result equal to Success, because each branch has already
            // returned on failure.
            if (result == (int)ErrorCode.Success)
            {
                return (int)ErrorCode.Success;
            }
            else
            {
                return (int)ErrorCode.UnknowError;
            }
        }

        /// <summary>
        /// Reads the application firmware version. It sends a 64-byte report with ID 1 and 0xB0 at
        /// byte 1, then reads 64 bytes. Reply byte 2 holds two 4-bit fields: 0x23 gives highVersion
        /// 2 and lowVersion 3. The handle is closed on every path, and the ref values are set only
        /// after a successful read.
        /// </summary>
        public static int APROM_Get_FwVersion_APROM(ref byte highVersion, ref byte lowVersion, ushort vid, ushort pid)
        {
            int result = (int)ErrorCode.Success;

            Byte[] byteSendData = new Byte[64];
            Byte[] byteRecData = new Byte[64];

            IntPtr hidHandle = IntPtr.Zero;

            if (HID_Basic.IsDeviceConnect(vid, pid, 0, 0) == 1)
            {
                hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
                if (hidHandle == IntPtr.Zero)
                {
                    HID_Basic.CloseDevice(hidHandle);
                    return (int)ErrorCode.OpenDeviceFail;
                }

                byteSendData[0] = 0x01;
                byteSendData[1] = 0xB0;

                result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));
                if (result != (int)ErrorCode.Success)
                {
                    HID_Basic.CloseDevice(hidHandle);
                    return (int)ErrorCode.SendCommandFail;
                }

                Thread.Sleep(1);

                result = (result & HID_Basic.ReadDeviceInput(hidHandle, byteRecData, (ulong)byteRecData.Length));

                // The 100 ms pause comes after the read and before its result is checked.
                Thread.Sleep(100);
                if (result != (int)ErrorCode.Success)
                {
                    HID_Basic.CloseDevice(hidHandle);
                    return (int)ErrorCode.ReadDataFail;
                }

                highVersion = (byte)(byteRecData[2] >> 4);
                lowVersion = (byte)(byteRecData[2] & 0x0f);
            }
            else
            {
                HID_Basic.CloseDevice(hidHandle);
                return (int)ErrorCode.DeviceIsNotOpen;
            }

            HID_Basic.CloseDevice(hidHandle);
            if (result == (int)ErrorCode.Success)
            {
                return (int)ErrorCode.Success;
            }
            else
            {
                return (int)ErrorCode.UnknowError;
            }
        }
        /// <summary>
        /// Same exchange as APROM_Get_FwVersion_APROM but with command 0xB6. It splits reply byte 2
        /// into high and low nibbles the same way while the application is running.
        /// </summary>
        public static int APROM_Get_FwVersion_LDROM(ref byte highVersion, ref byte lowVersion, ushort vid, ushort pid)
        {
            int result = (int)ErrorCode.Success;

            Byte[] byteSendData = new Byte[64];
            Byte[] byteRecData = new Byte[64];

            IntPtr hidHandle = IntPtr.Zero;

            if (HID_Basic.IsDeviceConnect(vid, pid, 0, 0) == 1)
            {
                hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
                if (hidHandle == IntPtr.Zero)
                {
                    return (int)ErrorCode.OpenDeviceFail;
                }

                byteSendData[0] = 0x01;
                byteSendData[1] = 0xB6;

                result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));
                if (result != (int)ErrorCode.Success)
                {
                    HID_Basic.CloseDevice(hidHandle);
                    return (int)ErrorCode.SendCommandFail;
                }

                Thread.Sleep(1);

                result = (result & HID_Basic.ReadDeviceInput(hidHandle, byteRecData, (ulong)byteRecData.Length));

                HID_Basic.CloseDevice(hidHandle);
                if (result != (int)ErrorCode.Success)
                {
                    return (int)ErrorCode.ReadDataFail;
                }

                highVersion = (byte)(byteRecData[2] >> 4);
                lowVersion = (byte)(byteRecData[2] & 0x0f);
            }
            else
            {
                return (int)ErrorCode.DeviceIsNotOpen;
            }

            if (result == (int)ErrorCode.Success)
            {
                return (int)ErrorCode.Success;
            }
            else
            {
                return (int)ErrorCode.UnknowError;
            }
        }

        /// <summary>
        /// Queries a two-byte checksum with command 0xB4 over report ID 1. Reply byte 8 is returned
        /// as highCheckSum and byte 9 as lowCheckSum, so a reply of 12 34 means 0x1234 once the
        /// caller combines them.
        /// </summary>
        public static int APROM_Get_FwCheckSum_APROM(ref byte highCheckSum, ref byte lowCheckSum, ushort vid, ushort pid)
        {
            int result = (int)ErrorCode.Success;

            Byte[] byteSendData = new Byte[64];
            Byte[] byteRecData = new Byte[64];

            IntPtr hidHandle = IntPtr.Zero;

            if (HID_Basic.IsDeviceConnect(vid, pid, 0, 0) == 1)
            {
                hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
                if (hidHandle == IntPtr.Zero)
                {
                    return (int)ErrorCode.OpenDeviceFail;
                }

                byteSendData[0] = 0x01;
                byteSendData[1] = 0xB4;

                result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));
                if (result != (int)ErrorCode.Success)
                {
                    HID_Basic.CloseDevice(hidHandle);
                    return (int)ErrorCode.SendCommandFail;
                }

                Thread.Sleep(1);

                result = (result & HID_Basic.ReadDeviceInput(hidHandle, byteRecData, (ulong)byteRecData.Length));

                HID_Basic.CloseDevice(hidHandle);
                if (result != (int)ErrorCode.Success)
                {
                    return (int)ErrorCode.ReadDataFail;
                }

                highCheckSum = byteRecData[8];
                lowCheckSum = byteRecData[9];
            }
            else
            {
                return (int)ErrorCode.DeviceIsNotOpen;
            }

            if (result == (int)ErrorCode.Success)
            {
                return (int)ErrorCode.Success;
            }
            else
            {
                return (int)ErrorCode.UnknowError;
            }
        }

        /// <summary>
        /// Same exchange as APROM_Get_FwCheckSum_APROM with command 0xB8; reply bytes 8 and 9 are
        /// returned as the high and low checksum bytes.
        /// </summary>
        public static int APROM_Get_FwCheckSum_LDROM(ref byte highCheckSum, ref byte lowCheckSum, ushort vid, ushort pid)
        {
            int result = (int)ErrorCode.Success;

            Byte[] byteSendData = new Byte[64];
            Byte[] byteRecData = new Byte[64];

            IntPtr hidHandle = IntPtr.Zero;

            if (HID_Basic.IsDeviceConnect(vid, pid, 0, 0) == 1)
            {
                hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
                if (hidHandle == IntPtr.Zero)
                {
                    return (int)ErrorCode.OpenDeviceFail;
                }

                byteSendData[0] = 0x01;
                byteSendData[1] = 0xB8;

                result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));
                if (result != (int)ErrorCode.Success)
                {
                    HID_Basic.CloseDevice(hidHandle);
                    return (int)ErrorCode.SendCommandFail;
                }

                Thread.Sleep(1);

                result = (result & HID_Basic.ReadDeviceInput(hidHandle, byteRecData, (ulong)byteRecData.Length));

                HID_Basic.CloseDevice(hidHandle);
                if (result != (int)ErrorCode.Success)
                {
                    return (int)ErrorCode.ReadDataFail;
                }

                highCheckSum = byteRecData[8];
                lowCheckSum = byteRecData[9];
            }
            else
            {
                return (int)ErrorCode.DeviceIsNotOpen;
            }

            if (result == (int)ErrorCode.Success)
            {
                return (int)ErrorCode.Success;
            }
            else
            {
                return (int)ErrorCode.UnknowError;
            }
        }

        /// <summary>
        /// Sends the fixed table below as one feature report with length 185 through SetFeature,
        /// closes the handle and returns that call's status unchanged. Nothing is read back, and
        /// the table's bytes are sent as they stand.
        /// </summary>
        public static int APROM_Set_LedDefaultSetting(ushort vid, ushort pid)
        {
            Byte[] byteSendData =
                {
                    0x52, 0x01,   0xFF, 0x00, 0x00, 0x28, 0x00,     0xFF, 0x00, 0x80, 0x00, 0x01,   0xFF, 0x00, 0x00, 0x28,
                    0x00,   0xFF, 0x00, 0x80, 0x00, 0x01,   0xFF,   0x00, 0x00, 0x28, 0x00,         0xFF, 0x00, 0x80, 0x00,
                    0x01,   0xFF, 0x00, 0x00, 0x28, 0x00,   0xFF,   0x00, 0x80, 0x00, 0x14,         0x01, 0xFF, 0x00, 0x00,
                    0x28,   0x00, 0xFF, 0x00, 0x80, 0x00,   0x14,   0x01, 0xFF, 0x00, 0x00,         0x28, 0x00, 0xFF, 0x00,
                    0x82,   0x4C, 0x0A, 0x01, 0xFF, 0x00,   0x00,   0x28, 0x00, 0xFF, 0x00,         0x80, 0x00, 0x1A, 0xFF,
                    0x00,   0x00, 0xA8, 0x00, 0xFF, 0x00,   0xBF,   0x00, 0x20, 0xFF, 0x00,         0x00, 0x28, 0x00, 0xFF,
                    0x00,   0x80, 0x00, 0x20, 0xFF, 0x00,   0x00,   0x28, 0x00, 0xFF, 0x00,         0x80, 0x00, 0x20, 0xFF,
                    0x00,   0x00, 0x28, 0x00, 0xFF, 0x00,   0x80,   0x00, 0x20, 0xFF, 0x00,         0x00, 0x28, 0x00, 0xFF,
                    0x00,   0x80, 0x00, 0x20, 0xFF, 0x00,   0x00,   0x28, 0x00, 0xFF, 0x00,         0x80, 0x00, 0x20, 0xFF,
                    0x00,   0x00, 0x28, 0x00, 0xFF, 0x00,   0x80,   0x00, 0x20, 0xFF, 0x00,         0x00, 0x28, 0x00, 0xFF,
                    0x00,   0x80, 0x00, 0x20, 0xFF, 0x00,   0x00,   0x28, 0x00, 0xFF, 0x00,         0x80, 0x00, 0x20, 0xFF,
                    0x00,   0x00, 0x28, 0x00, 0xFF, 0x00,   0x80,   0x00, 0x20, 0xFF, 0x00,         0x00, 0x28, 0x00, 0xFF,
                    0x00,   0x80, 0x00, 0x01
                };

            IntPtr hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            int result = HID_Basic.SetFeature(hidHandle, byteSendData, 185);
            HID_Basic.CloseDevice(hidHandle);
            return result;
        }


        /// <summary>
        /// Read/Write Config
        /// HID command ReportID : 0x00 / 0x01
        ///   ________________________________________________________
        ///   Direction | Packet NO. |  Meaning / 1 Packet = 8 Byte
        /// =========================================================
        ///   OUTPUT(0) |      0     | { ReportID, CMD_UPDATE_CONFIG }
        ///   ________________________________________________________
        ///   INPUT (0) |      0     | { ReportID, CMD_UPDATE_CONFIG, Checksum[1:0], Packet NO.}
        ///   ________________________________________________________
        /// =========================================================
        /// </summary>
        public static int LDROM_UpdateConfig(uint Config0, uint Config1)
        {
            // Writes two 32-bit configuration words with CMD_UPDATE_CONFIG. Each word is stored
            // little-endian, Config0 in bytes 9–12 and Config1 in bytes 13–16, so 0x12345678 is
            // written as 78 56 34 12. The reply is read into the send buffer, and only whether the
            // read succeeded is checked.
            int result = (int)ErrorCode.Success;
            IntPtr hidHandle = HID_Basic.openMyDevice_Read(VID_Nuvoton, PID_LDROM, 0, 0, 1);
            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            Byte[] byteSendData = new Byte[65];

            byteSendData[0] = 0x00;
            byteSendData[1] = (byte)LDROM_CMD.CMD_UPDATE_CONFIG;

            // Convert.ToByte cannot overflow here because each value is masked to 0–255 first.
            byteSendData[8 + 1] = Convert.ToByte(Config0 & 0xFF);
            byteSendData[9 + 1] = Convert.ToByte((Config0 >> 8) & 0xFF);
            byteSendData[10 + 1] = Convert.ToByte((Config0 >> 16) & 0xFF);
            byteSendData[11 + 1] = Convert.ToByte((Config0 >> 24) & 0xFF);

            byteSendData[12 + 1] = Convert.ToByte(Config1 & 0xFF);
            byteSendData[13 + 1] = Convert.ToByte((Config1 >> 8) & 0xFF);
            byteSendData[14 + 1] = Convert.ToByte((Config1 >> 16) & 0xFF);
            byteSendData[15 + 1] = Convert.ToByte((Config1 >> 24) & 0xFF);

            result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));

            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SwitchToLDROMFail;
            }

            result = (result & HID_Basic.ReadDeviceInput(hidHandle, byteSendData, (ulong)byteSendData.Length));

            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SwitchToLDROMFail;
            }

            if (HID_Basic.CloseDevice(hidHandle) != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.CloseDeviceFail;
            }
            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Read/Write Config
        /// HID command ReportID : 0x00 / 0x01
        ///   ________________________________________________________
        ///   Direction | Packet NO. |  Meaning / 1 Packet = 8 Byte
        /// =========================================================
        ///   OUTPUT(0) |      0     | { ReportID, CMD_READ_CONFIG }
        ///   ________________________________________________________
        ///   INPUT (0) |      0     | { ReportID, CMD_READ_CONFIG, Checksum[1:0], Packet NO.,
        ///             |            |    CONFIG0[7:0], CONFIG0[15:8], CONFIG0[23:16], CONFIG0[31:24],
        ///             |            |    CONFIG1[7:0], CONFIG1[15:8], CONFIG1[23:16], CONFIG1[31:24] }
        ///   ________________________________________________________
        /// =========================================================
        /// </summary>
        public static int LDROM_ReadConfig(out uint Config0, out uint Config1)
        {
            // Reads both configuration words with CMD_READ_CONFIG. Config0 and Config1 are set to
            // 0 first, so the out parameters hold 0 on every early return. The words are rebuilt
            // from the same offsets LDROM_UpdateConfig writes, so values round-trip through one
            // byte layout.
            int result = (int)ErrorCode.Success;
            Config0 = 0;
            Config1 = 0;

            IntPtr hidHandle = HID_Basic.openMyDevice_Read(VID_Nuvoton, PID_LDROM, 0, 0, 1);
            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            Byte[] byteSendData = new Byte[65];

            byteSendData[0] = 0x00;
            byteSendData[1] = (byte)LDROM_CMD.CMD_READ_CONFIG;

            result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));

            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SwitchToLDROMFail;
            }

            result = (result & HID_Basic.ReadDeviceInput(hidHandle, byteSendData, (ulong)byteSendData.Length));
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SwitchToLDROMFail;
            }

            // Little-endian reassembly: bytes 78 56 34 12 at offsets 9–12 give Config0 =
            // 0x12345678.
            Config0 = (uint)byteSendData[8 + 1] + (((uint)byteSendData[9 + 1]) << 8) + (((uint)byteSendData[10 + 1]) << 16) + (((uint)byteSendData[11 + 1]) << 24);
            Config1 = (uint)byteSendData[12 + 1] + (((uint)byteSendData[13 + 1]) << 8) + (((uint)byteSendData[14 + 1]) << 16) + (((uint)byteSendData[15 + 1]) << 24);

            if (HID_Basic.CloseDevice(hidHandle) != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.CloseDeviceFail;
            }
            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Sends the 64-byte report with 0xD0 at byte 0 and 0xFA at byte 1 to the device at
        /// vid/pid. It is write only, and both OLED update routines call it first, then wait 800 ms
        /// before the next command.
        /// </summary>
        public static int Set_OLED_StartISPProcess(ushort vid, ushort pid)
        {
            int result = (int)ErrorCode.Success;

            IntPtr hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            Byte[] byteSendData = new Byte[64];
            byteSendData[0] = 0xD0;
            byteSendData[1] = 0xFA;

            result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SwitchToLDROMFail;
            }

            if (HID_Basic.CloseDevice(hidHandle) != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.CloseDeviceFail;
            }

            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Sends 0xAE, the value of CMD_CONNECT, at byte 4 of a report with ID 2, in the ISP layout
        /// described at the top of the file. The reply is read after 5 ms, and only whether the
        /// read succeeded is checked.
        /// </summary>
        public static int Set_OLED_CMD_Connect(ushort vid, ushort pid)
        {
            int result = (int)ErrorCode.Success;

            IntPtr hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            Byte[] byteSendData = new Byte[64];
            Byte[] byteInData = new Byte[64];

            byteSendData[0] = 0x02;
            byteSendData[4] = (byte)LDROM_CMD.CMD_CONNECT;

            result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SendDataFail;
            }

            Thread.Sleep(5);
            
            result = (result & HID_Basic.ReadDeviceInput(hidHandle, byteInData, (ulong)byteInData.Length));
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.ReadDataFail;
            }

            if (HID_Basic.CloseDevice(hidHandle) != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.CloseDeviceFail;
            }

            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Acts only for PID 0x7C70; any other PID returns OpenDeviceFail without touching the
        /// device. It reads the configuration with 0xA2 and waits a fixed 2 s before reading the
        /// reply.
        /// </summary>
        public static int Set_OLED_SetConfig(ushort vid, ushort pid)
        {
            int result = (int)ErrorCode.Success;

            if(pid != 0x7c70)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            IntPtr hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            Byte[] byteSendData = new Byte[64];
            Byte[] byteInData = new Byte[64];

            byteSendData[0] = 0x02;
            byteSendData[4] = (byte)LDROM_CMD.CMD_READ_CONFIG;

            result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));
            if (result != (int)ErrorCode.Success)
            {
                HID_Basic.CloseDevice(hidHandle);
                return (int)ErrorCode.SendDataFail;
            }

            Thread.Sleep(2000);

            result = (result & HID_Basic.ReadDeviceInput(hidHandle, byteInData, (ulong)byteInData.Length));
            if (result != (int)ErrorCode.Success)
            {
                HID_Basic.CloseDevice(hidHandle);
                return (int)ErrorCode.ReadDataFail;
            }

            byte[] ByteConfigCheck = new Byte[] { 0x7E, 0xEF, 0xE7, 0xFF, 0x00, 0xF0, 0x07, 0x00, 0x5A, 0x5A, 0xFF, 0xFF, 0xCF, 0xFF, 0xFF, 0xFF };
            // Searches the whole 64-byte reply for the 16-byte expected sequence. If the sequence
            // is found at any offset, nothing more is sent and the handle is closed.
            int index = byteArrayIndexOf(byteInData, ByteConfigCheck, 0);

            // If the sequence is absent, both buffers are cleared, the send buffer is rebuilt as
            // below and sent, and the reply is read after another 2 s.
            if (index < 0)
            {
                Array.Clear(byteSendData, 0, byteSendData.Length);
                Array.Clear(byteInData, 0, byteInData.Length);

                byteSendData[0] = 0x02;
                byteSendData[4] = (byte)LDROM_CMD.CMD_UPDATE_CONFIG;

                // The first 12 bytes of the sequence go to the payload, from byte 12.
                Array.Copy(ByteConfigCheck, 0, byteSendData, 12, 12);

                result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));
                if (result != (int)ErrorCode.Success)
                {
                    HID_Basic.CloseDevice(hidHandle);
                    return (int)ErrorCode.SendDataFail;
                }

                Thread.Sleep(2000);

                result = (result & HID_Basic.ReadDeviceInput(hidHandle, byteInData, (ulong)byteInData.Length));
                if (result != (int)ErrorCode.Success)
                {
                    HID_Basic.CloseDevice(hidHandle);
                    return (int)ErrorCode.ReadDataFail;
                }
            }

            if (HID_Basic.CloseDevice(hidHandle) != (int)ErrorCode.Success)
            {
                
                return (int)ErrorCode.CloseDeviceFail;
            }
            
            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// ISP-layout counterpart of LDROM_Set_SyncPackno. It sends 0xA4 at byte 4, packet number 1
        /// at byte 8, and 1 as the first payload byte at byte 12. The reply is read after 5 ms and
        /// its content is not compared.
        /// </summary>
        public static int Set_OLED_SyncPackno(ushort vid, ushort pid)
        {
            int result = (int)ErrorCode.Success;

            IntPtr hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            Byte[] byteSendData = new Byte[64];
            Byte[] byteInData = new Byte[64];

            byteSendData[0] = 0x02;
            byteSendData[4] = (byte)LDROM_CMD.CMD_SYNC_PACKNO;
            byteSendData[7 + 1] = 0x01;
            byteSendData[11 + 1] = 0x01;

            result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SendDataFail;
            }

            Thread.Sleep(5);

            result = (result & HID_Basic.ReadDeviceInput(hidHandle, byteInData, (ulong)byteInData.Length));
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.ReadDataFail;
            }

            if (HID_Basic.CloseDevice(hidHandle) != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.CloseDeviceFail;
            }

            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Sends 0xA3 and waits a fixed 2 s before reading the reply, which gives the erase time to
        /// complete; the reply's content is not examined.
        /// </summary>
        public static int Set_OLED_EraseAll(ushort vid, ushort pid)
        {
            int result = (int)ErrorCode.Success;

            IntPtr hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            Byte[] byteSendData = new Byte[64];
            Byte[] byteInData = new Byte[64];

            byteSendData[0] = 0x02;
            byteSendData[4] = (byte)LDROM_CMD.CMD_ERASE_ALL;

            result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SendDataFail;
            }

            Thread.Sleep(2000);

            result = (result & HID_Basic.ReadDeviceInput(hidHandle, byteInData, (ulong)byteInData.Length));
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.ReadDataFail;
            }

            if (HID_Basic.CloseDevice(hidHandle) != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.CloseDeviceFail;
            }

            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Sends 0xAF at byte 4 with report ID 2 and closes the handle without reading a reply.
        /// </summary>
        public static int Set_OLED_CMD_Disconnect(ushort vid, ushort pid)
        {
            int result = (int)ErrorCode.Success;

            IntPtr hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            Byte[] byteSendData = new Byte[64];

            byteSendData[0] = 0x02;
            byteSendData[4] = (byte)LDROM_CMD.CMD_DISCONNECT;

            result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SendDataFail;
            }

            if (HID_Basic.CloseDevice(hidHandle) != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.CloseDeviceFail;
            }

            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Sends 0xAD at byte 4 with report ID 2; it is write only.
        /// </summary>
        public static int Set_OLED_CMD_RESET(ushort vid, ushort pid)
        {
            int result = (int)ErrorCode.Success;

            IntPtr hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            Byte[] byteSendData = new Byte[64];

            byteSendData[0] = 0x02;
            byteSendData[4] = (byte)LDROM_CMD.CMD_RESET;

            result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SendDataFail;
            }

            if (HID_Basic.CloseDevice(hidHandle) != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.CloseDeviceFail;
            }

            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Updates the display device's application firmware in ISP mode, using the caller's
        /// vid/pid throughout rather than separate bootloader IDs. The order is StartISP, 800 ms,
        /// Connect, Sync, EraseAll, 500 ms, a second Sync, then one handle kept open to stream the
        /// file. Each helper opens and closes its own handle before the stream handle is opened.
        /// </summary>
        public static int Set_OLED_UpdateAPROM(string fileName, ushort vid, ushort pid)
        {
            int result = (int)ErrorCode.Success;
            int fileLength = 0;
            byte[] fileData;
            byte[] byteSendData = new byte[64];
            byte[] byteInData = new byte[64];
            int PacketNo = 0;

            try
            {
                //讀取檔案中的Byte Array
                FileStream fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read);
                BinaryReader r = new BinaryReader(fileStream);
                fileLength = Convert.ToInt32(fileStream.Length);

                fileData = r.ReadBytes(fileLength);

                r.Close();
                fileStream.Close();
            }
            catch
            {
                return (int)ErrorCode.GetBinFileFail;
            }

            if (fileData.Length != fileLength)
            {
                return (int)ErrorCode.GetBinFileFail;

            }

            result = Set_OLED_StartISPProcess(vid, pid);
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SendCommandFail;
            }


            Thread.Sleep(800);

            result = Set_OLED_CMD_Connect(vid, pid);
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SendCommandFail;
            }

            Thread.Sleep(4);

            result = Set_OLED_SyncPackno(vid, pid);
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SendCommandFail;
            }

            Thread.Sleep(4);

            result = Set_OLED_EraseAll(vid, pid);
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SendCommandFail;
            }

            Thread.Sleep(500);

            // Sync runs again after the erase, so numbering restarts from 1 just before the data
            // stream.
            result = Set_OLED_SyncPackno(vid, pid);
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SendCommandFail;
            }
            Thread.Sleep(4);

            IntPtr hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);

            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            // The counter starts at 2 and is incremented before each send, so on a clean run
            // packets are numbered 3, 4, 5, …. Each retry adds 1 before resending and 1 after.
            PacketNo = 2;
            // Each packet has report ID 2 at byte 0, the command at byte 4 (first packet only),
            // the packet number at bytes 8–9 and payload from byte 12; 52 payload bytes fill bytes
            // 12–63.
            for (int len = 0; len < fileLength;)
            {
                Array.Clear(byteSendData, 0, byteSendData.Length);

                byteSendData[0] = 0x02;
                int length = fileLength - len;
                if (length > 52)
                {
                    length = 52;
                }
                // The first packet carries 0xA0 at byte 4 and the total length at bytes 16–19,
                // little-endian, with bytes 12–15 zero and 44 data bytes from byte 20 (20 + 44 =
                // 64). Example: a 1000-byte file is sent as 44 bytes, then eighteen 52-byte
                // packets, then a final 20-byte packet, 20 packets in all.
                if (len == 0)
                {
                    length = length - 8;
                    byteSendData[4] = (byte)LDROM_CMD.CMD_UPDATE_APROM;

                    byteSendData[16] = (byte)((fileLength & 0x000000ff));
                    byteSendData[17] = (byte)((fileLength & 0x0000ff00) >> 8);
                    byteSendData[18] = (byte)((fileLength & 0x00ff0000) >> 16);
                    byteSendData[19] = (byte)((fileLength & 0xff000000) >> 24);

                    Array.Copy(fileData, len, byteSendData, 20, length);
                }
                else
                {
                    Array.Copy(fileData, len, byteSendData, 12, length);
                }
                len = len + length;

                PacketNo = PacketNo + 1;
                byteSendData[8] = (byte)(PacketNo & 0xff);
                byteSendData[9] = (byte)((PacketNo >> 8) & 0xff);

                // Sum of bytes 4–63, which skips the report ID and the three bytes before the
                // command.
                int inCheckSum = 0x00;
                for (int i = 4; i < byteSendData.Length; i++)
                {
                    inCheckSum = inCheckSum + byteSendData[i];
                }

                result = result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length);
                if (result != (int)ErrorCode.Success)
                {
                    HID_Basic.CloseDevice(hidHandle);
                    return (int)ErrorCode.SendDataFail;
                }

                result = result & HID_Basic.ReadDeviceInput(hidHandle, byteInData, (ulong)byteInData.Length);

                //Send Fail - > for loop 10 times
                if (result != (int)ErrorCode.Success)
                {
                    // Up to ten resends of the same chunk, 2 s apart, each under a new packet
                    // number. The first attempt whose write and read both succeed resets result
                    // to Success and ends the retries.
                    for (int p = 0; p < 10; p++)
                    {
                        Thread.Sleep(2000);

                        PacketNo = PacketNo + 1;
                        byteSendData[8] = (byte)(PacketNo & 0xff);
                        byteSendData[9] = (byte)((PacketNo >> 8) & 0xff);

                        inCheckSum = 0x00;
                        for (int i = 4; i < byteSendData.Length; i++)
                        {
                            inCheckSum = inCheckSum + byteSendData[i];
                        }

                        int WriteStatus = HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length);
                        Thread.Sleep(6);
                        int ReadStatus = WriteStatus & HID_Basic.ReadDeviceInput(hidHandle, byteInData, (ulong)byteInData.Length);
                        PacketNo = PacketNo + 1;
                        Thread.Sleep(6);
                        if (ReadStatus == (int)ErrorCode.Success)
                        {
                            result = (int)ErrorCode.Success;
                            break;
                        }
                    }

                    // A chunk still unanswered after the ten resends ends the update.
                    if (result != (int)ErrorCode.Success)
                    {
                        HID_Basic.CloseDevice(hidHandle);
                        return (int)ErrorCode.ReadDataFail;
                    }
                }

                // Percentage after each chunk; for the 1000-byte example the first value is 44 *
                // 100 / 1000 = 4.
                ProgressChanged.Invoke(len * 100 / fileLength, null);
            }

            // Nothing is sent after the last chunk; Set_OLED_CMD_Disconnect and Set_OLED_CMD_RESET
            // are separate calls.
            Thread.Sleep(500);

            HID_Basic.CloseDevice(hidHandle);
            return (int)ErrorCode.Success;
        }


        /// <summary>
        /// Writes a file into the display device's external SPI flash. It starts the session the
        /// same way (StartISP, 800 ms, Connect), then erases with Set_OLED_EraseSPIFLASH sized to
        /// the file, waits 2 s, syncs once and streams. Unlike the APROM stream, every packet
        /// carries its own command 0xD1, flash offset and chunk length.
        /// </summary>
        public static int Set_OLED_UpdateSPIFLASH(string fileName, ushort vid, ushort pid)
        {
            int result = (int)ErrorCode.Success;
            int fileLength = 0;
            byte[] fileData;
            byte[] byteSendData = new byte[64];
            byte[] byteInData = new byte[64];
            int PacketNo = 0;

            try
            {
                //讀取檔案中的Byte Array
                FileStream fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read);
                BinaryReader r = new BinaryReader(fileStream);
                fileLength = Convert.ToInt32(fileStream.Length);

                fileData = r.ReadBytes(fileLength);

                r.Close();
                fileStream.Close();
            }
            catch
            {
                return (int)ErrorCode.GetBinFileFail;
            }

            if (fileData.Length != fileLength)
            {
                return (int)ErrorCode.GetBinFileFail;

            }

            result = Set_OLED_StartISPProcess(vid, pid);
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SendCommandFail;
            }


            Thread.Sleep(800);

            result = Set_OLED_CMD_Connect(vid, pid);
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SendCommandFail;
            }

            Thread.Sleep(4);


            // The erase is sized by fileLength, so it covers only the 64 KiB steps that the image
            // reaches.
            result = Set_OLED_EraseSPIFLASH(fileLength, vid, pid);
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SendCommandFail;
            }

            Thread.Sleep(2000);


            result = Set_OLED_SyncPackno(vid, pid);
            if (result != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.SendCommandFail;
            }
            Thread.Sleep(4);

            IntPtr hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);

            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }

            PacketNo = 2;
            for (int len = 0; len < fileLength;)
            {


                Array.Clear(byteSendData, 0, byteSendData.Length);
                Array.Clear(byteInData, 0, byteInData.Length);

                byteSendData[0] = 0x02;
                // At most 44 payload bytes (bytes 20–63), because bytes 12–19 now hold the offset
                // and the length.
                int length = fileLength - len;
                if (length > 44)
                {
                    length = 44;
                }

                //Reurest SPI Flash

                byteSendData[4] = (byte)LDROM_CMD.CMD_UPDATE_SPIFLASH;


                // The destination offset is the running file position: 0, 44, 88, …. The third
                // packet writes at 88 (0x58), so bytes 12–15 are 58 00 00 00.
                byteSendData[12] = (byte)((len & 0x000000ff));
                byteSendData[13] = (byte)((len & 0x0000ff00) >> 8);
                byteSendData[14] = (byte)((len & 0x00ff0000) >> 16);
                byteSendData[15] = (byte)((len & 0xff000000) >> 24);

                // The chunk length is 44 except for the tail; a 100-byte file ends with a 12-byte
                // chunk at offset 88.
                byteSendData[16] = (byte)((length & 0x000000ff));
                byteSendData[17] = (byte)((length & 0x0000ff00) >> 8);
                byteSendData[18] = (byte)((length & 0x00ff0000) >> 16);
                byteSendData[19] = (byte)((length & 0xff000000) >> 24);

                Array.Copy(fileData, len, byteSendData, 20, length);

                len = len + length;

                // Numbering and retries work as in Set_OLED_UpdateAPROM: packets are 3, 4, 5, … on
                // a clean run.
                PacketNo = PacketNo + 1;
                byteSendData[8] = (byte)(PacketNo & 0xff);
                byteSendData[9] = (byte)((PacketNo >> 8) & 0xff);

                int inCheckSum = 0x00;
                for (int i = 4; i < byteSendData.Length; i++)
                {
                    inCheckSum = inCheckSum + byteSendData[i];
                }

                result = result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length);
                if (result != (int)ErrorCode.Success)
                {
                    HID_Basic.CloseDevice(hidHandle);
                    return (int)ErrorCode.SendDataFail;
                }

                result = result & HID_Basic.ReadDeviceInput(hidHandle, byteInData, (ulong)byteInData.Length);

                //Send Fail - > for loop 10 times
                if (result != (int)ErrorCode.Success)
                {
                    // Resends the same chunk, with offset and length unchanged, under a new packet
                    // number, up to ten times 2 s apart.
                    for (int p = 0; p < 10; p++)
                    {
                        Thread.Sleep(2000);

                        PacketNo = PacketNo + 1;
                        byteSendData[8] = (byte)(PacketNo & 0xff);
                        byteSendData[9] = (byte)((PacketNo >> 8) & 0xff);

                        inCheckSum = 0x00;
                        for (int i = 4; i < byteSendData.Length; i++)
                        {
                            inCheckSum = inCheckSum + byteSendData[i];
                        }

                        int WriteStatus = HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length);
                        Thread.Sleep(6);
                        int ReadStatus = WriteStatus & HID_Basic.ReadDeviceInput(hidHandle, byteInData, (ulong)byteInData.Length);
                        PacketNo = PacketNo + 1;
                        Thread.Sleep(6);
                        if (ReadStatus == (int)ErrorCode.Success)
                        {
                            result = (int)ErrorCode.Success;
                            break;
                        }
                    }

                    // A chunk still unanswered after the ten resends ends the update.
                    if (result != (int)ErrorCode.Success)
                    {
                        HID_Basic.CloseDevice(hidHandle);
                        return (int)ErrorCode.ReadDataFail;
                    }
                }

                // Integer percentage of bytes written so far, raised after every chunk.
                ProgressChanged.Invoke(len * 100 / fileLength, null);
            }

            Thread.Sleep(500);

            HID_Basic.CloseDevice(hidHandle);
            return (int)ErrorCode.Success;
        }

        /**
         *  Update LED APROM Code
        *  _________________________________
        *  Direction   | Byte  | Status
        * =================================
        *  OUTPUT (0)  |  64   | { 0xD0, 0xF0, 0x00 ... 0x00 }
        *  _________________________________
        *  INPUT  (0)  |  64   | { NA, NA, Version, NA ... NA }
        *  ----> Version : High Ver. in bits [7:4], Low Ver. in bits [3:0]
        *  _________________________________
         *
         * @returns
        */
        public static int Get_OLED_FwVersion(ref byte highVersion, ref byte lowVersion, ushort vid, ushort pid)
        {
            // Queries the display firmware version through the application interface. It sends the
            // 0xD0 0xF0 report, waits 1 s, reads the reply, then waits another 1 s; reply 0x15
            // gives highVersion 1 and lowVersion 5. There is no presence check first, so a missing
            // device shows up as OpenDeviceFail.
            int result = (int)ErrorCode.Success;

            Byte[] byteSendData = new Byte[64];
            Byte[] byteRecData = new Byte[64];

            IntPtr hidHandle = IntPtr.Zero;

            {
                hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
                if (hidHandle == IntPtr.Zero)
                {
                    HID_Basic.CloseDevice(hidHandle);
                    return (int)ErrorCode.OpenDeviceFail;
                }

                byteSendData[0] = 0xD0;
                byteSendData[1] = 0xF0;



                result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));
                if (result != (int)ErrorCode.Success)
                {
                    HID_Basic.CloseDevice(hidHandle);
                    return (int)ErrorCode.SendDataFail;
                }

                Thread.Sleep(1000);

                result = (result & HID_Basic.ReadDeviceInput(hidHandle, byteRecData, (ulong)byteRecData.Length));
                Thread.Sleep(1000);
                if (result != (int)ErrorCode.Success)
                {
                    HID_Basic.CloseDevice(hidHandle);
                    return (int)ErrorCode.ReadDataFail;
                }

                highVersion = (byte)(byteRecData[2] >> 4);
                lowVersion = (byte)(byteRecData[2] & 0x0f);
            }

            if (HID_Basic.CloseDevice(hidHandle) != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.CloseDeviceFail;
            }
            return (int)ErrorCode.Success;
        }

        /**
         *  Update OLED Code
         *
         * @param vid 		USB vendor ID
         * @param pid 		USB product ID
         *
         * @returns
        */
        public static int Set_OLED_EraseSPIFLASH(int binFileLength, ushort vid, ushort pid)
        {
            // Sends one 0xD0 erase request for each 64 KiB step of binFileLength, with its start
            // offset in bytes 12–15, and waits 2 s before reading each reply. Example: 150000
            // bytes gives offsets 0, 65536 and 131072, three requests and about 6 s. A
            // binFileLength of 0 or less sends nothing; the device is only opened and closed.
            int result = (int)ErrorCode.Success;

            IntPtr hidHandle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
            if (hidHandle == IntPtr.Zero)
            {
                return (int)ErrorCode.OpenDeviceFail;
            }


            Byte[] byteSendData = new Byte[64];
            Byte[] byteInData = new Byte[64];

            
            byteSendData[0] = 0x02;
            byteSendData[4] = (byte)LDROM_CMD.CMD_ERASE_SPIFLASH;

            // i steps by 0x10000. Bytes 0 and 4 are set once above and reused by every request;
            // only the offset bytes change.
            for(int i =0; i< binFileLength; i=i+64*1024)
            {
                byteSendData[(12)] = (byte)((i & 0x000000ff));  //Flash Addr
                byteSendData[(13)] = (byte)((i & 0x0000ff00) >> 8);
                byteSendData[(14)] = (byte)((i & 0x00ff0000) >> 16);
                byteSendData[(15)] = (byte)((i & 0xff000000) >> 24);

                result = (result & HID_Basic.WriteDeviceOutput(hidHandle, byteSendData, (ulong)byteSendData.Length));
                if (result != (int)ErrorCode.Success)
                {
                    return (int)ErrorCode.SendDataFail;
                }
                Thread.Sleep(2000);

                result = (result & HID_Basic.ReadDeviceInput(hidHandle, byteInData, (ulong)byteInData.Length));
                if (result != (int)ErrorCode.Success)
                {
                    return (int)ErrorCode.ReadDataFail;
                }

            }

            if (HID_Basic.CloseDevice(hidHandle) != (int)ErrorCode.Success)
            {
                return (int)ErrorCode.CloseDeviceFail;
            }

            return (int)ErrorCode.Success;
        }

        /// <summary>
        /// Returns the first index at or after offset where byte_match appears in input, or -1 if
        /// there is none. max1 is one past the last start that leaves room for the whole pattern,
        /// so a 64-byte input and a 16-byte pattern try starts 0 to 48. A pattern longer than the
        /// input makes max1 ≤ 0 and returns -1 at once. An empty pattern matches at offset when
        /// offset is within the input.
        /// </summary>
        static int byteArrayIndexOf(byte[] input, byte[] byte_match, int offset)
        {
            //loop through the array to be searched in
            int max1 = input.Length - byte_match.Length + 1;
            for (int i = offset; i < max1; i++)
            {
                //initial check suggests array found, quickly check rest
                bool found = true;
                for (int j = 0; j < byte_match.Length; j++)
                {
                    if (input[i + j] != byte_match[j])
                    {
                        found = false;
                        break;
                    }
                }

                //was it a match?
                if (found)
                    return i;
            }
            return -1;
        }



    }
}
