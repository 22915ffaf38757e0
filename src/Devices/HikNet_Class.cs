/*
 * Wraps a code-reading camera driven through the MvCodeReader SDK. OpenHikRobot enumerates GigE
 * devices, picks the one whose current IP equals the requested one, opens it, configures trigger
 * and output lines, and starts grabbing. From then on the SDK calls ImageCallbackFunc for each
 * frame: JPEG frames are decoded into an Avalonia Bitmap, the decoded code texts are joined,
 * outline points are gathered, and the results go out through onCameraResult and onCameraData.
 * SetHikMode, SetPosition and SetAutoFocus change the open device, stopping and restarting
 * grabbing where a setting needs it. Values read from the device land in hikInfo, while isGrabbing
 * and isModeNormal track the state this class last put the device in.
 */
using System;
using System.Runtime;
using Avalonia.Media.Imaging;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Avalonia;
using System.IO;

namespace Devices
{
    using System.Runtime.InteropServices;
    using System.Text;
    using Common;

    /// <summary>
    /// Plain holder for a camera's name, IP, version strings and firmware enum. All strings start
    /// empty and fwVersion starts as Unknown, and the three-argument constructor fills only Name,
    /// IP and Version.
    /// </summary>
    public class HikCamInfo
    {
        public string Name = "";
        public string IP = "";
        public string Version = "";
        public string SDKVersion = "";
        public FirmwareVersion fwVersion = FirmwareVersion.Unknown;

        public HikCamInfo() { }
        public HikCamInfo(string _name, string _ip, string _version)
        {
            Name = _name;
            IP = _ip;
            Version = _version;
        }
    }

    partial class HikNet_Class : ICameraDevice
    {

        /// <summary>
        /// SDK reader object that every device call goes through. The constructor creates it, and
        /// OpenHikRobot binds it to a discovered device with CreateHandle and OpenDevice, so the
        /// other device methods assume a successful open has already happened.
        /// </summary>
        private MvCodeReader m_cMyDevice { get; set; } = null;

        private Common.MainParameters mParam { get; set; }

        /// <summary>
        /// LineSource values written in LoadParameters: HIK_CODE_NO_READ goes to the error line and
        /// HIK_CODE_READ_OK to the success line.
        /// </summary>
        private const uint HIK_CODE_NO_READ = 10;
        private const uint HIK_CODE_READ_OK = 11;

        /// <summary>
        /// When the current LineSource is read, any value other than HIK_CODE_OFF counts as the
        /// output being enabled.
        /// </summary>
        private const uint HIK_CODE_OFF = 0;

        /// <summary>
        /// Reported by GetHikMode. setModeNormal sets it true, even when its RunningMode write
        /// fails; setModeTest sets it false; SetPosition clears it when stopping the grab fails.
        /// </summary>
        private bool isModeNormal = true;
        /// <summary>
        /// Set by LoadParameters from the DeviceVersion string and copied into hikInfo.fwVersion at
        /// the end of a successful OpenHikRobot.
        /// </summary>
        private FirmwareVersion firmwareVersion = FirmwareVersion.Unknown;

        // Определяем делегат 
        public delegate void DataCallbackFunction(Common.Hik_Data hik_data);
        // Объявляем переменную "хранящую" пользовательский метод, совпадающий по прототипу с делегатом. 
        public event Action<Common.Hik_Data> onCameraData;

        // Определяем делегат 
        public delegate void LoggingCallbackFunction(string _data, string _error);
        // Объявляем переменную "хранящую" пользовательский метод, совпадающий по прототипу с делегатом. 
        public event Action<string, string> onCameraLogging;

        // Определяем делегат 
        public delegate void ResultCallbackFunction(string _data, int _error);
        // Объявляем переменную "хранящую" пользовательский метод, совпадающий по прототипу с делегатом. 
        public event Action<string, int> onCameraResult;

        // Объявляем переменную "хранящую" пользовательский метод обработки ошибок
        public event Action<string, int> onCameraError;


        /// <summary>
        /// Keeps the delegate handed to the SDK referenced from managed code, so the garbage
        /// collector cannot reclaim it while native code still holds its function pointer. Being
        /// static, it is shared by every instance and replaced on each StartGrabbing.
        /// </summary>
        static MvCodeReader.cbOutputEx2delegate ImageCallback;
        /// <summary>
        /// HikRobotClose checks this to decide whether StopGrabbing is needed. StartGrabbing,
        /// setModeNormal and setModeTest set it, but SetPosition leaves it unchanged.
        /// </summary>
        private bool isGrabbing = false;

        /// <summary>
        /// Receives the values read from the device (name, IP, versions, delays, line state) and
        /// supplies the output line numbers and trigger input index that are written to it. Taken
        /// from mParam.mHikRobotInfo in the constructor.
        /// </summary>
        public Common.HikRobotInfo hikInfo;
        Common.HikRobotInfo hikRobotCopy;
        bool CameraEnable_Copy;

        /// <summary>
        /// Maps hikInfo.LineTriggerIn to the TriggerSource value written in setModeNormal; an index
        /// outside 0..2 throws IndexOutOfRangeException there.
        /// </summary>
        uint[] TriggerLines = { 0, 1, 2 };


        /// <summary>
        /// Only creates the reader object; no device is touched until OpenHikRobot.
        /// </summary>
        public HikNet_Class(Common.MainParameters _param)
        {
            mParam = _param;
            m_cMyDevice = new MvCodeReader();
            hikInfo = mParam.mHikRobotInfo;
            Console.WriteLine("HikRobot Start");
        }

        public bool GetHikMode()
        {
            return isModeNormal;
        }

        private string GetIP(uint iIP)
        {
            return string.Format("{0}.{1}.{2}.{3}", (byte)((iIP & 0xff000000) >> 24), (byte)((iIP & 0x00ff0000) >> 16), (byte)((iIP & 0x0000ff00) >> 8), (byte)(iIP & 0x000000ff));
        }

        /// <summary>
        /// Returns true only when the bytes form complete UTF-8 sequences and at least one byte has
        /// its high bit set. Pure ASCII, including an empty array or one holding only zero padding,
        /// returns false, and ImageCallbackFunc then decodes with Encoding.Default.
        /// encodingBytesCount holds how many continuation bytes are still expected.
        /// </summary>
        public static bool IsTextUTF8(byte[] inputStream)
        {
            int encodingBytesCount = 0;
            bool allTextsAreAscii = true;

            for (int i = 0; i < inputStream.Length; i++)
            {
                byte current = inputStream[i];

                if ((current & 0x80) == 0x80)
                {
                    allTextsAreAscii = false;
                }
                // First byte
                if (encodingBytesCount == 0)
                {
                    if ((current & 0x80) != 0)
                    {
                        // A lead byte starting with bits 11 opens a multibyte sequence: the two
                        // top bits are shifted out, and each further leading 1 adds one expected
                        // continuation byte. Example: 0xC3 shifted left by 2 becomes 0x0C, because
                        // byte arithmetic truncates, so one continuation byte is expected. 0xE2
                        // becomes 0x88, the loop shifts once more, and two are expected. A lead
                        // byte of the form 10xxxxxx fails at once.
                        if ((current & 0xC0) == 0xC0)
                        {
                            encodingBytesCount = 1;
                            current <<= 2;

                            // More than two byte
                            while ((current & 0x80) == 0x80) // 0x80 Is 10000000
                            {
                                current <<= 1;
                                encodingBytesCount++;
                            }
                        }
                        else
                        {
                            // Invalid first byte
                            return false;
                        }
                    }
                }
                else
                {
                    // Inside a sequence every byte must match 10xxxxxx. For example C3 A9 passes,
                    // while C3 41 fails here because 0x41 is not a continuation byte.
                    if ((current & 0xC0) == 0x80)
                    {
                        encodingBytesCount--;
                    }
                    else
                    {
                        // Invalid byte
                        return false;
                    }
                }
            }

            // A sequence cut off at the end of the array, such as a lone 0xC3, leaves the counter
            // above zero and fails.
            if (encodingBytesCount != 0)
            {
                // Invalid byte
                return false;
            }

            return !allTextsAreAscii;
        }

        /// <summary>
        /// Runs the connect sequence in a fixed order: read the SDK version, check the arguments,
        /// enumerate GigE devices, match hikIP, create the handle and open it, apply normal mode
        /// without grabbing, load parameters, then register the frame callback and start grabbing.
        /// Each failing step returns false with a short reason in sLog; an empty sLog comes only
        /// with true.
        /// </summary>
        public bool OpenHikRobot(string hikIP, bool isEnable, out string sLog)
        {
            MvCodeReader.MV_CODEREADER_DEVICE_INFO_LIST stDevList = new MvCodeReader.MV_CODEREADER_DEVICE_INFO_LIST();
            MvCodeReader.MV_CODEREADER_DEVICE_INFO stDevInfo = new MvCodeReader.MV_CODEREADER_DEVICE_INFO();

            try
            {
                uint nSDKVersion = MvCodeReader.MV_CODEREADER_GetSDKVersion_NET();
                hikInfo.SDKVersion = $"SDK: {(nSDKVersion >> 24)}.{((nSDKVersion >> 16) & 0xFF)}.{((nSDKVersion >> 8) & 0xFF)}.{(nSDKVersion & 0xFF)}";
            }
            catch (Exception ex)
            {
                hikInfo.SDKVersion = sLog = "Ошибка SDK";
                Logging.LogHikCatch(mParam, ex, "GetCameraSdkVersion");
                return false;
            }

            // A disabled camera or an empty IP stops here, before any device is enumerated. A null
            // hikIP passes this check and ends in the IP-mismatch branch below.
            if (isEnable == false || hikIP == "")
            {
                sLog = "Ошибка входных параметров";
                return false;
            }
            try
            {
                GC.Collect();

                stDevList.nDeviceNum = 0;
                // Only GigE devices are requested; a nonzero return is an SDK error code, which is
                // logged in hex.
                int nRet = MvCodeReader.MV_CODEREADER_EnumDevices_NET(ref stDevList, MvCodeReader.MV_CODEREADER_GIGE_DEVICE);
                if (0 != nRet)
                {
                    sLog = "Enumerate devices fail!";
                    Logging.LogHikCatch(mParam, $"{sLog} ({nRet:X})", "OpenHikRobot");
                    return false;
                }

                if (stDevList.nDeviceNum == 0)
                {
                    sLog = "Hikrobot: Устройства не найдены";
                    Logging.LogHikCatch(mParam, $"{sLog}", "OpenHikRobot");
                    return false;
                }

                //Ищем камеру с указанным IP адресом
                string realIP = "";
                // The loop overwrites hikInfo.HikName and Version for every GigE device it
                // inspects and stops at the first one whose current IP equals hikIP. If none
                // matches, those fields and realIP keep the last GigE device's values and the
                // check below fails. On a match, stDevInfo holds the entry that is handed to
                // CreateHandle.
                for (int i = 0; i < stDevList.nDeviceNum; i++)
                {
                    stDevInfo = (MvCodeReader.MV_CODEREADER_DEVICE_INFO)Marshal.PtrToStructure(stDevList.pDeviceInfo[i], typeof(MvCodeReader.MV_CODEREADER_DEVICE_INFO));
                    if (stDevInfo.nTLayerType == MvCodeReader.MV_CODEREADER_GIGE_DEVICE)
                    {
                        // The GigE details are stored inside the byte array
                        // SpecialInfo.stGigEInfo, so the address of its first element is read as
                        // the GigE info structure.
                        MvCodeReader.MV_CODEREADER_GIGE_DEVICE_INFO stGigEDeviceInfo = (MvCodeReader.MV_CODEREADER_GIGE_DEVICE_INFO)Marshal.PtrToStructure(Marshal.UnsafeAddrOfPinnedArrayElement(stDevInfo.SpecialInfo.stGigEInfo, 0), typeof(MvCodeReader.MV_CODEREADER_GIGE_DEVICE_INFO));
                        hikInfo.HikName = stGigEDeviceInfo.chManufacturerName + " " + stGigEDeviceInfo.chModelName + " SN = " + stGigEDeviceInfo.chSerialNumber;
                        realIP = GetIP(stGigEDeviceInfo.nCurrentIp);
                        hikInfo.Version = stGigEDeviceInfo.chDeviceVersion;
                        if (hikIP == realIP) break;
                    }
                }
                if (hikIP != realIP)
                {
                    sLog = $"Hikrobot: Не совпадает IP адрес '{hikIP}','{realIP}', ({stDevList.nDeviceNum})";
                    Logging.LogHikCatch(mParam, $"{sLog} ", "OpenHikRobot");
                    return false;
                }
                hikInfo.HikRobotIP = realIP;

                if (m_cMyDevice == null)
                {
                    m_cMyDevice = new MvCodeReader();
                    if (null == m_cMyDevice)
                    {
                        sLog = "Неизвестная ошибка";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                sLog = "Hikrobot: Ошибка";
                Logging.LogHikCatch(mParam, ex, "EnumDevices");
                return false;
            }

            try
            {
                int nRet = m_cMyDevice.MV_CODEREADER_CreateHandle_NET(ref stDevInfo);
                if (0 != nRet)
                {
                    sLog = "Hikrobot: Ошибка CreateHandle";
                    Logging.LogHikCatch(mParam, $"{sLog} ({nRet:X})", "OpenHikRobot");
                    return false;
                }

                // A failed OpenDevice destroys the handle created just above, so the reader is not
                // left holding a handle to an unopened device. A failed CreateHandle has nothing
                // to release.
                nRet = m_cMyDevice.MV_CODEREADER_OpenDevice_NET();
                if (0 != nRet)
                {
                    m_cMyDevice.MV_CODEREADER_DestroyHandle_NET();
                    sLog = "Hikrobot: Ошибка OpenDevice";

                    Logging.LogHikCatch(mParam, $"{sLog} ({nRet:X})", "OpenHikRobot");
                    return false;
                }

            }
            catch (Exception ex)
            {
                sLog = "Hikrobot: Ошибка";
                Logging.LogHikCatch(mParam, ex, "CreateHandle");
                return false;
            }

            try
            {
                // Normal mode is applied with both flags false. Nothing is stopped or started, so
                // RunningMode, TriggerMode and TriggerSource are written while the device is idle,
                // and isGrabbing is cleared. Grabbing only begins in StartGrabbing, after the
                // parameters are loaded. The results of setModeNormal and LoadParameters are not
                // checked; only a grabbing failure or an exception fails the open.
                setModeNormal(false, false);
                LoadParameters();

                if (StartGrabbing() == false)
                {
                    sLog = "Start grabbing error";
                    return false;
                }


                // firmwareVersion was filled by LoadParameters above.
                hikInfo.fwVersion = firmwareVersion;


                sLog = "";
                return true;
            }
            catch (Exception ex)
            {
                sLog = "Hikrobot: Ошибка";
                Logging.LogHikCatch(mParam, ex, "LoadParameters");
                return false;
            }
        }

        /// <summary>
        /// Stops grabbing only when isGrabbing says it is running, then closes the device. An
        /// exception is reported through onCameraLogging and the log, and gives false.
        /// </summary>
        public bool HikRobotClose()
        {
            try
            {
                if (isGrabbing == true)
                {
                    m_cMyDevice.MV_CODEREADER_StopGrabbing_NET();
                }
                m_cMyDevice.MV_CODEREADER_CloseDevice_NET();
                return true;
            }
            catch (Exception ex)
            {
                string sLog = "Hikrobot: Ошибка CloseDevice";
                if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                Logging.LogHikCatch(mParam, ex, "HikRobotClose");
                return false;
            }
        }

        /// <summary>
        /// Registers ImageCallbackFunc before starting acquisition, so no frame arrives without a
        /// handler. isGrabbing becomes true only when both calls return 0.
        /// </summary>
        private bool StartGrabbing()
        {

            string sLog;
            if (m_cMyDevice == null)
            {
                sLog = "StartGrabbing. Device not connected";
                if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                return false;
            }
            else
            {
                try
                {
                    ImageCallback = new MvCodeReader.cbOutputEx2delegate(ImageCallbackFunc);
                    int nRet = m_cMyDevice.MV_CODEREADER_RegisterImageCallBackEx2_NET(ImageCallback, IntPtr.Zero);
                    if (nRet != 0)
                    {
                        sLog = "Register image callback failed!";
                        Logging.LogHikCatch(mParam, $"{sLog} ({nRet:X})", "OpenHikRobot");
                        if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                        return false;
                    }

                    nRet = m_cMyDevice.MV_CODEREADER_StartGrabbing_NET();
                    if (nRet != 0)
                    {
                        isGrabbing = false;
                        sLog = "Start Grabbing Fail!";
                        Logging.LogHikCatch(mParam, $"{sLog} ({nRet:X})", "OpenHikRobot");
                        if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                        return false;
                    }
                    isGrabbing = true;
                    return true;
                }
                catch (Exception ex)
                {
                    sLog = "Ошибка запуска камеры";
                    if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                    Logging.LogHikCatch(mParam, ex, "StartGrabbing");
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads the firmware version, output-line state, trigger delay and strobe timing into
        /// firmwareVersion and hikInfo, then writes the output-line routing and enables the trigger
        /// cache. Each SDK failure is logged and reported through onCameraLogging, but the method
        /// carries on and always returns true. Only an exception ends it early, and OpenHikRobot
        /// catches that.
        /// </summary>
        private bool LoadParameters()
        {
            int nRet;
            string sLog;


            //Определяем версию прошивки
            MvCodeReader.MV_CODEREADER_STRINGVALUE stStrValue = new MvCodeReader.MV_CODEREADER_STRINGVALUE();
            // Only the first six characters are compared, so any build of V3.0.2 or V3.1.4 maps to
            // its enum value and everything else maps to Unknown. A version string shorter than
            // six characters makes Substring throw.
            nRet = m_cMyDevice.MV_CODEREADER_GetStringValue_NET("DeviceVersion", ref stStrValue);
            string dev_ver = stStrValue.chCurValue;
            if(dev_ver.Substring(0, 6) == "V3.0.2")
            {
                firmwareVersion = FirmwareVersion.V302;
            }
            else
            if (dev_ver.Substring(0, 6) == "V3.1.4")
            {
                firmwareVersion = FirmwareVersion.V314;
            }
            else
                firmwareVersion = FirmwareVersion.Unknown;


            //Выходная линия - состояние
            MvCodeReader.MV_CODEREADER_ENUMVALUE stEnumValue = new MvCodeReader.MV_CODEREADER_ENUMVALUE();
            // The current LineSource is read before the writes below replace it, so LineOutEnable
            // reflects the state the device had at connect time. Read afterwards, it would always
            // see HIK_CODE_NO_READ, which is not the off value. This read and the write after it
            // apply to whichever line is selected at that moment.
            nRet = m_cMyDevice.MV_CODEREADER_GetEnumValue_NET("LineSource", ref stEnumValue);
            if (0 != nRet)
            {
                sLog = $"Get Line Source Fail! ({nRet:X})";
                Logging.LogHikCatch(mParam, $"{sLog} ({nRet:X})", "OpenHikRobot");
                if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
            };

            if (stEnumValue.nCurValue != HIK_CODE_OFF)
            {
                hikInfo.LineOutEnable = true;
            }
            else
            {
                hikInfo.LineOutEnable = false;
            }



            //Выходная линия - состояние - установить "нет читаемого кода"
            nRet = m_cMyDevice.MV_CODEREADER_SetEnumValue_NET("LineSource", HIK_CODE_NO_READ);
            if (0 != nRet)
            {
                sLog = $"Set Line Source Fail!";
                Logging.LogHikCatch(mParam, $"{sLog} ({nRet:X})", "OpenHikRobot");
                if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
            };


            //задержка триггера, микросекунды
            MvCodeReader.MV_CODEREADER_FLOATVALUE stFloatValue = new MvCodeReader.MV_CODEREADER_FLOATVALUE();
            nRet = m_cMyDevice.MV_CODEREADER_GetFloatValue_NET("TriggerDelay", ref stFloatValue);
            if (0 != nRet)
            {
                sLog = $"Get Trigger Delay Fail!";
                Logging.LogHikCatch(mParam, $"{sLog} ({nRet:X})", "OpenHikRobot");
                if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
            }
            else
            {
                // The device value is divided by 1000 and truncated; for example 2500.0 becomes 2.
                // SetTriggerDelay multiplies by 1000 on the way back, so a round trip drops the
                // remainder. When the read fails, TriggerOffset keeps its previous value.
                double time = stFloatValue.fCurValue / 1000.0f;
                hikInfo.TriggerOffset = (int)time;
            }


            //задержка Линии, микросекунды - загружаем
            MvCodeReader.MV_CODEREADER_INTVALUE_EX stIntValue = new MvCodeReader.MV_CODEREADER_INTVALUE_EX();
            nRet = m_cMyDevice.MV_CODEREADER_GetIntValue_NET("StrobeLineDelay", ref stIntValue);
            if (0 != nRet)
            {
                sLog = $"Get Strobe Line Delay Fail!";
                Logging.LogHikCatch(mParam, $"{sLog} ({nRet:X})", "OpenHikRobot");
                if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
            }
            // The cast applies before the division, so this is integer division of the truncated
            // value; for example 1500 gives 1. Unlike the trigger delay, the value is stored even
            // when the read failed.
            hikInfo.LineOutDelay = (int)stIntValue.nCurValue / 1000;



            //длительность Линии, микросекунды - загружаем 
            nRet = m_cMyDevice.MV_CODEREADER_GetIntValue_NET("StrobeLineDuration", ref stIntValue);
            if (0 != nRet)
            {
                sLog = $"Get Strobe Line Duration Fail!";
                Logging.LogHikCatch(mParam, $"{sLog} ({nRet:X})", "OpenHikRobot");
                if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
            }
            hikInfo.LineOutDuration = (int)stIntValue.nCurValue / 1000;


            //Так и не разобрался как зачитывает камера одинаковые значения - поэтому такие извраты
            if (hikInfo.LineOutOk == hikInfo.LineOutErr)
            {//Значения одинаковые нужно выбрать контроллер
                // The two outputs must be different lines because each gets its own LineSource
                // below, so on a clash the error line moves. Both at 3 gives LineOutErr 4; both at
                // 4 gives 3; any other shared value also gives 3. The steps that follow select the
                // error line and set HIK_CODE_NO_READ, then select the success line and set
                // HIK_CODE_READ_OK. Each source write goes to the line selected just before it.
                hikInfo.LineOutErr = hikInfo.LineOutOk == 3 ? 4 : 3;
            }

            //Выбор линии 3 или 4
            nRet = m_cMyDevice.MV_CODEREADER_SetEnumValue_NET("LineSelector", (uint)hikInfo.LineOutErr);
            // A failed selector write is only logged, so the LineSource write that follows applies
            // to whatever line was selected before.
            if (0 != nRet)
            {
                sLog = $"Set Line Selector Fail!";
                Logging.LogHikCatch(mParam, $"{sLog} ({nRet:X})", "OpenHikRobot");
                if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
            }

            //остановить линию
            nRet = m_cMyDevice.MV_CODEREADER_SetEnumValue_NET("LineSource", HIK_CODE_NO_READ);
            if (0 != nRet)
            {
                sLog = $"Set Line Source Fail! ({nRet:X})";
                Logging.LogHikCatch(mParam, $"{sLog}", "OpenHikRobot");
                if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
            };


            //выбор линии 3 или 4
            nRet = m_cMyDevice.MV_CODEREADER_SetEnumValue_NET("LineSelector", (uint)hikInfo.LineOutOk);
            if (0 != nRet)
            {
                sLog = $"Set Line Selector Fail!";
                Logging.LogHikCatch(mParam, $"{sLog} ({nRet:X})", "OpenHikRobot");
                if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
            }

            //запустить линию
            nRet = m_cMyDevice.MV_CODEREADER_SetEnumValue_NET("LineSource", HIK_CODE_READ_OK);
            if (0 != nRet)
            {
                sLog = $"Set Line Source Fail! ({nRet:X})";
                Logging.LogHikCatch(mParam, $"{sLog}", "OpenHikRobot");
                if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
            };

            SetDelayEnable(hikInfo.LineOutEnable);

            //Кэширование в камере
            nRet = m_cMyDevice.MV_CODEREADER_SetBoolValue_NET("TriggerCache", true);
            if (0 != nRet)
            {
                sLog = $"Set Trigger Cache Fail!";
                Logging.LogHikCatch(mParam, $"{sLog} ({nRet:X})", "OpenHikRobot");
                if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
            }

            return true;
        }
        private void SetDelayEnable(bool isEnable)
        {
        }
        /// <summary>
        /// Frame callback the SDK calls once StartGrabbing has registered it. pData points at
        /// nFrameLen bytes of frame data, and pstFrameInfoEx2 points at the frame info, which also
        /// carries a pointer to the decoded code list. Only JPEG frames produce output; any other
        /// pixel type returns without raising events. Nothing in this method catches exceptions.
        /// </summary>
        public void ImageCallbackFunc(IntPtr pData, IntPtr pstFrameInfoEx2, IntPtr pUser)
        {
            MvCodeReader.MV_CODEREADER_IMAGE_OUT_INFO_EX2 stFrameInfo = (MvCodeReader.MV_CODEREADER_IMAGE_OUT_INFO_EX2)Marshal.PtrToStructure(pstFrameInfoEx2, typeof(MvCodeReader.MV_CODEREADER_IMAGE_OUT_INFO_EX2));

            byte[] pData1 = new byte[stFrameInfo.nWidth * stFrameInfo.nHeight * 20];

            MvCodeReader.MV_CODEREADER_IMAGE_OUT_INFO_EX2 stFrameInfo1 = (MvCodeReader.MV_CODEREADER_IMAGE_OUT_INFO_EX2)Marshal.PtrToStructure(pstFrameInfoEx2, typeof(MvCodeReader.MV_CODEREADER_IMAGE_OUT_INFO_EX2));

            Marshal.Copy(pData, pData1, 0, (int)stFrameInfo1.nFrameLen);

            if (stFrameInfo1.enPixelType == MvCodeReader.MvGvspPixelType.PixelType_Gvsp_Jpeg)
            {
                GC.Collect();

                // pictureBytes is sized to exactly nFrameLen, so the MemoryStream ends where the
                // JPEG data ends rather than running into the larger buffer's unused tail.
                byte[] pictureBytes = new byte[stFrameInfo1.nFrameLen];

                for (int i = 0; i < (int)(stFrameInfo1.nFrameLen); i++)
                {
                    pictureBytes[i] = pData1[i];
                }

                Bitmap bitmap;
                using (var ms = new MemoryStream(pictureBytes))
                {
                    bitmap = new Bitmap(ms);

                }

                // nCodeNum tells how many stBcrInfoEx2 entries are filled; only that many are read
                // below.
                MvCodeReader.MV_CODEREADER_RESULT_BCR_EX2 stBCRInfoList = (MvCodeReader.MV_CODEREADER_RESULT_BCR_EX2)Marshal.PtrToStructure(stFrameInfo.UnparsedBcrList.pstCodeListEx2, typeof(MvCodeReader.MV_CODEREADER_RESULT_BCR_EX2));





                string strTmp = "";
                List<Point[]> list_points = new List<Point[]>();
                // When codes are found, onCameraResult gets the joined text and 0; when none are
                // found, it gets an empty string and 1. In both cases onCameraData is raised
                // afterwards through ShowPicture.
                if (stBCRInfoList.nCodeNum > 0)
                {
                    //Вывод всех кодов
                    //Разбираем строку на коды
                    for (int i = 0; i < stBCRInfoList.nCodeNum; i++)
                    {

                        // chCode is a fixed-size byte buffer, so decoding leaves trailing NUL
                        // characters. Trim removes whitespace but not NUL, and TrimEnd('\0')
                        // strips the padding; for example "AB12\0\0" becomes "AB12". The first
                        // code is appended as it is and each later one with a "\r\n" prefix, so
                        // codes "A" and "B" give "A\r\nB". An empty first code leaves strTmp
                        // empty, and the next code then gets no prefix.
                        if (IsTextUTF8(stBCRInfoList.stBcrInfoEx2[i].chCode))
                        {
                            var encoding = Encoding.UTF8;
                            string T9 = encoding.GetString(stBCRInfoList.stBcrInfoEx2[i].chCode);
                            strTmp += strTmp == "" ? T9.Trim().TrimEnd('\0') : "\r\n" + T9.Trim().TrimEnd('\0');//только для первого кода в строку добавляется\r\n
                        }
                        else
                        {
                            var encoding = Encoding.Default;

                            string T9 = encoding.GetString(stBCRInfoList.stBcrInfoEx2[i].chCode);
                            strTmp += strTmp == "" ? T9.Trim().TrimEnd('\0') : "\r\n" + T9.Trim().TrimEnd('\0');//только для первого кода в строку добавляется\r\n
                        }


                        // list_points gets one array per code, so its indexes follow the code
                        // order. Only the first code gets its corner points, with the first point
                        // added again at the end to close the outline, so n corners give n+1
                        // points. Later codes get empty arrays.
                        List<Point> points = new List<Point>();

                        //добавялем первую точку в конец для рисования замкнутой фигуры
                        //только для первого штрих-кода
                        if (i == 0)
                        {
                            Point first = new Point();

                            for (int j = 0; j < stBCRInfoList.stBcrInfoEx2[i].pt.Length; j++)
                            {
                                Point p = new Point(stBCRInfoList.stBcrInfoEx2[i].pt[j].x, stBCRInfoList.stBcrInfoEx2[i].pt[j].y);


                                points.Add(p);

                                if (j == 0)
                                {
                                    first = p;
                                }
                            }
                            points.Add(first);
                        }
                        list_points.Add(points.ToArray());
                    }
                    if (onCameraResult != null)
                    {
                        onCameraResult("" + strTmp, 0);
                    }
                }
                else
                {
                    if (onCameraResult != null)
                    {
                        onCameraResult("", 1);
                    }
                }
                ShowPicture(bitmap, strTmp, list_points);
            }
        }
        //Вывод картинки
        private void ShowPicture(Bitmap bm, string str, List<Point[]> lPoint)
        {


            // Bundles the bitmap, the joined code text and the outlines into a Hik_Data and raises
            // onCameraData; with no subscriber the data is dropped.
            Common.Hik_Data hik_data = new Common.Hik_Data(bm, str, lPoint);

            if (onCameraData != null)
            {
                onCameraData(hik_data);
            }
        }

        /// <summary>
        /// Normal optionally sends the UserSetSave command, whose failure is only logged, then
        /// returns to normal mode with grabbing restarted. Calibrate writes a zero trigger delay
        /// and switches to test mode with grabbing restarted. Any other mode returns false without
        /// touching the device, and an exception raises onCameraError with code 114.
        /// </summary>
        public bool SetHikMode(CamModes mode, bool isStore)
        {
            try
            {
                switch (mode)
                {
                    case (CamModes.Normal):
                        if (isStore)
                        {
                            int retSave = m_cMyDevice.MV_CODEREADER_SetCommandValue_NET("UserSetSave");
                            if (0 != retSave)
                            {
                                string sLog = $"Ошибка сохранения позиции фокуса!";
                                Logging.LogHikCatch(mParam, $"{sLog} ({retSave:X})", "OpenHikRobot");
                            }
                        }
                        return setModeNormal(true, true);
                    case (CamModes.Calibrate):
                        SetTriggerDelay(0);
                        return setModeTest(true, true);
                }
                return false;
            }
            catch (Exception ex)
            {
                Logging.LogHikCatch(mParam, ex, "SetHikMode");
                if (onCameraError != null) { onCameraError("Error", 114); }
                return false;
            }
        }

        /// <summary>
        /// Probes the connection by reading LineSource; the value read is not used. An SDK error
        /// raises onCameraError with code 12 and an exception raises it with code 112.
        /// </summary>
        public bool TestCamera()
        {
            try
            {
                MvCodeReader.MV_CODEREADER_ENUMVALUE stEnumValue = new MvCodeReader.MV_CODEREADER_ENUMVALUE();
                int nRet = m_cMyDevice.MV_CODEREADER_GetEnumValue_NET("LineSource", ref stEnumValue);
                if (0 != nRet)
                {
                    if (onCameraError != null) { onCameraError("Error", 12); }
                    return false;
                };

                return true;
            }
            catch (Exception ex)
            {
                Logging.LogHikCatch(mParam, ex, "TestCamera");
                if (onCameraError != null) { onCameraError("Error", 112); }
                return false;
            }
        }

        /// <summary>
        /// Accepts focus positions 1 through 7 only; any other value returns false before the
        /// device is touched. Grabbing is stopped around the FocusPosition write. A stop failure
        /// marks the mode as not normal and returns without restarting. A failed position write
        /// still restarts grabbing but makes the result false. isGrabbing is not updated here.
        /// </summary>
        public bool SetPosition(int position)
        {
            try
            {
                bool retGrab = true;
                if (position < 1 || position > 7)
                {
                    return false;
                }

                int nRet = m_cMyDevice.MV_CODEREADER_StopGrabbing_NET();
                if (0 != nRet)
                {
                    string sLog = $"Ошибка остановки захвата изображения! ({nRet:X})";
                    Logging.LogHikCatch(mParam, sLog, "SetPosition");
                    if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                    isModeNormal = false;
                    return false;
                };
                nRet = m_cMyDevice.MV_CODEREADER_SetEnumValue_NET("FocusPosition", (uint)position);
                if (0 != nRet)
                {
                    Logging.LogHikCatch(mParam, $"Ошибка выбора позиции! ({nRet:X})", "SetPosition");
                    retGrab = false;
                };
                nRet = m_cMyDevice.MV_CODEREADER_StartGrabbing_NET();
                if (0 != nRet)
                {
                    string sLog = $"Ошибка старта захвата изображения! ({nRet:X})";
                    Logging.LogHikCatch(mParam, sLog, "SetPosition");
                    if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                    retGrab = false;
                };
                return retGrab;
            }
            catch (Exception ex)
            {
                Logging.LogHikCatch(mParam, ex, "SetPosition");
                if (onCameraError != null) { onCameraError("Error", 112); }
                return false;
            }
        }

        /// <summary>
        /// Sends the FocusMode command and returns true whatever its result code; only an exception
        /// gives false and raises onCameraError with code 112.
        /// </summary>
        public bool SetAutoFocus()
        {
            try
            {
                string sLog = "Идет процесс калибровки камеры. По завершении перейдите в рабочий режим.";
                if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                int retF = m_cMyDevice.MV_CODEREADER_SetCommandValue_NET("FocusMode");

                return true;
            }
            catch (Exception ex)
            {
                Logging.LogHikCatch(mParam, ex, "SetAutoFocus");
                if (onCameraError != null) { onCameraError("Error", 112); }
                return false;
            }
        }

        /// <summary>
        /// Scales by 1000, the inverse of the division in LoadParameters; for example 3 becomes
        /// 3000. The multiplication is int arithmetic, so arguments above 2147483 wrap before they
        /// reach the device.
        /// </summary>
        private bool SetTriggerDelay(int iDelay)
        {
            try
            {
                int retTrigger = m_cMyDevice.MV_CODEREADER_SetFloatValue_NET("TriggerDelay", iDelay * 1000);
                if (0 != retTrigger)
                {
                    Logging.LogHikCatch(mParam, $"Ошибка установки задержки триггера! ({retTrigger:X})", "SetTriggerDelay");
                    return false;
                };
                return true;
            }
            catch (Exception ex)
            {
                Logging.LogHikCatch(mParam, ex, "SetTriggerDelay");
                if (onCameraError != null) { onCameraError("Error", 112); }
                return false;
            }
        }

        /// <summary>
        /// Uses the same scaling as SetTriggerDelay but writes an integer to StrobeLineDelay,
        /// reversing the division LoadParameters applies when it reads the value.
        /// </summary>
        private bool SetLineOutDelay(int iDelay)
        {
            try
            {
                int val = m_cMyDevice.MV_CODEREADER_SetIntValue_NET("StrobeLineDelay", iDelay * 1000);
                if (0 != val)
                {
                    Logging.LogHikCatch(mParam, $"Ошибка задержки линии выхода! ({val:X})", "SetLineOutDelay");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Logging.LogHikCatch(mParam, ex, "SetLineOutDelay");
                if (onCameraError != null) { onCameraError("Error", 112); }
                return false;
            }
        }

        /// <summary>
        /// Does the same for StrobeLineDuration, the counterpart of LineOutDuration in
        /// LoadParameters.
        /// </summary>
        private bool SetLineOutDuration(int iDelay)
        {
            try
            {
                int val = m_cMyDevice.MV_CODEREADER_SetIntValue_NET("StrobeLineDuration", iDelay * 1000);
                if (0 != val)
                {
                    Logging.LogHikCatch(mParam, $"Ошибка длительности линии выхода! ({val:X})", "SetLineOutDelay");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Logging.LogHikCatch(mParam, ex, "SetLineOutDuration");
                if (onCameraError != null) { onCameraError("Error", 112); }
                return false;
            }
        }


        /// <summary>
        /// Optionally stops grabbing, where a failure is only logged. It then writes RunningMode 0,
        /// TriggerMode 1 and the TriggerSource chosen by hikInfo.LineTriggerIn, and optionally
        /// restarts grabbing. Only a failed RunningMode write returns false, and that path still
        /// sets isModeNormal true; the results of the trigger writes are not checked. isGrabbing
        /// follows isStartGrab, not the StartGrabbing return code.
        /// </summary>
        private bool setModeNormal(bool isStopGrab, bool isStartGrab)
        {
            string sLog;
            if (isStopGrab)
            {
                int nRet = m_cMyDevice.MV_CODEREADER_StopGrabbing_NET();
                if (0 != nRet)
                {
                    sLog = $"Set stop Fail! ({nRet:X})";
                    Logging.LogHikCatch(mParam, $"Ошибка остановки захвата изображения! ({nRet:X})", "setModeNormal");
                    if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                };
            }

            int retMode = m_cMyDevice.MV_CODEREADER_SetEnumValue_NET("RunningMode", 0);
            if (0 != retMode)
            {
                sLog = $"Ошибка установки рабочего режима! ({retMode:X})";
                Logging.LogHikCatch(mParam, sLog, "setModeNormal");
                if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                isModeNormal = true;
                return false;
            };
            sLog = $"Установлен рабочий режим";
            if (onCameraLogging != null) { onCameraLogging(sLog, ""); }

            int retTrigMode = m_cMyDevice.MV_CODEREADER_SetEnumValue_NET("TriggerMode", 1);

            int retTrigLine = m_cMyDevice.MV_CODEREADER_SetEnumValue_NET("TriggerSource", TriggerLines[hikInfo.LineTriggerIn]);

            if (isStartGrab)
            {
                int nRet = m_cMyDevice.MV_CODEREADER_StartGrabbing_NET();
                if (0 != nRet)
                {
                    sLog = $"Ошибка старта захвата изображения! ({nRet:X})";
                    Logging.LogHikCatch(mParam, sLog, "setModeNormal");
                    if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                };
                isGrabbing = true;
            }
            else
            {
                isGrabbing = false;
            }
            isModeNormal = true;
            return true;
        }


        /// <summary>
        /// A stop failure returns false with isModeNormal set false. With isStartGrab false the
        /// method only stops grabbing and marks test mode, writing no settings. With isStartGrab
        /// true it writes RunningMode 2, TriggerMode 0 and AcquisitionFrameRate 5 in that order,
        /// then starts grabbing. The first failure returns false with grabbing still stopped, and
        /// isGrabbing becomes true only after a successful start.
        /// </summary>
        private bool setModeTest(bool isStopGrab, bool isStartGrab)
        {
            string sLog;
            if (isStopGrab)
            {
                int nRetStop = m_cMyDevice.MV_CODEREADER_StopGrabbing_NET();
                if (0 != nRetStop)
                {
                    sLog = $"Ошибка остановки захвата изображения! ({nRetStop:X})";
                    Logging.LogHikCatch(mParam, sLog, "setModeTest");
                    if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                    isModeNormal = false;
                    return false;
                }
            }
            isModeNormal = false;


            if (isStartGrab)
            {

                int retSetTest = m_cMyDevice.MV_CODEREADER_SetEnumValue_NET("RunningMode", 2);
                if (0 == retSetTest)
                {
                    sLog = "Set test mode OK";
                    if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                }
                else
                {
                    sLog = $"Ошибка установки режима настройки! ({retSetTest:X})";
                    Logging.LogHikCatch(mParam, sLog, "setModeTest");
                    if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                    return false;
                }

                int retSetNormalMode = m_cMyDevice.MV_CODEREADER_SetEnumValue_NET("TriggerMode", 0);
                if (0 != retSetNormalMode)
                {
                    sLog = $"Set trigger Fail! ({retSetNormalMode:X})";
                    Logging.LogHikCatch(mParam, sLog, "setModeTest");
                    if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                    return false;
                };

                int retFrame = m_cMyDevice.MV_CODEREADER_SetFloatValue_NET("AcquisitionFrameRate", 5);
                if (0 != retFrame)
                {
                    sLog = $"Set Frame Rate Fail! ({retFrame:X})";
                    Logging.LogHikCatch(mParam, sLog, "setModeTest");
                    if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                    return false;
                };
                int retGrab = m_cMyDevice.MV_CODEREADER_StartGrabbing_NET();
                if (0 != retGrab)
                {
                    sLog = $"Ошибка запуска захвата изображения! ({retGrab:X})";
                    Logging.LogHikCatch(mParam, sLog, "setModeTest");
                    if (onCameraLogging != null) { onCameraLogging(sLog, ""); }
                    return false;
                };
                isGrabbing = true;
            }

            return true;

        }

    }
}
