/*
 * Stand-in for the hardware vendor's HID library (PelravelHid.HID_Basic) and for the LED and OLED
 * controller MCUs behind it, which cannot be had here. It simulates the devices listed in
 * HID_Devices.txt beside the executable, one a line, '#' starting a comment, all numbers hex:
 *     <VID> <PID> <firmware version> <loader version> [<serial>] [ldrom]
 * 'ldrom' makes the device start in its loader. Each device answers the protocol written down in
 * Nuvoton_FW_Update.cs from its own state. On a real board the vendor's library takes its place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelravelHid
{
    public static class HID_Basic
    {
        public class Device
        {
            public ushort Vid;
            public ushort Pid;
            public byte FirmwareVersion;
            public byte LoaderVersion;
            public string Serial = "";
            /// <summary>Running its loader, where it answers at 0416:3F00 only.</summary>
            public bool InLoader;
            /// <summary>Set by the 0xD0 0xFA report: ISP-layout reports (report ID 2) are answered.</summary>
            public bool InIsp;
            public List<byte> Image = new List<byte>();
            public List<byte> SpiFlash = new List<byte>();
            /// <summary>The loader keeps two configuration words in the first 8 bytes, the ISP layout up to 16.</summary>
            public byte[] Config = new byte[16];
            /// <summary>Length announced by the 0xA0 packet that started the image being received.</summary>
            public int ImageLength;
            /// <summary>Bytes the last data packet added to Image, which a resend replaces.</summary>
            public int LastReceived;
            /// <summary>The next report arrives with its last byte inverted, as if garbled on the line.</summary>
            public bool CorruptNext;
            /// <summary>Reports are taken but neither acted on nor answered.</summary>
            public bool Silent;

            public bool Answers(ushort vid, ushort pid)
            {
                return InLoader ? (vid == 0x0416 && pid == 0x3F00) : (vid == Vid && pid == Pid);
            }
        }

        class Handle
        {
            public Device Device;
            public ushort Vid;
            public ushort Pid;
            public byte[] Reply;
        }

        public static List<Device> Devices = Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HID_Devices.txt"));
        static readonly Dictionary<IntPtr, Handle> Handles = new Dictionary<IntPtr, Handle>();
        static int NextHandle = 1;

        static List<Device> Load(string fileName)
        {
            List<Device> devices = new List<Device>();
            if (!File.Exists(fileName))
            {
                return devices;
            }

            foreach (string line in File.ReadAllLines(fileName))
            {
                string[] f = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 4)
                {
                    continue;
                }
                devices.Add(new Device
                {
                    Vid = Convert.ToUInt16(f[0], 16),
                    Pid = Convert.ToUInt16(f[1], 16),
                    FirmwareVersion = Convert.ToByte(f[2], 16),
                    LoaderVersion = Convert.ToByte(f[3], 16),
                    Serial = f.Skip(4).FirstOrDefault(s => s.ToLower() != "ldrom") ?? "",
                    InLoader = f.Skip(4).Any(s => s.ToLower() == "ldrom")
                });
            }
            return devices;
        }

        public static int IsDeviceConnect(ushort vid, ushort pid, ushort usagePage, ushort usage)
        {
            return Devices.Count(d => d.Answers(vid, pid));
        }

        public static int IsDeviceConnect_Number(ushort vid, ushort pid, ushort usagePage, ushort usage)
        {
            return IsDeviceConnect(vid, pid, usagePage, usage);
        }

        /// <summary>Opens the index-th (from 1) device answering at vid/pid; IntPtr.Zero when there is none.</summary>
        public static IntPtr openMyDevice(ushort vid, ushort pid, ushort usagePage, ushort usage, int index)
        {
            Device device = Devices.Where(d => d.Answers(vid, pid)).ElementAtOrDefault(index - 1);
            if (device == null)
            {
                return IntPtr.Zero;
            }
            IntPtr handle = new IntPtr(NextHandle++);
            Handles[handle] = new Handle { Device = device, Vid = vid, Pid = pid };
            return handle;
        }

        public static IntPtr openMyDevice_Read(ushort vid, ushort pid, ushort usagePage, ushort usage, int index)
        {
            return openMyDevice(vid, pid, usagePage, usage, index);
        }

        public static int CloseDevice(IntPtr handle)
        {
            return Handles.Remove(handle) ? 1 : 0;
        }

        /// <summary>A handle whose device no longer answers at the IDs it was opened by is dead.</summary>
        static Handle Open(IntPtr handle)
        {
            return Handles.TryGetValue(handle, out Handle h) && h.Device.Answers(h.Vid, h.Pid) ? h : null;
        }

        public static int GetSerialNumberString(IntPtr handle, byte[] buffer, ulong length)
        {
            Handle h = Open(handle);
            if (h == null)
            {
                return 0;
            }
            for (int i = 0; i < h.Device.Serial.Length && i < (int)length; i++)
            {
                buffer[i] = (byte)h.Device.Serial[i];
            }
            return 1;
        }

        public static int SetFeature(IntPtr handle, byte[] buffer, int length)
        {
            return Open(handle) == null ? 0 : 1;
        }

        public static int ReadDeviceInput(IntPtr handle, byte[] buffer, ulong length)
        {
            Handle h = Open(handle);
            if (h == null || h.Reply == null)
            {
                return 0;
            }
            Array.Copy(h.Reply, buffer, Math.Min(h.Reply.Length, (int)length));
            return 1;
        }

        public static int WriteDeviceOutput(IntPtr handle, byte[] buffer, ulong length)
        {
            Handle h = Open(handle);
            if (h == null)
            {
                return 0;
            }
            Device d = h.Device;
            byte[] reply = new byte[(int)length];
            if (d.Silent)
            {
                h.Reply = null;
                return 1;
            }
            if (d.CorruptNext)
            {
                buffer = (byte[])buffer.Clone();
                buffer[buffer.Length - 1] ^= 0xFF;
                d.CorruptNext = false;
            }

            if (d.InLoader)
            {
                Loader(d, buffer, reply);
            }
            else if (buffer[0] == 0x01)
            {
                switch (buffer[1])
                {
                    case 0xA0: d.InLoader = true; break;
                    case 0xB0: reply[2] = d.FirmwareVersion; break;
                    case 0xB6: reply[2] = d.LoaderVersion; break;
                    case 0xB4:
                        int sum = d.Image.Sum(b => b);
                        reply[8] = (byte)(sum >> 8);
                        reply[9] = (byte)sum;
                        break;
                    case 0xD0: d.InIsp = false; break;
                }
            }
            else if (buffer[0] == 0xD0)
            {
                if (buffer[1] == 0xFA)
                {
                    d.InIsp = true;
                }
                else if (buffer[1] == 0xF0)
                {
                    reply[2] = d.FirmwareVersion;
                }
            }
            else if (buffer[0] == 0x02 && d.InIsp)
            {
                Isp(d, buffer, reply);
            }
            else
            {
                return 0;
            }

            h.Reply = reply;
            return 1;
        }

        /// <summary>
        /// The loader's 65-byte layout: command at byte 1, packet number at 5-6, payload from 9. 0xFF
        /// at byte 4 marks a resend of the last packet, whose data it replaces.
        /// </summary>
        static void Loader(Device d, byte[] request, byte[] reply)
        {
            if (request[4] == 0xFF)
            {
                d.Image.RemoveRange(d.Image.Count - d.LastReceived, d.LastReceived);
            }
            int sum = request.Sum(b => b);
            int packetNo = request[5] + (request[6] << 8) + 1;
            reply[1] = (byte)sum;
            reply[2] = (byte)(sum >> 8);
            reply[5] = (byte)packetNo;
            reply[6] = (byte)(packetNo >> 8);

            switch (request[1])
            {
                case 0xA3: d.Image.Clear(); break;
                case 0xA1: Array.Copy(request, 9, d.Config, 0, 8); break;
                case 0xA2: Array.Copy(d.Config, 0, reply, 9, 8); break;
                case 0xA6: reply[9] = d.LoaderVersion; break;
                case 0xA0:
                    d.Image.Clear();
                    d.ImageLength = BitConverter.ToInt32(request, 13);
                    Receive(d, request, 17);
                    break;
                case 0xAB:
                case 0xAD:
                    d.InLoader = false;
                    break;
                case 0x00: Receive(d, request, 9); break;
            }
        }

        /// <summary>The ISP layout of the OLED controller: command at byte 4, payload from byte 12.</summary>
        static void Isp(Device d, byte[] request, byte[] reply)
        {
            int offset = BitConverter.ToInt32(request, 12);
            switch (request[4])
            {
                case 0xA3: d.Image.Clear(); break;
                case 0xA1: Array.Copy(request, 12, d.Config, 0, 12); break;
                case 0xA2: Array.Copy(d.Config, 0, reply, 12, d.Config.Length); break;
                case 0xAD: d.InIsp = false; break;
                case 0xA0:
                    d.Image.Clear();
                    d.ImageLength = BitConverter.ToInt32(request, 16);
                    Receive(d, request, 20);
                    break;
                case 0x00: Receive(d, request, 12); break;
                case 0xD0:
                    for (int i = offset; i < d.SpiFlash.Count && i < offset + 0x10000; i++)
                    {
                        d.SpiFlash[i] = 0xFF;
                    }
                    break;
                case 0xD1:
                    int length = BitConverter.ToInt32(request, 16);
                    while (d.SpiFlash.Count < offset + length)
                    {
                        d.SpiFlash.Add(0xFF);
                    }
                    for (int i = 0; i < length; i++)
                    {
                        d.SpiFlash[offset + i] = request[20 + i];
                    }
                    break;
            }
        }

        /// <summary>Stores the packet's data from byte start until the announced image length is stored.</summary>
        static void Receive(Device d, byte[] request, int start)
        {
            d.LastReceived = Math.Max(Math.Min(d.ImageLength - d.Image.Count, request.Length - start), 0);
            d.Image.AddRange(request.Skip(start).Take(d.LastReceived));
        }
    }
}
