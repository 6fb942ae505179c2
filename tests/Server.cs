/*
 * Test helpers: one USBServer for the whole run, as the window starts it, with HidSharp's device
 * list pointed at the receiver stand-in, and a TCP client on 127.0.0.1:58438.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using EVVETIA.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EVVETIA.Tests
{
    [CollectionDefinition("receiver")]
    public class ReceiverCollection : ICollectionFixture<Server>
    {
    }

    /// <summary>
    /// Made once for the run. At the end it unplugs the receiver and waits until USBServer's
    /// device thread is back to polling, so that the test domain can unload.
    /// </summary>
    public class Server : IDisposable
    {
        static SimulatedDeviceList list;
        static SimulatedReceiver current;

        public void Dispose()
        {
            if (list != null)
            {
                list.Unplug();
                DateTime deadline = DateTime.UtcNow.AddSeconds(30);
                while (USBServer.isFindOBVALORDevice && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Plugs the receiver in, in place of the last one, and waits until the program reads its
        /// frames.
        /// </summary>
        public static void Plug(SimulatedReceiver receiver)
        {
            if (list == null)
            {
                list = SimulatedDeviceList.Install();
                new USBServer();
            }
            list.Plug(receiver);
            current = receiver;
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (receiver.FramesSent < 5)
            {
                Assert.True(DateTime.UtcNow < deadline, "the program never read the receiver's frames");
                Thread.Sleep(50);
            }
            Thread.Sleep(200);
        }

        public static void EnsureStreaming()
        {
            if (current == null || !current.IsStreaming)
            {
                Plug(SimulatedReceiver.V1_10(true));
            }
        }
    }

    class Client : IDisposable
    {
        readonly TcpClient tcp = new TcpClient();
        readonly StreamReader reader;
        readonly StreamWriter writer;

        public Client()
        {
            tcp.Connect("127.0.0.1", 58438);
            tcp.ReceiveTimeout = 10000;
            reader = new StreamReader(tcp.GetStream());
            writer = new StreamWriter(tcp.GetStream());
            writer.AutoFlush = true;
        }

        public void Send(string line)
        {
            writer.Write(line + "\n");
        }

        public JObject Read()
        {
            return JObject.Parse(reader.ReadLine());
        }

        /// <summary>
        /// True when nothing arrives for that long.
        /// </summary>
        public bool Quiet(int milliseconds)
        {
            return !tcp.Client.Poll(milliseconds * 1000, SelectMode.SelectRead);
        }

        /// <summary>
        /// Sends set_api_version and returns the reply, passing over stream lines before it.
        /// </summary>
        public JObject SetApiVersion(int versionL, int versionS)
        {
            Send("{\"function\":\"set_api_version\",\"version_l\":" + versionL + ",\"version_s\":" + versionS + "}");
            JObject line;
            while ((string)(line = Read())["function"] != "set_api_version")
            {
            }
            return line;
        }

        /// <summary>
        /// The one device of the next get_packets line.
        /// </summary>
        public JObject ReadDevice()
        {
            JObject line = Read();
            Assert.Equal("get_packets", (string)line["function"]);
            return (JObject)line["device_list"][0];
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
