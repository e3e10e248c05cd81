/*
 * Tests for Nuvoton_FW_Update that run against the simulated devices in HID_Basic. The constructor
 * empties the shared device list and subscribes to the static ProgressChanged event. Each reported
 * value is recorded, and then afterChunk runs, which a test can replace to garble or silence the
 * device in the middle of a transfer. Bin files are random bytes written to the temp folder. The
 * flash result is then checked against the device's stored Image, SpiFlash or Config, or against
 * the firmware's own checksum and version replies.
 */
using PelravelHid;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The stand-in's devices are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelvoVo.Tests
{
    /// <summary>
    /// Drives Nuvoton_FW_Update the way MainWindow does, against simulated devices.
    /// </summary>
    public class FlashTests : IDisposable
    {
        const int Success = (int)Nuvoton_FW_Update.ErrorCode.Success;
        /// <summary>
        /// One vendor ID serves every simulated device; the PID picks which board a test talks to.
        /// </summary>
        const ushort VID = 0x1452;

        readonly List<int> progress = new List<int>();
        /// <summary>
        /// The handler is kept in a field so Dispose can remove this same delegate. The event is
        /// static, so a handler left subscribed would keep adding to an earlier test's list.
        /// </summary>
        readonly EventHandler onProgress;
        /// <summary>Run after each chunk's progress report.</summary>
        Action afterChunk = () => { };

        public FlashTests()
        {
            // Devices is static and shared, so each test starts with only the devices it adds
            // itself; the assembly attribute runs the tests one at a time for this reason.
            HID_Basic.Devices.Clear();
            // The sender carries the progress value as a boxed int.
            onProgress = (sender, e) => { progress.Add((int)sender); afterChunk(); };
            Nuvoton_FW_Update.ProgressChanged += onProgress;
        }

        public void Dispose()
        {
            Nuvoton_FW_Update.ProgressChanged -= onProgress;
        }

        /// <summary>
        /// The device answers at VID and pid until it enters its loader; after that it answers at
        /// 0416:3F00 only.
        /// </summary>
        static HID_Basic.Device AddDevice(ushort pid, byte firmware, byte loader, bool inLoader = false)
        {
            HID_Basic.Device device = new HID_Basic.Device { Vid = VID, Pid = pid, FirmwareVersion = firmware, LoaderVersion = loader, InLoader = inLoader };
            HID_Basic.Devices.Add(device);
            return device;
        }

        static string BinFile(string name, int length, out byte[] data)
        {
            data = new byte[length];
            // Seeding with the length gives the same bytes for the same length on each run.
            new Random(length).NextBytes(data);
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void LedFlashWritesTheImageAndTheMcuRunsIt()
        {
            AddDevice(0x7C35, 0xA1, 0x12);
            string file = BinFile("PELRAVEL_MB_7C35_v0A02.bin", 300, out byte[] image);

            Assert.Equal(Success, Nuvoton_FW_Update.UpdateAPROM(file, VID, 0x7C35));
            Assert.Equal(100, progress.Last());
            // The device is left in its loader, where a 0xB4 checksum read is not answered as
            // firmware; jumping back is needed before that read.
            Assert.Equal(Success, Nuvoton_FW_Update.LDROM_GotoAPROM());

            byte high = 0, low = 0;
            Assert.Equal(Success, Nuvoton_FW_Update.APROM_Get_FwCheckSum_APROM(ref high, ref low, VID, 0x7C35));
            // The simulator returns the 16-bit sum of the stored bytes, high byte then low. 300
            // random bytes can sum to as much as 76500, which is above 0xFFFF, so the mask
            // matters.
            Assert.Equal(image.Sum(b => b) & 0xFFFF, (high << 8) + low);
        }

        [Fact]
        public void LedFlashResendsAPacketWhoseReplyMismatches()
        {
            HID_Basic.Device mcu = AddDevice(0x7C35, 0xA1, 0x12);
            string file = BinFile("PELRAVEL_MB_7C35_v0A05.bin", 200, out byte[] image);
            // After the first chunk's report, the next packet reaches the device with its last
            // byte inverted. The checksum in the reply then covers the garbled bytes and differs
            // from the sent packet's. The image comes out right only if a resend marked 0xFF at
            // byte 4 replaces the stored data.
            afterChunk = () => mcu.CorruptNext = progress.Count == 1;

            Assert.Equal(Success, Nuvoton_FW_Update.UpdateAPROM(file, VID, 0x7C35));
            Assert.Equal(image, mcu.Image.ToArray());
        }

        [Fact]
        public void LedFlashOfAnMcuInItsLoaderNeedsNoJumpAndResetStartsIt()
        {
            // A device started in its loader answers only at 0416:3F00.
            AddDevice(0x7C35, 0xA1, 0x12, inLoader: true);
            string file = BinFile("PELRAVEL_MB_7C35_v0A03.bin", 100, out _);

            Assert.Equal(Success, Nuvoton_FW_Update.UpdateAPROM(file, VID, 0x7C35));
            Assert.Equal(Success, Nuvoton_FW_Update.Set_ResetMCU(VID, 0x7C35));
            // A count of 1 shows the device has left its loader and answers at its own IDs again.
            Assert.Equal(1, HID_Basic.IsDeviceConnect(VID, 0x7C35, 0, 0));
        }

        [Fact]
        public void OledFlashWritesBothImages()
        {
            HID_Basic.Device oled = AddDevice(0x7C70, 0x12, 0x11);
            string aprom = BinFile("MS7C70_OLED_v13.bin", 1000, out byte[] apromData);
            string spiFlash = BinFile("MS_7C70_MB_OLED_V13_SPIFLASH.bin", 500, out byte[] spiFlashData);

            Assert.Equal(Success, Nuvoton_FW_Update.Set_OLED_UpdateAPROM(aprom, VID, 0x7C70));
            Assert.Equal(Success, Nuvoton_FW_Update.Set_OLED_UpdateSPIFLASH(spiFlash, VID, 0x7C70));
            Assert.Equal(Success, Nuvoton_FW_Update.Set_OLED_CMD_Disconnect(VID, 0x7C70));
            Assert.Equal(Success, Nuvoton_FW_Update.Set_OLED_CMD_RESET(VID, 0x7C70));

            Assert.Equal(apromData, oled.Image.ToArray());
            // The SPI flash image grows through 0xD1 writes, so its length equals the file's.
            Assert.Equal(spiFlashData, oled.SpiFlash.ToArray());
        }

        [Fact]
        public void OledFlashFailsWhenTheLastChunkIsNeverAnswered()
        {
            HID_Basic.Device oled = AddDevice(0x7C70, 0x12, 0x11);
            string aprom = BinFile("MS7C70_OLED_v14.bin", 60, out _);
            // After the first chunk's report, every later report is taken but not answered, so
            // reading a reply finds nothing.
            afterChunk = () => oled.Silent = true;

            Assert.Equal((int)Nuvoton_FW_Update.ErrorCode.ReadDataFail, Nuvoton_FW_Update.Set_OLED_UpdateAPROM(aprom, VID, 0x7C70));
        }

        [Fact]
        public void OledSetConfigWritesAMissingConfiguration()
        {
            HID_Basic.Device oled = AddDevice(0x7C70, 0x12, 0x11);

            // The simulator answers ISP-layout reports only after the 0xD0 0xFA report, so this
            // call must come first.
            Assert.Equal(Success, Nuvoton_FW_Update.Set_OLED_StartISPProcess(VID, 0x7C70));
            Assert.Equal(Success, Nuvoton_FW_Update.Set_OLED_SetConfig(VID, 0x7C70));
            // Config starts as zero bytes, so these 12 bytes can only have come from the 0xA1
            // write.
            Assert.Equal(new byte[] { 0x7E, 0xEF, 0xE7, 0xFF, 0x00, 0xF0, 0x07, 0x00, 0x5A, 0x5A, 0xFF, 0xFF }, oled.Config.Take(12));
        }

        [Fact]
        public void VersionReadsSplitTheVersionByteIntoNibbles()
        {
            AddDevice(0x7C35, 0xA2, 0x13);
            AddDevice(0x7C70, 0x15, 0x11);
            byte high = 0, low = 0;

            Assert.Equal(Success, Nuvoton_FW_Update.APROM_Get_FwVersion_APROM(ref high, ref low, VID, 0x7C35));
            // The version byte is split into nibbles: 0xA2 gives high 0xA and low 0x2.
            Assert.Equal((0xA, 0x2), (high, low));
            Assert.Equal(Success, Nuvoton_FW_Update.APROM_Get_FwVersion_LDROM(ref high, ref low, VID, 0x7C35));
            // The loader version is read while the device runs its firmware, so it is answered
            // from LoaderVersion (0x13 here).
            Assert.Equal((0x1, 0x3), (high, low));
            Assert.Equal(Success, Nuvoton_FW_Update.Get_OLED_FwVersion(ref high, ref low, VID, 0x7C70));
            Assert.Equal((0x1, 0x5), (high, low));
        }

        [Fact]
        public void MissingBinFileGivesGetBinFileFail()
        {
            AddDevice(0x7C35, 0xA1, 0x12);

            // The file check fails first, even though a device is connected.
            Assert.Equal((int)Nuvoton_FW_Update.ErrorCode.GetBinFileFail,
                Nuvoton_FW_Update.UpdateAPROM(Path.Combine(Path.GetTempPath(), "missing.bin"), VID, 0x7C35));
        }

        [Fact]
        public void WithNoDeviceTheFlashAndTheReadsFail()
        {
            string file = BinFile("PELRAVEL_MB_7C35_v0A04.bin", 100, out _);
            byte high = 0, low = 0;

            // With no devices, the flash fails when it opens the device, while the reset and the
            // version reads report DeviceIsNotOpen.
            Assert.Equal((int)Nuvoton_FW_Update.ErrorCode.OpenDeviceFail, Nuvoton_FW_Update.UpdateAPROM(file, VID, 0x7C35));
            Assert.Equal((int)Nuvoton_FW_Update.ErrorCode.DeviceIsNotOpen, Nuvoton_FW_Update.Set_ResetMCU(VID, 0x7C35));
            Assert.Equal((int)Nuvoton_FW_Update.ErrorCode.DeviceIsNotOpen, Nuvoton_FW_Update.APROM_Get_FwVersion_APROM(ref high, ref low, VID, 0x7C35));
            Assert.Equal((int)Nuvoton_FW_Update.ErrorCode.DeviceIsNotOpen, Nuvoton_FW_Update.APROM_Get_FwVersion_LDROM(ref high, ref low, VID, 0x7C35));
        }
    }
}
