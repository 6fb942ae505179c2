using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using EVVETIA.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EVVETIA.Tests
{
    [Collection("receiver")]
    public class ReceiverTests
    {
        static readonly List<float[]> Readings =
            SimulatedReceiver.LoadReadings(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "readings.txt"));
        static readonly string[] Fields =
        {
            "acc_x", "acc_y", "acc_z", "gyro_x", "gyro_y", "gyro_z", "temperature",
            "force_1", "force_2", "force_3", "force_4", "force_5", "force_6"
        };

        /// <summary>
        /// The device's values are one line of the readings file, its voltage is smoothed between
        /// the file's voltages and its battery percent comes from that voltage.
        /// </summary>
        static void AssertFromReadings(JObject device)
        {
            Assert.Contains(Readings, r =>
                Enumerable.Range(0, Fields.Length).All(i => Math.Abs((float)device[Fields[i]] - r[i]) < 0.001)
                && (bool)device["button"] == (r[14] == 1));
            float voltage = (float)device["voltage"];
            Assert.InRange(voltage, 1.19f, 1.21f);
            Assert.InRange((int)device["battery_percent"], 55, 58);
            Assert.Equal(1193046, (int)device["serialNumber"]);
        }

        [Fact]
        public void V1_8UnpairedReceiverIsPairedAndItsReadingsArePublished()
        {
            SimulatedReceiver receiver = SimulatedReceiver.V1_8(false);
            Server.Plug(receiver);

            Assert.Equal(new[] { "+++CMD", "AT+SCAN=?", "AT+CONNECT=1" }, receiver.Commands.Distinct().Take(3));
            Assert.Contains("AT+EXITCMD", receiver.Commands);
            Assert.Contains(Readings, r => r[0] == USBServer.accX);
            Assert.Contains(Readings, r => Math.Abs(r[6] - USBServer.tempC) < 0.001);
            using (Client client = new Client())
            {
                Assert.Equal(0, (int)client.SetApiVersion(0, 1)["result_code"]);
                AssertFromReadings(client.ReadDevice());
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FrameWithBadChecksumIsNotPublished(bool v1_10)
        {
            SimulatedReceiver receiver = v1_10 ? SimulatedReceiver.V1_10(true) : SimulatedReceiver.V1_8(true);
            Server.Plug(receiver);

            using (Client client = new Client())
            {
                client.SetApiVersion(0, 1);
                receiver.SendBadChecksum = true;
                while (receiver.SendBadChecksum)
                {
                    Thread.Sleep(1);
                }
                for (int i = 0; i < 300; i++)
                {
                    AssertFromReadings(client.ReadDevice());
                }
            }
            Assert.Empty(receiver.Commands);
        }

        [Fact]
        public void V1_10StreamingReceiverIsJoinedAndJoinedAgainAfterItStopsSending()
        {
            SimulatedReceiver receiver = SimulatedReceiver.V1_10(true);
            Server.Plug(receiver);

            Assert.Empty(receiver.Commands);
            using (Client client = new Client())
            {
                client.SetApiVersion(0, 1);
                AssertFromReadings(client.ReadDevice());
            }

            // The reader times out, the receiver is paired again and its frames are decoded again.
            receiver.StopStreaming();
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (!receiver.Commands.Contains("AT+EXITCMD"))
            {
                Assert.True(DateTime.UtcNow < deadline, "the program never paired the receiver again");
                Thread.Sleep(50);
            }
            USBServer.usbJSON = null;
            while (USBServer.usbJSON == null)
            {
                Assert.True(DateTime.UtcNow < deadline, "no frame was decoded after pairing again");
                Thread.Sleep(50);
            }
        }
    }
}
