/*
 * Starts background threads that share the static fields. One finds the receiver and runs the
 * matching driver, which writes decoded readings and a JSON snapshot here. Another accepts TCP
 * clients into socketList, a third reads JSON commands from them, and a fourth pushes the latest
 * snapshot to each client. A fifth samples a counter every second. Streaming to clients begins
 * only after a client sends set_api_version with version 0.1.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using HidSharp;

namespace EVVETIA
{
    class USBServer
    {
        public static bool isFindOBVALORDevice = false;

        public static bool isOpen = false;
        public static bool isConnect = false;
        /// <summary>
        /// Filled by the accept thread and pruned by both client threads when a socket turns out to
        /// be closed. The three threads change it at once, so every call on it is synchronized, and
        /// the client threads walk a copy and remove by socket.
        /// </summary>
        public static ArrayList socketList = ArrayList.Synchronized(new ArrayList());
        /// <summary>
        /// One reader per client for the socket's life, so lines that came in with an earlier one
        /// stay buffered for the next pass.
        /// </summary>
        static ConditionalWeakTable<Socket, StreamReader> readers = new ConditionalWeakTable<Socket, StreamReader>();
        public static bool button;
        //  加速規  //
        public static float accX;
        public static float accY;
        public static float accZ;
        // 迴轉儀 //
        public static float gyroX;
        public static float gyroY;
        public static float gyroZ;
        //   溫度   //
        public static float tempC;
        // 磁場    //
        public static float magX;
        public static float magY;
        public static float magZ;
        // 震動    //
        public static float force1;
        public static float force2;
        public static float force3;
        public static float force4;
        public static float force5;
        public static float force6;
        // 電壓    //
        public static float voltage;
        public static int voltagePercent;

        public static int countRate = 0;
        public static int errorRate = 0;
        int count = 0;
        public static int mode = 0;

        public static int productL = 0;
        public static int productS = 0;
        public static int versionL = 0;
        public static int versionS = 0;
        public static int serialNumber = 0;

        /// <summary>
        /// Instance fields shared by every client. They stay 0 and 0 until set_api_version arrives,
        /// and once any client sets 0.1, all connected clients receive the stream.
        /// </summary>
        long usingVersionL = 0;
        long usingVersionS = 0;

        public static string usbVer;
        /// <summary>
        /// Null until the first frame passes its checksum; the send thread does nothing before
        /// then.
        /// </summary>
        public static string usbJSON;

        /// <summary>
        /// Returns at once; each loop runs forever on its own thread.
        /// </summary>
        public USBServer()
        {
            new Thread(new ThreadStart(RunDevicePacket)).Start();
            new Thread(new ThreadStart(RunDeviceControl)).Start();
            new Thread(new ThreadStart(RunDeviceControl_Send)).Start();
            new Thread(new ThreadStart(RunSec)).Start();
            new Thread(new ThreadStart(RunTCPServer)).Start();
        }

        private void RunSec()
        {
            while (true)
            {
                try
                {
                    // countRate holds the value count reached during each one-second window, after
                    // which count starts again from zero.
                    Thread.Sleep(1000);
                    countRate = count;
                    count = 0;
                }
                catch (Exception ex)
                {
                    Form1.ShowDebugError(ex);
                }
            }
        }

        /// <summary>
        /// Polls once a second. The first ID pair gets a fresh v1.8 driver, run to completion on
        /// this thread: Run blocks until the link drops, or a step throws, then the stream is closed
        /// and the next pass rescans. The second pair keeps one v1.10 driver across passes and calls
        /// its AutoConnectToAngelWings on every pass. An exception, or a pass that finds no
        /// receiver, closes that driver, so the next pass builds a new one.
        /// </summary>
        private void RunDevicePacket()
        {
            USBDriver_AngelWingsV1_8 drv_AW_V1_8;
            USBDriver_AngelWingsV1_10 drv_AW_V1_10 = null;

            while (true)
            {
                try
                {
                    Thread.Sleep(1000);
                    DeviceList list = DeviceList.Local;
                    HidDevice hidDevice = null;

                    // Both flags drop at the start of every pass and only a driver raises them
                    // again, so they read false between sessions.
                    isOpen = false;
                    isConnect = false;

                    Form1.Println("RunDevicePacket() : Run...");

                    // V1.8 : Angel Wings
                    hidDevice = list.GetHidDeviceOrNull(0x1314, 0x5200);
                    if (hidDevice != null)
                    {
                        isFindOBVALORDevice = true;
                        usbVer = "v1.8";
                        drv_AW_V1_8 = new USBDriver_AngelWingsV1_8();
                        drv_AW_V1_8.SetHidDevice(hidDevice);
                        try
                        {
                            drv_AW_V1_8.Open();
                            drv_AW_V1_8.AutoConnectToAngelWings();
                            drv_AW_V1_8.Start();
                            isOpen = true;
                            // Blocks here for the whole session.
                            drv_AW_V1_8.Run();
                        }
                        finally
                        {
                            drv_AW_V1_8.Close();
                        }
                    }
                    else if ((hidDevice = list.GetHidDeviceOrNull(0x1314, 0x5201)) != null)
                    {
                        isFindOBVALORDevice = true;
                        usbVer = "v1.10";
                        try
                        {
                            if (drv_AW_V1_10 == null)
                            {
                                drv_AW_V1_10 = new USBDriver_AngelWingsV1_10();
                                drv_AW_V1_10.SetHidDevice(hidDevice);
                                drv_AW_V1_10.Open();
                                isOpen = true;
                            }
                            drv_AW_V1_10.AutoConnectToAngelWings();
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                            if (drv_AW_V1_10 != null)
                            {
                                drv_AW_V1_10.Close();
                                // With the instance cleared, the next pass creates, opens and
                                // connects a new driver.
                                drv_AW_V1_10 = null;
                            }
                        }
                    }
                    else
                    {
                        // Not FindOBVALORDevice
                        isFindOBVALORDevice = false;
                        if (drv_AW_V1_10 != null)
                        {
                            drv_AW_V1_10.Close();
                            drv_AW_V1_10 = null;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Loops about once a millisecond and writes the current snapshot as one line to each live
        /// client. The same snapshot is written again on every pass until a new frame replaces it.
        /// </summary>
        private void RunDeviceControl_Send()
        {
            while (true)
            {
                Thread.Sleep(1);
                if (usbJSON == null)
                {
                    continue;
                }

                foreach (Socket socket in socketList.ToArray())
                {
                    // Sockets that fail the probe are closed and removed here.
                    if (!IsSocketConnected(socket))
                    {
                        socket.Close();
                        socketList.Remove(socket);
                        continue;
                    }

                    // Only API version 0.1 receives the stream.
                    if (usingVersionL == 0 && usingVersionS == 1)
                    {
                        try
                        {
                            // A fresh NetworkStream and StreamWriter is made per send, and
                            // AutoFlush pushes the line out at once. Write errors are ignored and
                            // the loop moves on.
                            NetworkStream stream = new NetworkStream(socket);
                            StreamWriter writer = new StreamWriter(stream);
                            writer.AutoFlush = true;
                            writer.WriteLine(usbJSON);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads one line per client per pass and handles it as a JSON command. ReadLine blocks
        /// until that client sends a line or closes, so later sockets are served only after it. For
        /// example, {"function":"set_api_version","version_l":0,"version_s":1} stores 0 and 1 and
        /// gets the reply {"function":"set_api_version","result_message":"ok","result_code":0}.
        /// </summary>
        private void RunDeviceControl()
        {
            while (true)
            {
                if (socketList.Count == 0)
                {
                    Thread.Sleep(1);
                    continue;
                }

                foreach (Socket socket in socketList.ToArray())
                {
                    if (IsSocketConnected(socket) == false || socket.Connected == false)
                    {
                        socket.Close();
                        socketList.Remove(socket);
                        continue;
                    }

                    try
                    {
                        NetworkStream stream;
                        lock (socket)
                        {
                            stream = new NetworkStream(socket);
                        }
                        StreamReader reader = readers.GetValue(socket, s => new StreamReader(stream));
                        StreamWriter writer = new StreamWriter(stream);

                        writer.AutoFlush = true;
                        string str = reader.ReadLine();

                        // A null or empty line is skipped without a reply.
                        if (string.IsNullOrEmpty(str))
                        {
                            continue;
                        }

                        try
                        {

                            JSONObject recvData = new JSONObject(str);
                            Console.WriteLine(recvData.ToString(true));
                            // Any other function name gets no reply.
                            string FunctionName = recvData["function"].str;
                            if (FunctionName == "set_api_version")
                            {
                                usingVersionL = recvData["version_l"].i;
                                usingVersionS = recvData["version_s"].i;

                                JSONObject jsonRoot = new JSONObject();
                                jsonRoot.AddField("function", "set_api_version");
                                jsonRoot.AddField("result_message", "ok");
                                jsonRoot.AddField("result_code", 0);
                                Console.WriteLine(jsonRoot.ToString(true));
                                writer.WriteLine(jsonRoot.ToString());
                            }
                        }
                        catch (Exception)
                        {
                            JSONObject jsonRoot = new JSONObject();
                            jsonRoot.AddField("result_message", "Unknow Error");
                            jsonRoot.AddField("result_code", 1);
                            writer.WriteLine(jsonRoot.ToString());
                        }
                    }
                    catch (IOException ex)
                    {
                        // WouldBlock (10035) only means the send thread's probe had blocking off as
                        // this read began, so the client stays; any other IOException while reading
                        // closes and removes it.
                        SocketException socketError = ex.InnerException as SocketException;
                        if (socketError != null && socketError.SocketErrorCode == SocketError.WouldBlock)
                        {
                            continue;
                        }
                        Console.WriteLine("遠端主機關閉連線 : " + ex.ToString());
                        socket.Close();
                        socketList.Remove(socket);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Probes with a zero-length send in non-blocking mode. Success or WouldBlock counts as
        /// connected and any other socket error as disconnected; the finally block restores the
        /// caller's blocking mode.
        /// </summary>
        private bool IsSocketConnected(Socket client)
        {
            // Both client threads probe the same sockets. The lock keeps this probe, which turns
            // blocking off for a moment, apart from the other thread's NetworkStream, which needs
            // it on; a socket the other thread closed meanwhile counts as disconnected.
            lock (client)
            {
                try
                {
                    bool isConnected = true;
                    bool originalBlockingState = client.Blocking;
                    try
                    {
                        byte[] tmp = new byte[1];
                        client.Blocking = false;
                        client.Send(tmp, 0, SocketFlags.None);
                        isConnected = true;
                    }
                    catch (SocketException e)
                    {
                        // 产生 10035 == WouldBlock 僅為 Warring 並非 Error
                        // 因為 non-blocking 在傳送端會有緩衝區的problem，尚未傳送完畢則會產生此消息 , 因此這邊將實做 if 判斷式判定為伺服器端尚有連接
                        if (e.SocketErrorCode == SocketError.WouldBlock)
                            isConnected = true;
                        else
                            isConnected = false;
                    }
                    finally
                    {
                        client.Blocking = originalBlockingState;
                    }
                    return isConnected;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Binds port 58438 on the first address returned by resolving IPAddress.Any's text, with a
        /// backlog of 32, then adds every accepted socket to socketList. A failure during setup
        /// ends this thread, and then no client can connect.
        /// </summary>
        private void RunTCPServer()
        {
            try
            {
                Socket serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPHostEntry localMachine = Dns.Resolve(IPAddress.Any.ToString());
                IPAddress addr = localMachine.AddressList[0];
                IPEndPoint ipLocalEndPoint = new IPEndPoint(addr, 58438);
                serverSocket.Bind(ipLocalEndPoint);
                serverSocket.Listen(32);

                while (true)
                {
                    try
                    {
                        Socket connection = serverSocket.Accept();
                        // Accept blocks until a client connects; an error from one accept is
                        // ignored and the loop continues.
                        socketList.Add(connection);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
