/*
 * Talks to a weighing controller over TCP using Modbus RTU frames. A worker loop polls a
 * 127-register status block, decodes it into ScaleData and raises status and result events.
 * Between polls it sends at most one queued command. The public Send* methods only set a bit in
 * Flags and store any arguments in fields; the worker picks the highest-ranked set bit, clears it,
 * then builds and writes the frame. StartAsync must run first: it connects and reads both EEPROM
 * blocks into a ScalePlkInfo before polling starts, and StopAsync cancels the loop. Every frame
 * starts with device address 1 and ends with the Crc16Modbus checksum, low byte first.
 */
using System.Net.Sockets;
using CommunityToolkit.Mvvm.Input;
using static TalriRix.WLineCommon;
using static Common.Logging;

namespace TalriRix;

/// <summary>
/// Работа с весами
/// </summary>
internal class Plk_Class
{
    /// <summary>
    /// Static helpers for Modbus framing: the CRC-16/Modbus checksum, plus readers for the
    /// controller's byte order. In that order each 16-bit register is big-endian, and a 32-bit
    /// value puts its low register first.
    /// </summary>
    public class Crc16Modbus
    {
        /// <summary>
        /// 0xA001 is the bit-reversed form of the CRC-16 polynomial 0x8005, which is why the loops
        /// below shift right and test the low bit.
        /// </summary>
        private const ushort Polynomial = 0xA001; // полином для CRC16/Modbus

        /// <summary>
        /// вычисление контрольной суммы Modbus (CRC16) для массива байтов
        /// </summary>
        public static ushort CalculateCrc(byte[] data)
        {
            // Standard CRC-16/Modbus: start at 0xFFFF and XOR each byte into the low half. Then,
            // for eight rounds, shift right and XOR in the polynomial whenever the bit shifted out
            // was 1. There is no final XOR, so an empty array returns 0xFFFF.
            ushort crc = 0xFFFF; // начальное значение
            foreach (var b in data)
            {
                crc ^= b; // XOR с текущим байтом
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 0x0001) != 0) // младший бит == 1
                    {
                        crc >>= 1;
                        crc ^= Polynomial;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
            }

            // Callers put this value into frames low byte first, as Modbus requires; see
            // GetDataWithCRC and the decoders' crcRes comparison.
            return crc;
        }

        /// <summary>
        /// расчет контрольной суммы и запись в массив 
        /// </summary>
        public static bool FillCrc(ref byte[] data)
        {
            // Same algorithm as CalculateCrc, but it skips the last two bytes because those are
            // the slots the result is written into. This lets a frame be built in a fixed-size
            // array and sealed in place. Any exception is caught and reported as false: a null
            // array, or one shorter than 2 bytes where data[Length-2] is out of range.
            try
            {
                // вычисление контрольной суммы Modbus (CRC16) для массива байтов
                ushort crc = 0xFFFF; // начальное значение
                for (int i = 0; i < data.Length - 2; i++)
                {
                    byte b = data[i];
                    crc ^= b; // XOR с текущим байтом
                    for (int k = 0; k < 8; k++)
                    {
                        if ((crc & 0x0001) != 0) // младший бит == 1
                        {
                            crc >>= 1;
                            crc ^= Polynomial;
                        }
                        else
                        {
                            crc >>= 1;
                        }
                    }
                }
                // Low byte goes at Length-2 and high byte at Length-1, so a CRC of 0x1234 makes
                // the frame end with 34 12.
                data[data.Length - 2] = (byte)crc;
                data[data.Length - 1] = (byte)(crc >> 8);
                return true;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// код в hex-строку шестнадцатеричной системе для массива байтов, начиная с позиции start и длиной count
        /// </summary>
        public static string GetHexData(byte[] Data_In, int start, int count) // код в hex-строку
        {
            // Renders bytes as uppercase hex with no separators. With start > 0 the tail from
            // start is copied first, then at most count bytes are taken from it. Invalid input
            // returns a message text instead of hex digits.
            byte[] data;
            if (start == 0)
                data = Data_In;
            else
            {
                // A start at or past the end leaves nothing to show.
                if (Data_In.Length <= start)
                    return "Ошибка данных (2)";
                data = new byte[Data_In.Length - start];
                Buffer.BlockCopy(Data_In, start, data, 0, data.Length);
            }

            if (data == null)
                return "Нет данных";
            if (data.Length == 0)
                return "Нет данных";
            if (count <= 0)
                return "Нет данных";
            byte[] outData;
            // Fewer bytes than count is not an error: all remaining bytes are printed.
            if (data.Length <= count)
                outData = data;
            else
            {
                outData = new byte[count];
                Buffer.BlockCopy(data, 0, outData, 0, count);
            }

            string ret = "";
            // Two bytes print in order. Four bytes print in Get32Int's word order (bytes 2 and 3,
            // then 0 and 1), so 0A 0B 0C 0D gives "0C0D0A0B". Any other length prints in plain
            // order.
            if (outData.Length == 2)
                ret = $"{outData[0]:X2}{outData[1]:X2}";
            else if (outData.Length == 4)
                ret = $"{outData[2]:X2}{outData[3]:X2}{outData[0]:X2}{outData[1]:X2}";
            else
                foreach (var b in outData)
                    ret += $"{b:X2}";
            return ret;
        }
        
        /// <summary>
        /// чтение 2 байт из массива, начиная со startindex
        /// </summary>
        public static int Get16Int(byte[] data, int startindex)
        {
            int ret;
            ret = 0;
            // Big-endian: bytes 0x12, 0x34 give 0x1234 = 4660. The result always lies in 0..65535
            // and is never negative, because the bytes are unsigned and only 16 bits are filled.
            ret |= data[startindex] << 8;
            ret |= data[startindex + 1];
            return ret;
        }

        /// <summary>
        /// чтение 4 байт из массива, начиная со startindex
        /// </summary>
        public static int Get32Int(byte[] data, int startindex)
        {
            int ret;
            ret = 0;
            // Low register first, each register big-endian: bytes 00 01 00 02 give (0x0002 << 16)
            // | 0x0001 = 131073. A value of 0x80 or more in byte 2 lands in the sign bit, so
            // signed 32-bit values come out negative as they should.
            ret |= data[startindex + 2] << 24;
            ret |= data[startindex + 3] << 16;
            ret |= data[startindex + 0] << 8;
            ret |= data[startindex + 1];
            return ret;
        }

        /// <summary>
        /// расчет контрольной суммы
        /// </summary>
        public static byte[] GetDataWithCRC(byte[] data)
        {
            // Returns a new array two bytes longer than the input with the CRC appended low byte
            // first; the input array is not written to. The worker uses this for its fixed
            // six-byte read requests.
            var crc = CalculateCrc(data);
            byte[] ret = new byte[data.Length + 2];
            Buffer.BlockCopy(data, 0, ret, 0, data.Length);
            ret[ret.Length - 1] = (byte)(crc >> 8);
            ret[ret.Length - 2] =(byte) crc;
            return ret;
        }
    }

    /// <summary>
    /// Shared by onScaleStatus, raised for every decoded poll, and onScaleResult, raised once per
    /// new measurement id.
    /// </summary>
    public delegate void ScaleStatusEvent(ScaleData _scaleData);

    /// <summary>
    /// In this class the second argument is true where the worker stops and false where it keeps
    /// polling; the third argument is true at every call.
    /// </summary>
    public delegate void ScaleErrorEvent(string sError, bool isHalted, bool isPlkEnable);

    /// <summary>
    /// Raised with the ScalePlkInfo built from both EEPROM blocks, once after connecting and again
    /// after each requested re-read.
    /// </summary>
    public delegate void ScaleInfoEvent(ScalePlkInfo _scaleInfo);

    /// <summary>
    /// Raised with the group parameters decoded from a read of registers 128..159.
    /// </summary>
    public delegate void PlkParamsEvent(TimingSettings _timing);

    /// <summary>
    /// Settings copied in the constructor: the directory used for log files, and the static
    /// measuring time sent in start/stop and group frames.
    /// </summary>
    private MainParameters_Plk mParam;

    private Thread ScaleProcess;
    
    /// <summary>
    /// Событие статуса весов
    /// </summary>
    public event ScaleStatusEvent? onScaleStatus;

    /// <summary>
    /// / Событие результата взвешивания
    /// </summary>
    public event ScaleStatusEvent? onScaleResult;

    /// <summary>
    /// Событие получения информации весов
    /// </summary>
    public event ScaleInfoEvent? onScaleInfo;

    /// <summary>
    /// Событие ошибки
    /// </summary>
    public event ScaleErrorEvent? onScaleError;

    /// <summary>
    /// Событие параметров весов
    /// </summary>
    public event PlkParamsEvent? onPlkParams;
    
    /// <summary>
    /// Set true when the worker starts and false on each way it ends: connection failure, EEPROM
    /// read failure, loop exit or exception. Callers can read it to see whether the worker is still
    /// running.
    /// </summary>
    public volatile bool isWorkEnable = true; //признак работы весов

    /// <summary>
    /// отправка команды на чтение данных из EEPROM (CM7)
    /// </summary>
    public bool SendReadEEprom()
    {
        // Every Send* method follows this pattern. If the bit is already set, the earlier request
        // is still pending and false is returned. Otherwise the bit is set atomically, and the
        // worker clears it when it builds the frame. A true result means queued, not sent or
        // acknowledged.
        if ((Flags & ReadEepromCm7Flag) > 0)
            return false;
        Interlocked.Or(ref Flags, ReadEepromCm7Flag);
        return true;
    }

    /// <summary>
    /// отправка команды на запись данных в EEPROM (CM7)
    /// </summary>
    public bool SendWriteEEpromCm7(ScalePlkInfo _info)
    {
        if ((Flags & StoreEepromCm7Flag) > 0)
            return false;
        // _scaleInfo is shared by the CM7 and CM4 writes. Each frame is built from whatever is
        // stored when the worker reaches its flag, so a second write call made before then
        // replaces the data of the first.
        _scaleInfo = _info;
        Interlocked.Or(ref Flags, StoreEepromCm7Flag);
        return true;
    }

    /// <summary>
    /// отправка команды на запись данных в EEPROM (CM4)
    /// </summary>
    public bool SendWriteEEpromCm4(ScalePlkInfo _info)
    {
        if ((Flags & StoreEepromCm4Flag) > 0)
            return false;
        _scaleInfo = _info;
        Interlocked.Or(ref Flags, StoreEepromCm4Flag);
        return true;
    }
    /// <summary>
    /// отправка команды на старт 
    /// </summary>
    public bool SendStartAll(bool _isCamEn, bool _isPrinterEn, bool _isScaleEn, bool _isStopModeNormal)
    {
        if ((Flags & StartFlag) > 0)
            return false;
        // These options stay in fields after the start frame is sent. The stop frame and the
        // group-setup frame are built from the same values.
        Interlocked.Or(ref Flags, StartFlag);
        isCamEn = _isCamEn;
        isPrinterEn = _isPrinterEn;
        isScaleEn = _isScaleEn;
        isStopModeNormal = _isStopModeNormal;
        return true;
    }

    /// <summary>
    /// отправка команды на стоп
    /// </summary>
    public bool SendStopAll()
    {
        if ((Flags & StopFlag) > 0)
            return false;
        Interlocked.Or(ref Flags, StopFlag);
        return true;
    }

    /// <summary>
    /// отправка команды - записать в Flags бит SetZeroFlag
    /// </summary>
    public bool SendSetZero()
    {
        if ((Flags & SetZeroFlag) > 0)
            return false;
        Interlocked.Or(ref Flags, SetZeroFlag);
        return true;
    }

    /// <summary>
    /// отправка команды - записать в Flags бит SetupGroupParamsFlag и PlkParams = _params, а также записать в Flags бит GetGroupParamsFlags
    /// </summary>
    public bool SendSetupGroupParams(int _params)
    {
        // Refused while either a setup or a read-back is already pending. Setting both bits makes
        // the worker send the setup frame first, because it ranks higher. On a later loop pass it
        // reads the group parameters back and raises onPlkParams.
        if ((Flags & SetupGroupParamsFlag) > 0)
            return false;
        if ((Flags & GetGroupParamsFlags) > 0)
            return false;
        // PlkParams is also written by SendPlkReload and SendStoreCurrentUserSettings; the
        // SetupGroupParams branch sends whichever value was stored last.
        PlkParams = _params;
        Interlocked.Or(ref Flags, SetupGroupParamsFlag);
        Interlocked.Or(ref Flags, GetGroupParamsFlags);
        return true;
    }

    /// <summary>
    /// отправка команды - записать в Flags бит SetMode10Flag
    /// </summary>
    public bool SendPlkReload()
    {
        if ((Flags & SetMode10Flag) > 0)
            return false;
        PlkParams = 16;
        Interlocked.Or(ref Flags, SetMode10Flag);
        return true;
    }

    /// <summary>
    /// отправка команды - записать в Flags бит SetMode57Flag
    /// </summary>
    public bool SendStoreCurrentUserSettings()
    {
        if ((Flags & SetMode57Flag) > 0)
            return false;
        PlkParams = 87;
        Interlocked.Or(ref Flags, SetMode57Flag);
        return true;
    }

    /// <summary>
    /// отправка команды - записать в Flags бит AcceptCameraFlag
    /// </summary>
    public bool SendToAcceptCamera(int _prodId, int _val)
    {
        // Only one camera verdict can be pending at a time. A second call before the worker sends
        // the first returns false, and its product id is dropped rather than queued.
        if ((Flags & AcceptCameraFlag) > 0)
            return false;
        IdProdForCameraAccept = _prodId;
        valueForAccept = _val;
        Interlocked.Or(ref Flags, AcceptCameraFlag);
        return true;
    }

    /// <summary>
    /// отправка команды - записать в Flags бит AcceptSplitterFlag
    /// </summary>
    public bool SendToAcceptSplitter(int _prodId)
    {
        if ((Flags & AcceptSplitterFlag) > 0)
            return false;
        IdProdForSplitter = _prodId;
        Interlocked.Or(ref Flags, AcceptSplitterFlag);
        return true;
    }

    
    /// <summary>
    /// отправка команды - записать в Flags бит SetGroupParamsValuesFlags
    /// </summary>
    public bool SendGroupParamsValues(TimingSettings tm)
    {
        // Queues a timing write plus a read-back, like SendSetupGroupParams. If tm is null the
        // worker skips the write but still performs the read.
        if ((Flags & SetGroupParamsValuesFlags) > 0)
            return false;
        if ((Flags & GetGroupParamsFlags) > 0)
            return false;
        _timing = tm;
        Interlocked.Or(ref Flags, SetGroupParamsValuesFlags);
        Interlocked.Or(ref Flags, GetGroupParamsFlags); // вернуть обратно
        return true;
    }

    /// <summary>
    /// отправка команды на установку режима калибровки
    /// </summary>
    public bool SendCalibrateStage(CalibrateStage stage, double _calWeight)
    {
        // Each stage has its own bit, so several stages can be pending at once. The worker sends
        // them in its else-if order: enter, zero, angle 1, angle 2, weight, store, exit. It sends
        // one per loop pass, after any higher-ranked commands.
        switch (stage)
        {
            case CalibrateStage.Enter:
                if ((Flags & UserCalibrateInitFlag) > 0)
                    return false;
                Interlocked.Or(ref Flags, UserCalibrateInitFlag);
                break;
            case CalibrateStage.Calibrate_0:
                if ((Flags & UserCalibrateCal0Flag) > 0)
                    return false;
                Interlocked.Or(ref Flags, UserCalibrateCal0Flag);
                break;
            case CalibrateStage.Calibrate_Angle_1:
                if ((Flags & UserCalibrateAngle1Flag) > 0)
                    return false;
                Interlocked.Or(ref Flags, UserCalibrateAngle1Flag);
                break;
            case CalibrateStage.Calibrate_Angle_2:
                if ((Flags & UserCalibrateAngle2Flag) > 0)
                    return false;
                Interlocked.Or(ref Flags, UserCalibrateAngle2Flag);
                break;
            case CalibrateStage.CalibrateWeight:
                if ((Flags & UserCalibrateCalWFlag) > 0)
                    return false;
                // A calibration weight of exactly 0 is refused and sets no bit.
                if (_calWeight == 0)
                    return false;
                Interlocked.Or(ref Flags, UserCalibrateCalWFlag);
                WeightCalibrate = _calWeight;
                break;
            case CalibrateStage.StoreCalibrate:
                if ((Flags & UserCalibrateStoreFlag) > 0)
                    return false;
                Interlocked.Or(ref Flags, UserCalibrateStoreFlag);
                break;
            case CalibrateStage.ExitWithoutStore:
                if ((Flags & UserCalibrateExitWithoutStoreFlag) > 0)
                    return false;
                Interlocked.Or(ref Flags, UserCalibrateExitWithoutStoreFlag);
                break;
        }

        // A stage value outside the listed cases sets no bit, yet still returns true.
        return true;
    }
    /// <summary>
    /// отправка команды  - сброс ошибок
    /// </summary>
    public bool SendErrorClear()
    {
        if ((Flags & ErrorClearFlag) > 0)
            return false;
        Interlocked.Or(ref Flags, ErrorClearFlag);
        return true;
    }

    /// <summary>
    /// отправка команды  - установка режима
    /// </summary>
    public bool SendMode(int mode)
    {
        // ModeToSet is written before the pending check. A call that returns false therefore still
        // replaces the mode of the request already queued, and the worker sends the latest value.
        ModeToSet = mode;
        if ((Flags & SetMode) > 0)
            return false;
        Interlocked.Or(ref Flags, SetMode);
        return true;
    }


    /// <summary>
    /// Set when the socket is found closed during polling; the loop condition then ends the worker
    /// after the current pass.
    /// </summary>
    private volatile bool isGlobalStop = false;
    /// <summary>
    /// A bit set of pending commands. It is written by callers and by the worker thread, each
    /// change atomic (Interlocked), so a bit set by one thread is not lost to the other's clear. A
    /// bit is cleared by subtraction only because each branch first checks that it is set.
    /// </summary>
    private int Flags = 0;
    /// <summary>
    /// Each constant is one distinct bit. The order in which the worker serves them comes from its
    /// else-if chain, not from these values.
    /// </summary>
    private const int StartFlag = 1;
    private const int StopFlag = 2;
    private const int AcceptWeightFlag = 4;
    private const int SetMode10Flag = 8;
    private const int SetMode57Flag = 16;
    private const int SetupGroupParamsFlag = 32;
    private const int GetGroupParamsFlags = 64;
    private const int SetGroupParamsValuesFlags = 128;
    private const int AcceptCameraFlag = 256;
    private const int SetZeroFlag = 512;
    private const int UserCalibrateInitFlag = 1024;
    private const int UserCalibrateCal0Flag = 2048;
    private const int UserCalibrateAngle1Flag = 4096;
    private const int UserCalibrateAngle2Flag = 8192;
    private const int UserCalibrateCalWFlag = 16384;
    private const int UserCalibrateStoreFlag = 32768;
    private const int UserCalibrateExitWithoutStoreFlag = 65536;
    private const int ErrorClearFlag = 131072;

    /// <summary>
    /// Mode number for the generic SetMode request; see SendMode.
    /// </summary>
    private int ModeToSet;
    /// <summary>
    /// The products continue the single-bit sequence after ErrorClearFlag (2^17): 32*8192 = 2^18,
    /// up to 32*32768*2*2 = 2^22. All bits stay below bit 31, so Flags &gt; 0 holds exactly when
    /// some request is pending, which the worker's else-if test relies on.
    /// </summary>
    private const int AcceptSplitterFlag = 32*8192; //262144;
    private const int SetMode = 32*16384;//524288;
    private const int ReadEepromCm7Flag = 32*32768;//1048576;
    private const int StoreEepromCm7Flag = 32*32768*2;//2097152;
    private const int StoreEepromCm4Flag = 32*32768*2*2; //4194304;
    
    /// <summary>
    /// Known weight for calibration stage 44; it is sent multiplied by 10 as an integer.
    /// </summary>
    private double WeightCalibrate = 0;
    /// <summary>
    /// Set to 44 by GetDataToSetMode44 and back to 0 by GetDataToSetMode.
    /// </summary>
    private byte LastModeFlag = 0;
    private int PlkParams = 0;
    private int IdProdForCameraAccept = 0;
    private int IdProdForSplitter = 0;
    private int valueForAccept = 0;
    private bool isCamEn = false;
    private bool isPrinterEn = false;
    private bool isScaleEn = true;
    private bool isStopModeNormal = true;

    int StaticTime = 0;
    /// <summary>
    /// Timing block handed over by SendGroupParamsValues; the worker reads it when it builds the
    /// write frame.
    /// </summary>
    private TimingSettings _timing;
    private ScalePlkInfo _scaleInfo;
    ScaleData LastScaleStatus;
    /// <summary>
    /// MeasureID of the last frame counted as a result. Get16Int returns 0..65535, so -1 can never
    /// match, and the first qualifying frame after construction always counts.
    /// </summary>
    private int LastProductId = -1;
    private int Step;
    /// <summary>
    /// конструктор
    /// param - параметры программы
    /// </summary>
    public Plk_Class(Common.MainParameters _param)
    {             
        mParam = new MainParameters_Plk();
        // An empty InitDirectory falls back to the process's current directory, which then
        // receives the log files.
        mParam.InitDirectory = _param.InitDirectory == "" ? Directory.GetCurrentDirectory() : _param.InitDirectory;
        mParam.StaticTime = _param.mScaleParam.StaticMeasureTime;
    }

    public ScaleData GetLastScaleData()
    {
        // Null until the first poll frame decodes; after that it holds the value taken from the
        // latest decoded frame.
        return LastScaleStatus;
    }

    public CancellationTokenSource _cts;
    public Task? _scaleTask;

    /// <summary>
    /// запуск потока контроллера весов   
    /// IP адрес
    /// Порт
    /// </summary>
    public async Task StartAsync(string ip, int port)
    {
        // Refuses a second start while the previous worker task is still running. The method
        // awaits nothing, so it returns as soon as the worker is scheduled, before the connection
        // exists. Connection results arrive later through onScaleInfo or onScaleError.
        if (_scaleTask != null && !_scaleTask.IsCompleted)
            throw new InvalidOperationException("Предыдущий процесс ещё не остановлен");
        // A fresh token source is created for each run, because StopAsync disposes the previous
        // one.
        _cts = new CancellationTokenSource();
        // The loop blocks (Thread.Sleep, socket reads): it runs on its own pool thread, not the caller's.
        CancellationToken token = _cts.Token;
        _scaleTask = Task.Run(() => ScalewProcess(mParam, ip, port, token));
    }

    /// <summary>
    /// Остановка потока контроллера весов   
    /// </summary>
    public async Task StopAsync()
    {
        if (_scaleTask == null)
            return;
        // The worker notices cancellation only at its Task.Delay, its loop test and during
        // connect. Blocking sleeps and socket calls in between run to completion, so the worker
        // may finish a pass before stopping.
        _cts?.Cancel();
        try
        {
            // Даём процессу 5 секунд на завершение
            await Task.WhenAny(_scaleTask, Task.Delay(5000));
            if (!_scaleTask.IsCompleted)
            {
                throw new TimeoutException("ScaleProcess не остановился вовремя");
            }
        }
        finally
        {
            // Runs even after the timeout, clearing both fields so a later StartAsync is no longer
            // refused because of the old task.
            _cts?.Dispose();
            _cts = null;
            _scaleTask = null;
        }
    }

    /// <summary>
    /// Рабочий процесс
    /// </summary>
    /// <param name="_param"></param>
    /// <param name="_host"></param>
    /// <param name="_port"></param>
    /// <param name="token"></param>
    private async Task ScalewProcess(MainParameters_Plk _param, string _host, int _port,
        CancellationToken token)
    {
        int threadId = Thread.CurrentThread.ManagedThreadId;
        ScalePlkInfo scaleInfo = new ScalePlkInfo();
        // tryStep records how far the worker got. Only the general exception handler logs it,
        // which shows which send or read step failed.
        int tryStep = 0;
        isWorkEnable = true;
        // One 1000-byte receive buffer is reused for polls and command replies. A 127-register
        // poll reply is 3 + 254 + 2 = 259 bytes, so it fits.
        byte[] buff = new byte[1000];
        TcpClient mTcp = new TcpClient();
        try
        {
            // ----- CONNECT -----
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Connect is bounded both by 500 ms and by the caller's token. Either one ends it with
            // OperationCanceledException, which the first catch handles. A refused connection
            // throws a socket error that reaches the general catch instead.
            linkedCts.CancelAfter(500);

            await mTcp.ConnectAsync(_host, _port, linkedCts.Token);
            
            tryStep = 1;
            if (!mTcp.Connected)
            {
                if (onScaleError != null)
                    onScaleError.Invoke($"Ошибка соединения \"{_host}:{_port}\"", true, true);
                isWorkEnable = false;
                return;
            }

            tryStep = 2;
            
            // Block order matters here. The CM7 decoder replaces scaleInfo with a new object, and
            // the CM4 decoder fills its fields into that object, so reading CM4 first would lose
            // the CM4 fields.
            if (!ReadEEPROM_CM7(mTcp, ref scaleInfo))
            {
                if (onScaleError != null)
                    onScaleError.Invoke("Eror read CM7 Eeprom", true, true);
                isWorkEnable = false;
                return;
            }

            tryStep = 3;
            
            if (!ReadEEPROM_CM4(mTcp, ref scaleInfo))
            {
                if (onScaleError != null)
                    onScaleError.Invoke("Eror read CM4 Eeprom", true, true);
                isWorkEnable = false;
                return;
            }
            tryStep = 4;
            // Raised once per run with both blocks decoded, before the first poll.
            if (onScaleInfo != null)
                onScaleInfo(scaleInfo);
            
            // Each pass polls status once, then either re-reads the EEPROM if asked or sends at
            // most one queued command.
            while (!isGlobalStop && !token.IsCancellationRequested)
            {
                // The 5 ms delay doubles as the loop's cancellation point. A cancelled token makes
                // it throw OperationCanceledException, which ends the worker through the first
                // catch.
                await Task.Delay(5, token); // ожидание 5 мс
                tryStep = 5;
                // Modbus read-holding-registers request: device 1, function 3, start register
                // 0x00A0 (160), count 0x007F (127 registers = 254 bytes). Decode_D128_D160 checks
                // exactly that byte count.
                byte[] cmd = Crc16Modbus.GetDataWithCRC(new byte[]{0x01,0x03,0x00,0xA0,0x00,0x7f });
                if (mTcp != null && mTcp.Connected)
                {
                    NetworkStream netStream = mTcp.GetStream();
                    netStream.Write(cmd, 0, cmd.Length);
                    // Gives the controller 50 ms to answer before the first read attempt.
                    Thread.Sleep(50);
                    tryStep = 6;
                    int count = 0;
                    int cntErrorFrame = 0;
                    // Makes up to four attempts 50 ms apart: cntErrorFrame values 0, 1, 2 and 3
                    // pass the test and 4 does not. The loop ends at the first read that returns
                    // bytes, whether or not they decode, so a bad frame is dropped rather than
                    // retried.
                    do
                    {
                        tryStep = 7;
                        if (netStream.DataAvailable)
                        {
                            count = netStream.Read(buff, 0, buff.Length);
                        }
                        tryStep = 8;
                        if (count > 0)
                        {
                            tryStep = 9;
                           tryStep = 10;
                            // Decodes only what this single Read returned. The decoder checks CRC,
                            // header and length, and raises its own non-halting error when a check
                            // fails.
                            if (Decode_D128_D160(buff, count,out var scaleData))
                            {
                                if (scaleData != null)
                                {
                                    tryStep = 11;
                                    // A result is a frame with Flag in 1..9 (but not 2) and a
                                    // MeasureID different from last time. The same measurement is
                                    // reported on every poll until its id changes, so the id test
                                    // limits onScaleResult to once per item. Polls with ids 7, 7,
                                    // 8 raise it for 7 and 8 only.
                                    if (scaleData.Flag>0 && scaleData.Flag<10 && scaleData.Flag!=2)
                                    {
                                        if (scaleData.MeasureID != LastProductId)
                                        {
                                            Step++;
                                            LastProductId = scaleData.MeasureID;
                                            tryStep = 12;
                                            // Queues the weight acknowledgement for LastProductId.
                                            // It goes out in this pass's command slot or a later
                                            // one, depending on higher-ranked pending bits.
                                            Interlocked.Or(ref Flags, AcceptWeightFlag);
                                            if (onScaleResult != null)
                                                onScaleResult(scaleData);
                                        }
                                    }

                                    // Status is raised for every decoded frame, result or not.
                                    // Like every event here, it runs on the worker's thread-pool
                                    // thread, not the caller's thread.
                                    if (onScaleStatus != null)
                                        onScaleStatus(scaleData);
                                    LastScaleStatus = scaleData.Copy();
                                }
                            }
                            else
                            {
                                tryStep = 113;
                                // Marks the attempt as failed; the count check below then leaves
                                // the loop anyway.
                                cntErrorFrame = 10;
                            }
                            tryStep = 13;

                        }
                        else
                            Thread.Sleep(50);
                        if (count != 0)
                            break;
                    } while (cntErrorFrame++ < 3); // не более 4 попыток чтения
                    
                    tryStep = 14;

                }
                else
                {
                    // A closed connection ends the loop after this pass; nothing here reconnects.
                    isGlobalStop = true; // останавливаем процесс из-за потери соединения
                }

                Thread.Sleep(0);
                
                // SendCollect
                if ((Flags & ReadEepromCm7Flag) > 0)
                {
                    // Clearing by subtraction is exact here, because the bit was just seen set and
                    // only this thread clears it.
                    Interlocked.Add(ref Flags, -ReadEepromCm7Flag);
                    if (mTcp != null)
                    {
                        // CM7's decoder makes a new info: CM4 is read into it again, as at the start.
                        if (ReadEEPROM_CM7(mTcp, ref scaleInfo) && ReadEEPROM_CM4(mTcp, ref scaleInfo))
                        {
                            if (onScaleInfo != null)
                                onScaleInfo(scaleInfo);
                        }
                        else
                        {
                            // Non-halting: polling continues after a failed re-read.
                            if (onScaleError != null)
                                onScaleError.Invoke("Eror read CM7 Eeprom", false, true);
                        }
                    }
                }
                else if (Flags > 0)
                {
                    tryStep = 77;
                    byte[]? dataToSend = null;
                    int isGroupParam = 0;
                    // Priority chain: one command per pass, and the first set bit wins in this
                    // order. A bit set again while it waits simply stays set, so the request is
                    // delayed, not lost.
                    if ((Flags & SetupGroupParamsFlag) > 0)
                    {
                        tryStep = 78;
                        Interlocked.Add(ref Flags, -SetupGroupParamsFlag);
                        dataToSend = GetDataToSetupGroupParams(PlkParams);
                    }
                    else if ((Flags & SetGroupParamsValuesFlags) > 0)
                    {
                        tryStep = 79;
                        Interlocked.Add(ref Flags, -SetGroupParamsValuesFlags);
                        if(_timing!=null)
                            dataToSend = GetDataToSendPlkParams(_timing);
                    }
                    else if ((Flags & StartFlag) > 0)
                    {
                        tryStep = 80;
                        Interlocked.Add(ref Flags, -StartFlag);
                        // The static time is 0 in normal stop mode and the configured
                        // mParam.StaticTime otherwise.
                        dataToSend = GetDataToStartStop(true, isCamEn, isPrinterEn, isScaleEn, isStopModeNormal?0: mParam.StaticTime);
                            
                    }
                    else if ((Flags & StopFlag) > 0)
                    {
                        tryStep = 81;
                        Interlocked.Add(ref Flags, -StopFlag);
                        dataToSend = GetDataToStartStop(false, isCamEn, isPrinterEn, isScaleEn, isStopModeNormal?0: mParam.StaticTime);
                            
                    }
                    else if ((Flags & AcceptWeightFlag) > 0)
                    {
                        tryStep = 82;
                        Interlocked.Add(ref Flags, -AcceptWeightFlag);
                        // Acknowledges only the most recent result id. If two results arrive
                        // before this runs, the flag is set once and only the later id is sent.
                        dataToSend = GetDataToAcceptWeight(LastProductId);
                    }
                    else if ((Flags & GetGroupParamsFlags) > 0)
                    {
                        tryStep = 83;
                        Interlocked.Add(ref Flags, -GetGroupParamsFlags);
                        // isGroupParam marks that the reply must be decoded as the group-parameter
                        // block and passed to onPlkParams.
                        dataToSend = GetPlkParams();
                        isGroupParam = 1;
                    }
                    else if ((Flags & SetMode10Flag) > 0)
                    {
                        tryStep = 84;
                        Interlocked.Add(ref Flags, -SetMode10Flag);
                        dataToSend = GetDataToSetMode(10); // Перезагрузка параметров весов
                    }
                    else if ((Flags & SetMode57Flag) > 0)
                    {
                        tryStep = 841;
                        Interlocked.Add(ref Flags, -SetMode57Flag);
                        dataToSend = GetDataToSetMode(57); // сохранение параметров, установленных пользователем
                    }
                    else if ((Flags & SetZeroFlag) > 0)
                    {
                        tryStep = 847;
                        Interlocked.Add(ref Flags, -SetZeroFlag);
                        dataToSend = GetDataToSetZero(); // установка нуля
                    }
                    else if ((Flags & AcceptCameraFlag) > 0)
                    {
                        tryStep = 842;
                        Interlocked.Add(ref Flags, -AcceptCameraFlag);
                        dataToSend = GetDataToAcceptCamera(IdProdForCameraAccept,valueForAccept); // подтверждение от камеры
                    }
                    else if ((Flags & AcceptSplitterFlag) > 0)
                    {
                        tryStep = 843;
                        Interlocked.Add(ref Flags, -AcceptSplitterFlag);
                        dataToSend = GetDataToAcceptSplitter(IdProdForSplitter); // подтверждение для сортировщика
                    }
                    else if ((Flags & UserCalibrateInitFlag) > 0)
                    {
                        Interlocked.Add(ref Flags, -UserCalibrateInitFlag);
                        dataToSend = GetDataToSetMode(40); // начать калибровку
                    }
                    else if ((Flags & UserCalibrateCal0Flag) > 0)
                    {
                        Interlocked.Add(ref Flags, -UserCalibrateCal0Flag);
                        dataToSend = GetDataToSetMode(41); // калибровка 0
                    }
                    else if ((Flags & UserCalibrateAngle1Flag) > 0)
                    {
                        Interlocked.Add(ref Flags, -UserCalibrateAngle1Flag);
                        dataToSend = GetDataToSetMode(42); // калибровка угла А
                    }
                    else if ((Flags & UserCalibrateAngle2Flag) > 0)
                    {
                        Interlocked.Add(ref Flags, -UserCalibrateAngle2Flag);
                        dataToSend = GetDataToSetMode(43); // калибровка угла B
                    }
                    else if ((Flags & UserCalibrateCalWFlag) > 0)
                    {
                        Interlocked.Add(ref Flags, -UserCalibrateCalWFlag);
                        dataToSend = GetDataToSetMode44((double)WeightCalibrate); // калибровка веса
                    }
                    else if ((Flags & UserCalibrateStoreFlag) > 0)
                    {
                        Interlocked.Add(ref Flags, -UserCalibrateStoreFlag);
                        dataToSend = GetDataToSetMode(39); // сохранить калибровку
                    }
                    else if ((Flags & UserCalibrateExitWithoutStoreFlag) > 0)
                    {
                        Interlocked.Add(ref Flags, -UserCalibrateExitWithoutStoreFlag);
                        dataToSend = GetDataToSetMode(0); // вернуться в нормальный режим
                    }
                    else if ((Flags & ErrorClearFlag) > 0)
                    {
                        Interlocked.Add(ref Flags, -ErrorClearFlag);
                        dataToSend = GetDataToSetMode(11); // модификатор Nerr удалить
                    }
                    else if ((Flags & StoreEepromCm7Flag) > 0)
                    {
                        tryStep = 84;
                        Interlocked.Add(ref Flags, -StoreEepromCm7Flag);
                        dataToSend = GetDataToSetEepromCm7(_scaleInfo);
                        // Queues a read of both blocks so onScaleInfo reports what the controller
                        // now holds. That read runs at the start of a following pass, ahead of
                        // every other command.
                        Interlocked.Or(ref Flags, ReadEepromCm7Flag);   // read back what the controller holds
                    }
                    else if ((Flags & StoreEepromCm4Flag) > 0)
                    {
                        tryStep = 84;
                        Interlocked.Add(ref Flags, -StoreEepromCm4Flag);
                        dataToSend = GetDataToSetEepromCm4(_scaleInfo);
                        Interlocked.Or(ref Flags, ReadEepromCm7Flag);   // read back what the controller holds
                    }
                    else if ((Flags & SetMode) > 0)
                    {
                        tryStep = 84;
                        Interlocked.Add(ref Flags, -SetMode);
                        dataToSend = GetDataToSetMode(ModeToSet);
                    }

                    // A null frame sends nothing, for example when GetDataToSetEepromCm7 gets null
                    // info. Its flag has already been cleared, so that request is dropped.
                    if (mTcp != null && mTcp.Connected && dataToSend!=null)
                    {
                        tryStep = 90;
                        NetworkStream netStream = mTcp.GetStream();
                        netStream.Write(dataToSend, 0, dataToSend.Length);
                        // The reply is read only after 100 ms, then with up to four attempts 50 ms
                        // apart, stopping at the first read that returns bytes. Any reply other
                        // than the group-parameter read is consumed here and ignored.
                        Thread.Sleep(100);
                        int cnt = 0;
                        int cntErrorFrame = 0;
                        int count = 0;
                        for (int i = 0; i < 4; i++)
                        {
                            if (netStream.DataAvailable)
                            {
                                count = netStream.Read(buff, 0, buff.Length);
                                if (isGroupParam == 1)
                                {
                                    isGroupParam = 0;
                                    if (Decode_New_D128_D159(buff, count,out var scaleData))
                                    {
                                        if (onPlkParams != null)
                                            onPlkParams(scaleData);
                                    }
                                }

                            }
                            else
                                Thread.Sleep(50);
                            if (count != 0)
                                break;
                            cntErrorFrame++;
                            if(cntErrorFrame>4) //если 4 раза получили ошибку, то уходим из цикла
                                break;

                        }
                    }
                }
            }
            // останов
            if (onScaleError != null)
                onScaleError.Invoke($"Exit", true, true);
            // Normal loop exit after a lost connection is reported as the halting error "Exit".
            isWorkEnable = false;
            try { mTcp?.Close(); } catch { }
        }
        catch (OperationCanceledException ex)
        {
           // Cancellation from StopAsync, or the 500 ms connect limit, lands here and is logged
           // without tryStep.
           LogCatch(mParam, ex, "ScalewProcess");
            if (onScaleError != null)
                onScaleError.Invoke($"{ex.Message}", true, true);
            isWorkEnable = false;
            return;
        }
        catch (Exception ex)
        {
            LogCatch(mParam, ex, "ScalewProcess + step = "+tryStep);
            if (onScaleError != null)
                onScaleError.Invoke($"{ex.Message}", true, true);
            isWorkEnable = false;
            return;
        }
        finally
        {
            // Runs on every exit, including the early returns after a failed EEPROM read.
            try { mTcp?.Close(); } catch { }
            mTcp?.Dispose();
        }
    }
    

    /// <summary>
    /// Запрос чтения Eeprom(CM7)
    /// </summary>
    /// <returns>Если есть ответ возвращает toRead = true </returns>
    private bool ReadEEPROM_CM7(TcpClient mTcp, ref ScalePlkInfo scaleInfo)
    {
        int count = 0;
        // Reads 32 registers starting at 0x0020, i.e. registers 32..63. Bytes already waiting are
        // drained first, so an old reply is not taken as this answer. There is a single read after
        // a fixed 100 ms; no data by then means false.
        byte[] cmd = Crc16Modbus.GetDataWithCRC(new byte[]{0x01,0x03,0x00,0x20,0x00,0x20 });
        if (mTcp != null && mTcp.Connected)
        {
            byte[] data = new byte[1000];
            
            NetworkStream netStream = mTcp.GetStream();
            if (netStream.DataAvailable)
            {
                netStream.Read(data, 0, data.Length);
            }
            netStream.Write(cmd, 0, cmd.Length);
            Thread.Sleep(100);
            if (netStream.DataAvailable)
            {
                count = netStream.Read(data, 0, data.Length);
                if (count > 0)
                {
                    return Decode_New_D32_D63(data, count, ref scaleInfo);
                }
            }
        }
        return false;
    }
    
    
    /// <summary>
    /// Запрос чтения Eeprom(CM4)
    /// </summary>
    /// <returns>Если есть ответ возвращает toRead = true </returns>
    private bool ReadEEPROM_CM4(TcpClient mTcp, ref ScalePlkInfo scaleInfo)
    {
        // Same exchange as ReadEEPROM_CM7, but for registers 0..31. The decoder fills the existing
        // scaleInfo instead of replacing it.
        byte[] cmd = Crc16Modbus.GetDataWithCRC(new byte[]{0x01,0x03,0x00,0x00,0x00,0x20 });
        if (mTcp != null && mTcp.Connected)
        {
            byte[] data = new byte[1000];
            
            NetworkStream netStream = mTcp.GetStream();
            if (netStream.DataAvailable)
            {
                netStream.Read(data, 0, data.Length);
            }
            netStream.Write(cmd, 0, cmd.Length);
            Thread.Sleep(100);
            int count = 0;

            if (netStream.DataAvailable)
            {
                count = netStream.Read(data, 0, data.Length);
                if (count > 0)
                {
                    return Decode_New_D0_D31(data, count, ref scaleInfo);
                }
            }

        }
        return false;
    }

    /// <summary>
    /// Обработка полученный данных 
    /// </summary>
    bool Decode_D128_D160(byte[] buff, int len, out ScaleData? scaleData)
    {
        // Frame checks shared by all four decoders: at least 5 bytes, and a CRC over all but the
        // last two bytes that matches the trailing low/high pair. They also require address 1,
        // function 3 and the expected byte count. Each failure raises a non-halting onScaleError
        // and returns false. On success, data holds the frame without its CRC, and offsets below
        // count from the address byte.
        scaleData = null;
        if (buff == null || buff.Length < len || len < 5)
        {
            if (onScaleError != null)
                onScaleError.Invoke("Ошибка данных", false, true);
            return false;
        }
        //проверка контрольной суммы
        byte[] data = new byte[len - 2];
        Buffer.BlockCopy(buff, 0, data, 0, len - 2);
        var crc = Crc16Modbus.CalculateCrc(data);
        var crcRes = (ushort)((((int)buff[len - 1]) << 8) + ((int)buff[len - 2]));
        if (crc != crcRes)
        {
            if (onScaleError != null)
                onScaleError.Invoke("Ошибка контрольной суммы", false, true);
            return false;
        }

        if (data[0] != 0x01 || data[1] != 0x03)
        {
            if (onScaleError != null)
                onScaleError.Invoke("Ошибка заголовка", false, true);
            return false;
        }

        // 254 bytes equals the 127 registers the poll asks for.
        var bytecount = data[2];
        if (bytecount != 254)
        {
            if (onScaleError != null)
                onScaleError.Invoke($"Ошибка длины данных ({bytecount} <> 254 байт )", false, true);
            return false;
        }

        int startindex = 3;
        scaleData = new ScaleData();
        scaleData.Status1 = Crc16Modbus.Get16Int(data, startindex); //3-4
        startindex += 2;
        // The splitter status is bit 0x80 (value 128) of Status1; the flag constant is used here
        // only for that bit value.
        scaleData.StatusSplitter = ((scaleData.Status1 & SetGroupParamsValuesFlags)>0)?1:0;
        scaleData.Status2 = Crc16Modbus.Get16Int(data, startindex); //5-6
        startindex += 2;
        scaleData.Status3 = Crc16Modbus.Get16Int(data, startindex); //7-8
        startindex += 2;
        scaleData.Status4 = Crc16Modbus.Get16Int(data, startindex); //9-10
        startindex += 2;
        scaleData.PlkHardError = Crc16Modbus.Get16Int(data, startindex); //11-12
        startindex += 2;
        scaleData.PlkCM4Error = Crc16Modbus.Get16Int(data, startindex); //13-14
        startindex += 2;
        scaleData.StatusMotion = Crc16Modbus.Get16Int(data, startindex); //15-16
        startindex += 2;
        var Flt_1 = Crc16Modbus.Get16Int(data, startindex); //17-18
        startindex += 2;
        var Para_Change = Crc16Modbus.Get16Int(data, startindex); //19-20
        startindex += 2;
        var Para_Com = Crc16Modbus.Get16Int(data, startindex); //21-22
        startindex += 2;
        startindex += 2; // EEpromTimes не требуется //23-24
        startindex += 2; // ErrorLevel не требуется //25-26
        startindex += 2; // Reserv1 не требуется //27-28
        startindex += 2; // REF_MEC_SOFT_VERSION //29-30
        startindex += 2; // REF_MEC_HARD_VERSION //31-32
        startindex += 2; // REF_ALG_ALGO_VERSION //33-34
        startindex += 2; // = tmpUInt16; //35-36
        startindex += 2; // = tmpInt16; //37-38
        startindex += 2; // = tmpInt16[0];  Вибровремя //39-40
        startindex += 2; // = tmpInt16[1];  //41-42
        startindex += 2; // = tmpInt16[2];  //43-44
        startindex += 2; // = tmpInt16[3];  Vsinkhronizatsii //45-46
        startindex += 2; // = tmpInt16[4];  VremyaSinhronizatsii //47-48
        startindex += 2; // Reserv3 //49-50
        startindex += 2; // Reserv4 //51-52
        startindex += 2; //53-54
        startindex += 2; //55-56
        startindex += 2; //57-58
        startindex += 2; //59-60
        startindex += 2; //61-62
        startindex += 2; //63-64
        startindex += 2; //65-66
        startindex += 2; //67-68
        // By this point the offset is 3 + 10 registers read (20 bytes) + 23 skipped (46 bytes) =
        // 69. The version text is therefore built from data[69] and data[70] as two-digit
        // decimals: bytes 3 and 12 give "01.03.12".
        scaleData.Dlc_PO = $"01.{data[startindex++]:00}.{data[startindex++]:00}";

        var tmpint32 =Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        // 32-bit weight readings carry four decimals: a raw value of 12345 becomes 1.2345.
        scaleData.WeightCurrent = tmpint32 / 10000.0;
        scaleData.Adc1 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleData.Adc2 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;

        tmpint32 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleData.DlC1_Base = tmpint32 / 10000.0;
        
        tmpint32 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleData.DlC2_Base = tmpint32 / 10000.0;
        tmpint32 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleData.DlC1_User = tmpint32 / 10000.0;
        tmpint32 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleData.DlC2_User = tmpint32 / 10000.0;
        tmpint32 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleData.ZeroCurrent = tmpint32 / 10000.0;
        startindex += 2; // Copy_of_Nomin_obshiy_ves
        startindex += 2; // Copy_of_Nomin_chislo_tochek

        scaleData.Flag = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;

        tmpint32 = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        // Delta, Result and the four filter values carry one decimal, so 1234 becomes 123.4. Delta
        // comes from a 16-bit register, so it is never negative.
        scaleData.Delta = tmpint32 / 10.0;
        tmpint32 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleData.Result = tmpint32 / 10.0;
        tmpint32 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleData.Flt1 = tmpint32 / 10.0;
        tmpint32 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleData.Flt2 = tmpint32 / 10.0;
        tmpint32 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleData.Flt3 = tmpint32 / 10.0;
        tmpint32 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleData.Flt4 = tmpint32 / 10.0;
        scaleData.StatusWeight = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleData.ErrorWeight = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleData.DataPoints = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        // The last field read ends at byte 139; the rest of the 254-byte block is not parsed.
        scaleData.MeasureID = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        return true;
    }

    /// <summary>
    /// Обработка полученных параметров группы
    /// </summary>
    bool Decode_New_D128_D159(byte[] buff, int len, out TimingSettings groupParam)
    {
        // Unlike Decode_D128_D160, groupParam is never null: on any failure the caller gets an
        // empty TimingSettings together with false.
        groupParam = new TimingSettings();
        if (buff == null || buff.Length < len || len < 5)
        {
            if (onScaleError != null)
                onScaleError.Invoke("Ошибка данных", false, true);
            return false;
        }
        //проверка контрольной суммы
        byte[] data = new byte[len - 2];
        Buffer.BlockCopy(buff, 0, data, 0, len - 2);
        var crc = Crc16Modbus.CalculateCrc(data);
        var crcRes = (ushort)((((int)buff[len - 1]) << 8) + ((int)buff[len - 2]));
        if (crc != crcRes)
        {
            if (onScaleError != null)
                onScaleError.Invoke("Ошибка контрольной суммы", false, true);
            return false;
        }

        if (data[0] != 0x01 || data[1] != 0x03)
        {
            if (onScaleError != null)
                onScaleError.Invoke("Ошибка заголовка", false, true);
            return false;
        }

        var bytecount = data[2];
        // 64 bytes equals the 32 registers GetPlkParams requests.
        if (bytecount != 64)
        {
            if (onScaleError != null)
                onScaleError.Invoke($"Ошибка длины данных ({bytecount} <> 64 байт )", false, true);
            return false;
        }

        int startindex = 3;

        List<string> paramList = new List<string>();
        groupParam.Position = Crc16Modbus.Get16Int(data, startindex); //3-4
        startindex += 2;
        groupParam.Velocity = Crc16Modbus.Get16Int(data, startindex); //5-6
        startindex += 2;
        groupParam.PrintLocalFirstDelay = Crc16Modbus.Get16Int(data, startindex); //7-8
        startindex += 2;
        groupParam.PrintLocalSecondDelay = Crc16Modbus.Get16Int(data, startindex); //9-10
        startindex += 2;
        groupParam.CamTriggerDelay = Crc16Modbus.Get16Int(data, startindex); //11-12
        startindex += 2;
        groupParam.PlkRejectDelay = Crc16Modbus.Get16Int(data, startindex); //13-14
        startindex += 2;
        groupParam.PlkRejectDuration = Crc16Modbus.Get16Int(data, startindex); //15-16
        startindex += 2;
        groupParam.SplitterDelay = Crc16Modbus.Get16Int(data, startindex); //17-18
        startindex += 2;
        groupParam.AntiBounce = Crc16Modbus.Get16Int(data, startindex); //19-20
        startindex += 2;
        // Four reserved registers are skipped, so TareWeight comes from bytes 29-30. These are the
        // same register slots GetDataToSendPlkParams fills at frame indices 33-34, whose header is
        // 4 bytes longer.
        startindex += 2;//resrv6
        startindex += 2;//resrv7
        startindex += 2;//resrv8
        startindex += 2;//resrv9
        groupParam.TareWeight = Crc16Modbus.Get16Int(data, startindex);; //29-30
        startindex += 2;
        groupParam.MinGate = Crc16Modbus.Get16Int(data, startindex); //31-32
        startindex += 2;
        groupParam.MaxGate = Crc16Modbus.Get16Int(data, startindex); //33-34
        startindex += 2;
        groupParam.FixWeight = Crc16Modbus.Get16Int(data, startindex); //35-36
        startindex += 2;

        return true;

    }
    
    /// <summary>
    /// Запрос чтения Eeprom
    /// </summary>
    /// <returns>Если есть ответ возвращает toRead = true </returns>
    bool Decode_New_D32_D63(byte[] buff, int len, ref ScalePlkInfo scaleInfo)
    {
        if (buff == null || buff.Length < len || len < 5)
        {
            if (onScaleError != null)
                onScaleError.Invoke("Ошибка данных", false, true);
            return false;
        }

        //проверка контрольной суммы
        byte[] data = new byte[len - 2];
        Buffer.BlockCopy(buff, 0, data, 0, len - 2);
        var crc = Crc16Modbus.CalculateCrc(data);
        var crcRes = (ushort)((((int)buff[len - 1]) << 8) + ((int)buff[len - 2]));
        if (crc != crcRes)
        {
            if (onScaleError != null)
                onScaleError.Invoke("Ошибка контрольной суммы", false, true);
            return false;
        }

        if (data[0] != 0x01 || data[1] != 0x03)
        {
            if (onScaleError != null)
                onScaleError.Invoke("Ошибка заголовка", false, true);
            return false;
        }

        var bytecount = data[2];
        if (bytecount != 64)
        {
            if (onScaleError != null)
                onScaleError.Invoke($"Ошибка длины данных ({bytecount} <> 64)", false, true);
            return false;
        }

        int startindex = 3;
        // Replaces the caller's object, discarding every field decoded before this call; this is
        // why the CM4 read must follow it.
        scaleInfo = new ScalePlkInfo();
        
        //32
        startindex += 2;//Reserv0
        startindex += 2;//Reserv1
        startindex += 2;//Reserv2
        scaleInfo.NPV = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleInfo.NPV_Str = scaleInfo.NPV.ToString();
        // e is NPV / 3 with integer division, stored as text: NPV 60 gives "20", and NPV 61 also
        // gives "20".
        scaleInfo.e = (scaleInfo.NPV/3).ToString();
        scaleInfo.Points = Crc16Modbus.Get16Int(data, startindex); 
        startindex += 2;
        scaleInfo.Diaps = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        // These two skipped registers are where GetDataToSetEepromCm7 writes its povtornost and
        // chargl values.
        startindex += 2;//Copy_of_Nomin_Str
        startindex += 2;//Copy_of_Nomin_Str2
        // Nine 32-bit values follow in Get32Int's low-register-first order: four base, CalCode and
        // four user values, the last one ending at byte 55.
        scaleInfo.BaseU0_1 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleInfo.BaseU0_2 = Crc16Modbus.Get32Int(data, startindex); 
        startindex += 4;
        scaleInfo.BaseUmax_1 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleInfo.BaseUmax_2 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        
        scaleInfo.CalCode = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleInfo.UserU0_1 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleInfo.UserU0_2 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleInfo.UserUmax_1 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        scaleInfo.UserUmax_2 = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;

        return true;
    }

    /// <summary>
    /// Запрос чтения Eeprom
    /// </summary>
    /// <returns>Если есть ответ возвращает toRead = true </returns>
    bool Decode_New_D0_D31(byte[] buff, int len, ref ScalePlkInfo scaleInfo)
    {
        if (buff == null || buff.Length < len || len < 5)
        {
            if (onScaleError != null)
                onScaleError.Invoke("Ошибка данных", false, true);
            return false;
        }

        //проверка контрольной суммы
        byte[] data = new byte[len - 2];
        Buffer.BlockCopy(buff, 0, data, 0, len - 2);
        var crc = Crc16Modbus.CalculateCrc(data);
        var crcRes = (ushort)((((int)buff[len - 1]) << 8) + ((int)buff[len - 2]));
        if (crc != crcRes)
        {
            if (onScaleError != null)
                onScaleError.Invoke("Ошибка контрольной суммы", false, true);
            return false;
        }

        if (data[0] != 0x01 || data[1] != 0x03)
        {
            if (onScaleError != null)
                onScaleError.Invoke("Ошибка заголовка", false, true);
            return false;
        }

        var bytecount = data[2];
        if (bytecount != 64)
        {
            if (onScaleError != null)
                onScaleError.Invoke($"Ошибка длины данных ({bytecount} <> 64)", false, true);
            return false;
        }

        int startindex = 3;

        List<string> paramList = new List<string>();
        //0                                 1                               Value
        //Reserv1                Reserv1 (Bit31..Bit20 + 4  Bits reserv) +--> DeviceType (Bit0..Bit3)   0 - Not Work, 1 - Plk, 2 - Dozirator
        //Plk_PO (2 bytes)                   ReadOnly
        //Mileage                Mileage(2 bytes)                         ReadOnly
        //Dlc_SN (4 bytes)                   ReadOnly
        //RegAdrStart         Reserv                       ReadOnly !!!
        //PlateLenthScale     PlateLengthOut               cm
        //PhotoDistanceIn     KCFC                         cm/700
        //JCFC                Reserv2                      * 100              Notactual in new interface
        //StopLengthAfterStop RejectorDistance             cm
        //Reject              Reserv3                                         ReadOnly  
        //UserClientType      Reserv4                                         ReadOnly
        //RejectorType        Reserv5                                         ReadOnly
        //SplitterType        Reserv6                                         ReadOnly
        //Reserv7             AutoStopMode
        startindex += 2;
        // Fills the caller's object in place, so the CM7 fields decoded just before are kept.
        // Bytes 5-6 are shown as four hex digits.
        scaleInfo.Plk_PO = Crc16Modbus.GetHexData(data, startindex, 2);
        startindex += 2;
        scaleInfo.Mileage = Crc16Modbus.Get32Int(data, startindex);
        startindex += 4;
        // The serial is shown as eight hex digits in word-swapped order, matching Get32Int: bytes
        // 00 12 34 56 give "34560012".
        scaleInfo.Dlc_SN = Crc16Modbus.GetHexData(data, startindex, 4);
        startindex += 4;
        // One register is skipped here, so PlateLenthScale comes from register 7, the same slot
        // GetDataToSetEepromCm4 writes it to.
        startindex += 2;
        scaleInfo.PlateLenthScale = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleInfo.PlateLengthOut = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleInfo.PhotoDistanceIn = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleInfo.KCFC = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleInfo.JCFC = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleInfo.Reserv2 = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleInfo.StopLengthAfterStop = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleInfo.RejectorDistance = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        startindex += 2;//Reject
        scaleInfo.Reserv3 = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleInfo.UserClientType = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleInfo.Reserv4 = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleInfo.RejectorType = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleInfo.Reserv5 = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleInfo.SplitterType = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleInfo.Reserv6 = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        scaleInfo.Reserv7 = Crc16Modbus.Get16Int(data, startindex);
        startindex += 2;
        // AutoStopMode is register 24; registers 25..31 of the block are not read.
        scaleInfo.AutoStopMode = Crc16Modbus.Get16Int(data, startindex);

        startindex += 2;

        return true;
    }

    /// <summary>
    /// подготовка команд
    /// </summary>
    private byte[] GetPlkParams()
    {
        // Reads 32 registers from 0x0080 (registers 128..159). The last two bytes are a fixed CRC
        // for these six bytes rather than a computed one, so changing any header byte means
        // recomputing them, for example with GetDataWithCRC. Each call also writes a line to
        // logpar.txt.
        byte[] data = new byte[]{0x01,0x03,0x00,0x80,0,32, 0x45,0xFA};

        Common.Logging.LogFile(mParam.InitDirectory, "logpar.txt","GetPlkParams ", "SP8");
        return data;
    }
    
    /// <summary>
    /// подготовка команд
    /// </summary>
    private byte[] GetDataToStartStop(bool _isStart, bool _isCamEn, bool _isPrinterEn, bool _isScaleEnable, int _StaticTime)
    {
        // Write-multiple-registers frame (function 16): start register 64, 64 registers and 128
        // data bytes from index 7, then CRC at 135-136, 137 bytes in all. Frame index i maps to
        // register 64 + (i - 7) / 2, and it is the high byte when i - 7 is even.
        byte[] data = new byte[137];
        data[0] = 0x01;
        data[1] = 16;
        data[2] = 0;
        data[3] = 64;
        data[4] = 0;
        data[5] = 64;
        data[6] = 128;
        // Start/stop goes in the low byte of register 96 (index 72): 1 for start, 2 for stop. The
        // enables use 1 for on and 2 for off in registers 99, 100 and 101.
        data[72] = _isStart ? (byte)1 : (byte)2;
        data[78] = (_isCamEn) ? (byte)1 : (byte)2;
        data[80] = (_isPrinterEn) ? (byte)1 : (byte)2;
        // The scale register is switched on when either the scale or the printer is enabled.
        data[82] = (_isScaleEnable || _isPrinterEn) ? (byte)1 : (byte)2;
        // The static time goes big-endian into register 102; only its low 16 bits are sent.
        data[83] = (byte)(_StaticTime >> 8);
        data[84] = (byte)_StaticTime;
        Crc16Modbus.FillCrc(ref data);
        return data;
    }
    
    /// <summary>
    /// Same 137-byte frame as start/stop, using the enables and static time from the last
    /// SendStartAll. Index 72 stays 0, and the group value goes in the low byte of register 98
    /// (index 76).
    /// </summary>
    private byte[] GetDataToSetupGroupParams(int GroupParam)
    {
        int _StaticTime = isStopModeNormal ? 0 : mParam.StaticTime;
        
        byte[] data = new byte[137];
        data[0] = 0x01;
        data[1] = 16;
        data[2] = 0;
        data[3] = 0x40;
        data[4] = 0;
        data[5] = 0x40;
        data[6] = 128;
        // Only the low 8 bits of GroupParam are sent: 300 would go out as 44.
        data[76] = (byte)GroupParam;
        
        data[78] = (isCamEn) ? (byte)1 : (byte)2;
        data[80] = (isPrinterEn) ? (byte)1 : (byte)2;
        data[82] = (isScaleEn || isPrinterEn) ? (byte)1 : (byte)2;
        data[83] = (byte)(_StaticTime >> 8);
        data[84] = (byte)_StaticTime;
        
        
        
        Crc16Modbus.FillCrc(ref data);
        Common.Logging.LogFile(mParam.InitDirectory, "logpar.txt",$"GetDataToSetupGroupParams = {GroupParam}", "SP9");
        return data;
    }

    /// <summary>
    /// Создание строки по установки режима калибровки 
    /// </summary>
    /// <returns>возвращает полную строку данных</returns>
    private byte[] GetDataToSetMode44(double dCalW)
    {
        // The weight is multiplied by 10 and truncated toward zero, so 1234.56 gives 12345
        // (0x00003039). It goes into frame bytes 11-14 with the low register first, as Get32Int
        // reads it: 30 39 00 00.
        int tmpint32 = (int)(dCalW*10);
        byte[] data = new byte[137];
        data[0] = 0x01;
        data[1] = 16;
        data[2] = 0;
        data[3] = 0x40;
        data[4] = 0;
        data[5] = 0x20;
        data[6] = 128;
        // Mode 44 goes in the low byte of the first register written and is also remembered in
        // LastModeFlag.
        data[8] = (byte)(LastModeFlag = 44);
        data[9] = 0;
        data[10] = 0;
        data[11] = (byte)(tmpint32 >> 8);
        data[12] = (byte)tmpint32;
        data[13] = (byte)(tmpint32 >> 24);
        data[14] = (byte)(tmpint32 >> 16);
        Crc16Modbus.FillCrc(ref data);


        return data;
    }

    /// <summary>
    /// Создание строки 
    /// </summary>
    /// <returns>возвращает полную строку данных</returns>
    private byte[] GetDataToSetMode(int Mode)
    {
        // The mode goes in the low byte of the first register written (index 8), with only its low
        // 8 bits kept; every other data byte stays 0.
        byte[] data = new byte[137];
        data[0] = 0x01;
        data[1] = 16;
        data[2] = 0;
        data[3] = 0x40;
        data[4] = 0;
        data[5] = 0x20;
        data[6] = 128;
        data[8] = (byte)Mode;
        LastModeFlag = 0;
        Crc16Modbus.FillCrc(ref data);
        return data;
    }
    
    /// <summary>
    /// Создание строки записи по новому интерфейсу для CM7 EEPROM
    /// </summary>
    private byte[]? GetDataToSetEepromCm7(ScalePlkInfo scaleInfo)
    {
        bool isOk = true;
        
        if (scaleInfo == null)
            return null;
        int chargl1;
        int chargl2;
        int povtornostValue;
        // Two fixed value sets, chosen by NPV: exactly 60 selects the first, and any other NPV
        // selects the second.
        if (scaleInfo.NPV == 60) // 23 Pt
        {
            chargl1 = 13;//23-03
            chargl2 = 37;//23-15-25
            povtornostValue = 59;
        }
        else
        {
            chargl1 = 7; //12-03
            chargl2 = 19; //12-11-19
            povtornostValue = 33;
        }
        // chargl packs the two values as high and low byte: (37 << 8) + 13 = 9485 (0x250D),
        // otherwise (19 << 8) + 7 = 4871 (0x1307).
        int chargl = (chargl2 << 8) + chargl1;
        int povtornost = povtornostValue;
        
        // The 64-byte payload for registers 32..63 follows Decode_New_D32_D63's order. It holds
        // three zero registers, then NPV, Points, Diaps, povtornost and chargl, then the four base
        // values. CalCode and the four user values are written as 0, followed by five zero
        // registers and a zero last register.
        byte[] buffData = new byte[64];
        int ndx = 0;
        
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2);
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2);
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2);
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.NPV, 2);
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.Points, 2);
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.Diaps, 2);
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, povtornost, 2);
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, chargl, 2);
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.BaseU0_1, 4);
        ndx += 4;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.BaseU0_2, 4);
        ndx += 4;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.BaseUmax_1, 4);
        ndx += 4;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.BaseUmax_2, 4);
        ndx += 4;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 4); // calCode
        ndx += 4;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 4); //user 0-1
        ndx += 4;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 4); //user 0-2
        ndx += 4;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 4); //user MAX-1
        ndx += 4;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 4); //user MAX-2
        ndx += 4;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //Reserv
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //Reserv
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //Reserv
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //Reserv
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //Reserv
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //CRC
        ndx += 2;
        
        // Frame layout: function 16 to register 32, 32 registers, 64 bytes, payload at index 7 and
        // CRC at 71-72, giving 7 + 64 + 2 = 73 bytes.
        byte[] data = new byte[73];
        data[0] = 0x01;
        data[1] = 16;
        data[2] = 0;
        data[3] = 32;
        data[4] = 0;
        data[5] = 32;
        data[6] = 64;
        Buffer.BlockCopy(buffData, 0, data, 7, buffData.Length);
        // FillCrc fails only on a null or too-short array, so for this fixed 73-byte frame the
        // frame is returned.
        if (!Crc16Modbus.FillCrc(ref data))
            return null;
        return data;
    }

    /// <summary>
    /// Создание строки записи по новому интерфейсу для CM4 EEPROM
    /// </summary>
    private byte[]? GetDataToSetEepromCm4(ScalePlkInfo scaleInfo)
    {
        bool isOk = true;
        
        if (scaleInfo == null)
            return null;
        
        byte[] buffData = new byte[64];
        int ndx = 0;

        // Payload for registers 0..31 in Decode_New_D0_D31's order. Registers 0-6, which the
        // decoder reads as version, mileage and serial, are sent as 0. Reserv2 and Reject are also
        // sent as 0 instead of the values read.
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //REF_MEC_SOFT_VERSION
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //REF_MEC_HARD_VERSION
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //REF_ALG_ALGO_VERSION
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //Adres_Modbus_or_Profibus
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //Baudrate
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //= tmpInt16[0];  Вибровремя
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //= tmpInt16[1];
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.PlateLenthScale, 2); //PlateLenthScale
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.PlateLengthOut, 2); //PlateLengthOut
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.PhotoDistanceIn, 2); //PhotoDistanceIn
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.KCFC, 2); //kf_PPM
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.JCFC, 2); //JCFC, ExposureTimeServo
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //Reserv2
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.StopLengthAfterStop, 2); //StopLengthAfterStop
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.RejectorDistance, 2); //RejectorDistance
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); // Reject
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.Reserv3, 2); //Reserv3",
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.UserClientType, 2); //UserClientType
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.Reserv4, 2); //Reserv4
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.RejectorType, 2); //RejectorType
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.Reserv5, 2); //Reserv5
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.SplitterType, 2); //SplitterType
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.Reserv6, 2); //Reserv6
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.Reserv7, 2); //Reserv7
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, scaleInfo.AutoStopMode, 2); //AutoStopMode
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //Reserv
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //Reserv
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //Reserv
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //Reserv
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //Reserv
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //Reserv
        ndx += 2;
        isOk = isOk && GetBytes(ref buffData,ndx, 0, 2); //CRC
        ndx += 2;
        
        // Same 73-byte frame as the CM7 write, but starting at register 0.
        byte[] data = new byte[73];
        data[0] = 0x01;
        data[1] = 16;
        data[2] = 0;
        data[3] = 0;
        data[4] = 0;
        data[5] = 32;
        data[6] = 64;
        Buffer.BlockCopy(buffData, 0, data, 7, buffData.Length);
        if (!Crc16Modbus.FillCrc(ref data))
            return null;
        return data;
    }
    
    /// <summary>
    /// Size 2 writes big-endian. Size 4 writes the low register first with each register
    /// big-endian, the inverse of Get16Int and Get32Int: 0x00012345 becomes 23 45 00 01. Only the
    /// bytes written survive. Any other size writes nothing and returns false.
    /// </summary>
    private static bool GetBytes(ref byte[] data, int index, int indata, int size)
    {
        switch (size)
        {
            case 2:
                data[index + 1] = (byte)(indata & 0xFF);
                data[index + 0] = (byte)(indata >> 8);
                break;
            case 4:
                data[index + 1] = (byte)(indata & 0xFF);
                data[index + 0] = (byte)(indata >> 8);
                data[index + 3] = (byte)(indata >> 16);
                data[index + 2] = (byte)(indata >> 24);
                break;
            default: return false;
        }

        return true;
    }

    /// <summary>
    /// Создание строки подтверждения веса
    /// </summary>
    private byte[] GetDataToAcceptWeight(int ProdAcceptId)
    {
        // 137-byte frame to register 64, like GetDataToSetMode. The product id goes big-endian in
        // register 72 (indices 23-24), low 16 bits only, and register 73's low byte (index 26) is
        // set to 1.
        byte[] data = new byte[137];
        data[0] = 0x01;
        data[1] = 0x10;
        data[2] = 0x00;
        data[3] = 0x40;
        data[4] = 0x00;
        data[5] = 0x20; 
        data[6] = 0x80;
        data[23] = (byte)(ProdAcceptId>>8);
        data[24] = (byte)(ProdAcceptId);
        data[26] = 1;
   
        Crc16Modbus.FillCrc(ref data);
        return data;
    }
    
    private byte[] GetDataToAcceptCamera(int ProdAcceptId,int isOk)
    {
        // 73-byte frame: function 16, register 64, 64 data bytes. The product id goes big-endian
        // in register 74 (indices 27-28), and the low byte of the verdict goes in register 75
        // (index 30).
        byte[] data = new byte[73];
        data[0] = 0x01;
        data[1] = 0x10;
        data[2] = 0x00;
        data[3] = 0x40;
        data[4] = 0x00;
        data[5] = 0x20; 
        data[6] = 0x40;
        data[27] = (byte)(ProdAcceptId>>8);
        data[28] = (byte)(ProdAcceptId);
        data[29] = 0;
        data[30] = (byte)(isOk);
        Crc16Modbus.FillCrc(ref data);
        return data;
    }
    
    private byte[] GetDataToAcceptSplitter(int ProdAcceptId)
    {
        // Same frame layout; the product id goes in register 76 (indices 31-32) and 1 goes in
        // register 77's low byte (index 34).
        byte[] data = new byte[73];
        data[0] = 0x01;
        data[1] = 0x10;
        data[2] = 0x00;
        data[3] = 0x40;
        data[4] = 0x00;
        data[5] = 0x20; 
        data[6] = 0x40;
        data[31] = (byte)(ProdAcceptId>>8);
        data[32] = (byte)(ProdAcceptId);
        data[33] = 0;
        data[34] = (byte)(1);
        Crc16Modbus.FillCrc(ref data);
        return data;
    }

    
    /// <summary>
    /// Создание строки установки нуля
    /// </summary>
    private byte[] GetDataToSetZero()
    {
        // Same 73-byte frame with only register 69's low byte (index 18) set to 1.
        byte[] data = new byte[73];
        data[0] = 0x01;
        data[1] = 0x10;
        data[2] = 0x00;
        data[3] = 0x40;
        data[4] = 0x00;
        data[5] = 0x20; 
        data[6] = 0x40;
        data[18] = 0x01;
        Crc16Modbus.FillCrc(ref data);
        return data;
    }
    
    
    
    /// <summary>
    /// Создание строки установки пользовательских параметров
    /// </summary>
    private byte[] GetDataToSendPlkParams(TimingSettings timing)
    {
        // Writes 32 registers from 128 (0x80), the block GetPlkParams reads, in the order
        // Decode_New_D128_D159 decodes. A read-back right after therefore shows the values
        // written. Each value is sent big-endian, low 16 bits only.
        byte[] data = new byte[73];
        data[0] = 0x01;
        data[1] = 0x10;
        data[2] = 0x00;
        data[3] = 128;
        data[4] = 0x00;
        data[5] = 0x20; 
        data[6] = 0x40;
        data[7] = (byte)(timing.Position>>8);//CoordinateOfLimit
        data[8] = (byte)timing.Position;
        data[9] = (byte)(timing.Velocity>>8);//OperationSpeed
        data[10] = (byte)timing.Velocity;
        data[11] = (byte)(timing.PrintLocalFirstDelay>>8);
        data[12] = (byte)timing.PrintLocalFirstDelay;
        data[13] = (byte)(timing.PrintLocalSecondDelay>>8);
        data[14] = (byte)timing.PrintLocalSecondDelay;
        data[15] = (byte)(timing.CamTriggerDelay>>8);
        data[16] = (byte)timing.CamTriggerDelay;
        data[17] = (byte)(timing.PlkRejectDelay>>8);
        data[18] = (byte)timing.PlkRejectDelay;
        data[19] = (byte)(timing.PlkRejectDuration>>8);
        data[20] = (byte)timing.PlkRejectDuration;
        data[21] = (byte)(timing.SplitterDelay>>8);
        data[22] = (byte)timing.SplitterDelay;
        data[23] = (byte)(timing.AntiBounce>>8);
        data[24] = (byte)timing.AntiBounce;
        // Registers 137-140 are written as 0; Decode_New_D128_D159 skips them as reserved.
        data[25] = 0;
        data[26] = 0;
        data[27] = 0;
        data[28] = 0;
        data[29] = 0;
        data[30] = 0;
        data[31] = 0;
        data[32] = 0;
        data[33] = (byte)(timing.TareWeight>>8);
        data[34] = (byte)timing.TareWeight;
        data[35] = (byte)(timing.MinGate>>8);
        data[36] = (byte)timing.MinGate;
        data[37] = (byte)(timing.MaxGate>>8);
        data[38] = (byte)timing.MaxGate;
        data[39] = (byte)(timing.FixWeight>>8);
        data[40] = (byte)timing.FixWeight;

        // Registers 145-150 are zeroed explicitly. The remaining data bytes up to the CRC (indices
        // 53-70) also stay 0.
        data[41] = 0;
        data[42] = 0;
        data[43] = 0;
        data[44] = 0;
        data[45] = 0;
        data[46] = 0;
        data[47] = 0;
        data[48] = 0;
        data[49] = 0;
        data[50] = 0;
        data[51] = 0;
        data[52] = 0;
        Crc16Modbus.FillCrc(ref data);
        // Each timing write is logged to logpar.txt with its Position value.
        Common.Logging.LogFile(mParam.InitDirectory, "logpar.txt",$"Send Store Data = {timing.Position}", "SP7");
        return data;
    }

}
