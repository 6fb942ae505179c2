/*
 * Drives one USB HID receiver that talks to the wearable. Text AT commands and binary frames both
 * travel in 65-byte reports: the payload starts at index 1 and byte 64 carries its length. The
 * caller sets the device and opens the stream. AutoConnectToAngelWings then either sees frames
 * already flowing, or enters command mode, scans, connects and returns to data mode, after which
 * Start asks the wearable to stream. Run loops over incoming reports, checks length and checksum,
 * decodes each frame into USBServer's static fields and leaves a JSON snapshot in
 * USBServer.usbJSON. Every step shares deviceStream and whatever ReadTimeout was last set on it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using HidSharp;

namespace EVVETIA
{
    class USBDriver_AngelWingsV1_8
    {
        /// <summary>
        /// Assigned by Open; every command and read goes through it, so Open has to succeed before
        /// any other call.
        /// </summary>
        HidSharp.DeviceStream deviceStream = null;
        HidDevice hidDevice = null;
        /// <summary>
        /// Set true by CheckStart when a frame header is seen, and false by Close.
        /// </summary>
        bool isStart = false;
        bool isDisconnected = false;
        bool IsThreadError = false;

        /// <summary>
        /// Must come before Open and every other call, because HidDeviceCheck throws while the
        /// device is null.
        /// </summary>
        public void SetHidDevice(HidDevice hidDevice)
        {
            this.hidDevice = hidDevice;
        }

        public bool Open()
        {
            // Returns false rather than throwing when the device can't be opened.
            return hidDevice.TryOpen(out deviceStream);
        }

        public void Close()
        {
            isStart = false;
            deviceStream.Close();
        }

        /// <summary>
        /// Checks only that a device was set, not that Open succeeded.
        /// </summary>
        private void HidDeviceCheck()
        {
            if (hidDevice == null)
            {
                throw new Exception("HidDevice 為 Null，請先使用 USBDriver_AngelWingsV1.SetHidDevice() 方法");
            }
        }

        /// <summary>
        /// Sends the escape text without a line ending, unlike the AT commands, and returns the
        /// first reply report as text.
        /// </summary>
        public string CommandMode()
        {
            Form1.Println("    +++CMD");
            HIDWrite(deviceStream, "+++CMD");
            byte[] data = new byte[65];
            deviceStream.Read(data, 0, data.Length);

            // Decodes a fixed 50 bytes after the report's first byte and ignores the length in
            // byte 64, so a shorter reply carries trailing zero characters.
            string result = Encoding.ASCII.GetString(data, 1, 50);
            Form1.Println("    " + result);
            Thread.Sleep(100);
            return result;
        }

        public void Reboot()
        {
            HIDWrite(deviceStream, "AT+REBOOT\r\n");
            // Blocks for three seconds after sending the reboot command.
            Thread.Sleep(3000);
        }

        /// <summary>
        /// No reply is read here, so the next read sees whatever report arrives first.
        /// </summary>
        public void DataMode()
        {
            HIDWrite(deviceStream, "AT+EXITCMD\r\n");
            Console.WriteLine("DataMode");
        }

        public void SetBluetoothClient()
        {
            HidDeviceCheck();
            // Ten-second limit for the single reply read below.
            deviceStream.ReadTimeout = 1000 * 10;
            HIDWrite(deviceStream, "AT+ROLE=C\r\n");
            byte[] data = new byte[65];
            deviceStream.Read(data, 0, data.Length);
            // The text length comes from byte 64; for example, a length byte of 4 decodes report
            // bytes 1 to 4.
            string str = Encoding.ASCII.GetString(data, 1, data[64]);
            Console.WriteLine("SetBluetoothClient End : " + str);
        }

        /// <summary>
        /// Returns true only after the receiver echoes the connected message, and false when the
        /// scan ends without a line holding the expected device name.
        /// </summary>
        public bool ScanBluetoothAndConnect()
        {
            HidDeviceCheck();
            string strData = "";

            // 設定超時
            deviceStream.ReadTimeout = 1000 * 30;

            // 設定掃描超時
            deviceStream.ReadTimeout = 1000 * 150;
            // The read limit now in force is 150 seconds, and it governs every read in this
            // method, including the wait for the connect echo.
            Form1.Println("    AT+SCAN=?");
            HIDWrite(deviceStream, "AT+SCAN=?\r\n");

            strData = "";
            while (true)
            {
                if (!deviceStream.CanRead)
                {
                    Console.WriteLine("CanRead == false, continue...");
                    continue;
                }

                byte[] data = new byte[65];
                deviceStream.Read(data, 0, data.Length);

                // 排除未知 byte 訊息
                if (data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x00)
                {
                    continue;
                }

                byte dataLen = data[64];
                // Each report is cut to its length byte and appended, because one scan reply spans
                // many reports. The stop test (device name or "search end") runs on the
                // accumulated text, so a name split across two reports is still found.
                string str = Encoding.ASCII.GetString(data, 1, dataLen);
                Form1.Println("        " + str.Replace("\n", "\n        "));

                strData += str;

                Console.Write(str);
                if (strData.IndexOf("OBVALOR Angel Wings") != -1 || strData.IndexOf("search end") != -1)
                {
                    break;
                }
                else
                {
                    Console.WriteLine("沒有找到 OBVALOR 設備 : \n" + strData);
                }
            }

            // Only the first line holding the device name is used. The text before its first colon
            // becomes the connect target; for example, a line "2:<name>" gives "2".
            string[] strList = strData.Split('\n');
            List<string> serialList = new List<string>();
            for (int i = 0; i < strList.Length; i++)
            {
                if (strList[i].IndexOf("OBVALOR Angel Wings") != -1)
                {
                    serialList.Add(strList[i].Split(':')[0]);
                    break;
                }
            }

            // 確認有無找到設備
            bool IsHavingOBVALOR = false;
            // No usable entry exists when the scan ended without the name, or when the name line
            // starts with a colon; either case returns false.
            for (int i = 0; i < serialList.Count; i++)
            {
                if (!string.IsNullOrEmpty(serialList[i]))
                {
                    IsHavingOBVALOR = true;
                    break;
                }
            }

            // 沒有找到設備
            if (IsHavingOBVALOR == false)
            {
                Console.WriteLine("\n沒有找到 OBVALOR Angel Wings 設備。");
                return false;
            }

            // 連接到設備
            for (int i = 0; i < serialList.Count; i++)
            {
                Console.WriteLine("\nConnect Index : " + serialList[i]);
            }
            Thread.Sleep(1000);
            for (int i = 0; i < serialList.Count; i++)
            {
                if (!string.IsNullOrEmpty(serialList[i]))
                {
                    // The connect command goes out three times, three seconds apart, so about nine
                    // seconds pass before any reply is read.
                    for (int j = 0; j < 3; j++)
                    {
                        HIDWrite(deviceStream, "AT+CONNECT=" + serialList[i] + "\r\n");
                        Thread.Sleep(3000);
                    }

                    string strReciveData = "";
                    // This loop leaves only through the success return or an exception from Read.
                    while (true)
                    {
                        if (!deviceStream.CanRead)
                        {
                            Console.WriteLine("CanRead == false, continue...");
                            continue;
                        }

                        byte[] data = new byte[65];
                        deviceStream.Read(data, 0, data.Length);

                        // 排除未知 byte 訊息
                        if (data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x00)
                        {
                            continue;
                        }

                        byte dataLen = data[64];
                        string str = Encoding.ASCII.GetString(data, 1, dataLen);

                        strReciveData += str;

                        Console.Write(str);

                        // 連線成功
                        if (strReciveData.IndexOf("SYSTEM-ECHO=CONNECTED OK") != -1)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public void Connect()
        {
            HidDeviceCheck();
        }

        /// <summary>
        /// Queries the wearable three times and prints product type, version and serial number to
        /// the console; nothing is stored or returned.
        /// </summary>
        public void GetSerialNumber()
        {
            Thread.Sleep(1000 * 10);
            Console.WriteLine("GetSerialNumber");
            HidDeviceCheck();

            // 設定超時
            deviceStream.ReadTimeout = 1000 * 3;

            for (int loop = 0; loop < 3; loop++)
            {
                // The last byte is the low byte of the sum of the five before it:
                // 0x87+0xAA+0xAA+0x06+0xFA = 731, and 731 mod 256 = 0xDB. This is the same rule
                // Run checks on incoming frames, and 0x06 equals the frame length.
                byte[] sendData = ToHIDByte(new byte[] { 0x87, 0xAA, 0xAA, 0x06, 0xFA, 0xDB });
                // 顯示完所有資料後，等待寫入狀態
                while (deviceStream.CanWrite == false)
                { }
                deviceStream.Write(sendData, 0, sendData.Length);


                int head1 = deviceStream.ReadByte();
                int head2 = deviceStream.ReadByte();
                int head3 = deviceStream.ReadByte();
                Console.Write("头头头 : ");
                // Consumes and prints the one byte between the three header bytes and the fields.
                for (int i = 0; i < 1; i++)
                {
                    Console.Write((deviceStream.ReadByte()).ToString() + ", ");
                }
                Console.WriteLine("");
                Console.WriteLine("头头头 : " + head1 + ", " + head2 + ", " + head3);
                // A reply is parsed only when its header is 0x55, 0xBB, 0xBB; otherwise this
                // attempt logs a failure and the next attempt starts after one second.
                if (head1 == 0x55 && head2 == 0xBB && head3 == 0xBB)
                {
                    int packetSize = deviceStream.ReadByte();
                    int type1 = deviceStream.ReadByte();
                    int type2 = deviceStream.ReadByte();
                    int versionL = deviceStream.ReadByte();
                    int versionS = deviceStream.ReadByte();

                    byte serialNumber3 = (byte)deviceStream.ReadByte();
                    byte serialNumber2 = (byte)deviceStream.ReadByte();
                    byte serialNumber1 = (byte)deviceStream.ReadByte();
                    byte serialNumber0 = (byte)deviceStream.ReadByte();

                    // Big-endian; for example, bytes 0x00, 0x00, 0x01, 0x02 give 258.
                    UInt32 serialNumber = (UInt32)((serialNumber3 << 24) | (serialNumber2 << 16) | (serialNumber1 << 8) | serialNumber0);

                    Console.WriteLine("封包大小 : " + packetSize);
                    Console.WriteLine("產品大分類 : " + type1);
                    Console.WriteLine("產品小分類 : " + type2);
                    Console.WriteLine("產品大版本 : " + versionL);
                    Console.WriteLine("產品小版本 : " + versionS);
                    Console.WriteLine("產品序號 : " + serialNumber + " (" + serialNumber3 + ", " + serialNumber2 + ", " + serialNumber1 + ", " + serialNumber0 + " )");

                    Thread.Sleep(3000);
                }
                else
                {
                    Console.WriteLine("解析主機資訊失敗 ! (未知原因)");
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Sends the start frame ten times at 100 ms intervals, about one second in all, and reads
        /// nothing back.
        /// </summary>
        public void Start()
        {
            Console.WriteLine("Start");

            HidDeviceCheck();
            for (int i = 0; i < 10; i++)
            {
                // The same checksum rule applies: 0x87+0xAA+0xAA+0x06+0xF1 = 722, and 722 mod 256
                // = 0xD2. The wait below spins without sleeping until the stream can write.
                byte[] sendData = ToHIDByte(new byte[] { 0x87, 0xAA, 0xAA, 0x06, 0xF1, 0xD2 });
                // 顯示完所有資料後，等待寫入狀態
                while (deviceStream.CanWrite == false)
                { }
                deviceStream.Write(sendData, 0, sendData.Length);
                Thread.Sleep(100);
            }
        }

        // 檢查是否已連線
        private bool CheckStart()
        {
            // Reads one report with a three-second limit. If its first three bytes are zero, the
            // wearable is treated as not sending and USBServer.isConnect is cleared.
            HidDeviceCheck();
            // 設定超時
            deviceStream.ReadTimeout = 1000 * 3;

            byte[] data = new byte[65];
            deviceStream.Read(data, 0, data.Length);

            if (data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x00)
            {
                USBServer.isConnect = false;
                Form1.Println("        IsStart() : 未連線");
                return false;
            }
            else
            {
                // Looks for 55 AA AA at any offset; stopping at Length - 2 keeps i + 2 inside the
                // 65-byte buffer.
                for (int i = 0; i < data.Length - 2; i++)
                {
                    // 55 AA AA
                    if (data[i] == 0x55 && data[i + 1] == 0xAA && data[i + 2] == 0xAA)
                    {
                        isStart = true;
                        USBServer.isConnect = true;
                        Form1.Println("        IsStart() : 已連線");
                        return true;
                    }
                }
                // Any other report is dumped as hex and false is returned, which sends the caller
                // through command mode and scanning.
                string dataHex = "";
                for (int i = 0; i < data.Length; i++)
                {
                    dataHex += ByteArrayToHexString(data[i]) + ",";
                }
                Form1.Println("    IsStart() : 未知錯誤 : " + dataHex);
            }
            return false;
        }

        /// <summary>
        /// Loops until the wearable streams. If CheckStart already sees a frame header, it returns
        /// at once; otherwise it tries command mode, scan and connect, and retries one second after
        /// a failed scan. A successful connect leaves through DataMode and Start, and USBServer
        /// calls Start once more after this returns.
        /// </summary>
        public void AutoConnectToAngelWings()
        {
            HidDeviceCheck();
            while (true)
            {
                Form1.Println("    AutoConnectToAngelWings() : 檢查是否連線");
                if (CheckStart())
                {
                    break;
                }

                CommandMode();
                Thread.Sleep(3000);

                if (ScanBluetoothAndConnect())
                {
                    Thread.Sleep(200);
                    DataMode();
                    Thread.Sleep(2000);

                    Thread.Sleep(200);
                    Start();
                    break;
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// ASCII payloads longer than 63 bytes throw, because index 0 and index 64 of the report
        /// are reserved.
        /// </summary>
        private byte[] ToHIDByte(string s)
        {
            byte[] sData = Encoding.ASCII.GetBytes(s);
            if (sData.Length > 63)
            {
                throw new Exception("ToHIDByte() : s.Length > 64");
            }
            return ToHIDByte(sData);
        }

        /// <summary>
        /// Copies the payload to index 1 onward and puts its length in byte 64, the layout the read
        /// paths decode. For example, the six-byte start frame fills indices 1 to 6 and sets byte
        /// 64 to 6.
        /// </summary>
        private byte[] ToHIDByte(byte[] data)
        {
            byte[] k = new byte[65];
            for (int j = 0; j < data.Length; j++) k[j + 1] = data[j];
            k[64] = (byte)data.Length;
            return k;
        }

        /// <summary>
        /// Spins without sleeping until CanWrite is true. Exceptions from Write are swallowed, so a
        /// failed command shows only as a missing reply.
        /// </summary>
        private void HIDWrite(DeviceStream ds, string s)
        {
            byte[] data = ToHIDByte(s);
            // 顯示完所有資料後，等待寫入狀態
            while (ds.CanWrite == false)
            { }
            try
            {
                ds.Write(data, 0, data.Length);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Two uppercase hex digits; for example, 10 gives "0A".
        /// </summary>
        public String ByteArrayToHexString(byte data)
        {
            return data.ToString("X2").ToUpper();
        }

        /// <summary>
        /// Returns when four reports in a row start with three zero bytes, and ends on any
        /// exception after logging it. In both cases USBServer then closes the stream and rescans.
        /// </summary>
        public void Run()
        {
            try
            {
                // Created once, outside the loop, so one filter instance sees every voltage sample
                // of the session.
                KalmanFilter voltageFilter = new KalmanFilter(0.00001f, 0.01f);

                while (true)
                {
                    #region 連線

                    byte[] readData = new byte[65];
                    // 顯示完所有資料後，等待寫入狀態
                    int disconnectCount = 0;
                    // disconnectCount restarts at zero for every frame, so only four consecutive
                    // empty reports end the session.
                    while (true)
                    {
                        deviceStream.Read(readData, 0, readData.Length);

                        // 排除未知 byte 訊息
                        if (readData[0] == 0x00 && readData[1] == 0x00 && readData[2] == 0x00)
                        {
                            disconnectCount++;
                            if (disconnectCount > 3) // 三次沒數值，重置連線
                            {
                                return;
                            }
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }

                    #endregion

                    #region 找尋封包開頭
                    // Skips report index 0; every header, length, checksum and field offset below
                    // is relative to idx.
                    int idx = 1;
                    // 如果為開頭的三個資料，執行動作
                    byte data_0 = readData[idx];
                    byte data_1 = readData[idx + 1];
                    byte data_2 = readData[idx + 2];
                    if (data_0 == 0x55 && data_1 == 0xAA && data_2 == 0xAA)
                    {
                        #endregion

                        // Byte idx+3 is the frame length counted from idx, checksum included. Zero
                        // or anything above 63 is dropped, which keeps the checksum loop inside
                        // the buffer; for example, 64 is rejected.
                        byte DataLength = readData[idx + 03];

                        #region 封包長度檢查
                        // 檢查是否爆開
                        if (DataLength > (readData.Length - 2) || DataLength == 0)
                        {
                            Thread.Sleep(1);
                            continue;
                        }
                        #endregion

                        #region 計算封包 :  混和加總

                        // Adds the first DataLength-1 frame bytes into a byte, so the sum wraps
                        // modulo 256, then compares it with the last byte. For example, a length
                        // of 40 sums idx to idx+38 and checks idx+39. A frame that fails is
                        // dropped silently.
                        byte calculateSum = 0;
                        byte sum = readData[idx + DataLength - 1];
                        for (int i = 0; i < DataLength - 1; i++)
                        {
                            calculateSum += readData[idx + i];
                        }

                        if (calculateSum == sum)
                        {
                            #endregion

                            #region 混合封包分解
                            // Header fields are read before idx moves. The serial number is built
                            // big-endian into an int, so a first byte of 0x80 or more gives a
                            // negative value.
                            USBServer.productL = readData[idx + 04];
                            USBServer.productS = readData[idx + 05];
                            USBServer.versionL = readData[idx + 06];
                            USBServer.versionS = readData[idx + 07];
                            USBServer.serialNumber = (readData[idx + 08] << 24) |
                                                        (readData[idx + 09] << 16) |
                                                        (readData[idx + 10] << 08) |
                                                        (readData[idx + 11] << 00);

                            // idx becomes 9, so the sensor offsets below start at report index 13;
                            // accX, for example, comes from report bytes 13 and 14.
                            idx = idx + 8;

                            // Acc (Ax,Ay,Az)
                            Int16 accX, accY, accZ;
                            // Big-endian signed 16-bit values: 0x40 0x00 (16384) gives 1.0, and
                            // 0xC0 0x00 gives -1.0.
                            accX = (short)((readData[idx + 04] << 8) | readData[idx + 05]);
                            accY = (short)((readData[idx + 06] << 8) | readData[idx + 07]);
                            accZ = (short)((readData[idx + 08] << 8) | readData[idx + 09]);
                            USBServer.accX = (float)accX / 16384;
                            USBServer.accY = (float)accY / 16384;
                            USBServer.accZ = (float)accZ / 16384;

                            // 溫度
                            Int16 tempC;
                            tempC = (short)((readData[idx + 10] << 8) | readData[idx + 11]);
                            // Divided by 340, offset by 16.53 and truncated to one decimal. For
                            // example, raw 340 gives 17.53, times 10 is 175.3, cut to 175, so the
                            // result is 17.5.
                            USBServer.tempC = (int)(((16.53f + (float)tempC / 340) * 10)) / 10f;

                            // Gyro (Gx,Gy,Gz)
                            Int16 gyroX, gyroY, gyroZ;
                            gyroX = (short)((readData[idx + 12] << 8) | readData[idx + 13]);
                            gyroY = (short)((readData[idx + 14] << 8) | readData[idx + 15]);
                            gyroZ = (short)((readData[idx + 16] << 8) | readData[idx + 17]);
                            // Raw 2048 gives 1.0; raw -4096 gives -2.0.
                            USBServer.gyroX = (float)gyroX / 2048;
                            USBServer.gyroY = (float)gyroY / 2048;
                            USBServer.gyroZ = (float)gyroZ / 2048;

                            // Mag (Mx,My,Mz) 
                            Int16 magX, magY, magZ;
                            // Unlike the other sensors, these pairs are low byte first: bytes
                            // 0x10, 0x00 at idx+18 and idx+19 give 16, and 16 times 0.15 is 2.4.
                            // Bytes idx+24 and idx+25 are skipped.
                            magX = (short)((readData[idx + 19] << 8) | readData[idx + 18]);
                            magY = (short)((readData[idx + 21] << 8) | readData[idx + 20]);
                            magZ = (short)((readData[idx + 23] << 8) | readData[idx + 22]);
                            USBServer.magX = magX * 0.15f;
                            USBServer.magY = magY * 0.15f;
                            USBServer.magZ = magZ * 0.15f;

                            // Force (f1 ~ f6)
                            USBServer.force1 = 1.0f - (float)readData[idx + 26] / 255;
                            // Force bytes are inverted: 0 gives 1.0, 255 gives 0.0, and 51 gives
                            // 0.8.
                            USBServer.force2 = 1.0f - (float)readData[idx + 27] / 255;
                            USBServer.force3 = 1.0f - (float)readData[idx + 28] / 255;
                            USBServer.force4 = 1.0f - (float)readData[idx + 29] / 255;
                            USBServer.force5 = 1.0f - (float)readData[idx + 30] / 255;
                            USBServer.force6 = 1.0f - (float)readData[idx + 31] / 255;

                            // 電壓 & Kalman

                            USBServer.voltage = voltageFilter.Filter((int)((((float)readData[idx + 32] / 255) * 2.1f * 100)) / 100f);
                            // The raw byte scales to 0 to 2.1 and is truncated to two decimals
                            // before filtering; byte 128 gives 1.054, kept as 1.05. The filtered
                            // value is clamped to 0.8 to 1.5 and mapped to 0 to 100 with
                            // truncation, so 1.15 gives 50 and anything at or below 0.8 gives 0.
                            USBServer.voltagePercent = (int)(((USBServer.voltage > 0.8 ? (USBServer.voltage > 1.5 ? 1.5 : USBServer.voltage) : 0.8) - 0.8) / 0.7 * 100);

                            // Only the exact value 0x01 counts as pressed.
                            USBServer.button = readData[idx + 38] == 0x01;

                            // 生成 JSON Data
                            JSONObject jsonRoot = new JSONObject();
                            // The single device object goes under device_list, next to the
                            // function name get_packets.
                            JSONObject jsonDeviceList = new JSONObject();
                            JSONObject jsonDevice = new JSONObject();

                            jsonDevice.AddField("serialNumber", USBServer.serialNumber);
                            jsonDevice.AddField("mode", USBServer.mode);
                            jsonDevice.AddField("acc_x", USBServer.accX);
                            jsonDevice.AddField("acc_y", USBServer.accY);
                            jsonDevice.AddField("acc_z", USBServer.accZ);
                            jsonDevice.AddField("gyro_x", USBServer.gyroX);
                            jsonDevice.AddField("gyro_y", USBServer.gyroY);
                            jsonDevice.AddField("gyro_z", USBServer.gyroZ);
                            jsonDevice.AddField("temperature", USBServer.tempC);
                            jsonDevice.AddField("force_1", USBServer.force1);
                            jsonDevice.AddField("force_2", USBServer.force2);
                            jsonDevice.AddField("force_3", USBServer.force3);
                            jsonDevice.AddField("force_4", USBServer.force4);
                            jsonDevice.AddField("force_5", USBServer.force5);
                            jsonDevice.AddField("force_6", USBServer.force6);
                            jsonDevice.AddField("button", USBServer.button);
                            jsonDevice.AddField("voltage", USBServer.voltage);
                            jsonDevice.AddField("battery_percent", USBServer.voltagePercent);
                            jsonDeviceList.Add(jsonDevice);
                            jsonRoot.AddField("device_list", jsonDeviceList);
                            jsonRoot.AddField("function", "get_packets");
                            // The whole snapshot is replaced once per valid frame, and the send
                            // thread reads only this string reference, so it always gets one
                            // complete frame's JSON.
                            USBServer.usbJSON = jsonRoot.ToString();

                            #endregion
                        }
                    }
                    else
                    {
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("###  V1_8.Run().While : " + ex.Message);
            }
            Console.WriteLine("###  V1_8.Run().While : END");
        }
    }
}
