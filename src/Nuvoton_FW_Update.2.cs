/*
 * Flashes firmware and configuration onto USB HID devices through HID_Basic, using fixed-size
 * reports: 65 bytes with the command at index 1 for the device at VID_Nuvoton/PID_LDROM, and 64
 * bytes for the device named by the caller's vid/pid. Each helper opens its own handle, exchanges
 * one or two reports and closes it. The update routines therefore call helpers in order (switch
 * mode, connect, sync, erase) and only then open their own handle to stream the file in numbered
 * chunks. Methods return 1 on success or an ErrorCode value that GetErrorString turns into text,
 * and streaming raises ProgressChanged with the percent done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace VelvoVo
{
	internal partial class Nuvoton_FW_Update
	{
		/// <summary>
		/// Raised by the three streaming routines after each chunk, with the percent done boxed as
		/// the sender and null event args; being static, every handler sees progress from any
		/// update that is running.
		/// </summary>
		public static event EventHandler ProgressChanged;

		/// <summary>
		/// Maps an int return code to text; values 0 to 14 line up with the ErrorCode enum order,
		/// so (int)ErrorCode.CheckSumFail gives "Check sum fail.", while 0 and any out-of-range
		/// value both give the unknown-error text.
		/// </summary>
		public static string GetErrorString(int error)
		{
			switch (error)
			{
			case 0:
				return "Unknow error.";
			case 1:
				return "Success.";
			case 2:
				return "No device connected.";
			case 3:
				return "Open device fail.";
			case 4:
				return "Close device fail.";
			case 5:
				return "Device is not open.";
			case 6:
				return "Search device error.";
			case 7:
				return "Switch to LDROM fail.";
			case 8:
				return "Switch to APROM fail.";
			case 9:
				return "Send command fail.";
			case 10:
				return "Get bin file fail.";
			case 11:
				return "Send data fail.";
			case 12:
				return "Read data fail.";
			case 13:
				return "Sync packet number fail.";
			case 14:
				return "Check sum fail.";
			default:
				return "Unknow Error.";
			}
		}

		/// <summary>
		/// Writes a binary file through the LDROM device. It reads the whole file and, if the
		/// application-mode device at vid/pid is present, sends it the switch command. It then
		/// sends erase-all, writes two config words and syncs the packet number, each through a
		/// helper that opens and closes its own handle, before opening one handle for the data
		/// loop. Returns 1 on success, otherwise the ErrorCode of the first step that failed.
		/// </summary>
		public static int UpdateAPROM(string fileName, ushort vid, ushort pid)
		{
			IntPtr handle = IntPtr.Zero;
			// Accumulates HID call results with &=, so once any write or read returns other than 1
			// it stays non-1 for the rest of the method.
			int result = 1;
			int fileLength = 0;
			byte[] fileData;
			try
			{
				using (FileStream stream = File.Open(fileName, FileMode.Open, FileAccess.Read))
				using (BinaryReader reader = new BinaryReader(stream))
				{
					// The file size is taken from the stream and checked against the bytes
					// actually read below; Convert.ToInt32 throws for sizes over int.MaxValue, and
					// the catch turns that into GetBinFileFail.
					fileLength = Convert.ToInt32(stream.Length);
					fileData = reader.ReadBytes(Convert.ToInt32(stream.Length));
				}
			}
			catch
			{
				return (int)ErrorCode.GetBinFileFail;
			}
			if (fileData.Length != fileLength)
			{
				return (int)ErrorCode.GetBinFileFail;
			}
			// The switch command is sent only when the application-mode device is found; if the
			// device is already at the LDROM IDs this step is skipped and the next check finds it
			// directly.
			if (HID_Basic.IsDeviceConnect(vid, pid, 0, 0) > 0)
			{
				APROM_GotoLDROM(vid, pid);
				// Pauses 800 ms between the switch command and the check for the LDROM device
				// below.
				Thread.Sleep(800);
			}
			// The rest of the update talks only to VID_Nuvoton/PID_LDROM; if that device is
			// absent, whether or not a switch was sent, the method stops with OpenDeviceFail.
			if (HID_Basic.IsDeviceConnect(VID_Nuvoton, PID_LDROM, 0, 0) <= 0)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			// Any non-1 from the erase helper, including its own OpenDeviceFail or
			// CloseDeviceFail, is reported here as SendCommandFail.
			if (LDROM_EraseAll() != 1)
			{
				return (int)ErrorCode.SendCommandFail;
			}
			Thread.Sleep(200);
			Thread.Sleep(200);
			// Writes two fixed 32-bit config words through LDROM_UpdateConfig, which splits each
			// into four little-endian bytes.
			if (LDROM_UpdateConfig(4283431806U, 129024U) != 1)
			{
				return (int)ErrorCode.SendCommandFail;
			}
			// Runs last among the setup helpers; it opens and closes its own handle, so the data
			// handle below is opened only after it returns.
			if (LDROM_Set_SyncPackno() != 1)
			{
				return (int)ErrorCode.SyncPackNumberFail;
			}
			handle = HID_Basic.openMyDevice_Read(VID_Nuvoton, PID_LDROM, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			// Packet counter kept in step with the device: it starts at 2 and each exchange adds
			// one before sending and one before checking the reply. The first data packet is
			// therefore numbered 3 and its reply must carry 4; the next is 5, expecting 6.
			int packetNumber = 2;
			// 65-byte reports: index 0 stays 0, index 1 holds the command on the first packet, 5-6
			// the packet number (little-endian), and file data fills the rest up to index 64.
			byte[] writeBuffer = new byte[65];
			byte[] readBuffer = new byte[65];
			int position = 0;
			while (position < fileLength)
			{
				bool needResend = false;
				Array.Clear(writeBuffer, 0, writeBuffer.Length);
				// Up to 56 data bytes per packet; the first packet gives 8 of them to the header,
				// so a 100-byte file goes out as 48 bytes (data at 17..64) and then 52 bytes (data
				// at 9..60).
				int chunkLength = fileLength - position;
				if (chunkLength > 56)
				{
					chunkLength = 56;
				}
				// Only the first packet carries CMD_UPDATE_APROM and the total file length as four
				// little-endian bytes at 13-16; later packets leave index 1 zero and carry data
				// from index 9.
				if (position == 0)
				{
					chunkLength -= 8;
					writeBuffer[1] = (byte)LDROM_CMD.CMD_UPDATE_APROM;
					writeBuffer[13] = (byte)(fileLength & 0xFF);
					writeBuffer[14] = (byte)((fileLength >> 8) & 0xFF);
					writeBuffer[15] = (byte)((fileLength >> 16) & 0xFF);
					writeBuffer[16] = (byte)((fileLength >> 24) & 0xFF);
					Array.Copy(fileData, position, writeBuffer, 17, chunkLength);
				}
				else
				{
					Array.Copy(fileData, position, writeBuffer, 9, chunkLength);
				}
				position += chunkLength;
				packetNumber++;
				writeBuffer[5] = (byte)(packetNumber & 0xFF);
				writeBuffer[6] = (byte)((packetNumber >> 8) & 0xFF);
				// The checksum is the plain int sum of all 65 bytes of the outgoing report,
				// including the packet number just written. The reply must echo its low 16 bits at
				// indexes 1-2: a sum of 0x1234 expects 0x34 at index 1 and 0x12 at index 2.
				int checkSum = 0;
				for (int i = 0; i < writeBuffer.Length; i++)
				{
					checkSum += writeBuffer[i];
				}
				// Write and read failures close the handle and return at once; resends below
				// happen only for a reply whose number or checksum does not match.
				result &= HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
				if (result != 1)
				{
					HID_Basic.CloseDevice(handle);
					return (int)ErrorCode.SendDataFail;
				}
				result &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
				if (result != 1)
				{
					HID_Basic.CloseDevice(handle);
					return (int)ErrorCode.ReadDataFail;
				}
				// The expected reply number is one past the number just sent, compared byte by
				// byte at indexes 5-6.
				packetNumber++;
				if (readBuffer[5] != (byte)(packetNumber & 0xFF) || readBuffer[6] != (byte)((packetNumber >> 8) & 0xFF))
				{
					needResend = true;
				}
				if (readBuffer[1] != (byte)(checkSum & 0xFF) || readBuffer[2] != (byte)((checkSum >> 8) & 0xFF))
				{
					needResend = true;
				}
				// Up to 10 resends while the reply mismatches. Each sets index 4 to
				// CMD_RESEND_PACKET, stamps the current counter, recomputes the checksum and again
				// expects one more back, appending a line to OLED.log each time. Example: packet 3
				// gets a bad reply, so the resend goes out as 4 and expects 5.
				for (int retry = 0; retry < 10; retry++)
				{
					if (!needResend)
					{
						break;
					}
					LogWriter logWriter = new LogWriter("OLED.log");
					logWriter.Log_Write("// UpdateLED - Resend data: " + (retry + 1).ToString());
					needResend = false;
					writeBuffer[4] = (byte)LDROM_CMD.CMD_RESEND_PACKET;
					writeBuffer[5] = (byte)(packetNumber & 0xFF);
					writeBuffer[6] = (byte)((packetNumber >> 8) & 0xFF);
					checkSum = 0;
					for (int i = 0; i < writeBuffer.Length; i++)
					{
						checkSum += writeBuffer[i];
					}
					result &= HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
					if (result != 1)
					{
						HID_Basic.CloseDevice(handle);
						return (int)ErrorCode.SendDataFail;
					}
					result &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
					Thread.Sleep(1);
					if (result != 1)
					{
						HID_Basic.CloseDevice(handle);
						return (int)ErrorCode.ReadDataFail;
					}
					packetNumber++;
					if (readBuffer[5] != (byte)(packetNumber & 0xFF) || readBuffer[6] != (byte)((packetNumber >> 8) & 0xFF))
					{
						needResend = true;
					}
					if (readBuffer[1] != (byte)(checkSum & 0xFF) || readBuffer[2] != (byte)((checkSum >> 8) & 0xFF))
					{
						needResend = true;
					}
				}
				// If the tenth resend still mismatches, the transfer aborts with CheckSumFail,
				// even when only the packet number was wrong.
				if (needResend)
				{
					HID_Basic.CloseDevice(handle);
					return (int)ErrorCode.CheckSumFail;
				}
				// Percent uses int arithmetic (48 of 100 bytes raises 48); position*100 is an int
				// product, so it exceeds int range once position passes 21,474,836.
				ProgressChanged(position * 100 / fileLength, null);
			}
			// Reached only after every chunk is accepted; an empty file skips the loop and returns
			// 1 right after opening and closing the handle.
			HID_Basic.CloseDevice(handle);
			return 1;
		}

		/// <summary>
		/// Sends one 64-byte report led by 1 with byte 160 to the device at vid/pid and reads no
		/// reply, so success means only that the write and close returned 1. UpdateAPROM ignores
		/// this result and checks for the LDROM device instead.
		/// </summary>
		public static int APROM_GotoLDROM(ushort vid, ushort pid)
		{
			int result = 1;
			IntPtr handle = IntPtr.Zero;
			handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			byte[] buffer = new byte[64];
			buffer[0] = 1;
			buffer[1] = 160;
			result &= HID_Basic.WriteDeviceOutput(handle, buffer, (ulong)buffer.Length);
			if (result != 1)
			{
				HID_Basic.CloseDevice(handle);
				return (int)ErrorCode.SwitchToLDROMFail;
			}
			if (HID_Basic.CloseDevice(handle) != 1)
			{
				return (int)ErrorCode.CloseDeviceFail;
			}
			return 1;
		}

		/// <summary>
		/// Sends CMD_RUN_APROM to the LDROM device as a single write with no reply read.
		/// </summary>
		public static int LDROM_GotoAPROM()
		{
			int result = 1;
			IntPtr handle = IntPtr.Zero;
			handle = HID_Basic.openMyDevice_Read(VID_Nuvoton, PID_LDROM, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			byte[] buffer = new byte[65];
			buffer[0] = 0;
			buffer[1] = (byte)LDROM_CMD.CMD_RUN_APROM;
			result &= HID_Basic.WriteDeviceOutput(handle, buffer, (ulong)buffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.SwitchToAPROMFail;
			}
			if (HID_Basic.CloseDevice(handle) != 1)
			{
				return (int)ErrorCode.CloseDeviceFail;
			}
			return 1;
		}

		/// <summary>
		/// Sends CMD_ERASE_ALL to the LDROM device and reads one reply into the same buffer without
		/// inspecting it, so any reply counts as success; write and read failures both map to
		/// SwitchToLDROMFail.
		/// </summary>
		public static int LDROM_EraseAll()
		{
			int result = 1;
			IntPtr handle = IntPtr.Zero;
			handle = HID_Basic.openMyDevice_Read(VID_Nuvoton, PID_LDROM, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			byte[] buffer = new byte[65];
			buffer[0] = 0;
			buffer[1] = (byte)LDROM_CMD.CMD_ERASE_ALL;
			buffer[5] = 0;
			result &= HID_Basic.WriteDeviceOutput(handle, buffer, (ulong)buffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.SwitchToLDROMFail;
			}
			Thread.Sleep(1);
			result &= HID_Basic.ReadDeviceInput(handle, buffer, (ulong)buffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.SwitchToLDROMFail;
			}
			Thread.Sleep(1);
			if (HID_Basic.CloseDevice(handle) != 1)
			{
				return (int)ErrorCode.CloseDeviceFail;
			}
			return 1;
		}

		/// <summary>
		/// Sends CMD_GET_VERSION and returns the LDROM version as the single byte at index 9 of the
		/// reply; Version_LDROM is left unchanged if anything fails before the read completes.
		/// </summary>
		public static int LDROM_Get_FwVersion_LDROM(ref byte Version_LDROM)
		{
			int result = 1;
			IntPtr handle = IntPtr.Zero;
			handle = HID_Basic.openMyDevice_Read(VID_Nuvoton, PID_LDROM, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			byte[] buffer = new byte[65];
			buffer[0] = 0;
			buffer[1] = (byte)LDROM_CMD.CMD_GET_VERSION;
			buffer[5] = 0;
			result &= HID_Basic.WriteDeviceOutput(handle, buffer, (ulong)buffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.SwitchToLDROMFail;
			}
			result &= HID_Basic.ReadDeviceInput(handle, buffer, (ulong)buffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.SwitchToLDROMFail;
			}
			Version_LDROM = buffer[9];
			if (HID_Basic.CloseDevice(handle) != 1)
			{
				return (int)ErrorCode.CloseDeviceFail;
			}
			return 1;
		}

		/// <summary>
		/// Sends CMD_SYNC_PACKNO with packet number 1 at index 5 and value 1 at index 9, then reads
		/// after 5 ms. The reply must carry 166 at index 1 and packet number 2 at index 5, the same
		/// one-ahead rule the UpdateAPROM data loop uses; otherwise it returns SyncPackNumberFail.
		/// </summary>
		public static int LDROM_Set_SyncPackno()
		{
			int result = 1;
			IntPtr handle = IntPtr.Zero;
			handle = HID_Basic.openMyDevice_Read(VID_Nuvoton, PID_LDROM, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			byte[] writeBuffer = new byte[65];
			byte[] readBuffer = new byte[65];
			writeBuffer[0] = 0;
			writeBuffer[1] = (byte)LDROM_CMD.CMD_SYNC_PACKNO;
			writeBuffer[5] = 1;
			writeBuffer[9] = 1;
			result &= HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
			if (result != 1)
			{
				HID_Basic.CloseDevice(handle);
				return (int)ErrorCode.SendDataFail;
			}
			Thread.Sleep(5);
			result &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
			if (result != 1)
			{
				HID_Basic.CloseDevice(handle);
				return (int)ErrorCode.ReadDataFail;
			}
			if (readBuffer[1] != 166 || readBuffer[5] != writeBuffer[5] + 1)
			{
				HID_Basic.CloseDevice(handle);
				return (int)ErrorCode.SyncPackNumberFail;
			}
			if (HID_Basic.CloseDevice(handle) != 1)
			{
				return (int)ErrorCode.CloseDeviceFail;
			}
			return 1;
		}

		/// <summary>
		/// Resets whichever device is present, trying the vid/pid device first (a 64-byte report
		/// led by 1 with byte 208) and then the LDROM device (CMD_RESET); no reply is read.
		/// IsDeviceConnect must return exactly 1 here, whereas UpdateAPROM accepts any positive
		/// value. With neither present it returns DeviceIsNotOpen.
		/// </summary>
		public static int Set_ResetMCU(ushort vid, ushort pid)
		{
			int result = 1;
			IntPtr handle = IntPtr.Zero;
			if (HID_Basic.IsDeviceConnect(vid, pid, 0, 0) == 1)
			{
				handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
				if (handle == IntPtr.Zero)
				{
					return (int)ErrorCode.OpenDeviceFail;
				}
				byte[] buffer = new byte[64];
				buffer[0] = 1;
				buffer[1] = 208;
				result &= HID_Basic.WriteDeviceOutput(handle, buffer, (ulong)buffer.Length);
				// The handle is closed before the result is tested, so a failed write still
				// releases it.
				HID_Basic.CloseDevice(handle);
				if (result != 1)
				{
					return (int)ErrorCode.SendCommandFail;
				}
			}
			else if (HID_Basic.IsDeviceConnect(VID_Nuvoton, PID_LDROM, 0, 0) == 1)
			{
				handle = HID_Basic.openMyDevice_Read(VID_Nuvoton, PID_LDROM, 0, 0, 1);
				if (handle == IntPtr.Zero)
				{
					return (int)ErrorCode.OpenDeviceFail;
				}
				byte[] buffer = new byte[65];
				buffer[0] = 0;
				buffer[1] = (byte)LDROM_CMD.CMD_RESET;
				result &= HID_Basic.WriteDeviceOutput(handle, buffer, (ulong)buffer.Length);
				HID_Basic.CloseDevice(handle);
				if (result != 1)
				{
					return (int)ErrorCode.SendCommandFail;
				}
			}
			else
			{
				return (int)ErrorCode.DeviceIsNotOpen;
			}
			// Every non-1 result has already returned above, so this point always yields 1.
			if (result == 1)
			{
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Asks the vid/pid device for a version with byte 176 and splits reply byte 2 into
		/// nibbles: 0x23 gives highVersion 2 and lowVersion 3. The 100 ms pause after the read
		/// delays the return on both success and read failure.
		/// </summary>
		public static int APROM_Get_FwVersion_APROM(ref byte highVersion, ref byte lowVersion, ushort vid, ushort pid)
		{
			int result = 1;
			byte[] writeBuffer = new byte[64];
			byte[] readBuffer = new byte[64];
			IntPtr handle = IntPtr.Zero;
			if (HID_Basic.IsDeviceConnect(vid, pid, 0, 0) == 1)
			{
				handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
				if (handle == IntPtr.Zero)
				{
					HID_Basic.CloseDevice(handle);
					return (int)ErrorCode.OpenDeviceFail;
				}
				writeBuffer[0] = 1;
				writeBuffer[1] = 176;
				result &= HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
				if (result != 1)
				{
					HID_Basic.CloseDevice(handle);
					return (int)ErrorCode.SendCommandFail;
				}
				Thread.Sleep(1);
				result &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
				Thread.Sleep(100);
				if (result != 1)
				{
					HID_Basic.CloseDevice(handle);
					return (int)ErrorCode.ReadDataFail;
				}
				highVersion = (byte)(readBuffer[2] >> 4);
				lowVersion = (byte)(readBuffer[2] & 0x0F);
			}
			else
			{
				HID_Basic.CloseDevice(handle);
				return (int)ErrorCode.DeviceIsNotOpen;
			}
			HID_Basic.CloseDevice(handle);
			if (result == 1)
			{
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Same exchange as APROM_Get_FwVersion_APROM, but with command byte 184's neighbour 182,
		/// no 100 ms pause, and the handle closed before the read result is checked.
		/// </summary>
		public static int APROM_Get_FwVersion_LDROM(ref byte highVersion, ref byte lowVersion, ushort vid, ushort pid)
		{
			int result = 1;
			byte[] writeBuffer = new byte[64];
			byte[] readBuffer = new byte[64];
			IntPtr handle = IntPtr.Zero;
			if (HID_Basic.IsDeviceConnect(vid, pid, 0, 0) == 1)
			{
				handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
				if (handle == IntPtr.Zero)
				{
					return (int)ErrorCode.OpenDeviceFail;
				}
				writeBuffer[0] = 1;
				writeBuffer[1] = 182;
				result &= HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
				if (result != 1)
				{
					HID_Basic.CloseDevice(handle);
					return (int)ErrorCode.SendCommandFail;
				}
				Thread.Sleep(1);
				result &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
				HID_Basic.CloseDevice(handle);
				if (result != 1)
				{
					return (int)ErrorCode.ReadDataFail;
				}
				highVersion = (byte)(readBuffer[2] >> 4);
				lowVersion = (byte)(readBuffer[2] & 0x0F);
			}
			else
			{
				return (int)ErrorCode.DeviceIsNotOpen;
			}
			if (result == 1)
			{
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Sends byte 180 and copies reply bytes 8 and 9 into highCheckSum and lowCheckSum
		/// unchanged, with no nibble split; the outputs keep their prior values on any failure.
		/// </summary>
		public static int APROM_Get_FwCheckSum_APROM(ref byte highCheckSum, ref byte lowCheckSum, ushort vid, ushort pid)
		{
			int result = 1;
			byte[] writeBuffer = new byte[64];
			byte[] readBuffer = new byte[64];
			IntPtr handle = IntPtr.Zero;
			if (HID_Basic.IsDeviceConnect(vid, pid, 0, 0) == 1)
			{
				handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
				if (handle == IntPtr.Zero)
				{
					return (int)ErrorCode.OpenDeviceFail;
				}
				writeBuffer[0] = 1;
				writeBuffer[1] = 180;
				result &= HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
				if (result != 1)
				{
					HID_Basic.CloseDevice(handle);
					return (int)ErrorCode.SendCommandFail;
				}
				Thread.Sleep(1);
				result &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
				HID_Basic.CloseDevice(handle);
				if (result != 1)
				{
					return (int)ErrorCode.ReadDataFail;
				}
				highCheckSum = readBuffer[8];
				lowCheckSum = readBuffer[9];
			}
			else
			{
				return (int)ErrorCode.DeviceIsNotOpen;
			}
			if (result == 1)
			{
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Same exchange as APROM_Get_FwCheckSum_APROM, with command byte 184.
		/// </summary>
		public static int APROM_Get_FwCheckSum_LDROM(ref byte highCheckSum, ref byte lowCheckSum, ushort vid, ushort pid)
		{
			int result = 1;
			byte[] writeBuffer = new byte[64];
			byte[] readBuffer = new byte[64];
			IntPtr handle = IntPtr.Zero;
			if (HID_Basic.IsDeviceConnect(vid, pid, 0, 0) == 1)
			{
				handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
				if (handle == IntPtr.Zero)
				{
					return (int)ErrorCode.OpenDeviceFail;
				}
				writeBuffer[0] = 1;
				writeBuffer[1] = 184;
				result &= HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
				if (result != 1)
				{
					HID_Basic.CloseDevice(handle);
					return (int)ErrorCode.SendCommandFail;
				}
				Thread.Sleep(1);
				result &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
				HID_Basic.CloseDevice(handle);
				if (result != 1)
				{
					return (int)ErrorCode.ReadDataFail;
				}
				highCheckSum = readBuffer[8];
				lowCheckSum = readBuffer[9];
			}
			else
			{
				return (int)ErrorCode.DeviceIsNotOpen;
			}
			if (result == 1)
			{
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Sends a fixed settings table as a feature report to vid/pid and returns SetFeature's own
		/// result rather than an ErrorCode value.
		/// </summary>
		public static int APROM_Set_LedDefaultSetting(ushort vid, ushort pid)
		{
			IntPtr handle = IntPtr.Zero;
			byte[] settings = new byte[]
			{
				82, 1, 255, 0, 0, 40, 0, 255, 0, 128, 0,
				1, 255, 0, 0, 40, 0, 255, 0, 128, 0,
				1, 255, 0, 0, 40, 0, 255, 0, 128, 0,
				1, 255, 0, 0, 40, 0, 255, 0, 128, 0,
				20, 1, 255, 0, 0, 40, 0, 255, 0, 128, 0,
				20, 1, 255, 0, 0, 40, 0, 255, 0, 130, 76,
				10, 1, 255, 0, 0, 40, 0, 255, 0, 128, 0,
				26, 255, 0, 0, 168, 0, 255, 0, 191, 0,
				32, 255, 0, 0, 40, 0, 255, 0, 128, 0,
				32, 255, 0, 0, 40, 0, 255, 0, 128, 0,
				32, 255, 0, 0, 40, 0, 255, 0, 128, 0,
				32, 255, 0, 0, 40, 0, 255, 0, 128, 0,
				32, 255, 0, 0, 40, 0, 255, 0, 128, 0,
				32, 255, 0, 0, 40, 0, 255, 0, 128, 0,
				32, 255, 0, 0, 40, 0, 255, 0, 128, 0,
				32, 255, 0, 0, 40, 0, 255, 0, 128, 0,
				32, 255, 0, 0, 40, 0, 255, 0, 128, 0,
				32, 255, 0, 0, 40, 0, 255, 0, 128, 0,
				1
			};
			// The table holds exactly 185 bytes, matching the length passed to SetFeature, so any
			// edit to the table must keep that length in step.
			handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			int result = HID_Basic.SetFeature(handle, settings, 185UL);
			HID_Basic.CloseDevice(handle);
			return result;
		}

		/// <summary>
		/// Writes CMD_UPDATE_CONFIG with Config0 in bytes 9-12 and Config1 in bytes 13-16, each
		/// little-endian, so 0x12345678 goes out as 78 56 34 12. The reply is read into the same
		/// buffer and not checked.
		/// </summary>
		public static int LDROM_UpdateConfig(uint Config0, uint Config1)
		{
			int result = 1;
			IntPtr handle = IntPtr.Zero;
			handle = HID_Basic.openMyDevice_Read(VID_Nuvoton, PID_LDROM, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			byte[] buffer = new byte[65];
			buffer[0] = 0;
			buffer[1] = (byte)LDROM_CMD.CMD_UPDATE_CONFIG;
			buffer[9] = Convert.ToByte(Config0 & 0xFFU);
			buffer[10] = Convert.ToByte((Config0 >> 8) & 0xFFU);
			buffer[11] = Convert.ToByte((Config0 >> 16) & 0xFFU);
			buffer[12] = Convert.ToByte((Config0 >> 24) & 0xFFU);
			buffer[13] = Convert.ToByte(Config1 & 0xFFU);
			buffer[14] = Convert.ToByte((Config1 >> 8) & 0xFFU);
			buffer[15] = Convert.ToByte((Config1 >> 16) & 0xFFU);
			buffer[16] = Convert.ToByte((Config1 >> 24) & 0xFFU);
			result &= HID_Basic.WriteDeviceOutput(handle, buffer, (ulong)buffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.SwitchToLDROMFail;
			}
			result &= HID_Basic.ReadDeviceInput(handle, buffer, (ulong)buffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.SwitchToLDROMFail;
			}
			if (HID_Basic.CloseDevice(handle) != 1)
			{
				return (int)ErrorCode.CloseDeviceFail;
			}
			return 1;
		}

		/// <summary>
		/// Reads the two config words back from reply bytes 9-16, assembled little-endian as the
		/// mirror of LDROM_UpdateConfig; both outputs are 0 on any failure.
		/// </summary>
		public static int LDROM_ReadConfig(out uint Config0, out uint Config1)
		{
			int result = 1;
			Config0 = 0U;
			Config1 = 0U;
			IntPtr handle = IntPtr.Zero;
			handle = HID_Basic.openMyDevice_Read(VID_Nuvoton, PID_LDROM, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			byte[] buffer = new byte[65];
			buffer[0] = 0;
			buffer[1] = (byte)LDROM_CMD.CMD_READ_CONFIG;
			result &= HID_Basic.WriteDeviceOutput(handle, buffer, (ulong)buffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.SwitchToLDROMFail;
			}
			result &= HID_Basic.ReadDeviceInput(handle, buffer, (ulong)buffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.SwitchToLDROMFail;
			}
			// Bytes 9..12 of 78 56 34 12 give Config0 0x12345678; the shifted bytes never overlap,
			// so + acts as a bitwise or.
			Config0 = buffer[9] + ((uint)buffer[10] << 8) + ((uint)buffer[11] << 16) + ((uint)buffer[12] << 24);
			Config1 = buffer[13] + ((uint)buffer[14] << 8) + ((uint)buffer[15] << 16) + ((uint)buffer[16] << 24);
			if (HID_Basic.CloseDevice(handle) != 1)
			{
				return (int)ErrorCode.CloseDeviceFail;
			}
			return 1;
		}

		/// <summary>
		/// Sends a 64-byte report starting 208, 250 to vid/pid with no reply read; both OLED update
		/// routines call it first and wait 800 ms before connecting.
		/// </summary>
		public static int Set_OLED_StartISPProcess(ushort vid, ushort pid)
		{
			int result = 1;
			IntPtr handle = IntPtr.Zero;
			handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			byte[] buffer = new byte[64];
			buffer[0] = 208;
			buffer[1] = 250;
			result &= HID_Basic.WriteDeviceOutput(handle, buffer, (ulong)buffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.SwitchToLDROMFail;
			}
			if (HID_Basic.CloseDevice(handle) != 1)
			{
				return (int)ErrorCode.CloseDeviceFail;
			}
			return 1;
		}

		/// <summary>
		/// Sends CMD_CONNECT at index 4 of a report led by 2 and requires one reply after 5 ms; the
		/// reply's contents are not checked.
		/// </summary>
		public static int Set_OLED_CMD_Connect(ushort vid, ushort pid)
		{
			int result = 1;
			IntPtr handle = IntPtr.Zero;
			handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			byte[] writeBuffer = new byte[64];
			byte[] readBuffer = new byte[64];
			writeBuffer[0] = 2;
			writeBuffer[4] = (byte)LDROM_CMD.CMD_CONNECT;
			result &= HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.SendDataFail;
			}
			Thread.Sleep(5);
			result &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.ReadDataFail;
			}
			if (HID_Basic.CloseDevice(handle) != 1)
			{
				return (int)ErrorCode.CloseDeviceFail;
			}
			return 1;
		}

		/// <summary>
		/// Acts only for pid 31856, the value of Enum_LEDSwitchList.MS_7C70, and returns
		/// OpenDeviceFail for any other pid. It requests the config and searches the reply for the
		/// 16-byte expectedConfig sequence. If the sequence appears nowhere, it sends
		/// CMD_UPDATE_CONFIG carrying the first 12 of those bytes at indexes 12-23 and reads one
		/// more reply.
		/// </summary>
		public static int Set_OLED_SetConfig(ushort vid, ushort pid)
		{
			int result = 1;
			IntPtr handle = IntPtr.Zero;
			if (pid != 31856)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			byte[] writeBuffer = new byte[64];
			byte[] readBuffer = new byte[64];
			writeBuffer[0] = 2;
			writeBuffer[4] = (byte)LDROM_CMD.CMD_READ_CONFIG;
			result &= HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
			if (result != 1)
			{
				HID_Basic.CloseDevice(handle);
				return (int)ErrorCode.SendDataFail;
			}
			// Waits 2 s between the config request and reading its reply.
			Thread.Sleep(2000);
			result &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
			if (result != 1)
			{
				HID_Basic.CloseDevice(handle);
				return (int)ErrorCode.ReadDataFail;
			}
			byte[] expectedConfig = new byte[] { 126, 239, 231, 255, 0, 240, 7, 0, 90, 90, 255, 255, 207, 255, 255, 255 };
			// The match may start at any index from 0 to 48 of the 64-byte reply, so the config
			// need not sit at a fixed offset.
			if (byteArrayIndexOf(readBuffer, expectedConfig, 0) < 0)
			{
				writeBuffer = new byte[64];
				readBuffer = new byte[64];
				writeBuffer[0] = 2;
				writeBuffer[4] = (byte)LDROM_CMD.CMD_UPDATE_CONFIG;
				Array.Copy(expectedConfig, 0, writeBuffer, 12, 12);
				result &= HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
				if (result != 1)
				{
					HID_Basic.CloseDevice(handle);
					return (int)ErrorCode.SendDataFail;
				}
				Thread.Sleep(2000);
				result &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
				if (result != 1)
				{
					HID_Basic.CloseDevice(handle);
					return (int)ErrorCode.ReadDataFail;
				}
			}
			if (HID_Basic.CloseDevice(handle) != 1)
			{
				return (int)ErrorCode.CloseDeviceFail;
			}
			return 1;
		}

		/// <summary>
		/// Sync in the OLED layout: packet number 1 at index 8 and 1 at index 12, one reply read
		/// after 5 ms. Unlike LDROM_Set_SyncPackno, the reply is not checked.
		/// </summary>
		public static int Set_OLED_SyncPackno(ushort vid, ushort pid)
		{
			int result = 1;
			IntPtr handle = IntPtr.Zero;
			handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			byte[] writeBuffer = new byte[64];
			byte[] readBuffer = new byte[64];
			writeBuffer[0] = 2;
			writeBuffer[4] = (byte)LDROM_CMD.CMD_SYNC_PACKNO;
			writeBuffer[8] = 1;
			writeBuffer[12] = 1;
			result &= HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.SendDataFail;
			}
			Thread.Sleep(5);
			result &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.ReadDataFail;
			}
			if (HID_Basic.CloseDevice(handle) != 1)
			{
				return (int)ErrorCode.CloseDeviceFail;
			}
			return 1;
		}

		/// <summary>
		/// Sends CMD_ERASE_ALL in the OLED layout and waits 2 s before reading the single reply,
		/// which is not inspected.
		/// </summary>
		public static int Set_OLED_EraseAll(ushort vid, ushort pid)
		{
			int result = 1;
			IntPtr handle = IntPtr.Zero;
			handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			byte[] writeBuffer = new byte[64];
			byte[] readBuffer = new byte[64];
			writeBuffer[0] = 2;
			writeBuffer[4] = (byte)LDROM_CMD.CMD_ERASE_ALL;
			result &= HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.SendDataFail;
			}
			Thread.Sleep(2000);
			result &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.ReadDataFail;
			}
			if (HID_Basic.CloseDevice(handle) != 1)
			{
				return (int)ErrorCode.CloseDeviceFail;
			}
			return 1;
		}

		/// <summary>
		/// Sends CMD_DISCONNECT in the OLED layout with no reply read.
		/// </summary>
		public static int Set_OLED_CMD_Disconnect(ushort vid, ushort pid)
		{
			int result = 1;
			IntPtr handle = IntPtr.Zero;
			handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			byte[] buffer = new byte[64];
			buffer[0] = 2;
			buffer[4] = (byte)LDROM_CMD.CMD_DISCONNECT;
			result &= HID_Basic.WriteDeviceOutput(handle, buffer, (ulong)buffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.SendDataFail;
			}
			if (HID_Basic.CloseDevice(handle) != 1)
			{
				return (int)ErrorCode.CloseDeviceFail;
			}
			return 1;
		}

		/// <summary>
		/// Sends CMD_RESET in the OLED layout with no reply read.
		/// </summary>
		public static int Set_OLED_CMD_RESET(ushort vid, ushort pid)
		{
			int result = 1;
			IntPtr handle = IntPtr.Zero;
			handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			byte[] buffer = new byte[64];
			buffer[0] = 2;
			buffer[4] = (byte)LDROM_CMD.CMD_RESET;
			result &= HID_Basic.WriteDeviceOutput(handle, buffer, (ulong)buffer.Length);
			if (result != 1)
			{
				return (int)ErrorCode.SendDataFail;
			}
			if (HID_Basic.CloseDevice(handle) != 1)
			{
				return (int)ErrorCode.CloseDeviceFail;
			}
			return 1;
		}

		/// <summary>
		/// Writes a file through the OLED command set in this order: start ISP, wait 800 ms,
		/// connect, sync, erase all, wait 500 ms, sync again. Each helper opens and closes its own
		/// handle, then the file streams over one handle. Every helper failure is reported as
		/// SendCommandFail.
		/// </summary>
		public static int Set_OLED_UpdateAPROM(string fileName, ushort vid, ushort pid)
		{
			IntPtr handle = IntPtr.Zero;
			int result = 1;
			int fileLength = 0;
			byte[] fileData;
			try
			{
				using (FileStream stream = File.Open(fileName, FileMode.Open, FileAccess.Read))
				using (BinaryReader reader = new BinaryReader(stream))
				{
					fileLength = Convert.ToInt32(stream.Length);
					fileData = reader.ReadBytes(Convert.ToInt32(stream.Length));
				}
			}
			catch
			{
				return (int)ErrorCode.GetBinFileFail;
			}
			if (fileData.Length != fileLength)
			{
				return (int)ErrorCode.GetBinFileFail;
			}
			if (Set_OLED_StartISPProcess(vid, pid) != 1)
			{
				return (int)ErrorCode.SendCommandFail;
			}
			Thread.Sleep(800);
			if (Set_OLED_CMD_Connect(vid, pid) != 1)
			{
				return (int)ErrorCode.SendCommandFail;
			}
			Thread.Sleep(4);
			if (Set_OLED_SyncPackno(vid, pid) != 1)
			{
				return (int)ErrorCode.SendCommandFail;
			}
			Thread.Sleep(4);
			if (Set_OLED_EraseAll(vid, pid) != 1)
			{
				return (int)ErrorCode.SendCommandFail;
			}
			Thread.Sleep(500);
			if (Set_OLED_SyncPackno(vid, pid) != 1)
			{
				return (int)ErrorCode.SendCommandFail;
			}
			Thread.Sleep(4);
			handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			// Packet counter starting at 2; each chunk adds one before sending, so the first
			// packet carries 3, and each retry below adds two more.
			int packetNumber = 2;
			// 64-byte reports: index 0 = 2, command at 4, packet number little-endian at 8-9, data
			// from 12 (or from 20 on the first packet, after the length at 16-19).
			byte[] writeBuffer = new byte[64];
			byte[] readBuffer = new byte[64];
			int position = 0;
			while (position < fileLength)
			{
				Array.Clear(writeBuffer, 0, writeBuffer.Length);
				writeBuffer[0] = 2;
				// At most 52 data bytes per packet and 44 in the first, so both kinds end exactly
				// at index 63; a 100-byte file goes out as 44, then 52, then 4 bytes.
				int chunkLength = fileLength - position;
				if (chunkLength > 52)
				{
					chunkLength = 52;
				}
				if (position == 0)
				{
					chunkLength -= 8;
					writeBuffer[4] = (byte)LDROM_CMD.CMD_UPDATE_APROM;
					writeBuffer[16] = (byte)(fileLength & 0xFF);
					writeBuffer[17] = (byte)((fileLength >> 8) & 0xFF);
					writeBuffer[18] = (byte)((fileLength >> 16) & 0xFF);
					writeBuffer[19] = (byte)((fileLength >> 24) & 0xFF);
					Array.Copy(fileData, position, writeBuffer, 20, chunkLength);
				}
				else
				{
					Array.Copy(fileData, position, writeBuffer, 12, chunkLength);
				}
				position += chunkLength;
				packetNumber++;
				writeBuffer[8] = (byte)(packetNumber & 0xFF);
				writeBuffer[9] = (byte)((packetNumber >> 8) & 0xFF);
				result &= HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
				if (result != 1)
				{
					HID_Basic.CloseDevice(handle);
					return (int)ErrorCode.SendDataFail;
				}
				// Unlike UpdateAPROM, no reply content is compared; only a failed read triggers
				// the retries.
				result &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
				if (result != 1)
				{
					// Up to 10 retries of the same chunk, each after a 2 s wait, renumbered with
					// the next counter value and advanced once more after the read. The first
					// attempt whose write and read both return 1 resets result to 1. Example: a
					// chunk sent as 3 fails to read, the retry goes out as 4 and leaves the
					// counter at 5, so the next chunk is 6.
					for (int retry = 0; retry < 10; retry++)
					{
						Thread.Sleep(2000);
						packetNumber++;
						writeBuffer[8] = (byte)(packetNumber & 0xFF);
						writeBuffer[9] = (byte)((packetNumber >> 8) & 0xFF);
						int retryResult = HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
						Thread.Sleep(6);
						retryResult &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
						packetNumber++;
						Thread.Sleep(6);
						if (retryResult == 1)
						{
							result = 1;
							break;
						}
					}
					// If all 10 retries fail, result is still non-1 from the failed read and the
					// update aborts with ReadDataFail.
					if (result != 1)
					{
						HID_Basic.CloseDevice(handle);
						return (int)ErrorCode.ReadDataFail;
					}
				}
				ProgressChanged(position * 100 / fileLength, null);
			}
			// Waits 500 ms after the last chunk before closing the handle.
			Thread.Sleep(500);
			HID_Basic.CloseDevice(handle);
			return 1;
		}

		/// <summary>
		/// Writes a file with CMD_UPDATE_SPIFLASH through the OLED command set: start ISP, connect,
		/// erase one block per started 65536 bytes of file, wait 2 s, sync, then stream. Each
		/// packet names its own byte offset and length, unlike the APROM loops where only the first
		/// packet carries the total length.
		/// </summary>
		public static int Set_OLED_UpdateSPIFLASH(string fileName, ushort vid, ushort pid)
		{
			IntPtr handle = IntPtr.Zero;
			int result = 1;
			int fileLength = 0;
			byte[] fileData;
			try
			{
				using (FileStream stream = File.Open(fileName, FileMode.Open, FileAccess.Read))
				using (BinaryReader reader = new BinaryReader(stream))
				{
					fileLength = Convert.ToInt32(stream.Length);
					fileData = reader.ReadBytes(Convert.ToInt32(stream.Length));
				}
			}
			catch
			{
				return (int)ErrorCode.GetBinFileFail;
			}
			if (fileData.Length != fileLength)
			{
				return (int)ErrorCode.GetBinFileFail;
			}
			if (Set_OLED_StartISPProcess(vid, pid) != 1)
			{
				return (int)ErrorCode.SendCommandFail;
			}
			Thread.Sleep(800);
			if (Set_OLED_CMD_Connect(vid, pid) != 1)
			{
				return (int)ErrorCode.SendCommandFail;
			}
			Thread.Sleep(4);
			// The erase is sized from the file length, covering addresses from 0 up to the file
			// length rounded up to the next 65536-byte boundary.
			if (Set_OLED_EraseSPIFLASH(fileLength, vid, pid) != 1)
			{
				return (int)ErrorCode.SendCommandFail;
			}
			Thread.Sleep(2000);
			if (Set_OLED_SyncPackno(vid, pid) != 1)
			{
				return (int)ErrorCode.SendCommandFail;
			}
			Thread.Sleep(4);
			handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			int packetNumber = 2;
			byte[] writeBuffer = new byte[64];
			byte[] readBuffer = new byte[64];
			int position = 0;
			while (position < fileLength)
			{
				Array.Clear(writeBuffer, 0, writeBuffer.Length);
				// The read buffer is cleared as well on each pass, so bytes from the previous
				// reply do not carry into the next chunk.
				Array.Clear(readBuffer, 0, readBuffer.Length);
				writeBuffer[0] = 2;
				int chunkLength = fileLength - position;
				// 44 data bytes per packet after a 20-byte header (index 0 = 2, command at 4,
				// packet number 8-9, offset 12-15, length 16-19), ending at index 63. A 100-byte
				// file goes as 44 bytes at offset 0, 44 at offset 44 and 12 at offset 88.
				if (chunkLength > 44)
				{
					chunkLength = 44;
				}
				writeBuffer[4] = (byte)LDROM_CMD.CMD_UPDATE_SPIFLASH;
				writeBuffer[12] = (byte)(position & 0xFF);
				writeBuffer[13] = (byte)((position >> 8) & 0xFF);
				writeBuffer[14] = (byte)((position >> 16) & 0xFF);
				writeBuffer[15] = (byte)((position >> 24) & 0xFF);
				writeBuffer[16] = (byte)(chunkLength & 0xFF);
				writeBuffer[17] = (byte)((chunkLength >> 8) & 0xFF);
				writeBuffer[18] = (byte)((chunkLength >> 16) & 0xFF);
				writeBuffer[19] = (byte)((chunkLength >> 24) & 0xFF);
				Array.Copy(fileData, position, writeBuffer, 20, chunkLength);
				position += chunkLength;
				packetNumber++;
				writeBuffer[8] = (byte)(packetNumber & 0xFF);
				writeBuffer[9] = (byte)((packetNumber >> 8) & 0xFF);
				result &= HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
				if (result != 1)
				{
					HID_Basic.CloseDevice(handle);
					return (int)ErrorCode.SendDataFail;
				}
				// Retry handling matches Set_OLED_UpdateAPROM: up to 10 renumbered resends 2 s
				// apart, triggered only by a failed read.
				result &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
				if (result != 1)
				{
					for (int retry = 0; retry < 10; retry++)
					{
						Thread.Sleep(2000);
						packetNumber++;
						writeBuffer[8] = (byte)(packetNumber & 0xFF);
						writeBuffer[9] = (byte)((packetNumber >> 8) & 0xFF);
						int retryResult = HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
						Thread.Sleep(6);
						retryResult &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
						packetNumber++;
						Thread.Sleep(6);
						if (retryResult == 1)
						{
							result = 1;
							break;
						}
					}
					if (result != 1)
					{
						HID_Basic.CloseDevice(handle);
						return (int)ErrorCode.ReadDataFail;
					}
				}
				ProgressChanged(position * 100 / fileLength, null);
			}
			Thread.Sleep(500);
			HID_Basic.CloseDevice(handle);
			return 1;
		}

		/// <summary>
		/// Sends a report starting 208, 240 and splits reply byte 2 into nibbles as
		/// APROM_Get_FwVersion_APROM does; the 1 s pauses before and after the read make each call
		/// take about 2 s.
		/// </summary>
		public static int Get_OLED_FwVersion(ref byte highVersion, ref byte lowVersion, ushort vid, ushort pid)
		{
			int result = 1;
			IntPtr handle = IntPtr.Zero;
			handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				HID_Basic.CloseDevice(handle);
				return (int)ErrorCode.OpenDeviceFail;
			}
			byte[] writeBuffer = new byte[64];
			byte[] readBuffer = new byte[64];
			writeBuffer[0] = 208;
			writeBuffer[1] = 240;
			result &= HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
			if (result != 1)
			{
				HID_Basic.CloseDevice(handle);
				return (int)ErrorCode.SendDataFail;
			}
			Thread.Sleep(1000);
			result &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
			Thread.Sleep(1000);
			if (result != 1)
			{
				HID_Basic.CloseDevice(handle);
				return (int)ErrorCode.ReadDataFail;
			}
			highVersion = (byte)(readBuffer[2] >> 4);
			lowVersion = (byte)(readBuffer[2] & 0x0F);
			if (HID_Basic.CloseDevice(handle) != 1)
			{
				return (int)ErrorCode.CloseDeviceFail;
			}
			return 1;
		}

		/// <summary>
		/// Sends CMD_ERASE_SPIFLASH once per 65536-byte step from address 0 while the address is
		/// below binFileLength, changing only the little-endian address at 12-15. Each command is
		/// followed by a 2 s wait and one reply read. A 150,000-byte file sends addresses 0, 65536
		/// and 131072, three commands in about 6 s; a length of 0 sends none and returns 1.
		/// </summary>
		public static int Set_OLED_EraseSPIFLASH(int binFileLength, ushort vid, ushort pid)
		{
			int result = 1;
			IntPtr handle = IntPtr.Zero;
			handle = HID_Basic.openMyDevice_Read(vid, pid, 0, 0, 1);
			if (handle == IntPtr.Zero)
			{
				return (int)ErrorCode.OpenDeviceFail;
			}
			byte[] writeBuffer = new byte[64];
			byte[] readBuffer = new byte[64];
			writeBuffer[0] = 2;
			writeBuffer[4] = (byte)LDROM_CMD.CMD_ERASE_SPIFLASH;
			for (int address = 0; address < binFileLength; address += 65536)
			{
				writeBuffer[12] = (byte)(address & 0xFF);
				writeBuffer[13] = (byte)((address >> 8) & 0xFF);
				writeBuffer[14] = (byte)((address >> 16) & 0xFF);
				writeBuffer[15] = (byte)((address >> 24) & 0xFF);
				result &= HID_Basic.WriteDeviceOutput(handle, writeBuffer, (ulong)writeBuffer.Length);
				if (result != 1)
				{
					return (int)ErrorCode.SendDataFail;
				}
				Thread.Sleep(2000);
				result &= HID_Basic.ReadDeviceInput(handle, readBuffer, (ulong)readBuffer.Length);
				if (result != 1)
				{
					return (int)ErrorCode.ReadDataFail;
				}
			}
			if (HID_Basic.CloseDevice(handle) != 1)
			{
				return (int)ErrorCode.CloseDeviceFail;
			}
			return 1;
		}

		/// <summary>
		/// Returns the first index at or after offset where byte_match appears in input, or -1. end
		/// is the last valid start plus one: a 64-byte input and a 16-byte pattern give end 49, so
		/// starts 0..48 are tried. A pattern longer than the input gives end at or below zero, so
		/// the loop never runs and -1 is returned.
		/// </summary>
		private static int byteArrayIndexOf(byte[] input, byte[] byte_match, int offset)
		{
			int end = input.Length - byte_match.Length + 1;
			for (int start = offset; start < end; start++)
			{
				bool matched = true;
				for (int i = 0; i < byte_match.Length; i++)
				{
					if (input[start + i] != byte_match[i])
					{
						matched = false;
						break;
					}
				}
				if (matched)
				{
					return start;
				}
			}
			return -1;
		}

		/// <summary>
		/// Vendor and product ID pair that every LDROM_ helper and the UpdateAPROM data loop
		/// address, rather than the caller's vid/pid.
		/// </summary>
		public const ushort VID_Nuvoton = 1046;

		public const ushort PID_LDROM = 16128;

		public const ushort VID_PELRAVEL = 5218;

		/// <summary>
		/// Same value as VID_PELRAVEL_Common (3504).
		/// </summary>
		public const ushort VID_PELRAVEL_2 = 3504;

		public const ushort PID_7B10 = 31504;

		public const ushort VID_PELRAVEL_Common = 3504;

		public const ushort PID_PELRAVEL_Common = 118;

		public const ushort PID_PELRAVEL_Common_2 = 30819;

		public const ushort PID_7D26 = 32038;

		public const ushort PID_7D26_2 = 30629;

		public const ushort PID_7D68 = 32104;

		public const ushort PID_7D68_2 = 2750;

		public const ushort PID_7D85 = 32133;

		public const ushort PID_7D85_2 = 59255;

		/// <summary>
		/// Pairs each of the three Enum_Support_2 values (32038, 32104, 32133) as keys with a
		/// second product ID.
		/// </summary>
		public static System.Collections.Generic.Dictionary<ushort, ushort> Dict_PID = new System.Collections.Generic.Dictionary<ushort, ushort>
		{
			{ Nuvoton_FW_Update.PID_7D26, Nuvoton_FW_Update.PID_7D26_2 },
			{ Nuvoton_FW_Update.PID_7D68, Nuvoton_FW_Update.PID_7D68_2 },
			{ Nuvoton_FW_Update.PID_7D85, Nuvoton_FW_Update.PID_7D85_2 }
		};

		/// <summary>
		/// Built once at type initialization from the enum's values, so a member added to the enum
		/// appears in the list with no other change.
		/// </summary>
		public static System.Collections.Generic.List<ushort> List_Support_1 = new System.Collections.Generic.List<ushort>((ushort[])System.Enum.GetValues(typeof(Nuvoton_FW_Update.Enum_Support_1)));

		public static System.Collections.Generic.List<ushort> List_Support_2 = new System.Collections.Generic.List<ushort>((ushort[])System.Enum.GetValues(typeof(Nuvoton_FW_Update.Enum_Support_2)));

		public static System.Collections.Generic.List<ushort> List_Support_Common_1 = new System.Collections.Generic.List<ushort>((ushort[])System.Enum.GetValues(typeof(Nuvoton_FW_Update.Enum_Support_Common_1)));

		public static System.Collections.Generic.List<ushort> List_Support_Common_2 = new System.Collections.Generic.List<ushort>((ushort[])System.Enum.GetValues(typeof(Nuvoton_FW_Update.Enum_Support_Common_2)));

		/// <summary>
		/// Holds int rather than ushort because Enum_LEDSwitchList keeps the default int underlying
		/// type.
		/// </summary>
		public static System.Collections.Generic.List<int> LEDSwitchList = new System.Collections.Generic.List<int>((int[])System.Enum.GetValues(typeof(Nuvoton_FW_Update.Enum_LEDSwitchList)));

		/// <summary>
		/// Members without an explicit value take the previous value plus one, so MS_7C71 is 31857
		/// and MS_7D27 is 32039.
		/// </summary>
		public enum Enum_LEDSwitchList
		{
			MS_7C70 = 31856,
			MS_7C71,
			MS_7C73 = 31859,
			MS_7C75 = 31861,
			MS_7C76,
			MS_7C79 = 31865,
			MS_7C80 = 31872,
			MS_7C81,
			MS_7D03 = 32003,
			MS_7D06 = 32006,
			MS_7D07,
			MS_7D08,
			MS_7D12 = 32018,
			MS_7D15 = 32021,
			MS_7D26 = 32038,
			MS_7D27,
			MS_7D30 = 32048,
			MS_7D31,
			MS_7D32,
			MS_7D39 = 32057,
			MS_7D41 = 32065,
			MS_7D60 = 32096
		}

		/// <summary>
		/// Also relies on implicit increments, e.g. MS_7C35 to MS_7C37 are 31797 to 31799; entries
		/// are not listed in numeric order.
		/// </summary>
		public enum Enum_Support_1 : ushort
		{
			MS_7B16 = 31510,
			MS_7B10 = 31504,
			MS_7B17 = 31511,
			MS_1720 = 5920,
			MS_7B12 = 31506,
			MS_7B18 = 31512,
			MS_7B21 = 31521,
			MS_7B50 = 31568,
			MS_7B92 = 31634,
			MS_7C05 = 31749,
			MS_7C06 = 31750,
			MS_7C67 = 31847,
			MS_7B93 = 31635,
			MS_7B94 = 31636,
			MS_7B96 = 31638,
			MS_7C59 = 31833,
			MS_7C60 = 31840,
			MS_7D66 = 32102,
			MS_7B85 = 31621,
			MS_7C87 = 31879,
			MS_7C34 = 31796,
			MS_7C35,
			MS_7C36,
			MS_7C37,
			MS_7C42 = 31810,
			MS_7C84 = 31876,
			MS_7D49 = 32073,
			MS_7D50 = 32080,
			MS_7D51,
			MS_7D52,
			MS_7D53,
			MS_7D54,
			MS_7D55 = 32085,
			MS_7D67 = 32103,
			MS_7D69 = 32105,
			MS_7D70 = 32112,
			MS_7D71,
			MS_7D72,
			MS_7D73,
			MS_7D74,
			MS_7D75,
			MS_7D76,
			MS_7D77,
			MS_7D78,
			MS_7D79,
			MS_7D80 = 32128,
			MS_7E09 = 32265,
			MS_7E10 = 32272,
			MS_7C70 = 31856,
			MS_7C71,
			MS_7C73 = 31859,
			MS_7C75 = 31861,
			MS_7C76,
			MS_7C77,
			MS_7C79 = 31865,
			MS_7C80 = 31872,
			MS_7C98 = 31896,
			MS_7C99,
			MS_7C81 = 31873,
			MS_7C82,
			MS_7C83,
			MS_7C85 = 31877,
			MS_7C86,
			MS_7C88 = 31880,
			MS_7C89,
			MS_7C90 = 31888,
			MS_7C91,
			MS_7C92,
			MS_7C94 = 31892,
			MS_7C95,
			MS_7C96,
			MS_7C56 = 31830,
			MS_7D13 = 32019,
			MS_7D14,
			MS_7D03 = 32003,
			MS_7D04,
			MS_7D05,
			MS_7D06,
			MS_7D07,
			MS_7D08,
			MS_7D09,
			MS_7D10 = 32016,
			MS_7D11,
			MS_7D12,
			MS_7D38 = 32056,
			MS_7D15 = 32021,
			MS_7D16,
			MS_7D17,
			MS_7D18,
			MS_7D19,
			MS_7D20 = 32032,
			MS_7D21,
			MS_7D22,
			MS_7D25 = 32037,
			MS_7D27 = 32039,
			MS_7D28,
			MS_7D29,
			MS_7D30 = 32048,
			MS_7D31,
			MS_7D32,
			MS_7D33,
			MS_7D36 = 32054,
			MS_7D24 = 32036,
			MS_7D37 = 32055,
			MS_7D39 = 32057,
			MS_7D40 = 32064,
			MS_7D41,
			MS_7D42,
			MS_7D43,
			MS_7D44,
			MS_7D45,
			MS_7D46,
			MS_7D47,
			MS_7D48,
			MS_7D56 = 32086,
			MS_7D59 = 32089,
			MS_7D60 = 32096,
			MS_7D84 = 32132,
			MS_7D63 = 32099,
			MS_7D86 = 32134,
			MS_7D88 = 32136,
			MS_7D89,
			MS_7D90 = 32144,
			MS_7D91,
			MS_7D93 = 32147,
			MS_7D94,
			MS_7D96 = 32150,
			MS_7D97,
			MS_7D98,
			MS_7D99,
			MS_7E01 = 32257,
			MS_7E02,
			MS_7E03,
			MS_7E06 = 32262,
			MS_7E07,
			MS_B924 = 47396,
			MS_B926 = 47398,
			MS_B929 = 47401,
			MS_B931 = 37659,
			MS_905D = 36957
		}

		public enum Enum_Support_2 : ushort
		{
			MS_7D26 = 32038,
			MS_7D68 = 32104,
			MS_7D85 = 32133
		}

		public enum Enum_Support_Common_1 : ushort
		{
			MS_7E12 = 32274,
			MS_7E25 = 32293,
			MS_7E26,
			MS_7E27
		}

		/// <summary>
		/// Values 0 to 14 are what the methods return cast to int and what GetErrorString maps;
		/// Success equals 1, matching the literal 1 the methods return on success.
		/// </summary>
		public enum ErrorCode
		{
			UnknowError,
			Success,
			NoDeviceConnected,
			OpenDeviceFail,
			CloseDeviceFail,
			DeviceIsNotOpen,
			SearchDeviceError,
			SwitchToLDROMFail,
			SwitchToAPROMFail,
			SendCommandFail,
			GetBinFileFail,
			SendDataFail,
			ReadDataFail,
			SyncPackNumberFail,
			CheckSumFail
		}

		/// <summary>
		/// Command byte values: LDROM-layout reports put them at index 1 and OLED-layout reports at
		/// index 4, apart from CMD_RESEND_PACKET, which the UpdateAPROM resend writes at index 4 of
		/// an LDROM report.
		/// </summary>
		private enum LDROM_CMD
		{
			CMD_GET_VERSION = 166,
			CMD_UPDATE_APROM = 160,
			CMD_SYNC_PACKNO = 164,
			CMD_UPDATE_CONFIG = 161,
			CMD_UPDATE_WOERASE = 194,
			CMD_READ_CHECKSUM = 200,
			CMD_WRITE_CHECKSUM = 201,
			CMD_ERASE_ALL = 163,
			CMD_READ_CONFIG = 162,
			CMD_APROM_SIZE = 170,
			CMD_GET_DEVICEID = 177,
			CMD_GET_FLASH_DID = 178,
			CMD_RUN_APROM = 171,
			CMD_RUN_LDROM = 172,
			CMD_RESET = 173,
			CMD_CONNECT = 174,
			CMD_DISCONNECT = 175,
			CMD_UPDATE_DATAFLASH = 195,
			CMD_RESEND_PACKET = 255,
			CMD_ERASE_SPIFLASH = 208,
			CMD_UPDATE_SPIFLASH = 209
		}
	}
}
