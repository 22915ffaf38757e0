/*
 * Holds a snapshot of a scale's state: wired and wireless network settings, device identifiers,
 * live DLC readings, metrology labels, weight, identity, status and connection settings. Each part
 * is a small serializable class with public fields, and all of them offer Clone. ScalesDataStore
 * copies each part off a ScalesSyrifenLocal in StoreScaleData and later hands those parts back in
 * RestoreScaleData. The two network classes also turn a raw status code into display text and
 * format their settings into one line for showing to the user.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;

namespace TalriRix
{
    /// <summary>
    /// Every part carries Serializable because ScalesDataStore is itself serializable and holds
    /// these objects in its fields.
    /// </summary>
    [Serializable]
    public class EthernetParam : ICloneable
    {
        public string Ethernet_IP = "";
        public string Ethernet_CUR_IP = "";
        public string Ethernet_Mask = "";
        public string Ethernet_Gate = "";
        public string Ethernet_MAC = "";
        public string Ethernet_Status = "";
        public bool Ethernet_IsUse = false;
        public int Ethernet_Port = 0;
        /// <summary>
        /// Only the two low bits of the code are kept, so any int, negative or above 3, lands on
        /// one of the four cases and the status text is always overwritten; for example 6 becomes 2
        /// and -1 becomes 3.
        /// </summary>
        public void SetStatus(int _stat)
        {
            _stat &= 3;
            switch (_stat)
            {
                case 0:
                    Ethernet_Status = "Не работает";
                    break;
                case 1:
                    Ethernet_Status = "Работает, нет подключения";
                    break;
                case 2:
                    Ethernet_Status = "Подключено к сети (Ошибка?)";
                    break;
                case 3:
                    Ethernet_Status = "Подключено к сети";
                    break;
            }
        }
        /// <summary>
        /// Sets address, port, mask and gateway to built-in defaults; current IP, MAC, status and
        /// the in-use flag are left as they are.
        /// </summary>
        public void SetDefParameters()
        {
            Ethernet_IP = "192.168.0.5";
            Ethernet_Port = 5001;
            Ethernet_Mask = "255.255.255.0";
            Ethernet_Gate = "192.168.0.1";

        }
        public object Clone()
        {
            return MemberwiseClone();
        }
        /// <summary>
        /// An empty separator falls back to a comma, and with "; " every label-value pair is joined
        /// by "; ". When the link is not in use only a fixed off text is returned and the separator
        /// is not used.
        /// </summary>
        public string GetParametrString(string _split)
        {
            if (_split == "") _split = ",";

            if (!Ethernet_IsUse) return "Выключен";

            return $"IP: {Ethernet_IP}{_split}Mask: {Ethernet_Mask}{_split}Gate: {Ethernet_Gate}{_split}" +
                $"Port:{Ethernet_Port}{_split}Текущий IP: {Ethernet_CUR_IP}{_split}MAC: {Ethernet_MAC}{_split}" +
                $"Статус: {Ethernet_Status}";
        }


    }
    /// <summary>
    /// Same layout and behaviour as EthernetParam, with SSID, key and an access-point address
    /// added.
    /// </summary>
    [Serializable]
    public class WifiParam : ICloneable
    {
        public string WiFi_IP = "";
        public string WiFi_CUR_IP = "";
        public string WiFi_AP_IP = "";
        public string WiFi_Mask = "";
        public string WiFi_Gate = "";

        public string WiFi_MAC = "";
        public string WiFi_SSID = "";
        public string WiFi_PWD = "";
        public string WiFi_Status = "";
        public bool WiFi_IsUse = false;
        public int WiFi_Port = 0;
        /// <summary>
        /// As in EthernetParam, the code is masked to its two low bits, so every input maps to one
        /// of the four texts.
        /// </summary>
        public void SetStatus(int _stat)
        {
            _stat &= 3;
            switch (_stat)
            {
                case 0:
                    WiFi_Status = "Не работает";
                    break;
                case 1:
                    WiFi_Status = "Работает, нет подключения";
                    break;
                case 2:
                    WiFi_Status = "Подключено к сети (Ошибка?)";
                    break;
                case 3:
                    WiFi_Status = "Подключено к сети";
                    break;
            }
        }
        /// <summary>
        /// Besides the defaults used for the wired link, also resets the access-point address; SSID
        /// and key are kept.
        /// </summary>
        public void SetDefParameters()
        {
            WiFi_IP = "192.168.0.5";
            WiFi_Port = 5001;
            WiFi_Mask = "255.255.255.0";
            WiFi_Gate = "192.168.0.1";
            WiFi_AP_IP = "0.0.0.0";

        }
        public object Clone()
        {
            return MemberwiseClone();
        }
        /// <summary>
        /// Falls back to a comma for an empty separator and returns the off text when unused;
        /// otherwise SSID and key come first, then the same fields as the wired link.
        /// </summary>
        public string GetParametrString(string _split)
        {
            if (_split == "") _split = ",";

            if (!WiFi_IsUse) return "Выключен";

            return $"SSID: {WiFi_SSID}{_split}Key{WiFi_PWD}{_split}IP: {WiFi_IP}{_split}Mask: {WiFi_Mask}{_split}Gate: {WiFi_Gate}{_split}" +
                $"Port:{WiFi_Port}{_split}Текущий IP: {WiFi_CUR_IP}{_split}MAC: {WiFi_MAC}{_split}" +
                $"Статус: {WiFi_Status}";
        }


    }
    /// <summary>
    /// One serial number and identification pair; ScalesDataStore keeps a list of these and clones
    /// each entry on its own.
    /// </summary>
    [Serializable]
    public class Dev_info : ICloneable
    {
        public string SN = "";
        public string IDN = "";
        public void Reset()
        {
            SN = "";
            IDN = "";
        }
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
    /// <summary>
    /// Live readings as plain ints; Reset zeroes every field and Clone gives a fully independent
    /// copy.
    /// </summary>
    [Serializable]
    public class Real_DLC_Data : ICloneable
    {
        public int DLCStatus = 0;
        public int DLCSignal = 0;
        public int DLCError = 0;
        public int DLCNPV = 0;
        public int Channal1 = 0;
        public int Channal2 = 0;
        public int Channal3 = 0;
        public int Channal4 = 0;
        public int Current = 0;
        public object Clone()
        {
            return MemberwiseClone();
        }
        public void Reset()
        {
            DLCStatus = 0;
            DLCSignal = 0;
            DLCError = 0;
            DLCNPV = 0;
            Channal1 = 0;
            Channal2 = 0;
            Channal3 = 0;
            Channal4 = 0;
            Current = 0;
        }
    }
    /// <summary>
    /// Label texts for the metrology fields; Reset puts back the same values the field initializers
    /// set, so a reset object matches a new one.
    /// </summary>
    [Serializable]
    public class Metrologic : ICloneable
    {
        public string M_Max = "Max";
        public string M_Min = "Min";
        public string M_e = "e=";
        public string M_T = "T=";
        public string M_Fix = "";
        public string M_Code = "";
        public string M_PO_KS = "";
        public string M_PO_Ver = "";

        public object Clone()
        {
            return MemberwiseClone();
        }
        public void Reset()
        {
            M_Max = "Max";
            M_Min = "Min";
            M_e = "e=";
            M_T = "T=";
            M_Fix = "";
            M_Code = "";
            M_PO_KS = "";
            M_PO_Ver = "";
        }
        /// <summary>
        /// Scans M_Max for digit runs that start at a word boundary and returns the largest, or 0
        /// when there is none. For "Max 15/30" the matches are 15 and 30, so the result is 30; for
        /// "Max15" the digits follow a letter with no boundary, so nothing matches and 0 is
        /// returned. A run too long for int fails TryParse and is skipped, and a leading minus sign
        /// is never part of a match.
        /// </summary>
        public int GetScaleNPV()
        {
            Regex NumericRegexPattern = new Regex(@"\b(\d+)\W?");
            int iMax = 0;

            //Перебираем все значения
            foreach (Match m in NumericRegexPattern.Matches(M_Max))
            {
                int _iVal;
                //Пробуем приобразовать в число
                if (int.TryParse(m.Groups[1].Value, out _iVal))
                {
                    //Проверяем больше или нет
                    if (_iVal > iMax)
                        iMax = _iVal;
                }

            }
            return iMax;
        }
    }

    /// <summary>
    /// Current weight reading and flags; Clone copies Unit as it stands and Reset leaves it
    /// untouched.
    /// </summary>
    [Serializable]
    public class Weight_Main : ICloneable
    {
        public int Weight = 0;
        public int Division = 10;
        public int Stable = 0;
        public int Tare = 0;
        public int bTare = 0;
        public int bZero = 0;
        public int TareDivision = 0;
        public Units Unit;
        public object Clone()
        {
            return MemberwiseClone();
        }
        public void Reset()
        {
            Weight = 0;
            Division = 0;
            Stable = 0;
            Tare = 0;
            bTare = 0;
            bZero = 0;
            TareDivision = 0;
        }
    }
    /// <summary>
    /// Identity data of the scale; Reset blanks every field.
    /// </summary>
    [Serializable]
    public class Scale_Main : ICloneable
    {
        public string SerialNumber = "";
        public int SerialID = 0;
        public string ProductionDate = "";
        public string ScaleType = "";
        public int CalibrationCode = 0;
        public int Latitude = 0;
        public string FullName = "";
        public string Name = "";
        public object Clone()
        {
            return MemberwiseClone();
        }
        public void Reset()
        {
            SerialNumber = "";
            SerialID = 0;
            ProductionDate = "";
            ScaleType = "";
            CalibrationCode = 0;
            Latitude = 0;
            FullName = "";
            Name = "";
        }

    }

    [Serializable]
    public class Scale_Status : ICloneable
    {
        public int ScaleState = 0;
        public int Leds = 0;
        public int Keys = 0;
        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// Link settings; the parameterless constructor keeps the initializer values, 57600 for
    /// ComBoude and -1 for ActiveInterface, while the other constructor overwrites all six fields.
    /// </summary>
    [Serializable]
    public class Scale_Connection : ICloneable
    {
        public string Connection = "";
        public int ComBoude = 57600;
        public int ActiveInterface = -1;
        public int P100Version;
        public byte ExternalInterfaces;
        public byte InternalInterfaces;
        public Scale_Connection()
        {
        }
        public Scale_Connection(string _connection, int _rate, int _actinterface, int _ver, byte _ext, byte _int)
        {
            Connection = _connection;
            ComBoude = _rate;
            ActiveInterface = _actinterface;
            P100Version = _ver;
            ExternalInterfaces = _ext;
            InternalInterfaces = _int;
        }
        public object Clone()
        {
            return MemberwiseClone();
        }


    }

    /// <summary>
    /// Holds one saved copy of the scale parts above, filled by StoreScaleData and handed back by
    /// RestoreScaleData.
    /// </summary>
    [Serializable]
    public class ScalesDataStore
    {
        public Scale_Connection mConnection = new();
        public Scale_Main ScaleMain_Par = new();
        public Weight_Main Weight_Par = new();
        public Scale_Status ScaleStatus = new();
        public EthernetParam ETH_Par = new();
        public WifiParam WiFi_Par = new();
        public int LastCalibrateAngle = -1;
        public List<Dev_info> Scale_IDs = new();

        public Metrologic Metrologic_Par = new();
        public Real_DLC_Data RealDLCData = new();

        public int RS232Protokol;
        public int Level_4D;

        /// <summary>
        /// Copies clones, not references. Later changes to the scale's objects, including the
        /// Scale_IDs list, do not show up in this store.
        /// </summary>
        public void StoreScaleData(ScalesSyrifenLocal _scale)
        {
            mConnection = (Scale_Connection)_scale.mConnection.Clone();
            ScaleMain_Par = (Scale_Main)_scale.ScaleMain_Par.Clone();
            Weight_Par = (Weight_Main)_scale.Weight_Par.Clone();
            ScaleStatus = (Scale_Status)_scale.ScaleStatus.Clone();
            ETH_Par = (EthernetParam)_scale.ETH_Par.Clone();
            WiFi_Par = (WifiParam)_scale.WiFi_Par.Clone();
            // ConvertAll builds a new list of the same length and order with each entry cloned; an
            // empty list gives an empty list.
            Scale_IDs = _scale.Scale_IDs.ConvertAll(d => (Dev_info)d.Clone());
            Metrologic_Par = (Metrologic)_scale.Metrologic_Par.Clone();
            RealDLCData = (Real_DLC_Data)_scale.RealDLCData.Clone();
        }
        /// <summary>
        /// Hands the stored objects themselves to the scale, not clones, so afterwards the scale
        /// and this store share them and edits on either side show on both until the next
        /// StoreScaleData replaces the store's fields with fresh clones.
        /// </summary>
        public void RestoreScaleData(ref ScalesSyrifenLocal _scale)
        {
            _scale.ScaleMain_Par = ScaleMain_Par;
            _scale.Weight_Par = Weight_Par;
            _scale.ScaleStatus = ScaleStatus;
            _scale.ETH_Par = ETH_Par;
            _scale.WiFi_Par = WiFi_Par;
            _scale.Scale_IDs = Scale_IDs;
            _scale.Metrologic_Par = Metrologic_Par;
            _scale.RealDLCData = RealDLCData;
        }
    }
}
