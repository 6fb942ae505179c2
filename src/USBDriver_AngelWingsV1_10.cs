/*
 * Drives a HID dongle that relays a wireless sensor device. Commands go out as length-prefixed
 * reports, and text replies are read back. AutoConnectToAngelWings is the entry point and needs
 * SetHidDevice and Open first. It either finds frames already streaming, or steps through command
 * mode, the role command, scan, connect, data mode and Start. ReadThread then strips report
 * headers and queues payload bytes in the background. Run, on the calling thread, takes those
 * bytes, finds each 0x55 0xAA 0xAA frame, decodes it into USBServer's static fields and publishes
 * a JSON string.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Concurrent;

namespace EVVETIA
{
    class USBDriver_AngelWingsV1_10 {

        /// <summary>
        /// Set only by Open; every other method reads and writes through it, so Open must have
        /// succeeded before any of them is called.
        /// </summary>
        DeviceStream deviceStream = null;
        bool isStart  = false;
        bool IsThreadError = false;
        /// <summary>
        /// Queue shared by the two threads: ReadThread adds payload bytes and Run takes them,
        /// blocking while it is empty.
        /// </summary>
        BlockingCollection<byte> sensorData = new BlockingCollection<byte>();
        HidDevice hidDevice;
        /// <summary>
        /// Raised by AutoConnectToAngelWings for each session and cleared only by ReadThread when a
        /// read fails; Run checks it at the top of each loop pass.
        /// </summary>
        bool isConnect = true;
        bool isDisconnected = false;
        
        public void SetHidDevice(HidDevice hidDevice)
        {
            // Must be called before Open and before any method that calls HidDeviceCheck.
            this.hidDevice = hidDevice;
        }

        /// <summary>
        /// 開啟
        /// </summary>
        /// <returns>回傳成功</returns>
        public bool Open() {

            //開啟
            return hidDevice.TryOpen(out deviceStream);
        }

        /// <summary>
        /// 關閉連線
        /// </summary>
        public void Close() {
            // Exceptions are swallowed, so closing a stream that was never opened, or is already
            // closed, does nothing.
            try {
                isStart = false;
                deviceStream.Close();
            }
            catch {
            }
        }

        /// <summary>
        /// 進入指令模式
        /// </summary>
        /// <returns></returns>
        public string CommandMode() {//AT command
            Form1.Println("    +++CMD");
            // The write is outside the try, so a write failure propagates, and only a failed read
            // returns null.
            byte[] data = ToHIDByte("+++CMD");
            deviceStream.Write(data, 0, data.Length);

            try {
                byte[] retData = new byte[65];

                deviceStream.Read(retData, 0, retData.Length);
                // Byte 0 of the reply is skipped and the next 50 bytes are decoded, so the logged
                // text keeps the length byte and any trailing zero bytes.
                string s = System.Text.Encoding.ASCII.GetString(retData, 1, 50);

                Form1.Println("        " + s);
                // The 100 ms pause gives the dongle time before the next command is written.
                Thread.Sleep(100);

                return s;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// 切換主裝置端
        /// </summary>
        public string MasterMode() {
            Form1.Println("    AT+ROLE=C\r\n");
            // Needs CommandMode to have been sent first; AutoConnectToAngelWings keeps that order.
            byte[] data = ToHIDByte("AT+ROLE=C\r\n");
            deviceStream.Write(data, 0, data.Length);

            try {
                byte[] retData = new byte[65];
                deviceStream.Read(retData, 0, retData.Length);
                string s = System.Text.Encoding.ASCII.GetString(retData, 1, 50);

                Form1.Println("        " + s);
                Thread.Sleep(100);

                return s;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// 開始搜索
        /// </summary>
        /// <returns>ID</returns>
        string GetScanAGUIID(DeviceStream ds) {
            Form1.Println("    AT+SCAN=?\\r\\n");
            byte[] data = ToHIDByte("AT+SCAN=?\r\n");
            ds.Write(data, 0, data.Length);

            // Scan replies may span several reports, so each read waits up to 15 s, and a timeout
            // exception leaves this method to the caller.
            ds.ReadTimeout = 15000;
            string totalData = "";

            while(true) {
                byte[] retData = new byte[65];

                ds.Read(retData, 0, retData.Length);
                // The whole 65-byte report is decoded, including the report and length bytes, and
                // then appended, so a marker split across two reports is still found.
                string s = System.Text.Encoding.ASCII.GetString(retData);
                System.Console.WriteLine("SCAN ###        " + s);
                totalData += s;
                
                // "AGUI" is checked before "end", so a report holding both is taken as a found
                // device.
                if(totalData.IndexOf("AGUI") != -1) {
                    break;
                }
                else if(totalData.IndexOf("end") != -1) {
                    return null;
                }                
            }

            // Takes the one character two places before "AGUI". For example, in "x1,AGUI", "AGUI"
            // starts at index 5, so the character at index 3, "1", is returned.
            return totalData.Substring(totalData.IndexOf("AGUI") - 2, 1);
        }

        /// <summary>
        /// 連線 AngelWings V2.0
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="id"></param>
        /// <returns>回傳是否成功，有返回 CONNECTED 就是 true，其他 false</returns>
        bool Connect(DeviceStream ds, string id) {
            // Any failure, including the read timeout, returns false.
            try {
                Form1.Println("    AT+CONNECT=" + id + "\\r\\n");
                byte[] data = ToHIDByte("AT+CONNECT=" + id + "\r\n");
                ds.Write(data, 0, data.Length);

                //等待 15 秒
                ds.ReadTimeout = 15000;

                while(true) {
                    byte[] retData = new byte[65];

                    ds.Read(retData, 0, retData.Length);
                    string s = System.Text.Encoding.ASCII.GetString(retData);

                    Form1.Println("        " + s);
                    System.Console.WriteLine("### (AT+CONNECT 返回值) : " + s);
                    // "DISCONNECTED" must be tested first, because it also contains "CONNECTED"
                    // and would otherwise count as success.
                    if(s.IndexOf("DISCONNECTED") != -1) {
                        return false;
                    }
                    else if(s.IndexOf("CONNECTED") != -1) {
                        return true;
                    }
                }
            }
            catch {
                return false;
            }
        }        

        /// <summary>
        /// 進入資料模式 (預設)
        /// </summary>
        /// <returns></returns>
        public bool DataMode() {
            // Sent after a successful connect, so the dongle passes sensor data instead of command
            // replies.
            Form1.Println("    AT+EXITCMD\\r\\n");
            byte[] data = ToHIDByte("AT+EXITCMD\r\n");
            deviceStream.Write(data, 0, data.Length);

            try {
                byte[] retData = new byte[65];

                deviceStream.Read(retData, 0, retData.Length);
                string s = System.Text.Encoding.ASCII.GetString(retData, 1, 50);

                Form1.Println("        " + s);
                Thread.Sleep(100);

                // The reply text is only logged, so any reply that arrives counts as success.
                return true;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Writes the same six-byte frame ten times, 500 ms apart, so Start blocks for about five
        /// seconds.
        /// </summary>
        public void Start() {

            HidDeviceCheck();
            Form1.Println("    Start");
            for(int i = 0; i < 10; i++) {
                byte[] data = ToHIDByte(new byte[] {0x87, 0xAA, 0xAA, 0x06, 0xF1, 0xD2 });
                deviceStream.Write(data, 0, data.Length);

                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// 掃描並連線到 AngelWings V2.0
        /// </summary>
        /// <returns>成功回傳 True</returns>
        public bool ScanBluetoothAndConnect() {

            // A null id from the scan is still passed to Connect, and only Connect's reply decides
            // the result.
            HidDeviceCheck();

            string scanId = GetScanAGUIID(deviceStream);
            bool connectResult = Connect(deviceStream, scanId);
            return connectResult;
        }

        /// <summary>
        /// 檢查是否已經開始測量
        /// </summary>
        /// <returns>回傳是否開始</returns>
        private bool CheckStart() {

            // Decides whether frames are already streaming: if so, AutoConnectToAngelWings skips
            // the whole pairing sequence.
            HidDeviceCheck();

            byte[] data = new byte[32];
            // Each of the three reads may wait up to 1 s; a timeout returns false, which sends the
            // caller into pairing.
            deviceStream.ReadTimeout = 1000;

            List<byte> retData = new List<byte>();

            try {
                //read 3 次
                for(int i = 0; i < 3; i++) {
                    deviceStream.Read(data, 0, data.Length);
                    for(int j = 0; j < data.Length; j++) {
                        retData.Add(data[j]);
                    }
                }
            }
            catch {
                return false;
            }

            // Searches all 96 collected bytes, so a header split across two reads is still found;
            // the bound stops i + 2 from running past the end.
            for(int i = 0; i < retData.Count - 2; i++) {

                if(retData[i] == 0x55 && retData[i + 1] == 0xAA && retData[i + 2] == 0xAA) {
                    isStart = true;
                    // Also sets the server's connection flag, which the pairing path in
                    // AutoConnectToAngelWings never sets.
                    USBServer.isConnect = true;
                    Form1.Println("        IsStart() : 已連線");
                    return true;
                }
            }

            string s = "";
            for(int i = 0; i < retData.Count; i++) {
                s += (ByteArrayToHexString(retData[i]) + ",");
            }

            Form1.Println("    IsStart() : 未知錯誤 : " + s);
            // Reads that succeed but carry no header throw instead of returning false, so the
            // exception leaves AutoConnectToAngelWings without a retry.
            throw new Exception("IsStart() : 未知錯誤");
        }

        /// <summary>
        /// 自動連線到 AngelWings
        /// </summary>
        public void AutoConnectToAngelWings() {
            HidDeviceCheck();
            // The server keeps this driver across passes, so each session starts with the flag up
            // and a new queue; the last session's reader cleared the one and completed the other.
            isConnect = true;
            sensorData = new BlockingCollection<byte>();

            // Loops only while scanning or connecting fails; both branches return after Run ends,
            // so the caller decides whether to reconnect.
            while(true) {
                Form1.Println("    AutoConnectToAngelWings() : 檢查是否連線");
                if(CheckStart()) {
                    Form1.Println("        已連線");
                    // The reader thread must be running before Run, because Run blocks on the
                    // queue that only this thread fills.
                    Thread thread = new Thread(new ThreadStart(ReadThread));
                    thread.Start();
                    Run();
                    Form1.Println("    重新連線...");
                    return;
                }
                else {
                    // The return values are ignored, so a failed command step shows up only as a
                    // failed scan or connect.
                    CommandMode();
                    MasterMode();
                    if(ScanBluetoothAndConnect()) {
                        Form1.Println("        已連線");
                        // Order matters: data mode, then Start, then the reader. Data is only
                        // streamed after the exit-command and start frames.
                        DataMode();
                        Start();
                        Thread thread = new Thread(new ThreadStart(ReadThread));
                        thread.Start();
                        Run();
                        Form1.Println("    重新連線...");
                        return;

                    }
                }
                
            }
        }

        /// <summary>
        /// 讀取 USB 資料流
        /// </summary>
        void ReadThread() {
            // Three seconds without a report throws, which ends the loop and clears isConnect.
            deviceStream.ReadTimeout = 3000;
            byte[] data = new byte[33];
            
            try {
                while(true) {
                    deviceStream.Read(data, 0, data.Length);
                    // Byte 1 of each report is the payload length and the payload starts at byte
                    // 2. A length above 31 would index past the 33-byte buffer and end the thread
                    // through the catch.
                    byte len = data[1];
                    for(int i = 0; i < len; i++) {
                        sensorData.Add(data[i + 2]);
                    }
                }
            }
            catch {
                isConnect = false;
                // Ends a Take that Run is blocked in, so Run returns too.
                sensorData.CompleteAdding();
            }
            

            Form1.Println("        斷開連接");
        }

        /// <summary>
        /// 運行
        /// </summary>
        void Run() {
            //電量
            KalmanFilter kf = new KalmanFilter(0.00001f, 0.01f);
            try {
                deviceStream.ReadTimeout = 3000;
                // Each pass takes one byte and drops it unless it starts the 0x55 0xAA 0xAA
                // header, so the decoder resynchronises after lost bytes.
                while(isConnect) {
                    Thread.Sleep(1);
                    
                    byte packStart1;
                    if((packStart1 = sensorData.Take()) != 0x55) {
                        continue;
                    }
                    else {
                        byte packStart2;
                        if((packStart2 = sensorData.Take()) != 0xAA) {
                            continue;
                        }
                        else {
                            byte packStart3;
                            if((packStart3 = sensorData.Take()) != 0xAA) {
                                continue;
                            }
                            else {
                                // Only 48 bytes are filled; the rest of the 64-byte buffer stays
                                // zero.
                                byte[] data = new byte[64];
                                data[0] = packStart1;
                                data[1] = packStart2;
                                data[2] = packStart3;
                                for(int i = 3; i < 48; i++) {
                                    data[i] = sensorData.Take();
                                }

                                int index = 0;

                                //有效長度
                                byte nowLen = data[index + 3];

                                // Rejects a zero length, which would make nowLen - 1 index before
                                // the frame, and lengths over 62.
                                if(nowLen > data.Length - 2 || nowLen == 0) {
                                    Thread.Sleep(1);
                                    continue;
                                }

                                //校驗碼
                                byte checkCode = 0;

                                //真正的校驗碼
                                byte nowCheckCode = data[index + nowLen - 1];

                                //計算校驗碼
                                for(int i = 0; i < nowLen - 1; i++) {
                                    checkCode += data[index + i];
                                }

                                // A frame whose byte sum differs from its last byte is dropped.
                                if(checkCode != nowCheckCode) {
                                    continue;
                                }

                                //獲取產品代號
                                USBServer.productL = data[index + 4];
                                USBServer.productS = data[index + 5];

                                //版本
                                USBServer.versionL = data[index + 6];
                                USBServer.versionS = data[index + 7];

                                //編號
                                USBServer.serialNumber = (data[index + 8] << 24) | (data[index + 9] << 16) | (data[index + 10] << 8) | data[index + 11];
                                // From here offsets are relative to 8, so the acceleration reads
                                // data[12..17] and the button reads data[46].
                                index += 8;

                                //加速度
                                Int16 accX16 = (Int16)((data[index + 4] << 8) | data[index + 5]);
                                Int16 accY16 = (Int16)((data[index + 6] << 8) | data[index + 7]);
                                Int16 accZ16 = (Int16)((data[index + 8] << 8) | data[index + 9]);

                                USBServer.accX = accX16 / 16384.0f;
                                USBServer.accY = accY16 / 16384.0f;
                                USBServer.accZ = accZ16 / 16384.0f;

                                //温度
                                Int16 tempC16 = (Int16)((data[index + 10] << 8) | data[index + 11]);
                                // Truncated to one decimal: raw 3400 gives 16.53 + 10 = 26.53,
                                // then 265.3 becomes 265, giving 26.5.
                                USBServer.tempC = (int)((16.53f + tempC16 / 340.0f) * 10) / 10.0f;

                                //陀螺仪
                                Int16 gyroX16 = (Int16)((data[index + 12] << 8) | data[index + 13]);
                                Int16 gyroY16 = (Int16)((data[index + 14] << 8) | data[index + 15]);
                                Int16 gyroZ16 = (Int16)((data[index + 16] << 8) | data[index + 17]);

                                // The same signed big-endian form as acceleration, scaled so that
                                // 2048 raw becomes 1.0.
                                USBServer.gyroX = gyroX16 / 2048.0f;
                                USBServer.gyroY = gyroY16 / 2048.0f;
                                USBServer.gyroZ = gyroZ16 / 2048.0f;

                                //磁感應
                                Int16 magx = (Int16)((data[index + 19] << 8) | data[index + 18]);
                                Int16 magy = (Int16)((data[index + 21] << 8) | data[index + 20]);
                                Int16 magz = (Int16)((data[index + 23] << 8) | data[index + 22]);

                                USBServer.magX = magx * 0.15f;
                                USBServer.magY = magy * 0.15f;
                                USBServer.magZ = magz * 0.15f;

                                //FSR 感測器
                                USBServer.force1 = 1 - data[index + 26] / 255.0f;
                                USBServer.force2 = 1 - data[index + 27] / 255.0f;
                                USBServer.force3 = 1 - data[index + 28] / 255.0f;
                                USBServer.force4 = 1 - data[index + 29] / 255.0f;
                                USBServer.force5 = 1 - data[index + 30] / 255.0f;
                                USBServer.force6 = 1 - data[index + 31] / 255.0f;

                                //電池電壓
                                USBServer.voltage = kf.Filter((int)((data[index + 32] / 255.0f * 2.10f * 100)) / 100.0f);

                                //電池百分比
                                USBServer.voltagePercent = (int)(((USBServer.voltage > 0.8 ? (USBServer.voltage > 1.5 ? 1.5 : USBServer.voltage) : 0.8) - 0.8) / (1.5 - 0.8) * 100);

                                //按鈕
                                USBServer.button = (data[index + 38] == 1);

                                //整理 JSON
                                JSONObject mainJSON = new JSONObject();

                                JSONObject deviceListJSON = new JSONObject();

                                JSONObject deviceJSON = new JSONObject();
                                deviceJSON.AddField("serialNumber", USBServer.serialNumber);
                                deviceJSON.AddField("mode", USBServer.mode);
                                deviceJSON.AddField("acc_x", USBServer.accX);
                                deviceJSON.AddField("acc_y", USBServer.accY);
                                deviceJSON.AddField("acc_z", USBServer.accZ);
                                deviceJSON.AddField("gyro_x", USBServer.gyroX);
                                deviceJSON.AddField("gyro_y", USBServer.gyroY);
                                deviceJSON.AddField("gyro_z", USBServer.gyroZ);
                                deviceJSON.AddField("temperature", USBServer.tempC);
                                deviceJSON.AddField("force_1", USBServer.force1);
                                deviceJSON.AddField("force_2", USBServer.force2);
                                deviceJSON.AddField("force_3", USBServer.force3);
                                deviceJSON.AddField("force_4", USBServer.force4);
                                deviceJSON.AddField("force_5", USBServer.force5);
                                deviceJSON.AddField("force_6", USBServer.force6);
                                deviceJSON.AddField("button", USBServer.button);
                                deviceJSON.AddField("voltage", USBServer.voltage);
                                deviceJSON.AddField("battery_percent", USBServer.voltagePercent);

                                deviceListJSON.Add(deviceJSON);

                                mainJSON.AddField("device_list", deviceListJSON);
                                mainJSON.AddField("function", "get_packets");

                                //USBServer
                                USBServer.usbJSON = mainJSON.ToString();
                            }
                        }
                    }
                }
            }
            catch {
                // Also reached when a blocking Take or any decode step throws; the method then
                // returns to AutoConnectToAngelWings.
                Form1.Println("    超時退出循環");
            }
        }

        /// <summary>
        /// 0x12 -> "12"
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string ByteArrayToHexString(byte data) {
            // Always two digits, e.g. 0x0A gives "0A".
            return data.ToString("X2").ToUpper();
        }

        /// <summary>
        /// 轉換為 USB 所需格式
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        static byte[] ToHIDByte(string s) {
            // Report layout: byte 0 stays zero, byte 1 holds the payload length, and the payload
            // starts at byte 2. For example, "+++CMD" becomes an 8-byte array {0, 6,
            // '+','+','+','C','M','D'}.
            byte[] data = System.Text.Encoding.ASCII.GetBytes(s);

            byte[] ret = new byte[data.Length + 2];
            for(int i = 0; i < data.Length; i++) {
                ret[i + 2] = data[i];
            }
            // The length is cast to a byte, so it only holds payloads of up to 255 bytes.
            ret[1] = (byte)(data.Length);
            return ret;
        }

        /// <summary>
        /// 轉換為 USB 所需格式
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        static byte[] ToHIDByte(byte[] b) {
            // Uses the same zero, length, payload layout as the string overload, for raw binary
            // frames.
            byte[] ret = new byte[b.Length + 2];
            for(int i = 0; i < b.Length; i++) {
                ret[i + 2] = b[i];
            }
            ret[1] = (byte)(b.Length);
            return ret;
        }

        /// <summary>
        /// 檢查 HID 裝置是否為 Null
        /// </summary>
        void HidDeviceCheck() {
            // Guards the public entry points, so a missing SetHidDevice call fails with a clear
            // message instead of a null dereference deeper in.
            if(hidDevice == null) {
                throw new Exception("HidDevice 為 Null，請先使用 USBDriver_AngelWingsV1.SetHidDevice() 方法");
            }
        }
    }
}
