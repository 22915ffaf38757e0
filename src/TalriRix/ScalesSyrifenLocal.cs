/*
 * Drives a weighing scale over a serial port or a TCP socket using a framed binary protocol, and
 * keeps the last values the scale reported in public fields. Callers first run OpenConnection,
 * which picks the transport from the connection string. Each Read or Write method then builds one
 * frame with CodeData and sends it through SendDataLocalMain. Unless no answer is awaited, one
 * read of the reply goes to DecodeData. DecodeData checks header, length and CRC16, then
 * dispatches on the reply command, filling the parameter objects and setting ErrorCode, which
 * becomes the call's result. Some parsing depends on earlier replies: the info reply sets
 * P100Version, which decides the layout of a later system-info reply.
 */
using System;
using System.Net.Sockets;
using System.IO.Ports;
using System.Globalization;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using NpgsqlTypes;
using Npgsql;
using System.Net;
using System.Net.NetworkInformation;

namespace TalriRix
{
    public class ScalesSyrifenLocal : IDisposable
    {
        /// <summary>
        /// Command bytes sent to the scale as byte 5 of a request frame; the device answers with
        /// one of the reply codes further down, which DecodeData matches.
        /// </summary>
        private const byte CMD_GET_NAME = 32;
        private const byte CMD_SET_SCALE_NAME = 34;
        private const byte CMD_GET_SYRIFEN = 35;       
        private const byte CMD_SET_ETHERNET = 57;
        private const byte CMD_GET_ETHERNET = 45;
        private const byte CMD_TCP_GET_WIFI_SSIDS = 43;
        private const byte CMD_SET_ZERO = 114;
        private const byte CMD_GET_BASE_PARAM = 117;
        private const byte CMD_GET_WIFI_SSID = 58;
        private const byte CMD_GET_WIFI_IP = 51;
        private const byte CMD_SET_WIFI_IP = 49;
        private const byte CMD_GET_LEVEL = 107;
        private const byte CMD_SET_WIFI_SSID = 60;
        private const byte CMD_SET_CALIBRATE = 100;
        private const byte CMD_SET_ENTR_CALIBRATE = 99;
        private const byte CMD_SET_CALIBRATE_ANGLE = 104;

        private const byte CMD_GET_INFO = 0x00;
        private const byte CMD_SET_TARE = 0xA3;
        private const byte CMD_TCP_GET_TARE = 161;
        private const byte CMD_TCP_GET_WEIGHT = 160;
        private const byte CMD_TCP_GET_SERIAL = 0x90;
        private const byte CMD_TCP_SET_WORK_MODE = 0x91;
        private const byte CMD_GET_SCALE_INFO = 41;
        private const byte CMD_GET_SCALE_IDS = 37;
        private const byte CMD_TCP_SET_RS232 = 44;
        private const byte CMD_TCP_GET_RS232 = 47;
        private const byte CMD_USB_SET_SCALE_INFO = 50;
        private const byte CMD_TCP_SET_STATE = 53;
        private const byte CMD_GET_STATE = 54;
        private const byte CMD_SET_DIAP = 0x60;
        private const byte CMD_UPLOAD = 56;
        private const byte CMD_GET_ANGLE = 105;

        /// <summary>
        /// Reply command codes recognised in DecodeData's switch; a reply carrying any other code
        /// sets ErrorCode to 71.
        /// </summary>
        private const byte CMD_ACK_SYRIFEN = 36;
        private const byte CMD_ACK_NAME = 33;
        private const byte CMD_ACK_GET_ETHERNET = 46;
        private const byte CMD_ACK_WIFI_IP = 52;
        private const byte CMD_ACK_WIFI_SSID = 59;
        private const byte CMD_ACK_BASE_PARAM = 118;
        private const byte CMD_ACK_LEVEL = 108;
        /// <summary>
        /// Reply whose payload sets P100Version and the interface numbers in mConnection.
        /// </summary>
        private const byte CMD_ASK_INFO = 0x01;
        private const byte CMD_TCP_ACK_SERIAL = 0x50;
        private const byte CMD_TCP_ACK_WORK_MODE = 0x51;
        private const byte CMD_TCP_ACK_TARE = 17;
        private const byte CMD_TCP_ACK_SET_TARE = 18;
        private const byte CMD_TCP_NACK_TARE = 21;
        private const byte CMD_TCP_ACK_WEIGHT = 16;
        private const byte CMD_TCP_NACK_WEIGHT = 20;
        private const byte CMD_ACK_GET_STATE = 55;
        private const byte CMD_TCP_ACK_GET_RS232 = 48;
        private const byte CMD_ACK_SCALE_INFO = 42;
        private const byte CMD_ACK_SCALE_IDS = 0x26;
        private const byte CMD_ACK_ANGL = 106;
        private const byte CMD_ACK_CALIBRATE_ANGLE = 109;

        /// <summary>
        /// A CMD_TCP_ERROR reply carries an error byte at position 6 that DecodeData turns into
        /// ErrorCode 100 plus that byte; CMD_TCP_NACK maps to 32.
        /// </summary>
        private const byte CMD_TCP_ERROR = 40;
        private const byte CMD_TCP_ACK_SET = 39;
        private const byte CMD_TCP_NACK = 0xF0;

        public class UdpState //состояние для I/O операции UDP
        {
            public System.Net.IPEndPoint e;
            public System.Net.Sockets.UdpClient u;
            public UdpState() { }
        }
        /// <summary>
        /// Holds the connection string and baud rate read by OpenConnection; DecodeData also stores
        /// the reported protocol version and interface numbers here.
        /// </summary>
        public Scale_Connection mConnection = new Scale_Connection();
        /// <summary>
        /// These objects are overwritten by DecodeData from replies, so they hold the last reported
        /// values, and for the Write methods they also hold the values to send.
        /// </summary>
        public Scale_Main ScaleMain_Par = new Scale_Main();
        public Weight_Main Weight_Par = new Weight_Main();
        public Scale_Status ScaleStatus = new Scale_Status();
        public EthernetParam ETH_Par = new EthernetParam();
        public WifiParam WiFi_Par = new WifiParam();
        public List<Dev_info> Scale_IDs = new List<Dev_info>();
        public Metrologic Metrologic_Par = new Metrologic();
        public Real_DLC_Data RealDLCData = new Real_DLC_Data();
        /// <summary>
        /// Level_4D holds the 16-bit value from the last level reply; RS232Protokol is both filled
        /// from a reply and sent by WriteRS232Settings, which accepts only 0 to 2.
        /// </summary>
        public int Level_4D = 0;
        public int RS232Protokol = 0;
        public string[] SSIDs;
        /// <summary>
        /// Filled from the CMD_TCP_ACK_SET reply as little-endian 32-bit values.
        /// </summary>
        public int AddrStart = 0;
        public int AddrLen = 0;        
        /// <summary>
        /// Last result code: 0 for success, above 100 for device-reported errors, 21, 32 or 71 for
        /// negative or unknown replies; frame format errors leave it unchanged.
        /// </summary>
        public int ErrorCode = 0;
        /// <summary>
        /// Stays -1 until a CMD_ACK_CALIBRATE_ANGLE reply delivers its one-byte value.
        /// </summary>
        public int LastCalibrateAngle = -1;
        /// <summary>
        /// Which of these two is non-null decides the transport in SendDataLocalMain: an existing
        /// serial port wins, otherwise the TCP client and its stream are used.
        /// </summary>
        private SerialPort mSerialPort = null;
        private System.Net.Sockets.TcpClient mTCP_Port = null;
        /// <summary>
        /// Set only after the TCP connect completes in OpenConnection; every TCP write and read
        /// goes through it.
        /// </summary>
        private NetworkStream stream;
        private bool InDataReady = true;
        private Byte[] IPReceiveBuffer = new Byte[2048];
        private UdpClient udp = null;

        public int SearchInterface = 0;
        public int SearchCount = 0;
        public class ScalesUdpList
        {
            public string SN;
            public string IP;
            public int _Interface;
            public ScalesUdpList() { }
        }
        public List<ScalesUdpList> mScalesUdpList = new List<ScalesUdpList>();
        public string SearchList = "";

        public ScalesSyrifenLocal()
        {
            // Registers the code-page provider so that Encoding.GetEncoding can supply
            // windows-1251, which is used for names and text replies.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="_sConnection">Строка подключения</param>
        public ScalesSyrifenLocal(string _sConnection)
        {
            mConnection.Connection = _sConnection;
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="_sConnection">Строка подключения</param>
        /// <param name="_baude">Скорость порта</param>
        public ScalesSyrifenLocal(string _sConnection, int _baude)
        {
            mConnection.Connection = _sConnection;
            mConnection.ComBoude = _baude;
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }

        public void Dispose()
        {
            // Closes whichever transport is open; the return code is ignored here.
            CloseConnection();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Очистить настройки
        /// </summary>
        public void Reset()
        {
            // Calls Reset on the weight, metrology and sensor data objects; connection, network
            // and identity fields are not touched here.
            Weight_Par.Reset();
            Metrologic_Par.Reset();
            RealDLCData.Reset();
        }

        /// <summary>
        /// Закрыть соединение
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int CloseConnection()
        {
            // A null serial port throws and a closed one is skipped, so control falls through to
            // the TCP client. Exceptions from null objects are swallowed, so 1 means neither
            // transport could be closed.
            try
            {
                if (mSerialPort.IsOpen)
                {
                    mSerialPort.Close();
                    return 0;
                }
            }
            catch { }
            try
            {
                mTCP_Port.Close();
                return 0;
            }
            catch { }
            return 1;
        }

        /// <summary>
        /// Открыть соединение
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int OpenConnection()
        {
            // Returns 2 without reconnecting when either transport is already open; a transport
            // never created throws, and the empty catch moves on.
            try
            {
                if (mSerialPort.IsOpen)
                    return 2;
            }
            catch {
            }
            try
            {
                if (mTCP_Port.Connected)
                    return 2;
            }
            catch { }
            // A string starting with COM in any case, or containing TTY, selects a serial port;
            // anything else is treated as ip:port.
            if (mConnection.Connection.ToUpper().IndexOf("COM") == 0 || mConnection.Connection.ToUpper().Contains("TTY"))
            {
                // Parity follows the baud rate: 4800 uses even parity, 19200 space parity, and any
                // other rate no parity; the remaining SerialPort settings keep their library
                // defaults.
                switch (mConnection.ComBoude)
                {
                    case 4800:
                        mSerialPort = new SerialPort(mConnection.Connection, 4800, Parity.Even);
                        break;
                    case 19200:
                        mSerialPort = new SerialPort(mConnection.Connection, 19200, Parity.Space);
                        break;
                    default:
                        mSerialPort = new SerialPort(mConnection.Connection, mConnection.ComBoude, Parity.None);
                        break;
                }
                try
                {
                    // Any failure to open, such as a missing or busy port, is reported as 1.
                    mSerialPort.Open();
                }
                catch
                {
                    return 1;
                }
                return 0;
            }
            else
            {
                string[] t1 = mConnection.Connection.Split(':');
                if (t1.Length != 2)
                    return 1;
                System.Net.IPAddress mip = null;
                if (!System.Net.IPAddress.TryParse(t1[0], out mip))
                    return 1;
                int mport = 0;
                if (!int.TryParse(t1[1], out mport))
                    return 1;
                // A new client is created on every TCP open; the 800 ms timeouts bound each
                // blocking write and read, and NoDelay sends small frames at once.
                mTCP_Port = new TcpClient();
                mTCP_Port.ReceiveTimeout = 800;
                mTCP_Port.SendTimeout = 800;
                mTCP_Port.NoDelay = true;
                // The connect runs asynchronously and is polled 20 times at 50 ms, so about one
                // second is allowed before 1 is returned.
                mTCP_Port.BeginConnect(mip, mport, null, null);
                for (int i = 0; i < 20; i++)
                {
                    if (mTCP_Port.Connected)
                    {
                        stream = mTCP_Port.GetStream();                                                      
                        return 0;                        
                    }
                    Thread.Sleep(50);
                }
                return 1;
            }
        }

        /// <summary>
        /// Проверка соединения
        /// </summary>
        /// <returns>true - соединение есть</returns>
        public bool IsConnected()
        {
            // Reports only the state of the transport that the connection string selects; a port
            // or client never created counts as not connected.
            if (mConnection.Connection.IndexOf("COM") == 0 || mConnection.Connection.ToUpper().Contains("TTY"))
            {
                try
                {
                    if (mSerialPort.IsOpen)
                        return true;
                }
                catch { }
            }
            else
            {
                try
                {
                    if (mTCP_Port.Connected)
                        return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Default wait of 30, which like any nonzero value makes the call read a reply.
        /// </summary>
        private int SendDataLocal(Byte[] mdata)
        {
            return SendDataLocalMain(mdata, 30);
        }
        private int SendDataLocal(Byte[] mdata, int _wait)
        {
            return SendDataLocalMain(mdata, _wait);
        }
        /// <summary>
        /// Sends one frame and, unless _wait is 0, tries to read one reply after a fixed 50 ms
        /// pause. Any nonzero _wait behaves the same. It writes to the serial port, or to the TCP
        /// stream when the connection is ip:port. If anything goes wrong it returns 1.
        /// </summary>
        private int SendDataLocalMain(Byte[] mdata, int _wait)
        {
            // One reply is received into this 500-byte buffer; RecLen starts at zero, so the
            // single read fills it from the start.
            Byte[] bdata_read = new Byte[500];
            int clen = 0;
            int RecLen = 0;
            try
            {
                // With neither a serial port nor a TCP client, the Connected access throws and the
                // catch returns 1.
                if (mSerialPort != null ? mSerialPort.IsOpen : mTCP_Port.Connected)
                {
                    if (mSerialPort != null)
                    {
                        mSerialPort.WriteTimeout = 200; 
                        mSerialPort.Write(mdata, 0, mdata.Length);
                    }
                    else stream.Write(mdata, 0, mdata.Length);
                    // The fixed pause is the only time the device gets to answer before the single
                    // read; a reply still incomplete by then fails DecodeData's length check, and
                    // the call returns 1.
                    Thread.Sleep(50);
                    if (_wait == 0)
                        return 0;

                    // Fewer than 8 buffered bytes, the size of the shortest frame, count as no
                    // reply, and the call returns 1.
                    if ((mSerialPort != null ? mSerialPort.BytesToRead : mTCP_Port.Available) >= 8)
                    {
                        clen = mSerialPort != null ? mSerialPort.Read(bdata_read, RecLen, 500 - RecLen) : stream.Read(bdata_read, RecLen, 500 - RecLen);
                        RecLen += clen;
                        // DecodeData results are mapped: 0 is success and above 100 is a device
                        // error passed through. Everything else becomes 1: format errors 8 to 11,
                        // NACK codes 21 and 32, unknown reply 71, or exactly 100.
                        int t1 = DecodeData(bdata_read, RecLen);
                        if (t1 == 0)
                        {
                            ErrorCode = 0;
                            return 0;
                        }
                        else if (t1 > 100)
                        {
                            ErrorCode = t1;
                            return t1;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Exceptions, including write or read timeouts, end in 1 for both transports.
                if (mConnection.Connection.IndexOf("COM") == 0 || mConnection.Connection.ToUpper().Contains("TTY"))
                {
                    return 1;
                }
            }
            return 1;
        }

        public int ResetDevice()
        {
            // Sends CMD_UPLOAD with payload 4 without waiting for an answer, then closes the link,
            // so OpenConnection is needed again afterwards.
            Byte[] t2 = new byte[1];
            t2[0] = 4;
            SendDataNoAnsver(CMD_UPLOAD, t2);
            CloseConnection();
            return 0;
        }
#region Коды команд


        /// <summary>
        /// Used when no reply is read: a wait of 0 makes SendDataLocalMain return right after the
        /// write and pause.
        /// </summary>
        private int SendDataNoAnsver(byte command, byte[] data)
        {
            Byte[] bData_out;
            if (CodeData(command, data, out bData_out) <= 0)
                return 100;
            return SendDataLocal(bData_out, 0);
        }
        /// <summary>
        /// The CodeData overloads here always return a positive length, so the 100 result is only a
        /// guard; the whole frame array is what gets sent.
        /// </summary>
        private int SendData(byte command, byte[] data)
        {
            Byte[] bData_out;
            if (CodeData(command, data, out bData_out) <= 0)
                return 100;
            return SendDataLocal(bData_out);
        }
        private int SendData(byte command, byte[] data, int _wait)
        {
            Byte[] bData_out;
            if (CodeData(command, data, out bData_out) <= 0)
                return 100;
            return SendDataLocal(bData_out, _wait);
        }


        /// <summary>
        /// Request without payload, built as the 8-byte frame of the short CodeData overload.
        /// </summary>
        private int SendData(byte command)
        {
            Byte[] bData_out;
            if (CodeData(command, out bData_out) <= 0)
                return 100;
            return SendDataLocal(bData_out);
        }

        private int SendData(byte command, int _wait)
        {
            Byte[] bData_out;
            if (CodeData(command, out bData_out) <= 0)
                return 100;
            return SendDataLocal(bData_out, _wait);
        }

        /// <summary>
        /// Чтение SSID беспроводных сетей
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int ReadScaleSSIDs()
        {
            return SendData(CMD_TCP_GET_WIFI_SSIDS);
        }

        /// <summary>
        /// Чтение уровня 4Д
        /// </summary>
        /// <param name="isDataRead">true - чтение данных, false - начать калибровку</param>
        /// <returns>0 - ОК</returns>
        public int Read4DLevel(bool isDataRead)
        {
            // true maps to payload 0 (read the level) and false to 1 (start calibration).
            Byte DataRead = (Byte)(isDataRead ? 0 : 1);
            byte[] data2 = { DataRead };
            return SendData(CMD_GET_LEVEL, data2);
        }

        /// <summary>
        /// Чтение уровня 4Д
        /// </summary>
        /// <param name="DataRead">0 - чтение данных, 1 - начать калибровку</param>
        /// <returns>0 - ОК</returns>
        public int Read4DLevel(byte DataRead)
        {
            Byte[] data2 = { DataRead };
            return SendData(CMD_GET_LEVEL, data2);
        }

        /// <summary>
        /// Чтение веса
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int ReadWeight()  //0xA0 Weight
        {
            return SendData(CMD_TCP_GET_WEIGHT);
        }

        /// <summary>
        /// Чтение массы
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int ReadSyrifen()
        {
            return SendData(CMD_GET_SYRIFEN);
        }

        /// <summary>
        /// Чтение сетевых настроек
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int ReadEthernetSettings()
        {
            return SendData(CMD_GET_ETHERNET);
        }

        /// <summary>
        /// Чтение SSID беспроводной сети
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int ReadWifiSSID()
        {
            return SendData(CMD_GET_WIFI_SSID);
        }

        /// <summary>
        /// Чтение IP беспроводной сети
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int ReadWifiIP()
        {
            return SendData(CMD_GET_WIFI_IP);
        }

        /// <summary>
        /// Прочитать состояние весов
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int ReadScaleState()
        {
            return SendData(CMD_GET_STATE);
        }

        /// <summary>
        /// Чтение настроек последовательного порта
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int ReadRS232Settings()
        {
            return SendData(CMD_TCP_GET_RS232);
        }

        /// <summary>
        /// Чтение информации об устройстве
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int ReadScaleInfo()
        {
            // If the device answers with CMD_ASK_INFO, the reply sets P100Version, which decides
            // how a later CMD_ACK_SCALE_INFO reply is parsed.
            return SendData(CMD_GET_INFO);
        }

        /// <summary>
        /// Чтение серийного номера
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int ReadSerial()
        {
            return SendData(CMD_TCP_GET_SERIAL);
        }

        /// <summary>
        /// Чтение имени устройства
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int ReadScaleParameters()
        {
            return SendData(CMD_GET_NAME);
        }

        /// <summary>
        /// Чтение системной информации
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int ReadScaleSystemInfo()
        {
            return SendData(CMD_GET_SCALE_INFO);
        }

        /// <summary>
        /// Чтение значения тары
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int ReadTare()
        {
            return SendData(CMD_TCP_GET_TARE);
        }

        /// <summary>
        /// Чтение информации о диапазоне взвешивания
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int ReadBaseParameters()
        {
            return SendData(CMD_GET_BASE_PARAM);
        }

        /// <summary>
        /// Чтение серийных номеров
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int ReadSerialIDs()
        {
            return SendData(CMD_GET_SCALE_IDS);
        }

        /// <summary>
        /// Фиксация угла наклона площадки
        /// </summary>
        /// <param name="_angle">1 - фиксация</param>
        /// <returns>0 - ОК</returns>
        public int ReadAngle(byte _angle)
        {
            byte[] data_j=new byte[1];
            data_j[0] = _angle;
            return SendData(CMD_GET_ANGLE, data_j);
        }

        /// <summary>
        /// Запись настроек последовательного порта
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int WriteRS232Settings()
        {
            // Only protocols 0 to 2 are sent; any other value returns 12 before anything goes out.
            // The payload is six bytes: the protocol followed by five zero bytes.
            if (RS232Protokol < 0 || RS232Protokol > 2)
                return 12;
            Byte[] data = new byte[6];
            data[0] = (Byte)RS232Protokol;
            for (int i = 1; i < 6; i++)
                data[i] = 0;
            return SendData(CMD_TCP_SET_RS232, data);
        }

        /// <summary>
        /// Запись настроек Ethernet
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int WriteEthernetSettings()
        {
            // Each address must parse as an IP and also split into exactly four decimal octets,
            // and the port must be nonzero; any failure returns 12 without sending.
            System.Net.IPAddress mip = null;
            int ip_pos = 0;
            if (!System.Net.IPAddress.TryParse(ETH_Par.Ethernet_IP, out mip))
                return 12;
            if (!System.Net.IPAddress.TryParse(ETH_Par.Ethernet_Mask, out mip))
                return 12;
            if (!System.Net.IPAddress.TryParse(ETH_Par.Ethernet_Gate, out mip))
                return 12;
            if (ETH_Par.Ethernet_Port == 0)
                return 12;
            Byte[] data = new byte[14];
            Byte bt;
            int bother;
            string[] ttip = ETH_Par.Ethernet_IP.Split('.');
            if (ttip.Length != 4)
                return 12;
            for(bother=3; bother>=0; bother--)
            {
                if(!byte.TryParse(ttip[bother],out bt))                
                    return 12;                
                data[ip_pos++] = bt;
            }
            ttip = ETH_Par.Ethernet_Mask.Split('.');
            if (ttip.Length != 4)
                return 12;
            for(bother=3; bother>=0; bother--)
            {
                if(!byte.TryParse(ttip[bother],out bt))                
                    return 12;                
                data[ip_pos++] = bt;
            }
            ttip = ETH_Par.Ethernet_Gate.Split('.');
            if (ttip.Length != 4)
                return 12;
            for(bother=3; bother>=0; bother--)
            {
                if(!byte.TryParse(ttip[bother],out bt))                
                    return 12;                
                data[ip_pos++] = bt;
            }
            // The port goes out little-endian in the last two of the 14 bytes, so 5001 (0x1389)
            // becomes 0x89, 0x13; bits above 16 are dropped.
            data[ip_pos++] = (Byte)ETH_Par.Ethernet_Port;
            data[ip_pos++] = (Byte)(ETH_Par.Ethernet_Port >> 8);
            return SendData(CMD_SET_ETHERNET, data);
        }

        /// <summary>
        /// Записть имени устройства
        /// </summary>
        /// <param name="_name">Имя устройства</param>
        /// <returns>0 - ОК</returns>
        public int WriteScaleName(string _name)
        {
            // The name is encoded as windows-1251 and ended with CR LF; the 200-byte scratch
            // buffer holds at most 198 name bytes, and a longer name throws
            // IndexOutOfRangeException.
            byte[] bbdata = new byte[200];
            int i_ostr = 0;
            int bother;

            byte[] bName = Encoding.GetEncoding("windows-1251").GetBytes(_name);
            for (bother = 0; bother < bName.Length; bother++)
                bbdata[i_ostr++] = (byte)bName[bother];
            bbdata[i_ostr++] = 0x0D;
            bbdata[i_ostr++] = 0x0A;

            // Copies only the used bytes, so the payload length equals the encoded name length
            // plus 2.
            Byte[] data2 = new byte[i_ostr];
            for (bother = 0; bother < i_ostr; bother++)
                data2[bother] = (byte)bbdata[bother];
            return SendData(CMD_SET_SCALE_NAME, data2);
        }

        /// <summary>
        /// Записть состояния весов
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int WriteScaleState()
        {
            // Payload: state byte, key byte, then two zero bytes; both values are cut to their low
            // byte.
            Byte[] data = new byte[4];
            data[0] = (Byte)ScaleStatus.ScaleState;
            data[1] = (Byte)ScaleStatus.Keys;
            data[2] = 0;
            data[3] = 0;
            return SendData(CMD_TCP_SET_STATE, data);
        }

        public int Write4DCalibrateAngle()
        {
            // No payload; 0x50 only makes the call wait for a reply, as any nonzero value does.
            return SendData(CMD_SET_CALIBRATE_ANGLE, 0x50);
        }

        public int WriteCalibrate(int CalValue)
        {
            // The value goes out as four little-endian bytes, so 1000 (0x3E8) becomes E8 03 00 00.
            // The mixed casts yield the same bits, so negative values are sent in two's
            // complement.
            Byte[] data2 = new byte[4];
            data2[0] = (Byte)(CalValue);
            data2[1] = (Byte)((uint)CalValue >> 8);
            data2[2] = (Byte)((int)CalValue >> 16);
            data2[3] = (Byte)((int)CalValue >> 24);
            return SendData(CMD_SET_CALIBRATE, data2, 0x50);
        }

        public int EnterCalibrate(int CalValue)
        {
            // Same four-byte little-endian layout as WriteCalibrate, sent with the default wait.
            Byte[] data2 = new byte[4];
            data2[0] = (Byte)(CalValue);
            data2[1] = (Byte)((uint)CalValue >> 8);
            data2[2] = (Byte)((int)CalValue >> 16);
            data2[3] = (Byte)((int)CalValue >> 24);
            return SendData(CMD_SET_ENTR_CALIBRATE, data2);
        }
        /// <summary>
        /// Записть системной информации
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int WriteSystemInfo()
        {
            UInt64 tSerNum;
            UInt64 tMac;
            UInt64 tWiFi;
            UInt32 tSerID;
            UInt32 tDate;
            DateTime dt;
            Byte[] data = new byte[21];
            // Required lengths are 10 hex digits for the serial, 10 characters for the date and 12
            // hex digits per MAC. An empty string passes these checks but is rejected by the
            // parses below, so every field must be filled and SerialID must be nonzero.
            if (ScaleMain_Par.SerialNumber.Length != 10 && ScaleMain_Par.SerialNumber.Length != 0)
                return 12;
            if (ScaleMain_Par.ProductionDate.Length != 10 && ScaleMain_Par.ProductionDate.Length != 0)
                return 12;
            if (ETH_Par.Ethernet_MAC.Length != 12 && ETH_Par.Ethernet_MAC.Length != 0)
                return 12;
            if (WiFi_Par.WiFi_MAC.Length != 12 && WiFi_Par.WiFi_MAC.Length != 0)
                return 12;
            if (ScaleMain_Par.SerialID == 0)
                return 12;
            if (!UInt64.TryParse(ScaleMain_Par.SerialNumber, NumberStyles.HexNumber, null, out tSerNum))
                return 12;
            if (!UInt64.TryParse(ETH_Par.Ethernet_MAC, NumberStyles.HexNumber, null, out tMac))
                return 12;
            if (!UInt64.TryParse(WiFi_Par.WiFi_MAC, NumberStyles.HexNumber, null, out tWiFi))
                return 12;
            // DateTime.TryParse follows the current culture, so a date such as "25.03.2024" is
            // accepted only where that culture reads the day first.
            if (!DateTime.TryParse(ScaleMain_Par.ProductionDate, out dt))
                return 12;
            int ipos = 0;
            // The 40-bit serial is written big-endian: each pass takes bits 32 to 39, then shifts
            // left, so "0102030405" becomes 01 02 03 04 05 at positions 0 to 4.
            for (int j = 0; j < 5; j++)
            {
                data[ipos] = (Byte)(tSerNum >> (32));
                tSerNum <<= 8;
                ipos++;
            }
            // SerialID follows as four little-endian bytes at positions 5 to 8.
            tSerID = (uint)ScaleMain_Par.SerialID;
            for (int j = 0; j < 4; j++)
            {
                data[ipos] = (Byte)(tSerID);
                tSerID >>= 8;
                ipos++;
            }
            // The date is formatted as ddMMyy and parsed as hex, giving three BCD-style bytes: 25
            // March 2024 becomes 0x250324, sent as 25 03 24. Only years 2000 to 2099 give two
            // digits; an earlier year yields a minus sign and fails the parse with 12.
            string sdate = String.Format("{0:00}{1:00}{2:00}",
                dt.Day, (dt.Month), (dt.Year - 2000));
            if (!UInt32.TryParse(sdate, NumberStyles.HexNumber, null, out tDate))
                return 12;
            for (int j = 0; j < 3; j++)
            {
                data[ipos] = (Byte)(tDate >> (16));
                tDate <<= 8;
                ipos++;
            }
            // The Ethernet MAC follows as six big-endian bytes at positions 12 to 17, then 0xA5 at
            // position 18; positions 19 and 20 stay zero.
            for (int j = 0; j < 6; j++)
            {
                data[ipos] = (Byte)(tMac >> (40));
                tMac <<= 8;
                ipos++;
            }
            data[ipos] = 0xA5;
            return SendData(CMD_USB_SET_SCALE_INFO, data);
        }

        /// <summary>
        /// Записть нуля весов    
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int WriteZero()
        {
            return SendData(CMD_SET_ZERO);
        }
        
        /// <summary>
        /// Записть веса тары
        /// </summary>
        /// <param name="_tare">Величина тары</param>
        /// <returns>0 - ОК</returns>
        public int WriteTare(int _tare)
        {
            // The tare goes out as a little-endian 32-bit value, so 250 becomes FA 00 00 00.
            Byte[] data = new Byte[4];
            data[0] = (Byte)_tare;
            data[1] = (Byte)((uint)_tare >> 8);
            data[2] = (Byte)((int)_tare >> 16);
            data[3] = (Byte)((int)_tare >> 24);
            return SendData(CMD_SET_TARE, data);
        }

        public int WriteDiap(Byte Diap)
        {
            Byte[] data = new Byte[1];
            data[0] = Diap;
            return SendData(CMD_SET_DIAP, data);
        }
        

        public int WriteWorkMode()
        {
            // переход в стандартный р232  формульный
            byte[] data = { 4 };
            return SendData(CMD_TCP_SET_WORK_MODE, data);
        }

        /// <summary>
        /// Перевести весы в режим обновления 
        /// </summary>
        /// <returns>0 - ОК</returns>
        public int WriteStartUpload()
        {
            // Fixed five-byte payload sent as is; 0x50 only makes the call wait for an answer.
            byte[] data = { 0x01, 0x91, 0x15,0x37,0xA5 };
            return SendData(CMD_UPLOAD, data, 0x50);
        }

#endregion
#region Внутренние команды
        /// <summary>
        /// Computes a 16-bit CRC with polynomial 0x1021 and start value 0 over len bytes from
        /// Start. For each byte, the inner loop derives the polynomial remainder of the checksum's
        /// high byte; the new byte is then XORed in at the low end after an 8-bit shift. The high
        /// byte is zero for the first two bytes, so one byte 0x20 gives 0x0020, and two bytes b0,
        /// b1 give b0 &lt;&lt; 8 | b1; the polynomial only affects longer inputs.
        /// </summary>
        private ushort CRC16(byte[] buf, int Start, int len)
        {
            ushort a, i, dat;
            ushort cksum = 0;
            for (i = 0; i < len; i++)
            {
                dat = 0;
                // j carries the checksum's high byte in its top 8 bits; the sign test on j ^ dat
                // checks the top bit of both together, one bit per pass.
                ushort j = (ushort)(((ushort)(cksum >> 8)) << 8);
                for (a = 8; a > 0; --a)
                {
                    if (((short)(j ^ dat)) < 0)
                        dat = (ushort)((dat << 1) ^ 0x1021);
                    else
                        dat <<= 1;
                    j <<= 1;
                }
                cksum = (ushort)(dat ^ (cksum << 8) ^ (buf[i + Start] & 0xff));
            }
            return (cksum);
        }

        /// <summary>
        /// Кодирование данных
        /// </summary>
        /// <param name="Command">Команда</param>
        /// <param name="Data">Входные данные</param>
        /// <param name="DataOut">Выходные данные</param>
        /// <returns>Длина сообщения</returns>
        public int CodeData(byte Command, byte[] Data,out byte[] DataOut)
        {
            // Frame layout: F8 55 CE, the length (payload plus 1 for the command) as low byte with
            // a zero high byte, the command, the payload, then the CRC low byte first. Byte 4 is
            // always 0, so the length field is right only while the payload is at most 254 bytes.
            DataOut = new byte[Data.Length + 8];
            DataOut[0] = 0xF8;
            DataOut[1] = 0x55;
            DataOut[2] = 0xCE;
            DataOut[3] = (Byte)((Data.Length + 1));
            DataOut[4] = 0;
            DataOut[5] = Command;
            for (int bother = 0; bother < Data.Length; bother++)
            {
                DataOut[bother + 6] = Data[bother];
            }

            // The CRC covers the command and payload from byte 5, matching how DecodeData checks
            // replies.
            UInt16 t2 = CRC16(DataOut, 5, Data.Length + 1);
            DataOut[Data.Length + 7] = (Byte)(t2 >> 8);
            DataOut[Data.Length + 6] = (Byte)(t2);

            return Data.Length + 7;
        }
        /// <summary>
        /// Кодирование данных
        /// </summary>
        /// <param name="Command">Команда</param>
        /// <param name="DataOut">Выходные данные</param>
        /// <returns>Длина сообщения</returns>
        public int CodeData(byte Command, out byte[] DataOut )
        {
            // An 8-byte frame without payload; CMD_GET_NAME (32) yields F8 55 CE 01 00 20 20 00,
            // since the CRC of a single byte is that byte.
            DataOut = new byte[8];
            DataOut[0] = 0xF8;
            DataOut[1] = 0x55;
            DataOut[2] = 0xCE;
            DataOut[3] = 1;
            DataOut[4] = 0;
            DataOut[5] = Command;

            UInt16 t2 = CRC16(DataOut, 5, 1);
            DataOut[7] = (Byte)(t2 >> 8);
            DataOut[6] = (Byte)(t2);

            return 8;
        }

        /// <summary>
        /// Checks one received frame and applies its content to the public fields. Format failures
        /// return early without touching ErrorCode: 150 if the buffer is shorter than Length, 8
        /// under eight bytes, 9 for a wrong header, 10 if Length differs from the declared length
        /// plus 7, 11 on CRC mismatch. Otherwise it switches on the reply command and returns
        /// ErrorCode.
        /// </summary>
        private int DecodeData(byte[] indata, int Length)   
        {
            if (indata.Length < Length)
                return 150;
            if (Length < 8)
                return 8;
            if (indata[0] != 0xF8 || indata[1] != 0x55 || indata[2] != 0xCE)
                return 9;
            int tLen;
            uint mData;
            tLen = indata[3];
            // The length is read as 16 bits little-endian and counts the command byte plus the
            // payload, so a frame with 4 payload bytes has tLen 5 and 12 bytes in total.
            tLen += (indata[4] << 8);
            if (Length != (tLen + 7))
                return 10;
            byte mCommand = indata[5];

            // The CRC sits right after the payload, low byte at tLen + 5 and high byte at tLen +
            // 6.
            UInt16 t2 = CRC16(indata, 5, tLen);
            if (indata[tLen + 5] != (Byte)(t2) || indata[tLen + 6] != (Byte)(t2 >> 8))
                return 11;

            switch (mCommand)
            {                
                // Negative replies set ErrorCode 21 or 32; both are below 100, so
                // SendDataLocalMain returns 1 while ErrorCode keeps the detail.
                case CMD_TCP_NACK_WEIGHT:
                    ErrorCode = 21;
                    break;
                case CMD_TCP_NACK:
                    ErrorCode = 32;
                    break;
                case CMD_TCP_ACK_WORK_MODE:
                    ErrorCode = 0;
                    break;
                case CMD_TCP_ERROR:
                    // The error byte is added to 100, so device error 17 gives 117 and also marks
                    // Ethernet as unused, while error 16 marks Wi-Fi as unused. An error byte of 0
                    // gives exactly 100, which the caller reports as 1.
                    ErrorCode = 100 + indata[6];
                    if (indata[6] == 17)
                    {
                        ETH_Par.Ethernet_IsUse = false;                        
                    }
                    if (indata[6] == 16)
                    {
                        WiFi_Par.WiFi_IsUse = false;
                    }
                    break;
                case CMD_ACK_CALIBRATE_ANGLE:
                    // ErrorCode is not set in this case, so the method returns whatever the
                    // previous exchange left there.
                    LastCalibrateAngle = indata[6];
                    break;
                case CMD_TCP_ACK_SET:
                    // Start address and length are read as little-endian 32-bit values, each only
                    // when tLen reaches the given size.
                    if (tLen >= 4)
                        AddrStart = indata[6] + (indata[7] << 8) + (indata[8] << 16) + (indata[9] << 24);
                    if (tLen >= 8)
                        AddrLen = indata[10] + (indata[11] << 8) + (indata[12] << 16) + (indata[13] << 24);                    
                    ErrorCode = 0;
                    break;
                case CMD_ACK_ANGL:
                    if (tLen > 4)
                    {
                        RealDLCData.DLCStatus = indata[6];
                        // The signal is 24-bit sign-magnitude: bit 7 of byte 9 is the sign, and
                        // its other bits plus bytes 8 and 7 form the magnitude. Bytes 10 00 80 at
                        // positions 7 to 9 give -16.
                        int t11 = (((indata[9] & 0x80) != 0) ? -1 : 1);
                        RealDLCData.DLCSignal = ((indata[9] & 0x7F) << 16) + (((int)indata[8]) << 8) + ((int)indata[7]);
                        RealDLCData.DLCSignal *= t11;
                    }
                    else
                    {
                        RealDLCData.DLCStatus = 0;
                        RealDLCData.DLCSignal = 0;
                    }
                    // Each further field is a little-endian 16-bit value read only when tLen
                    // covers it, and is otherwise set to 0, so a short reply leaves no earlier
                    // values behind.
                    RealDLCData.DLCError = tLen > 5 ? indata[10] : 0;
                    RealDLCData.DLCNPV = tLen > 7 ? (((int)indata[12]) << 8) + ((int)indata[11]) : 0;
                    RealDLCData.Channal1 = tLen > 9 ? (((int)indata[14]) << 8) + ((int)indata[13]) : 0;
                    RealDLCData.Channal2 = tLen > 11 ? (((int)indata[16]) << 8) + ((int)indata[15]) : 0;
                    RealDLCData.Channal3 = tLen > 13 ? (((int)indata[18]) << 8) + ((int)indata[17]) : 0;
                    RealDLCData.Channal4 = tLen > 15 ? (((int)indata[20]) << 8) + ((int)indata[19]) : 0;
                    RealDLCData.Current = tLen > 17 ? (((int)indata[22]) << 8) + ((int)indata[21]) : 0;
                    ErrorCode = 0;
                    break;
                case CMD_TCP_ACK_GET_RS232:
                    RS232Protokol = indata[6];
                    ErrorCode = 0;
                    break;
                case CMD_ACK_SCALE_INFO:
                    // Serial number, type and date are hex-formatted byte by byte. The date bytes
                    // are BCD-style, so 25 03 24 reads "25.03.2024", the inverse of
                    // WriteSystemInfo. Fields beyond a short reply become "?" or 0.
                    ScaleMain_Par.SerialNumber = tLen > 5 ? String.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}",
                        indata[6], indata[7], indata[8], indata[9],indata[10]) : "?";
                    ScaleMain_Par.ScaleType = tLen > 8 ? String.Format("{0:X2}{1:X2}{2:X2}",
                        indata[11], indata[12], indata[13]) : "?";
                    ScaleMain_Par.ProductionDate = tLen > 11 ? String.Format(
                        "{0:X2}.{1:X2}.20{2:X2}", indata[14], indata[15], indata[16]) : "?";
                    ScaleMain_Par.CalibrationCode = tLen > 15 ? ((int)(indata[17] + (int)(indata[18] << 8) +
                        ((int)indata[19] << 16) + ((int)indata[20] << 24))) : 0;
                    ScaleMain_Par.Latitude = tLen > 16 ? ((int)(indata[21])) : 0;
                    // MAC bytes are printed last byte first, in lowercase hex with colons.
                    ETH_Par.Ethernet_MAC = tLen > 22 ? String.Format("{0:x2}:{1:x2}:{2:x2}:{3:x2}:{4:x2}:{5:x2}",
                        indata[27], indata[26], indata[25], indata[24], indata[23], indata[22]) : "?";
                    WiFi_Par.WiFi_MAC = tLen > 28 ? String.Format("{0:x2}:{1:x2}:{2:x2}:{3:x2}:{4:x2}:{5:x2}",
                        indata[33], indata[32], indata[31], indata[30], indata[29], indata[28]) : "?";
                    // Protocol versions above 2, stored from the info reply, add the current
                    // Ethernet and Wi-Fi addresses at bytes 34 to 41 and move the name to byte 42.
                    // In both layouts the text runs to the end of the payload, and only its first
                    // line is kept.
                    if (mConnection.P100Version > 2)
                    {
                        ETH_Par.Ethernet_CUR_IP = tLen > 32 ? String.Format("{3}.{2}.{1}.{0}",
                            indata[34], indata[35], indata[36], indata[37]) : "?";
                        WiFi_Par.WiFi_CUR_IP = tLen > 36 ? String.Format("{3}.{2}.{1}.{0}",
                            indata[38], indata[39], indata[40], indata[41]) : "?";
                        string[] tstr = Encoding.GetEncoding("windows-1251").GetString(indata, 42, tLen - 37).Split('\n');
                        ScaleMain_Par.FullName = tstr[0].Trim('\r');
                    }
                    else
                    {
                        string[] tstr = Encoding.GetEncoding("windows-1251").GetString(indata, 34, tLen - 29).Split('\n');
                        ScaleMain_Par.FullName = tstr[0].Trim('\r');
                    }
                    ErrorCode = 0;
                    break;
                case CMD_TCP_ACK_WEIGHT:
                    // The 32-bit little-endian weight at bytes 6 to 9 is followed by the division
                    // and stability bytes; it is stored unscaled, unlike the CMD_ACK_SYRIFEN
                    // reply.
                    mData = (((uint)indata[6]) + (((uint)indata[7]) << 8) + (((uint)indata[8]) << 16) + (((uint)indata[9]) << 24));                    
                    Weight_Par.Weight = (int)mData;
                    Weight_Par.Division = (int)indata[10];
                    Weight_Par.Stable = (int)indata[11];
                    Weight_Par.Unit = Units.Kilogramm;
                    ErrorCode = 0;
                    break;
                case CMD_ACK_SYRIFEN:
                    mData = (((uint)indata[6]) + (((uint)indata[7]) << 8) + (((uint)indata[8]) << 16) + (((uint)indata[9]) << 24));
                    Weight_Par.Weight = (int)mData;
                    Weight_Par.Division = (int)indata[10];
                    Weight_Par.Stable = (int)indata[11];
                    Weight_Par.bTare = (int)indata[12];
                    Weight_Par.bZero = (int)indata[13];
                    // Tare is present only when tLen exceeds 12, and it takes the weight's
                    // division.
                    if (tLen > 12)
                    {
                        mData = (((uint)indata[14]) + (((uint)indata[15]) << 8) + (((uint)indata[16]) << 16) + (((uint)indata[17]) << 24));
                        Weight_Par.Tare = (int)mData;
                        Weight_Par.TareDivision = Weight_Par.Division;
                    }
                    ErrorCode = 0;
                    Weight_Par.Unit = Units.Kilogramm;
                    // The weight is rescaled by the division byte: 3 multiplies by 100, 2 by 10, 0
                    // divides by 10 with integer truncation, and any other value leaves it as is.
                    // Raw 1234 with division 2 becomes 12340; with division 0 it becomes 123. Tare
                    // is not rescaled.
                    switch (Weight_Par.Division)
                    {
                        case 3:
                            Weight_Par.Weight *= 100;
                            break;
                        case 2:
                            Weight_Par.Weight *= 10;
                            break;
                        case 0:
                            Weight_Par.Weight /= 10;
                            break;
                    }
                    break;
                case CMD_TCP_ACK_TARE:
                    mData = (((uint)indata[6]) + (((uint)indata[7]) << 8) + (((uint)indata[8]) << 16) + (((uint)indata[9]) << 24));
                    Weight_Par.Tare = (int)mData;
                    Weight_Par.TareDivision = (int)indata[10];
                    ErrorCode = 0;
                    break;
                case CMD_ACK_GET_STATE:
                    // Keys and LEDs are stored as raw bytes; the Wi-Fi and Ethernet status bytes
                    // are passed to their objects' SetStatus.
                    ScaleStatus.Keys = indata[6];
                    ScaleStatus.Leds = indata[7];
                    WiFi_Par.SetStatus(indata[8]);
                    ETH_Par.SetStatus(indata[9]);
                    ErrorCode = 0;
                    break;
                case CMD_ACK_GET_ETHERNET:
                    ETH_Par.Ethernet_IP = string.Format("{3}.{2}.{1}.{0}", indata[6], indata[7], indata[8], indata[9]);
                    ETH_Par.Ethernet_Mask = string.Format("{3}.{2}.{1}.{0}", indata[10], indata[11], indata[12], indata[13]);
                    ETH_Par.Ethernet_Gate = string.Format("{3}.{2}.{1}.{0}", indata[14], indata[15], indata[16], indata[17]);
                    ETH_Par.Ethernet_Port = indata[18] + (indata[19] << 8);
                    ETH_Par.Ethernet_IsUse = true;
                    ErrorCode = 0;
                    break;
                case CMD_ACK_NAME:
                    // SerialID is little-endian at bytes 6 to 9, and the name text starts at byte
                    // 10; only its first line, without CR, is kept.
                    ScaleMain_Par.SerialID = (indata[9] << 24) + (indata[8] << 16) + (indata[7] << 8) + indata[6];
                    string[] tstr2 = Encoding.GetEncoding("windows-1251").GetString(indata, 10, tLen - 4).Split('\n');
                    ScaleMain_Par.Name = tstr2[0].Trim('\r');
                    ErrorCode = 0;
                    break;
                case CMD_ACK_WIFI_IP:
                    WiFi_Par.WiFi_IP = string.Format("{3}.{2}.{1}.{0}", indata[6], indata[7], indata[8], indata[9]);
                    WiFi_Par.WiFi_Mask = string.Format("{3}.{2}.{1}.{0}", indata[10], indata[11], indata[12], indata[13]);
                    WiFi_Par.WiFi_Gate = string.Format("{3}.{2}.{1}.{0}", indata[14], indata[15], indata[16], indata[17]);
                    WiFi_Par.WiFi_AP_IP = string.Format("{3}.{2}.{1}.{0}", indata[18], indata[19], indata[20], indata[21]);
                    WiFi_Par.WiFi_Port = indata[22] + (indata[23] << 8);
                    WiFi_Par.WiFi_IsUse = true;
                    ErrorCode = 0;
                    break;
                case CMD_ACK_WIFI_SSID:
                    WiFi_Par.WiFi_Port = indata[6] + (indata[7] << 8);
                    // The text needs at least two line breaks, SSID then password:
                    // "net\r\npass\r\n" splits into three parts. With fewer breaks, the stored
                    // SSID and password stay unchanged.
                    string[] t = Encoding.GetEncoding("windows-1251").GetString(indata, 8, tLen - 2).Split('\n');
                    if (t.Length > 2)
                    {
                        WiFi_Par.WiFi_SSID = t[0].Trim('\r');
                        WiFi_Par.WiFi_PWD = t[1].Trim('\r');
                        WiFi_Par.WiFi_IsUse = true;
                    }
                    ErrorCode = 0;
                    break;
                case CMD_TCP_ACK_SERIAL:
                    ScaleMain_Par.SerialID = (indata[9] << 24) + (indata[8] << 16) + (indata[7] << 8) + indata[6];
                    // A serial-number reply resets ActiveInterface to -1.
                    mConnection.ActiveInterface = -1;
                    ErrorCode = 0;
                    break;
                case CMD_ASK_INFO:
                    // Byte layout: type at 8 to 10, SerialID little-endian at 11 to 14, protocol
                    // version at 15, calibration code at 18 to 21, then the active, external and
                    // internal interface numbers at 22 to 24.
                    ScaleMain_Par.ScaleType = string.Format("{0:X2}{1:X2}{2:X2}", indata[8], indata[9], indata[10]);
                    ScaleMain_Par.SerialID = (indata[14] << 24) + (indata[13] << 16) + (indata[12] << 8) + indata[11];
                    mConnection.P100Version = indata[15];
                    ScaleMain_Par.CalibrationCode = (indata[21] << 24) + (indata[20] << 16) + (indata[19] << 8) + indata[18];
                    mConnection.ActiveInterface = indata[22];
                    mConnection.ExternalInterfaces = indata[23];
                    mConnection.InternalInterfaces = indata[24];
                    ErrorCode = 0;
                    break;
                case CMD_ACK_SCALE_IDS:
                    // After the command byte, each entry is 8 bytes: a 3-byte type followed by a
                    // 5-byte serial, so tLen 17 gives two entries. The list is cleared first and
                    // therefore holds only the last reply's entries.
                    int t3 = (tLen - 1) / 8;
                    Scale_IDs.Clear();
                    for (int i1 = 0; i1 < t3; i1++)
                    {
                        Dev_info tm_id = new Dev_info();
                        tm_id.SN = string.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}", indata[9 + i1 * 8], indata[10 + i1 * 8], indata[11 + i1 * 8], indata[12 + i1 * 8], indata[13 + i1 * 8]);
                        tm_id.IDN = string.Format("{0:X2}{1:X2}{2:X2}", indata[6 + i1 * 8], indata[7 + i1 * 8], indata[8 + i1 * 8]);
                        Scale_IDs.Add(tm_id);
                    }
                    ErrorCode = 0;
                    break;

                case CMD_ACK_BASE_PARAM:
                    // The text is split into lines, and up to eight of them go in order to the
                    // metrology fields; extra lines are ignored, and missing ones leave earlier
                    // values.
                    string[] s3 = Encoding.GetEncoding("windows-1251").GetString(indata, 6, tLen - 1).Split('\n');
                    for (int i1 = 0; i1 < Math.Min(s3.Length, 8); i1++)
                    {
                        switch (i1)
                        {
                            case 0:
                                Metrologic_Par.M_Max = s3[i1].Trim('\r');
                                break;
                            case 1:
                                Metrologic_Par.M_Min = s3[i1].Trim('\r');
                                break;
                            case 2:
                                Metrologic_Par.M_e = s3[i1].Trim('\r');
                                break;
                            case 3:
                                Metrologic_Par.M_T = s3[i1].Trim('\r');
                                break;
                            case 4:
                                Metrologic_Par.M_Fix = s3[i1].Trim('\r');
                                break;
                            case 5:
                                Metrologic_Par.M_Code = s3[i1].Trim('\r');
                                break;
                            case 6:
                                Metrologic_Par.M_PO_Ver = s3[i1].Trim('\r');
                                break;
                            case 7:
                                Metrologic_Par.M_PO_KS = s3[i1].Trim('\r');
                                break;
                        }
                    }
                    ErrorCode = 0;
                    break;
                case CMD_ACK_LEVEL:
                    // Little-endian 16-bit level from bytes 6 and 7.
                    Level_4D = (indata[7] << 8) + indata[6];
                    ErrorCode = 0;
                    break;
                case CMD_TCP_ACK_SET_TARE:
                    ErrorCode = 0;
                    break;
                case CMD_TCP_NACK_TARE:
                    // A refused tare maps to 121, which is above 100 and so reaches the caller
                    // unchanged.
                    ErrorCode = 121;
                    break;
                default:
                    // Any unlisted reply command yields 71, which the caller reports as 1.
                    ErrorCode = 71;
                    break;
            }
            return ErrorCode;
        }
        
  
#endregion
    }
}
