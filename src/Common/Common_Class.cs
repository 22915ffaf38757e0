/*
 * Reads and writes the program's settings file wline.cfg and provides small shared helpers. The
 * settings cover scale, printers, camera, PLC, scanner and SQL. LoadConfig parses the file line by
 * line into a MainParameters object, applying a default and sometimes a range clamp for each key,
 * then takes a weight correction from clbi.ini. StoreConfig rebuilds the whole file from the same
 * object and puts a leading ';' in front of disabled devices; LoadConfig turns that prefix back
 * into a disabled flag, so device state survives a save and reload. Both methods, and
 * CorrectionLogFile, work under InitDirectory, which they fill with the current directory when it
 * is empty. The MessageBoxShow and MessageBoxShowAsync overloads each construct a K_MessageBox,
 * and the remaining helpers format the time, test IP text, read an Avalonia resource and map
 * ScaleErrors codes to Russian messages.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO.Compression;

using System.Reflection;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using wline;
using wline.Views;
using static wline.Views.K_MessageBox;


namespace Common
{
    /// <summary>
    /// Has only static members and is used without an instance. LoadConfig and StoreConfig must
    /// stay in step: a key written by StoreConfig is read back only if LoadConfig has a case with
    /// the same spelling in upper case.
    /// </summary>
    public class Common_Class
    {
        public static string LabelRedo_FilePath = "";

        /// <summary>
        /// Строка с текущей датой и временем
        /// </summary>
        /// <returns></returns>
        public static string GetDateTimeNow()
        {
            // DateTime.Now is read once, so every field comes from the same instant. Minutes and
            // seconds are padded to two digits and milliseconds to three, but the hour is not
            // padded. At 9:05:09.007 the result is the culture's short date, a space, then
            // "9:05:09.007".
            DateTime _d = DateTime.Now;
            return string.Format("{0} {1}:{2:00}:{3:00}.{4:000}", _d.ToShortDateString(), _d.Hour, _d.Minute, _d.Second, _d.Millisecond);
        }
        /// <summary>
        /// Проверка, что строка является IP адресом
        /// </summary>
        /// <param name="_sData"></param>
        /// <returns></returns>
        public static bool isIpAdress(string _sData)
        {
            IPAddress mIPAddress;

            // IPAddress.TryParse accepts IPv4 and IPv6 text. Only success matters here; the parsed
            // address is discarded. LoadConfig uses this test to blank printer addresses that do
            // not parse.
            if (IPAddress.TryParse(_sData, out mIPAddress) == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Загрузка конфигурационного файла
        /// </summary>
        /// <param name="mParametrs"></param>
        /// <returns></returns>
        public static bool LoadConfig(ref MainParameters mParametrs)
        {
            try
            {
                string cfg_file_path;
                int _iData = 0;

                // InitDirectory is written back into the object passed by ref, so StoreConfig and
                // CorrectionLogFile later use the same folder.
                if (mParametrs.InitDirectory == "")
                {
                    mParametrs.InitDirectory = Directory.GetCurrentDirectory();
                }

                cfg_file_path = Path.Combine(mParametrs.InitDirectory, "wline.cfg");

                // When the file is missing the method returns false and changes nothing else, so
                // the object keeps whatever values it already held.
                if (File.Exists(cfg_file_path) == false)
                {
                    return false;
                }

                string[] lines = File.ReadAllLines(cfg_file_path);


                // isActive records whether the current line began with ';'. Disabled lines are
                // still parsed and their values still load. Only the cases that read isActive
                // treat them differently: the printers, SCREEN, PLC and SCANNER.
                bool isActive = true;

                foreach (var _line in lines)
                {
                    string line = _line;

                    if (line.Length > 0 && line[0] == ';')
                    {
                        isActive = false;
                        line = line.TrimStart(';');
                    }
                    else
                    {
                        isActive = true;
                    }


                    // Пропустить

                    if (line.Length > 0 && line[0] == ';') continue;


                    // The comment after ';' is dropped first, so an empty value such as
                    // "SQL_LOCALDB= ; Файл" does not take the comment's first word.
                    line = line.Split(';')[0];

                    // Обработка строчки с параметром
                    char[] delimeters = { '=', ' ', ';' };

                    // The line is split on '=', space and ';' with empty entries removed, so
                    // spacing around '=' does not matter: "PMIN = 15 " gives [PMIN, 15]. Only
                    // parts[1] is used as the value, so a value containing a space keeps only its
                    // first word. A heading such as ";Параметры весов" becomes two words that
                    // match no case and is ignored.
                    string[] parts = line.Trim().Split(
                        delimeters,
                        StringSplitOptions.RemoveEmptyEntries);

                    // Blank lines, lines holding only a comment, and a key with no value all have
                    // fewer than two parts. They are skipped and leave the field unchanged.
                    if (parts.Length < 2) continue;

                    // Keys are matched without regard to case through ToUpper, but values are
                    // compared exactly, so "1" and "N" must be written as such. When a key appears
                    // twice it is processed twice; for plain assignments the later line wins.
                    switch (parts[0].ToUpper().Trim())
                    {
                        case "ID":

                            // TryParse writes straight into LineID and leaves 0 on failure, which
                            // the fallback then replaces with 1. No range check follows, so a
                            // negative ID is kept.
                            if (Int32.TryParse(parts[1], out mParametrs.LineID) == false)
                            {
                                mParametrs.LineID = 1;
                            }
                            break;


                        case "SCALE":
                            // The scale port text is stored exactly as written, with no check.
                            mParametrs.mScaleParam.ScaleComPort = parts[1];
                            break;

                        case "SCALE_PROT":
                            // This case and the similar ones that follow use the shared _iData
                            // buffer: bad text gives the literal default after '?', otherwise the
                            // parsed number is stored.
                            mParametrs.mScaleParam.ScaleProtokol = Int32.TryParse(parts[1], out _iData) == false ? 0 : _iData;
                            break;

                        case "STATICTIME":
                            mParametrs.mScaleParam.StaticMeasureTime = Int32.TryParse(parts[1], out _iData) == false ? 0 : _iData;
                            break;

                        case "PMIN":
                            // Bad text gives 50, and then a floor of 20 applies: "PMIN=15" stores
                            // 20 and "PMIN=80" stores 80. There is no upper limit.
                            mParametrs.mScaleParam.PMin = Int32.TryParse(parts[1], out _iData) == false ? 50 : _iData;

                            if (mParametrs.mScaleParam.PMin < 20) mParametrs.mScaleParam.PMin = 20;
                            break;

                        case "DIAPS":
                            // Only 1 or 2 survive. A value of 0 or 3, or text that does not parse,
                            // all become 1.
                            mParametrs.mScaleParam.Diap = Int32.TryParse(parts[1], out _iData) == false ? 1 : _iData;
                            if (mParametrs.mScaleParam.Diap < 1 || mParametrs.mScaleParam.Diap > 2) mParametrs.mScaleParam.Diap = 1;
                            break;


                        case "POINT":
                            mParametrs.mScaleParam.Points = Int32.TryParse(parts[1], out _iData) == false ? 0 : _iData;
                            break;


                        case "ALGORITM":
                            mParametrs.mScaleParam.TypeFilter = Int32.TryParse(parts[1], out _iData) == false ? 0 : _iData;
                            // The range test reads _iData, which TryParse sets to 0 on failure.
                            // Bad text and values outside 0..2 therefore both end as 0.
                            if (_iData < 0 || _iData > 2) mParametrs.mScaleParam.TypeFilter = 0;
                            break;

                        case "PHOTOLENGTH":
                            // Bad text gives 30, but a literal 0 is kept here. After the loop that
                            // 0 is replaced by InJitter and then raised to the floor of 30.
                            mParametrs.mScaleParam.PhotoRightLength = Int32.TryParse(parts[1], out _iData) == false ? 30 : _iData;
                            break;

                        case "PHOTOLEFT":
                            mParametrs.mScaleParam.PhotoLeftLength = Int32.TryParse(parts[1], out _iData) == false ? 0 : _iData;
                            break;

                        case "CHECKCALIBRATE":
                            // Only the exact text "1" sets the flag. StoreConfig writes either 1
                            // or 0.
                            mParametrs.mScaleParam.isCheckCalibrate = parts[1] == "1";
                            break;

                        case "PRINTER":

                            mParametrs.mPrinterLocal.IP_Adress = parts[1];

                            if (isIpAdress(mParametrs.mPrinterLocal.IP_Adress) == false)
                            {
                                mParametrs.mPrinterLocal.IP_Adress = "";
                            }

                            mParametrs.mPrinterLocal.isUse = (isActive == true) ? 1 : 0;

                            break;

                        case "PRINTER_2":
                            // The second local printer follows the same rules, with the address in
                            // IP_Adress_D and the state in isUse_D.
                            mParametrs.mPrinterLocal.IP_Adress_D = parts[1];

                            if (isIpAdress(mParametrs.mPrinterLocal.IP_Adress_D) == false)
                            {
                                mParametrs.mPrinterLocal.IP_Adress_D = "";
                            }

                            mParametrs.mPrinterLocal.isUse_D = (isActive == true) ? 1 : 0;
                            break;

                        case "PRINTERTYPE":
                            // The model name is stored in upper case, whatever case the file uses.
                            // The resume and pallet printers do the same.
                            mParametrs.mPrinterLocal.Model = parts[1].ToUpper();
                            break;

                        case "PPM":

                            // Fallbacks differ between printers. On bad text the local printer
                            // gets PPM 12, Speed 5 and Density 14, while the resume and pallet
                            // printers fall back to 0 for Speed and Density and to 12 for PPM. No
                            // printer value is range-checked.
                            if (Int32.TryParse(parts[1], out mParametrs.mPrinterLocal.PPM) == false)
                            {
                                mParametrs.mPrinterLocal.PPM = 12;
                            }
                            break;

                        case "SPEED":
                            if (Int32.TryParse(parts[1], out mParametrs.mPrinterLocal.Speed) == false)
                            {
                                mParametrs.mPrinterLocal.Speed = 5;
                            }

                            break;

                        case "DIRECTION":

                            if (Int32.TryParse(parts[1], out mParametrs.mPrinterLocal.Direction) == false)
                            {
                                mParametrs.mPrinterLocal.Direction = 0;
                            }

                            break;

                        case "DENSITY":

                            if (Int32.TryParse(parts[1], out mParametrs.mPrinterLocal.Density) == false)
                            {
                                mParametrs.mPrinterLocal.Density = 14;
                            }

                            break;

                        case "PRINTERDELAY":

                            if (Int32.TryParse(parts[1], out mParametrs.mPrinterLocal.WaitTime) == false)
                            {
                                mParametrs.mPrinterLocal.WaitTime = 0;
                            }
                            break;


                        case "SCREEN":                           
                            // An active SCREEN line stores its value. A disabled line stores an
                            // empty string instead of leaving the old value.
                            mParametrs.mCommonParameters.ScreenProgramm = isActive == true ? parts[1] : "";
                            break;


                        case "CAMERA_ENABLE":
                            // Any positive integer sets the camera flag; 0, negatives and bad text
                            // clear it. The console line echoes the resulting flag.
                            if (Int32.TryParse(parts[1], out _iData) == false)
                            {
                                mParametrs.mCommonParameters.isCameraEn = false;
                            }
                            else
                            {
                                mParametrs.mCommonParameters.isCameraEn = _iData > 0;
                            }
                            
                            Console.WriteLine($"Start mCommonParameters.isCameraEn  = {mParametrs.mCommonParameters.isCameraEn}");
                            break;

                        case "HIKROBOT":
                            // The camera address is stored as written, without the IP test the
                            // printers get.
                            mParametrs.mHikRobotInfo.HikRobotIP = parts[1];
                            break;

                        case "TRIGGERLINE":
                            if (Int32.TryParse(parts[1], out mParametrs.mHikRobotInfo.LineTriggerIn) == false)
                            {
                                mParametrs.mHikRobotInfo.LineTriggerIn = 0;
                            }
                            // The trigger input is limited to 0..2. Anything else, including bad
                            // text, becomes 0.
                            if (mParametrs.mHikRobotInfo.LineTriggerIn < 0 || mParametrs.mHikRobotInfo.LineTriggerIn > 2)
                            {
                                mParametrs.mHikRobotInfo.LineTriggerIn = 0;
                            }
                            break;

                        case "LINE_OUT_OK":

                            if (Int32.TryParse(parts[1], out mParametrs.mHikRobotInfo.LineOutOk) == false)
                            {
                                mParametrs.mHikRobotInfo.LineOutOk = 3;
                            }
                            // Output lines are limited to 3..5. For LINE_OUT_OK both bad text and
                            // an out-of-range number become 3.
                            if (mParametrs.mHikRobotInfo.LineOutOk < 3 || mParametrs.mHikRobotInfo.LineOutOk > 5)
                            {
                                mParametrs.mHikRobotInfo.LineOutOk = 3;
                            }


                            break;

                        case "LINE_OUT_ERR":

                            if (Int32.TryParse(parts[1], out mParametrs.mHikRobotInfo.LineOutErr) == false)
                            {
                                mParametrs.mHikRobotInfo.LineOutErr = 3;
                            }
                            // Here bad text first gives 3, which is in range and kept, while a
                            // number outside 3..5 gives 4. So "LINE_OUT_ERR=7" stores 4 and
                            // "LINE_OUT_ERR=x" stores 3.
                            if (mParametrs.mHikRobotInfo.LineOutErr < 3 || mParametrs.mHikRobotInfo.LineOutErr > 5)
                            {
                                mParametrs.mHikRobotInfo.LineOutErr = 4;
                            }

                            break;


                        case "BOX_ENABLE":
                            // This uses the same positive-integer rule as CAMERA_ENABLE. The flag
                            // is not tied to isActive, so a disabled line still sets it.
                            if (Int32.TryParse(parts[1], out _iData) == false)
                            {
                                mParametrs.mCommonParameters.isBoxEnable = false;
                            }
                            else
                            {
                                mParametrs.mCommonParameters.isBoxEnable = _iData > 0;
                            }
                            break;

                        case "RESUME":
                            // The resume printer follows the local printer's rules. An invalid IP
                            // is blanked, and isUse records whether the line was commented out.
                            // RESUME_SPLIT does the same for the second address with isUse_D.
                            mParametrs.mPrinterResume.IP_Adress = parts[1];

                            if (isIpAdress(mParametrs.mPrinterResume.IP_Adress) == false)
                            {
                                mParametrs.mPrinterResume.IP_Adress = "";
                            }

                            mParametrs.mPrinterResume.isUse = (isActive == true) ? 1 : 0;

                            break;

                        case "RESUME_SPLIT":
                            mParametrs.mPrinterResume.IP_Adress_D = parts[1];

                            if (isIpAdress(mParametrs.mPrinterResume.IP_Adress_D) == false)
                            {
                                mParametrs.mPrinterResume.IP_Adress_D = "";
                            }

                            mParametrs.mPrinterResume.isUse_D = (isActive == true) ? 1 : 0;
                            break;

                        case "RESUMETYPE":
                            mParametrs.mPrinterResume.Model = parts[1].ToUpper();
                            break;

                        case "RESUMEPPM":

                            if (Int32.TryParse(parts[1], out mParametrs.mPrinterResume.PPM) == false)
                            {
                                mParametrs.mPrinterResume.PPM = 12;
                            }
                            break;

                        case "RESUMESPEED":
                            if (Int32.TryParse(parts[1], out mParametrs.mPrinterResume.Speed) == false)
                            {
                                mParametrs.mPrinterResume.Speed = 0;
                            }

                            break;

                        case "RESUMEDIRECTION":

                            if (Int32.TryParse(parts[1], out mParametrs.mPrinterResume.Direction) == false)
                            {
                                mParametrs.mPrinterResume.Direction = 0;
                            }

                            break;

                        case "RESUMEDENSITY":

                            if (Int32.TryParse(parts[1], out mParametrs.mPrinterResume.Density) == false)
                            {
                                mParametrs.mPrinterResume.Density = 0;
                            }

                            break;

                        case "RESUMECLOSEINWORK":

                            // Any positive integer sets isCloseInWork; 0 or bad text clears it.
                            // PALLETTECLOSEINWORK uses the same rule for the pallet printer.
                            if (Int32.TryParse(parts[1], out _iData) == false)
                            {
                                mParametrs.mPrinterResume.isCloseInWork = false;
                            }
                            else
                            {
                                mParametrs.mPrinterResume.isCloseInWork = _iData > 0;
                            }
                            break;


                        case "PALLETTE_ENABLE":

                            if (Int32.TryParse(parts[1], out _iData) == false)
                            {
                                mParametrs.mCommonParameters.isPallettEnable = false;
                            }
                            else
                            {
                                mParametrs.mCommonParameters.isPallettEnable = _iData > 0;
                            }
                            break;

                        case "PALLETT":
                            // The pallet printer has only one address. Its isUse again follows
                            // isActive, matching the prefix StoreConfig writes from it.
                            mParametrs.mPrinterPallett.IP_Adress = parts[1];

                            if (isIpAdress(mParametrs.mPrinterPallett.IP_Adress) == false)
                            {
                                mParametrs.mPrinterPallett.IP_Adress = "";
                            }

                            mParametrs.mPrinterPallett.isUse = (isActive == true) ? 1 : 0;
                            break;


                        case "PALLETTTYPE":
                            mParametrs.mPrinterPallett.Model = parts[1].ToUpper();
                            break;  

                        case "PALLETTPPM":

                            if (Int32.TryParse(parts[1], out mParametrs.mPrinterPallett.PPM) == false)
                            {
                                mParametrs.mPrinterPallett.PPM = 12;
                            }
                            break;

                        case "PALLETTSPEED":
                            if (Int32.TryParse(parts[1], out mParametrs.mPrinterPallett.Speed) == false)
                            {
                                mParametrs.mPrinterPallett.Speed = 0;
                            }

                            break;

                        case "PALLETTDIRECTION":

                            if (Int32.TryParse(parts[1], out mParametrs.mPrinterPallett.Direction) == false)
                            {
                                mParametrs.mPrinterPallett.Direction = 0;
                            }

                            break;

                        case "PALLETTDENSITY":

                            if (Int32.TryParse(parts[1], out mParametrs.mPrinterPallett.Density) == false)
                            {
                                mParametrs.mPrinterPallett.Density = 0;
                            }

                            break;


                        case "PALLETTECLOSEINWORK":

                            if (Int32.TryParse(parts[1], out _iData) == false)
                            {
                                mParametrs.mPrinterPallett.isCloseInWork = false;
                            }
                            else
                            {
                                mParametrs.mPrinterPallett.isCloseInWork = _iData > 0;
                            }
                            break;

                        case "VELOCITY":
                            // Bad text gives 25, and the result is then clamped to 10..40:
                            // "VELOCITY=55" stores 40, "VELOCITY=5" stores 10, and "VELOCITY=30"
                            // is kept.
                            _iData = 25;
                            if (Int32.TryParse(parts[1], out _iData) == false)
                            {
                                _iData = 25;
                            }
                            if (_iData < 10) _iData = 10;
                            if (_iData > 40) _iData = 40;
                            mParametrs.mPlcInfo.Velocity = _iData;

                            break;

                        case "PLATELEN":
                            // PLATELEN falls back to 40 and GOODSLEN to 10 on bad text. Neither is
                            // range-checked.
                            _iData = 40;
                            if (Int32.TryParse(parts[1], out _iData) == false)
                            {
                                _iData = 40;
                            }

                            mParametrs.mScaleParam.PlateLen = _iData;
                            break;

                        case "GOODSLEN":
                            _iData = 10;
                            if (Int32.TryParse(parts[1], out _iData) == false)
                            {
                                _iData = 10;
                            }
                            mParametrs.mScaleParam.GoogsLen = _iData;
                            break;

                        case "PLC":
                            // The PLC address is kept as written, with no IP test.
                            mParametrs.mPlcInfo.IP_Address = parts[1];
                            // An active PLC line enables the controller; a disabled ";PLC=" line,
                            // as StoreConfig writes it, keeps the address only.
                            mParametrs.mCommonParameters.isPlkEnable = isActive;
                            break;

                        case "VCFC":
                            // Bad text gives 333. A value below 50 is replaced by 10 and one above
                            // 400 by 400: "VCFC=30" stores 10, "VCFC=500" stores 400, and
                            // "VCFC=120" is kept.
                            _iData = 333;
                            if (Int32.TryParse(parts[1], out _iData) == false)
                            {
                                _iData = 333;
                            }

                            if (_iData < 50) _iData = 10;
                            if (_iData > 400) _iData = 400;
                            mParametrs.mPlcInfo.VCFC = _iData;

                            break;

                        case "JCFC":

                            // Bad text gives 333 here as well, and then the same two clamps as
                            // VCFC apply.
                            _iData = 254;
                            if (Int32.TryParse(parts[1], out _iData) == false)
                            {
                                _iData = 333;
                            }

                            if (_iData < 50) _iData = 10;
                            if (_iData > 400) _iData = 400;
                            mParametrs.mPlcInfo.JCFC = _iData;

                            break;

                        case "REJECT_TYPE":

                            // REJECT_TYPE falls back to 10 on bad text and is not range-checked.
                            _iData = 10;
                            if (Int32.TryParse(parts[1], out _iData) == false)
                            {
                                _iData = 10;
                            }

                            mParametrs.mPlcInfo.RejectType = _iData;

                            break;


                        case "SDELAY":
                            // The delay falls back to 0 on bad text. StoreConfig labels it in
                            // milliseconds.
                            mParametrs.mPlcInfo.SplitterDelay = Int32.TryParse(parts[1], out _iData) == false ? 0 : _iData;
                            break;

                        case "SDELAY_EN":
                            _iData = 0;
                            if (Int32.TryParse(parts[1], out _iData) == false)
                            {
                                _iData = 0;
                            }

                            // Any positive value sets RejectFromCamera_En; 0 or bad text clears
                            // it.
                            mParametrs.mPlcInfo.RejectFromCamera_En = _iData > 0;

                            break;

                        case "INJITTER":
                            // The jitter lengths and stop distance fall back to 0 and are not
                            // clamped. INJITTER also feeds PhotoRightLength after the loop when
                            // PHOTOLENGTH was 0.
                            mParametrs.mPlcInfo.InJitter = Int32.TryParse(parts[1], out _iData) == false ? 0 : _iData;
                            break;

                        case "OUTJITTER":
                            mParametrs.mPlcInfo.OutJitter = Int32.TryParse(parts[1], out _iData) == false ? 0 : _iData;
                            break;

                        case "MAXSTOPTIME":
                            mParametrs.mPlcInfo.MaxWaitTime = Int32.TryParse(parts[1], out _iData) == false ? 0 : _iData;
                            break;

                        case "СESTOP":
                            _iData = 0;
                            if (Int32.TryParse(parts[1], out _iData) == false)
                            {
                                _iData = 0;
                            }
                            // This case ignores isActive. The line StoreConfig comments out when
                            // CESTOP is 0 therefore still loads that 0.
                            mParametrs.CESTOP = _iData;

                            break;

                        case "SCANNER":
                            // The scanner port always loads, while isUse follows isActive,
                            // matching the ';' prefix StoreConfig writes.
                            mParametrs.mScanner.ScannerPort = parts[1];
                            mParametrs.mScanner.isUse = isActive;
                            break;


                        case "SCANNERMODE":

                            // Only "1" changes the field, and it only sets it to true. Any other
                            // value leaves the previous state, so this key cannot clear the flag.
                            // SERVER, SOUND, LOG and LOGDATA behave the same way.
                            if (parts[1] != "1")
                            {
                                break;
                            }

                            mParametrs.mScanner.isReplyDefault = true;
                            break;


                        case "SERVER":

                            // When the server is off, StoreConfig writes ";SERVER=0". That line
                            // parses to "0" and leaves ServerEnable as it was.
                            if (parts[1] != "1")
                            {
                                break;
                            }

                            mParametrs.ServerEnable = true;
                            break;

                        case "SERVERPORT":
                            _iData = 0;
                            if (Int32.TryParse(parts[1], out _iData) == false)
                            {
                                _iData = 0;
                            }

                            // The port falls back to 0 on bad text, with no range check.
                            mParametrs.ServerPort = _iData;

                            break;

                        case "SOUND":

                            if (parts[1] != "1")
                            {
                                break;
                            }

                            mParametrs.mCommonParameters.isSound = true;

                            break;

                        case "SCREENMODE":

                            // 0 is full screen and 1 a window, the sense StoreConfig writes.
                            mParametrs.mCommonParameters.isScreenModeFull = parts[1] != "1";

                            break;

                        case "LOG":

                            if (parts[1] != "1")
                            {
                                break;
                            }

                            mParametrs.mCommonParameters.isLog = true;

                            break;

                        case "TEST_MODE":
                            // Unlike SOUND or LOG, these "1" tests assign in both directions, so
                            // any value other than "1" clears the flag.
                            mParametrs.mCommonParameters.isTestMode = parts[1] == "1";
                            break;

                        case "SQL":
                            mParametrs.mCommonParameters.isSqlExternal = parts[1] == "1";
                            break;

                        case "LOGDATA":

                            if (parts[1] != "1")
                            {
                                break;
                            }

                            mParametrs.mCommonParameters.isLogData = true;

                            break;

                        case "LR4":
                            mParametrs.mCommonParameters.LR4_Programm = parts[1];
                            break;

                        // Режимы работы фильтр
                        case "FILTER":
                            // Only exactly "1" sets the fixed filter flag. StoreConfig writes 1 or
                            // 0.
                            mParametrs.isFixedFilter = parts[1] == "1";
                            break;

                        // Режимы работы фильтра
                        case "CORRECT":
                            // StoreConfig writes N when isNoCorrectWeight is true and Y otherwise.
                            // Here only uppercase "N" sets the flag; Y, a lowercase n or anything
                            // else clears it.
                            mParametrs.isNoCorrectWeight = parts[1] == "N";
                            break;

                        case "SQL_EN":
                            // This test is the reverse of the "1" tests: the flag is set for every
                            // value except exactly "0", so "SQL_EN=yes" sets it.
                            mParametrs.mCommonParameters.isDataBaseEn = !(parts[1] == "0");
                            break;

                        case "SQLSERVER":
                            // The SQL values are stored as written. StoreConfig comments out the
                            // server keys when isSqlExternal is false and SQL_LOCALDB when it is
                            // true, but these cases ignore isActive, so both sets load either way.
                            mParametrs.mSqlInfo.Server = parts[1];
                            break;

                        case "SQL_DB":
                            mParametrs.mSqlInfo.DBase = parts[1];
                            break;

                        case "SQL_LOGIN":
                            mParametrs.mSqlInfo.Login = parts[1];
                            break;

                        case "SQL_PWDR":
                            mParametrs.mSqlInfo.PWD = parts[1];
                            break;

                        case "SQL_TYPE":
                            mParametrs.mSqlInfo.DBType = parts[1];
                            break;

                        case "SQL_LOCALDB":
                            mParametrs.mSqlInfo.LocalDBase = parts[1];
                            break;

                        // Тип передачи GS1 в БД Free

                        case "GS1_FREE":
                            // GS1_FREE is limited to 0 or 1. Bad text and other numbers become 0.
                            if (Int32.TryParse(parts[1], out mParametrs.mSqlInfo.GS_FreeType) == false)
                            {
                                mParametrs.mSqlInfo.GS_FreeType = 0;
                            }
                            if (mParametrs.mSqlInfo.GS_FreeType < 0 || mParametrs.mSqlInfo.GS_FreeType > 1)
                            {
                                mParametrs.mSqlInfo.GS_FreeType = 0;
                            }
                            break;

                        // Время обновления БД

                        case "SQL_UPDATETIME":

                            // SQL_UPDATETIME falls back to 2 and SQL_CLEARTIME to 0. Neither is
                            // range-checked.
                            if (Int32.TryParse(parts[1], out mParametrs.mSqlInfo.DbUpdateTime) == false)
                            {
                                mParametrs.mSqlInfo.DbUpdateTime = 2;
                            }
                            break;

                        // Время хранения данных в БД

                        case "SQL_CLEARTIME":

                            if (Int32.TryParse(parts[1], out mParametrs.mSqlInfo.DbClearTime) == false)
                            {
                                mParametrs.mSqlInfo.DbClearTime = 0;
                            }
                            break;

                        case "GS1_DB":
                            // GS1_DB falls back to 1 and is not checked against the 0..2 range
                            // listed in StoreConfig's comment.
                            if (Int32.TryParse(parts[1], out mParametrs.mSqlInfo.GS_Store) == false)
                            {
                                mParametrs.mSqlInfo.GS_Store = 1;
                            }

                            break;

                        case "UPDATE_SRV":
                            mParametrs.mCommonParameters.UpdateServer = parts[1];

                            break;

                        case "ORDER_AUTO_CLOSE":
                            // The order options are two-way "1" tests: any other value clears the
                            // flag.
                            mParametrs.mCommonParameters.isAutoCloseOrders = parts[1] == "1";
                            break;

                        case "ORDER_SPLIT":
                            mParametrs.mCommonParameters.isSplitOrderEnable = parts[1] == "1";
                            break;

                        case "DATE_CHANGE_EN":
                            mParametrs.mCommonParameters.isEnableChangeDate = parts[1] == "1";
                            break;

                        case "ORDER_FILL_BOX":
                            mParametrs.mCommonParameters.isFillBox = parts[1] == "1";
                            break;
                    }
                }

                // This runs after the loop so it sees the final INJITTER, whatever the key order.
                // With PHOTOLENGTH=0 and INJITTER=45 the result is 45. With INJITTER=10 the result
                // is 10, then raised to 30 by the floor. If PHOTOLENGTH is absent, the previous
                // value is checked instead.
                if (mParametrs.mScaleParam.PhotoRightLength == 0)
                {
                    mParametrs.mScaleParam.PhotoRightLength = mParametrs.mPlcInfo.InJitter;
                }

                if (mParametrs.mScaleParam.PhotoRightLength < 30) mParametrs.mScaleParam.PhotoRightLength = 30;




                #region CLBI
                // clbi.ini is optional, and only the bytes at offsets 5 and 7 are read, so the
                // file needs at least 8 bytes or dCorrect stays unchanged. A nonzero byte 5 makes
                // the sign negative and byte 7 gives hundredths. Bytes 1 and 25 give -25 and
                // dCorrect -0.25, so the range is -2.55..2.55.
                if (File.Exists(Path.Combine(mParametrs.InitDirectory, "clbi.ini")))
                {
                    byte[] clbi_ini = File.ReadAllBytes(Path.Combine(mParametrs.InitDirectory, "clbi.ini"));

                    if (clbi_ini.Length > 7)
                    {
                        int _iS = clbi_ini[5] > 0 ? -1 : 1;
                        int _iK = clbi_ini[7] * _iS;
                        mParametrs.mScaleParam.dCorrect = ((double)_iK) / 100.0;
                    }
                }

                #endregion



                return true;

            }
            catch (Exception _ex)
            {
                // Any exception is logged and reported as false. Fields set before the failure
                // keep their new values, because the object is changed in place.
                Logging.LogCatch(mParametrs, _ex, "LoadConfig");
                return false;
            }
        }

        /// <summary>
        /// Запись конфигурационного файла весовой линии
        /// </summary>
        /// <param name="mParam"></param>
        /// <returns></returns>
        public static bool StoreConfig(MainParameters mParam)
        {
            // A null object returns false before anything touches disk. The file is rebuilt
            // entirely from the object, so hand-written comments and unlisted keys are lost on
            // save.
            if (mParam == null) return false;

            if (mParam.InitDirectory == "")
            {
                mParam.InitDirectory = Directory.GetCurrentDirectory();
            }

            string cfg_file_path = Path.Combine(mParam.InitDirectory, "wline.cfg");

            // 90 is only the starting capacity; the list grows past it as lines are added.
            List<string> lines = new List<string>(90);

            try
            {
                // LoadConfig has no VERSION case, so this value is written for reference and never
                // read back. Text after ';' on each line is cut off by LoadConfig before the value
                // is split out.
                lines.Add($"VERSION={mParam.Version} ; версия конфигуратора");
                lines.Add($"");

                lines.Add($"ID={mParam.LineID} ; ID чеквейера");
                lines.Add($"");


                lines.Add($";Параметры весов");
                lines.Add($"SCALE={mParam.mScaleParam.ScaleComPort} ; Порт весов");
                lines.Add($"SCALE_PROT={mParam.mScaleParam.ScaleProtokol} ; Протокол весов");
                // Key case varies here (Pmin, Diaps, Speed). LoadConfig upper-cases keys, so
                // "Pmin" still matches PMIN.
                lines.Add($"Pmin={mParam.mScaleParam.PMin} ; Минимальный вес, Вес сброса флага печати");
                lines.Add($"Diaps={mParam.mScaleParam.Diap} ; Количество диапазонов");
                lines.Add($"POINT={mParam.mScaleParam.Points} ; Количество датчиков");
                lines.Add($"PLATELEN={mParam.mScaleParam.PlateLen} ; Длина весовой платформы в см");
                lines.Add($"GOODSLEN={mParam.mScaleParam.GoogsLen} ; Длина товара в см");

                lines.Add($"FILTER={(mParam.isFixedFilter ? 1 : 0)} ; фиксированный фильтр");
                lines.Add($"CORRECT={(mParam.isNoCorrectWeight ? "N" : "Y")} ; коррекция веса (Y/N)");


                lines.Add($"STATICTIME={mParam.mScaleParam.StaticMeasureTime} ; Время измерения в статическом режиме, mS");
                lines.Add($"ALGORITM={mParam.mScaleParam.TypeFilter} ; Тип алгоритма вычисления");
                lines.Add($"CHECKCALIBRATE={(mParam.mScaleParam.isCheckCalibrate ? 1 : 0)} ; Режим поверки");

                lines.Add($"PHOTOLENGTH={mParam.mScaleParam.PhotoRightLength} ; Расстояние от входного датчика до весовой платформы мм");
                lines.Add($"PHOTOLEFT={mParam.mScaleParam.PhotoLeftLength} ; Расстояние от выходного датчика до конца весовой платформы мм");

                #region Printer
                lines.Add($"");
                lines.Add($";Настройка принтера");
                // A ';' prefix marks an unused printer. LoadConfig strips it, still loads the
                // address and sets isUse to 0, so both the address and the off state survive a
                // save and reload.
                lines.Add($"{(mParam.mPrinterLocal.isUse > 0 ? "" : ";")}Printer={mParam.mPrinterLocal.IP_Adress} ;IP адрес принтера");
                lines.Add($"PRINTERTYPE={mParam.mPrinterLocal.Model} ; тип принтера");
                lines.Add($"PPM={mParam.mPrinterLocal.PPM} ; - разрешение принтера, точек на мм");
                lines.Add($"Speed={mParam.mPrinterLocal.Speed} ;speed, 0 или отключено - не отправлять с заданием");
                lines.Add($"Direction={mParam.mPrinterLocal.Direction} ;direction, отключено - не отправлять с заданием");
                lines.Add($"Density={mParam.mPrinterLocal.Density} ;density , 0 или отключено - не отправлять с заданием");
                lines.Add($"PrinterDelay={mParam.mPrinterLocal.WaitTime} ;Задержка печати принтера , 0 или отключено");

                lines.Add($"");
                lines.Add($";Настройка принтера для повторной печати");
                lines.Add($"{(mParam.mPrinterLocal.isUse_D > 0 ? "" : ";")}Printer_2={mParam.mPrinterLocal.IP_Adress_D} ;printer");

                lines.Add($"");
                lines.Add($";Настройка принтера итогов");
                lines.Add($"BOX_ENABLE={(mParam.mCommonParameters.isBoxEnable ? 1 : 0)} ; Разрешение работы c коробами");

                lines.Add($"{(mParam.mPrinterResume.isUse > 0 ? "" : ";")}RESUME={mParam.mPrinterResume.IP_Adress} ; принтер итогов");
                lines.Add($"{(mParam.mPrinterResume.isUse_D > 0 ? "" : ";")}RESUME_SPLIT={mParam.mPrinterResume.IP_Adress_D} ; принтер итогов");
                lines.Add($"RESUMETYPE={mParam.mPrinterResume.Model} ; тип принтера");
                lines.Add($"RESUMEPPM={mParam.mPrinterResume.PPM} ; - разрешение принтера, точек на мм");
                lines.Add($"RESUMESpeed={mParam.mPrinterResume.Speed} ;speed, 0 или отключено - не отправлять с заданием");
                lines.Add($"RESUMEDirection={mParam.mPrinterResume.Direction} ;direction, отключено - не отправлять с заданием");
                lines.Add($"RESUMEDensity={mParam.mPrinterResume.Density} ;density , 0 или отключено - не отправлять с заданием");
                lines.Add($"RESUMECLOSEINWORK={(mParam.mPrinterResume.isCloseInWork ? 1 : 0)} ;Разрешитиь Закрывать в работе , 0 или отключено");

                // This line is fixed text and always disabled. LoadConfig has no RESUMEDOUBLE
                // case, so it does nothing on read.
                lines.Add($";RESUMEDOUBLE=1 ; печать дополнительной этикетки");

                lines.Add($"");
                lines.Add($";Настройка паллетного принтера");
                lines.Add($"PALLETTE_ENABLE={(mParam.mCommonParameters.isPallettEnable ? 1 : 0)} ; Разрешение работы с палетами");
                lines.Add($"{(mParam.mPrinterPallett.isUse > 0 ? "" : ";")}PALLETT={mParam.mPrinterPallett.IP_Adress} ; паллетный принтер ");
                lines.Add($"PALLETTTYPE={mParam.mPrinterPallett.Model} ; тип принтера");
                lines.Add($"PALLETTPPM={mParam.mPrinterPallett.PPM} ; - разрешение принтера, точек на мм");
                lines.Add($"PALLETTSpeed={mParam.mPrinterPallett.Speed} ;speed, 0 или отключено - не отправлять с заданием");
                lines.Add($"PALLETTDirection={mParam.mPrinterPallett.Direction} ;direction, отключено - не отправлять с заданием");
                lines.Add($"PALLETTDensity={mParam.mPrinterPallett.Density} ;density , 0 или отключено - не отправлять с заданием");

                lines.Add($"PALLETTECLOSEINWORK={(mParam.mPrinterPallett.isCloseInWork ? 1 : 0)} ;Разрешитиь Закрывать в работе , 0 или отключено");


                #endregion

                lines.Add($"");
                lines.Add($"; Настройка камеры");
                lines.Add($"CAMERA_ENABLE={(mParam.mCommonParameters.isCameraEn ? 1 : 0)} ; Камера включена");
                lines.Add($"HikRobot={mParam.mHikRobotInfo.HikRobotIP} ; 127.0.0.1 ;IP адрес камеры HikRobot");
                lines.Add($"TriggerLine={mParam.mHikRobotInfo.LineTriggerIn} ; Номер линии входного триггера камеры HikRobot");
                lines.Add($"LINE_OUT_OK={mParam.mHikRobotInfo.LineOutOk} ; Номер линии выхода отбраковщика камеры HikRobot");
                lines.Add($"LINE_OUT_ERR={mParam.mHikRobotInfo.LineOutErr} ; Номер линии выхода отбраковщика камеры HikRobot");
                // The prefix is written only when CESTOP is 0. LoadConfig ignores the prefix for
                // this key, so the value reads back the same either way.
                lines.Add($"{(mParam.CESTOP > 0 ? "" : ";")}СESTOP={mParam.CESTOP} ; 1 - Остановка при ошибке чтения 0 - не останавливать");

                lines.Add($"");
                lines.Add($";Настройка ПЛК");
                // The prefix comes from isPlkEnable, which LoadConfig sets from isActive on the
                // PLC line, so the enable state round-trips.
                lines.Add($"{(mParam.mCommonParameters.isPlkEnable ? "" : ";")}PLC={mParam.mPlcInfo.IP_Address} ;ПЛК");
                lines.Add($"VELOCITY={mParam.mPlcInfo.Velocity} ; Скорость конвейера, м/мин");
                lines.Add($"VCFC={mParam.mPlcInfo.VCFC} ; Коэффициент пересчета скорости");
                lines.Add($"SDELAY={mParam.mPlcInfo.SplitterDelay} ; Задержка отправки сигналов \"Вес\" и \"Ошибка веса\" в ПЛК в mS");
                lines.Add($"SDELAY_EN={(mParam.mPlcInfo.RejectFromCamera_En ? 1 : 0)} ; Отправлять сигналы \"Вес\" и \"Ошибка веса\" в ПЛК по событию ");

                lines.Add($"INJITTER={mParam.mPlcInfo.InJitter} ; Длина игнорирования повторного срабатывания входного фотодтода, мм");
                lines.Add($"OUTJITTER={mParam.mPlcInfo.OutJitter} ; Длина игнорирования повторного срабатывания выходного фотодтода, мм");
                lines.Add($"MAXSTOPTIME={mParam.mPlcInfo.MaxWaitTime} ; Длина пробега до остановки подводящего конвейера, мм");
                lines.Add($"");

                lines.Add($";Настройка Отбраковщика");
                lines.Add($"JCFC={mParam.mPlcInfo.JCFC} ; Коэффициент пересчета скорости отбраковщика");
                lines.Add($"REJECT_TYPE={mParam.mPlcInfo.RejectType} ; Тип отбраковщика");
                lines.Add($"");



                lines.Add($";Параметры ручного сканера");
                // There is no space before ';' here. LoadConfig splits on ';' first, so
                // "SCANNER=COM3;" still yields COM3.
                lines.Add($"{(mParam.mScanner.isUse ? "" : ";")}SCANNER={mParam.mScanner.ScannerPort}; COM порт ручного сканера");
                lines.Add($"SCANNERMODE={(mParam.mScanner.isReplyDefault ? "1" : "0")}; 1 -- повтор печати в рабочем режиме");



                lines.Add($"");
                lines.Add($";Настройка сервера управления");
                lines.Add($"{(mParam.ServerEnable ? "" : ";")}SERVER={(mParam.ServerEnable ? "1" : "0")} ; ");
                lines.Add($"SERVERPORT={mParam.ServerPort} ; ");



                lines.Add($"");
                lines.Add($";Прочее");
                lines.Add($"Log={(mParam.mCommonParameters.isLog ? 1 : 0)} ; Логирование ошибок");
                // LOGDATA is written disabled when off. LoadConfig only sets that flag on "1", so
                // the disabled "0" line leaves it unchanged.
                lines.Add($"{(mParam.mCommonParameters.isLogData ? "" : ";")}LOGDATA={(mParam.mCommonParameters.isLogData ? 1 : 0)} ; Логирование измерений");
                lines.Add($"Test_Mode={(mParam.mCommonParameters.isTestMode ? 1 : 0)} ; Режим тестирования");
                lines.Add($"SQL={(mParam.mCommonParameters.isSqlExternal ? 1 : 0)} ; 0 -- внутренняя БД");
                lines.Add($"SOUND={(mParam.mCommonParameters.isSound ? 1 : 0)} ; Звуковой сигнал стабилизации веса");
                // The value is inverted: full screen is written as 0 and a window as 1, matching
                // the test in LoadConfig.
                lines.Add($"SCREENMODE={(mParam.mCommonParameters.isScreenModeFull ? 0 : 1)} ; Режим отображения окна 0-полноэкранный, 1 -- окно");
                lines.Add($"UPDATE_SRV={mParam.mCommonParameters.UpdateServer} ; Сервер обновлений");


                lines.Add($";Screen=d:\\WLine\\DisplyOrderInfo.exe ; программа второго монитора");
                lines.Add($"LR4={mParam.mCommonParameters.LR4_Programm} ; полный путь к редактору этикеток");





                lines.Add($"");
                lines.Add($"; Заказы");
                lines.Add($"ORDER_AUTO_CLOSE={(mParam.mCommonParameters.isAutoCloseOrders ? 1 : 0)} ; Разрешение автоматического закрытия заказа. 1 -- разрешить, 0-запретить");
                lines.Add($"ORDER_SPLIT={(mParam.mCommonParameters.isSplitOrderEnable ? 1 : 0)} ; Разрешить делить заказ . 1 -- разрешить, 0-запретить");
                lines.Add($"ORDER_FILL_BOX={(mParam.mCommonParameters.isFillBox ? 1 : 0)} ; Заполнять последний короб . 1 -- разрешить, 0-запретить");
                lines.Add($"DATE_CHANGE_EN={(mParam.mCommonParameters.isEnableChangeDate ? 1 : 0)} ; Разрешить менять дату с панели оператора . 1 -- разрешить, 0-запретить");

                lines.Add($"");
                lines.Add($"; Настройки SQL");
                lines.Add($"SQL_EN={(mParam.mCommonParameters.isDataBaseEn ? 1 : 0)} ; 1 -- разрешить работу с QSL");
                // The server keys are enabled only for an external database, and SQL_LOCALDB only
                // for a local one. On SQL_DB and SQL_LOGIN the descriptive words come before ';',
                // but LoadConfig takes only the first word after '=', so "SQL_DB=base SQL база
                // данных" still loads "base".
                lines.Add($"{(mParam.mCommonParameters.isSqlExternal ? "" : ";")}SQLSERVER={mParam.mSqlInfo.Server} ; SQL сервер");
                lines.Add($"{(mParam.mCommonParameters.isSqlExternal ? "" : ";")}SQL_DB={mParam.mSqlInfo.DBase} SQL база данных; ");
                lines.Add($"{(mParam.mCommonParameters.isSqlExternal ? "" : ";")}SQL_LOGIN={mParam.mSqlInfo.Login} Пользователь SQL; ");
                lines.Add($"{(mParam.mCommonParameters.isSqlExternal ? "" : ";")}SQL_PWDR={mParam.mSqlInfo.PWD} ; Пароль SQL ");
                lines.Add($"{(mParam.mCommonParameters.isSqlExternal ? "" : ";")}SQL_TYPE={mParam.mSqlInfo.DBType} ; Тип БД SQL");

                lines.Add($"{(mParam.mCommonParameters.isSqlExternal ? ";" : "")}SQL_LOCALDB={mParam.mSqlInfo.LocalDBase} ; Файл локальной БД");
                lines.Add($"GS1_DB={mParam.mSqlInfo.GS_Store} ; Разделитель GS в БД: 0 -- нет разделителя, 1 -- 0x1d, 2 -- <GS>");
                lines.Add($"GS1_FREE={mParam.mSqlInfo.GS_FreeType} ; При удалении вложения с GS: 0 -- помечать удаленным, 1 -- освободить для работы");

                lines.Add($"SQL_UPDATETIME={mParam.mSqlInfo.DbUpdateTime} ; Частота обновления БД");
                lines.Add($"SQL_CLEARTIME={mParam.mSqlInfo.DbClearTime} ; Время хранения информации в БД");


                // WriteAllLines replaces the whole file and by default writes UTF-8, which
                // ReadAllLines in LoadConfig reads back, so the Cyrillic comments survive. A write
                // failure is logged and returns false.
                File.WriteAllLines(cfg_file_path, lines);
                return true;
            }
            catch (Exception _ex)
            {
                Logging.LogCatch(mParam, _ex, "StoreConfig");
                return false;
            }
        }

        /// <summary>
        /// Ограничение размера лог файлов
        /// </summary>
        /// <param name="mParam"></param>
        /// <returns></returns>
        public static bool CorrectionLogFile(MainParameters mParam)
        {
            try
            {
                // When InitDirectory is still empty, Path.Combine gives the relative "log", which
                // resolves against the current directory. A missing folder is created, so its
                // absence is not an error.
                string _dir_name = Path.Combine(mParam.InitDirectory, "log");
                if (Directory.Exists(_dir_name) == false)
                {
                    Directory.CreateDirectory(_dir_name);
                }

                // Directory.GetFiles with a pattern searches only the top folder, so only .txt
                // files directly inside "log" are trimmed.
                string[] _files = Directory.GetFiles(_dir_name, "*.txt");

                foreach (var _file in _files)
                {
                    var _info = new FileInfo(_file);
                    long _size = _info.Length;
                    var _date = _info.LastWriteTime;


                    // For files whose name contains "datar" in any case, a long-date line is
                    // appended when the file was last written on another day. Only DayOfYear is
                    // compared, so the year is not taken into account.
                    if (_info.Name.ToLower().Contains("datar"))
                    {
                        if (_date.DayOfYear != DateTime.Now.DayOfYear)
                        {
                            File.AppendAllText(_file, "\n" + DateTime.Now.ToLongDateString() + "\r\n");
                        }

                    }

                    // The file is read after any append, so a new date line counts towards the
                    // limit. Above 55000 lines the oldest lines are removed: a file of 60000 lines
                    // loses its first 5000 and keeps the newest 55000.
                    string[] _data = File.ReadAllLines(_file);

                    if (_data.Length > 55000)
                    {
                        List<string> _data_tmp = new List<string>(_data);
                        _data_tmp.RemoveRange(0, _data.Length - 55000);
                        File.WriteAllLines(_file, _data_tmp);

                    }
                }


                return true;
            }
            catch (Exception _ex)
            {
                // An exception stops the loop, so later files in the list are left untrimmed, and
                // false is returned after logging.
                Logging.LogCatch(mParam, _ex, "CorrectionLogFile");
                return false;
            }
        }

        /// <summary>
        /// Отображение сообщения
        /// </summary>
        /// <param name="_parent"></param>
        /// <param name="msg"></param>
        /// <param name="caption"></param>
        /// <returns></returns>
        public static K_MessageBox.MessageBoxResult MessageBoxShow(MainWindow _parent, string msg, string caption)
        {
          // The shorter MainWindow overloads fill in an Ok button and the Error type, plus the
          // caption "Ошибка" when none is given, and then reach the five-argument MainWindow
          // overload.
          return MessageBoxShow(_parent, msg, caption, K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
        }

        public static K_MessageBox.MessageBoxResult MessageBoxShow(Window _parent, string msg)
        {
            // The Window overloads go straight to the five-argument Window overload with the same
            // defaults.
            return MessageBoxShow(_parent, msg, "Ошибка", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
        }

        public static K_MessageBox.MessageBoxResult MessageBoxShow(Window _parent, string msg, string caption)
        {
            return MessageBoxShow(_parent, msg, caption, K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
        }

        /// <summary>
        /// Окно отображения сообщений без других параметров
        /// </summary>
        /// <param name="_parent"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static K_MessageBox.MessageBoxResult MessageBoxShow(MainWindow _parent, string msg)
        {
            return MessageBoxShow(_parent, msg, "Ошибка", K_MessageBox.MessageBoxButtons.Ok, K_MessageBox.MessageBoxType.Error);
        }



        /// <summary>
        /// Окно отображения сообщений
        /// </summary>
        /// <param name="_parent"></param>
        /// <param name="msg"></param>
        /// <param name="caption"></param>
        /// <param name="btn"></param>
        /// <param name="er"></param>
        /// <returns></returns>
        public static K_MessageBox.MessageBoxResult MessageBoxShow(MainWindow _parent, string msg, string caption, K_MessageBox.MessageBoxButtons btn, K_MessageBox.MessageBoxType er)
        {
            // The cast selects the Window overload. Without it, overload resolution would choose
            // this same MainWindow method and it would call itself without end.
            return MessageBoxShow((Window)_parent, msg, caption, btn, er);
        }

        public static K_MessageBox.MessageBoxResult MessageBoxShow(Window _parent, string msg, string caption, K_MessageBox.MessageBoxButtons btn, K_MessageBox.MessageBoxType er)
        {
            K_MessageBox mMessageBox = new K_MessageBox(msg, caption, btn, er);

            // The dialog opens only over a visible parent. The task from ShowDialog is not
            // awaited, so Ok is returned at once, before the user can answer, whatever button is
            // later pressed.
            if (_parent.IsVisible == true)
            {
                mMessageBox.ShowDialog(_parent);
                return K_MessageBox.MessageBoxResult.Ok;
            }

            // With an invisible parent no dialog is shown; a console line is written and None is
            // returned instead.
            Console.WriteLine("У вас окно невидимое!");
            return K_MessageBox.MessageBoxResult.None;

        }

        /// <summary>
        /// Отображение сообщения
        /// </summary>
        /// <param name="_parent"></param>
        /// <param name="msg"></param>
        /// <param name="caption"></param>
        /// <param name="btn"></param>
        /// <param name="er"></param>
        /// <param name="isWait"></param>
        /// <returns></returns>
        public static K_MessageBox.MessageBoxResult MessageBoxShow(MainWindow _parent, string msg, string caption, K_MessageBox.MessageBoxButtons btn, K_MessageBox.MessageBoxType er, bool isWait)
        {
            K_MessageBox mMessageBox = new K_MessageBox(msg, caption, btn, er);
            // Without isWait, dataResult is read straight after the dialog opens, so the caller
            // gets whatever value it holds at that moment rather than the user's answer.
            mMessageBox.ShowDialog(_parent);

            // With isWait set, the UI thread runs a nested frame until the dialog closes, so the
            // dialog can take the user's answer and that answer is returned.
            if (isWait)
            {
                var frame = new Avalonia.Threading.DispatcherFrame();
                mMessageBox.Closed += (s, e) => frame.Continue = false;
                Avalonia.Threading.Dispatcher.UIThread.PushFrame(frame);
            }

            return mMessageBox.dataResult;
        }


        /// <summary>
        /// Отображение сообщения ассинхронное
        /// </summary>
        /// <param name="_parent"></param>
        /// <param name="msg"></param>
        /// <param name="caption"></param>
        /// <param name="btn"></param>
        /// <param name="er"></param>
        /// <returns></returns>
        public static async Task<K_MessageBox.MessageBoxResult> MessageBoxShowAsync(MainWindow _parent, string msg, string caption,
                             K_MessageBox.MessageBoxButtons btn, K_MessageBox.MessageBoxType er)
        {
            K_MessageBox mMessageBox = new K_MessageBox(msg, caption, btn, er);
            // Awaiting ShowDialog suspends the caller until the box closes, so dataResult is read
            // after the user answers.
            await mMessageBox.ShowDialog(_parent);

            return mMessageBox.dataResult;
        }


        /// <summary>
        /// Отображение сообщения ассинхронное
        /// </summary>
        /// <param name="_parent"></param>
        /// <param name="msg"></param>
        /// <param name="caption"></param>
        /// <param name="btn"></param>
        /// <param name="er"></param>
        /// <returns></returns>
        public static async Task<K_MessageBox.MessageBoxResult> MessageBoxShowAsync(Window _parent, string msg, string caption,
                             K_MessageBox.MessageBoxButtons btn, K_MessageBox.MessageBoxType er)
        {
            K_MessageBox mMessageBox = new K_MessageBox(msg, caption, btn, er);
            // This is the same as the MainWindow variant, but for any Window owner.
            await mMessageBox.ShowDialog(_parent);

            return mMessageBox.dataResult;
        }


        /// <summary>
        /// Окно запроса ассинхронное
        /// </summary>
        /// <param name="_parent"></param>
        /// <param name="msg"></param>
        /// <param name="caption"></param>
        /// <returns></returns>
        public static async Task<K_MessageBox.MessageBoxResult> MessageBoxShowAsync(MainWindow _parent, string msg, string caption)
        {
            // There are no button or type parameters here: the box always uses the Ok button and
            // the Error type, and the result is read after it closes.
            K_MessageBox mMessageBox = new K_MessageBox(msg, caption, K_MessageBox.MessageBoxButtons.Ok,
                K_MessageBox.MessageBoxType.Error);

          await mMessageBox.ShowDialog(_parent);

            return mMessageBox.dataResult;
        }



        /// <summary>
        /// Читает ресурс AvaloniaResource из основной сборки проекта по пути, указанному в resourcePath,
        /// и возвращает его содержимое в виде массива байтов.
        /// </summary>
        /// <param name="resourcePath">
        /// Путь к ресурсу, например:
        /// "avares://ProjectLucky/Resources/labeltt.spd"
        /// </param>
        /// <returns>Байтовый массив с содержимым найденного ресурса.</returns>
        /// <exception cref="FileNotFoundException">
        /// Выбрасывается, если заданный ресурс не найден.
        /// </exception>
        public static byte[] GetAvaloniaResourceBytesSync(string resourcePath)
        {
            // 1) Пытаемся открыть ресурс через AssetLoader
            using (System.IO.Stream stream = Avalonia.Platform.AssetLoader.Open(new Uri(resourcePath)))
            {
                // Если поток не получен
                if (stream == null)
                {
                    throw new FileNotFoundException($"Ресурс '{resourcePath}' не найден.");
                }

                // 2) Копируем содержимое в Memory Stream и возвращаем массив байт
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    // resourcePath must be an absolute avares URI, because new Uri throws
                    // UriFormatException for a relative string. The whole resource is copied into
                    // memory, and both streams are disposed by their using blocks, even when the
                    // copy throws.
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }










        /// <summary>
        /// Получение ошибки весового контроллера
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public static string GetPlkError(ScaleErrors error)
        {
            // Each listed ScaleErrors value maps to a Russian message. Any value without a case,
            // including an integer cast to the enum, falls through to "Неизвестная ошибка".
            // ErrorCameraRead and ErrorRead return the same text, so the message alone does not
            // tell them apart.
            switch (error)
            {
                case ScaleErrors.NoAct:
                    return "Нет действия";
                case ScaleErrors.Weight_OK:
                    return "Вес ОК";


                case ScaleErrors.ErrorCameraRead:
                    return "Ошибка чтения камеры";

                case ScaleErrors.ErrorMinGate:
                    return "вес меньше ворот";



                case ScaleErrors.ErrorMaxGate:
                    return "вес больше ворот";

                case ScaleErrors.ErrorWeight:
                    return "Ошибка вычисления веса (нет веса)";

                case ScaleErrors.ErrorOverMax:
                    return "вес больше максимума";

                case ScaleErrors.ErrorUnderMin:
                    return "вес меньше минимума";

                case ScaleErrors.Error_ADC_1:
                    return "Ошибка АЦП_1";

                case ScaleErrors.Error_ADC_2:
                    return "Ошибка АЦП_2";


                case ScaleErrors.Error_ADC_1_2:
                    return "Ошибка обоих датчиков АЦП";


                case ScaleErrors.Error_ZeroBase:
                    return " Ошибка установки >0<";

                case ScaleErrors.Error_zero_cur:
                    return " Ошибка текущей установки >0<";

                case ScaleErrors.SQL_busy:
                    return "БД SQL занята";

                case ScaleErrors.ErrorRead:
                    return "Ошибка чтения камеры";

                case ScaleErrors.ErrorGate:
                    return "  Старое, не в воротах, не исп.";


                // WaitInit returns the enum name itself rather than a translated message.
                case ScaleErrors.WaitInit:
                    return "WaitInit";


                case ScaleErrors.ErrorNoQs:
                    return "Нет кода ЧЗ";

                case ScaleErrors.Error_BadBarCode:
                    return "Неправильно считанный штрих код";

                case ScaleErrors.ERR_USER:
                    return "Не выбран пользователь";

                case ScaleErrors.ERR_sens_IN:
                    return "Ошибка входного датчика";

                case ScaleErrors.ERR_Reject:
                    return "Ошибка отбраковщика";

                case ScaleErrors.ERR_Printer:
                    return "Ошибка принтера";

                case ScaleErrors.ERR_product_in_platform:
                    return "Продукт находиться на платформе";

                case ScaleErrors.ERR_S_IN_close:
                    return " Входной датчик закрыт (используется при запуске)";

                case ScaleErrors.ERR_TCP_stop:
                    return "Разрыв соединения TCP от ПК";


                case ScaleErrors.ERR_EMG_Stop:
                    return "Аварийный СТОП";

                case ScaleErrors.ERR_timeot_CM7:
                    return " Нет ответа от CM7";
            }

            return "Неизвестная ошибка";
        }
    }

   
}
