/*
 * Stand-in for the USB HID receiver and the wearable sensor paired through it; there is no such
 * device on these machines. Written from what the two drivers send and expect:
 * - v1.8 (vendor 0x1314, product 0x5200): 65-byte reports, payload from byte 1, its length in byte 64.
 *   While nothing else is waiting it sends an all-zero report every 20 ms.
 * - v1.10 (vendor 0x1314, product 0x5201): 33-byte reports, payload length in byte 1, payload from
 *   byte 2. It sends nothing while nothing is waiting, so reads time out.
 * It answers +++CMD, AT+ROLE=C, AT+SCAN=? (one sensor, id 1), AT+CONNECT=1 and AT+EXITCMD. Once
 * paired and out of command mode, the start frame 87 AA AA 06 F1 D2 starts the stream: a 48-byte
 * 55 AA AA frame every 20 ms, encoded from the readings file with the scaling the drivers decode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using HidSharp;

namespace EVVETIA.Stubs
{
    public class SimulatedReceiver : HidDevice
    {
        const string SensorId = "1";
        const int SensorSerialNumber = 0x00123456;
        static readonly byte[] StartFrame = { 0x87, 0xAA, 0xAA, 0x06, 0xF1, 0xD2 };

        readonly bool v1_10;
        readonly int reportLength;
        /// <summary>
        /// Where a report holds its payload length and where the payload starts.
        /// </summary>
        readonly int lengthAt;
        readonly int payloadAt;
        readonly string sensorName;
        readonly IList<float[]> readings;
        readonly Queue<byte[]> reports = new Queue<byte[]>();
        bool plugged = true;
        bool commandMode = false;
        bool paired;
        bool streaming;
        int nextReading = 0;
        DateTime nextFrame = DateTime.MinValue;
        DateTime nextIdleReport = DateTime.MinValue;

        /// <summary>
        /// The text commands received, in order.
        /// </summary>
        public readonly List<string> Commands = new List<string>();
        /// <summary>
        /// When set, the next frame goes out with a wrong checksum: acc x is changed after the
        /// checksum was taken. The flag then clears.
        /// </summary>
        public bool SendBadChecksum;
        public int FramesSent;

        SimulatedReceiver(bool v1_10, bool streaming, IList<float[]> readings)
        {
            this.v1_10 = v1_10;
            reportLength = v1_10 ? 33 : 65;
            lengthAt = v1_10 ? 1 : 64;
            payloadAt = v1_10 ? 2 : 1;
            sensorName = v1_10 ? "AGUI" : "OBVALOR Angel Wings";
            paired = streaming;
            this.streaming = streaming;
            this.readings = readings ?? LoadReadings(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "readings.txt"));
        }

        /// <summary>
        /// A v1.8 receiver, unpaired or already streaming; without readings it uses readings.txt.
        /// </summary>
        public static SimulatedReceiver V1_8(bool streaming, IList<float[]> readings = null)
        {
            return new SimulatedReceiver(false, streaming, readings);
        }

        public static SimulatedReceiver V1_10(bool streaming, IList<float[]> readings = null)
        {
            return new SimulatedReceiver(true, streaming, readings);
        }

        /// <summary>
        /// One sample per line, 15 numbers: acc x/y/z, gyro x/y/z, temperature, six forces,
        /// voltage, button. Lines starting with # are skipped.
        /// </summary>
        public static List<float[]> LoadReadings(string path)
        {
            return File.ReadAllLines(path)
                .Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray())
                .ToList();
        }

        public bool IsStreaming
        {
            get { lock (this) return streaming; }
        }

        /// <summary>
        /// From now on every read and write of its streams fails, as when the receiver is pulled.
        /// </summary>
        public void Unplug()
        {
            lock (this)
            {
                plugged = false;
            }
        }

        /// <summary>
        /// The sensor stops sending, as when it is switched off, until the start frame comes again.
        /// </summary>
        public void StopStreaming()
        {
            lock (this)
            {
                streaming = false;
            }
        }

        internal int Read(byte[] buffer, int offset, int count, int timeout)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout < 0 ? int.MaxValue : timeout);
            while (true)
            {
                lock (this)
                {
                    if (!plugged)
                    {
                        throw new IOException("Stand-in receiver: unplugged.");
                    }
                    byte[] report = NextReport();
                    if (report != null)
                    {
                        int n = Math.Min(count, report.Length);
                        Array.Copy(report, 0, buffer, offset, n);
                        return n;
                    }
                }
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException("Stand-in receiver: read timed out.");
                }
                Thread.Sleep(2);
            }
        }

        byte[] NextReport()
        {
            DateTime now = DateTime.UtcNow;
            if (reports.Count == 0 && streaming && now >= nextFrame)
            {
                nextFrame = (nextFrame.AddMilliseconds(20) > now) ? nextFrame.AddMilliseconds(20) : now.AddMilliseconds(20);
                Enqueue(EncodeFrame(readings[nextReading]));
                nextReading = (nextReading + 1) % readings.Count;
                FramesSent++;
            }
            if (reports.Count > 0)
            {
                return reports.Dequeue();
            }
            if (!v1_10 && !streaming && now >= nextIdleReport)
            {
                nextIdleReport = now.AddMilliseconds(20);
                return new byte[reportLength];
            }
            return null;
        }

        internal void Write(byte[] buffer, int offset, int count)
        {
            lock (this)
            {
                if (!plugged)
                {
                    throw new IOException("Stand-in receiver: unplugged.");
                }
                int length = buffer[offset + lengthAt];
                byte[] payload = new byte[length];
                Array.Copy(buffer, offset + payloadAt, payload, 0, length);

                if (payload.SequenceEqual(StartFrame))
                {
                    streaming = streaming || (paired && !commandMode);
                    return;
                }

                string command = Encoding.ASCII.GetString(payload).TrimEnd('\r', '\n');
                Commands.Add(command);
                if (command == "+++CMD")
                {
                    commandMode = true;
                    streaming = false;
                    Reply("OK");
                }
                else if (!commandMode)
                {
                    // In data mode text goes on to the sensor, which ignores it.
                }
                else if (command == "AT+ROLE=C")
                {
                    Reply("OK");
                }
                else if (command == "AT+SCAN=?")
                {
                    Reply(SensorId + ":" + sensorName + "\r\nsearch end");
                }
                else if (command == "AT+CONNECT=" + SensorId)
                {
                    paired = true;
                    Reply("SYSTEM-ECHO=CONNECTED OK");
                }
                else if (command == "AT+EXITCMD")
                {
                    commandMode = false;
                    Reply("OK");
                }
                else
                {
                    Reply("ERROR");
                }
            }
        }

        void Reply(string text)
        {
            Enqueue(Encoding.ASCII.GetBytes(text + "\r\n"));
        }

        /// <summary>
        /// Cuts the bytes into as many reports as the firmware's layout needs.
        /// </summary>
        void Enqueue(byte[] data)
        {
            int most = reportLength - 2;
            for (int start = 0; start < data.Length; start += most)
            {
                int length = Math.Min(most, data.Length - start);
                byte[] report = new byte[reportLength];
                Array.Copy(data, start, report, payloadAt, length);
                report[lengthAt] = (byte)length;
                reports.Enqueue(report);
            }
        }

        /// <summary>
        /// The frame both drivers decode: header, length 48, product and version, serial number
        /// big-endian, then from byte 12 acc, temperature, gyro (big-endian), magnetometer (left
        /// zero), forces from byte 34, voltage at 40, button at 46 and the byte sum at 47.
        /// </summary>
        byte[] EncodeFrame(float[] r)
        {
            byte[] f = new byte[48];
            f[0] = 0x55;
            f[1] = 0xAA;
            f[2] = 0xAA;
            f[3] = (byte)f.Length;
            f[4] = 1;
            f[5] = 1;
            f[6] = 1;
            f[7] = (byte)(v1_10 ? 10 : 8);
            Put(f, 8, SensorSerialNumber >> 16);
            Put(f, 10, SensorSerialNumber);
            Put(f, 12, Math.Round(r[0] * 16384));
            Put(f, 14, Math.Round(r[1] * 16384));
            Put(f, 16, Math.Round(r[2] * 16384));
            // Rounded up, so that the drivers' truncation gives the reading back.
            Put(f, 18, Math.Ceiling((r[6] - 16.53) * 340));
            Put(f, 20, Math.Round(r[3] * 2048));
            Put(f, 22, Math.Round(r[4] * 2048));
            Put(f, 24, Math.Round(r[5] * 2048));
            for (int k = 0; k < 6; k++)
            {
                f[34 + k] = (byte)Math.Round((1 - r[7 + k]) * 255);
            }
            f[40] = (byte)Math.Ceiling(r[13] / 2.1 * 255);
            f[46] = (byte)r[14];

            byte sum = 0;
            for (int i = 0; i < f.Length - 1; i++)
            {
                sum += f[i];
            }
            f[f.Length - 1] = sum;

            if (SendBadChecksum)
            {
                f[12] ^= 0x40;
                SendBadChecksum = false;
                Console.WriteLine("Stand-in receiver: sent one frame with a wrong checksum (acc x changed).");
            }
            return f;
        }

        static void Put(byte[] f, int at, double value)
        {
            int v = (int)value;
            f[at] = (byte)(v >> 8);
            f[at + 1] = (byte)v;
        }

        public override int VendorID
        {
            get { return 0x1314; }
        }

        public override int ProductID
        {
            get { return v1_10 ? 0x5201 : 0x5200; }
        }

        public override int ReleaseNumberBcd
        {
            get { return v1_10 ? 0x0110 : 0x0108; }
        }

        public override string DevicePath
        {
            get { return "stand-in://receiver-" + (v1_10 ? "v1.10" : "v1.8"); }
        }

        public override string GetFileSystemName()
        {
            return DevicePath;
        }

        public override int GetMaxInputReportLength()
        {
            return reportLength;
        }

        public override int GetMaxOutputReportLength()
        {
            return reportLength;
        }

        public override int GetMaxFeatureReportLength()
        {
            return 0;
        }

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            return new SimulatedReceiverStream(this);
        }
    }

    /// <summary>
    /// Stand-in for the receiver's HID stream: hands each read and write to the receiver and fails
    /// once closed.
    /// </summary>
    public class SimulatedReceiverStream : HidStream
    {
        readonly SimulatedReceiver receiver;
        bool closed = false;

        public SimulatedReceiverStream(SimulatedReceiver receiver) : base(receiver)
        {
            this.receiver = receiver;
            ReadTimeout = 3000;
            WriteTimeout = 3000;
        }

        public override int ReadTimeout { get; set; }

        public override int WriteTimeout { get; set; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            return receiver.Read(buffer, offset, count, ReadTimeout);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            receiver.Write(buffer, offset, count);
        }

        public override void GetFeature(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void SetFeature(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            closed = true;
            base.Dispose(disposing);
        }

        void CheckOpen()
        {
            if (closed)
            {
                throw new IOException("Stand-in receiver: stream closed.");
            }
        }
    }
}
