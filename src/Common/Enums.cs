using System.Net.Sockets;

namespace Common
{
    /// <summary>
    /// Numbers are explicit, so members can be reordered without changing their values; changing a
    /// number changes the meaning of any value already held.
    /// </summary>
    public enum StatisticDestination
    {
        StatMeasured = 0,
        StatPrinted = 1,
        StatReaded = 2,
        StatRejected = 3,
        StatDeleted = 4,
    }

    public enum PrinterDestination
    {
        Prt_Ip = 0,                          // IP-адрес
        Prt_Model = 1,                       // Принтер (smTSPL, godex)
        Prt_Direction = 2,                   // Направление печати
        Prt_Resolution = 3,                  // Разрешение
        Prt_Speed = 4,                       // Скорость
        Prt_Density = 5,                     // Плотность
        Prt_LabelCounts = 6,                 // Счетчик этикеток
        Prt_Enable = 7,                      // Использовать принтер
        Prt_Error = 8,			                 // Если нет сообщения - всё ОК.
        Prt_D_Enable = 9,
        Prt_D_Ip = 10,
        Prt_StartSettings = 11,
        Prt_SaveEndExitSettings = 12,
        Prt_ExitSettings = 13,

    }


    /// <summary>
    /// default(PrinterModels) is TSC, not UNDEFINED, so an unassigned field reads as a TSC printer.
    /// </summary>
    public enum PrinterModels
    {
        TSC = 0,
        GODEX = 1,
        UNDEFINED = 2
    }

    public enum ScaleDestination
    {
        Scale_ComPort = 0,     // Выбор го ком порта
        Scale_Enable = 1,
        Scale_Error = 2,
        Plc_StartSettings = 3,
        Scalec_SaveEndExitSettings = 4,
        Scale_ExitSettings = 5,
        Scale_CalCode = 6,
        Scale_Points = 7,
        Scale_Serial = 8,
        Scale_Idn = 9,
        Scale_Npv = 10,
        Scale_PMin = 11,
        Scale_e = 12,
        Scale_StaticMeasureTime = 13,
        ScalePlateLen = 14               // Длинна платформы
    }
    /// <summary>
    /// Every TalriRix.WeightErrors member has the same name and number here; ErrorCameraRead and
    /// all codes from 35 up have no counterpart there.
    /// </summary>
    public enum ScaleErrors
    {
        NoAct = 0,
        Weight_OK = 1,
        ErrorCameraRead = 3,                // Ошибка распознания штрих-кода
        ErrorMinGate = 4,	                // Ошибка MinGate
        ErrorMaxGate = 5,	                // Ошибка MaxGate
        ErrorWeight = 6,	                // Ошибка Weight
        ErrorUnderMin = 7,	                // Ошибка UnderMin
        ErrorOverMax = 8,                   // Ошибка OverMax

        Error_ADC_1     = 10,                   // Ошибка датчика 1
        Error_ADC_2     = 11,                   // Ошибка датчика 2
        Error_ADC_1_2   = 12,                   // Ошибка датчиков 1 и 2
        Error_ZeroBase  = 13,                   // Ошибка базового датчика
        Error_zero_cur  = 14,                   // Ошибка установки нуля не в центе датчика 

        SQL_busy = 32,   //	 SQL сервер занят - операция отложена
        ErrorRead =33,
        ErrorGate = 34,
        

        /// <summary>
        /// Casting an int to this enum never fails on an unlisted number such as 2 or 9; it yields
        /// an unnamed value that matches no member.
        /// </summary>
        ErrorUnknown = -1,                      // Ошибка не определена

        WaitInit = 35,                          // Ожидается готовность сервера (завершение инициализации)
        ErrorNoQs = 36,                         // Нет штрих-кода на выходе
        Error_BadBarCode = 37,                  // Плохое распознавание - для ACX new

        /// <summary>
        /// Operator and line-stop codes start at 102, clear of the weighing codes, which end at 37.
        /// </summary>
        ERR_USER = 102,                         // Операция прервана оператором 
        ERR_sens_IN = 103,                      // Старт задачи ожидания изделия 
        ERR_Reject = 104,                       // Ошибка отбраковки
        ERR_Printer = 105,                      // Ошибка принтера,
        ERR_product_in_platform = 106,          // Слишком массивный продукт, накрывает датчиках
        ERR_S_IN_close = 107,                   // Перекрыт датчик входа    
        ERR_TCP_stop = 108,                     // Оборвалась связь с ЦМ7
        ERR_EMG_Stop = 109,                     // ANC
        ERR_timeot_CM7 = 110,                   // timeot CM7

        Error_DoubleQS = 38,                    // Повтор кода маркировки
        Error_GTIN = 39,                        // GTIN кода не совпадает с продуктом

        // Те же коды брака по весу под именами других версий
        ErrorMinWeigth = ErrorMinGate,
        ErrorMaxWeigth = ErrorMaxGate,
        ErrorHandReject = ErrorMinGate,
        ErrorSensor = ErrorMaxGate,
        ErrorProdInfoEmpty = ErrorMinGate,
        ErrorCameraCheck = ErrorMaxGate
    }
    /// <summary>
    /// Internal, so only this assembly can use it, unlike the public enums around it.
    /// </summary>
    internal enum ScaleStatus
    {
        Runing = 0,
        Stopped = 1,
        Error = 2,
        None = 3
    }

    public enum WorkDestination
    {
        Work_Enable = 0,
        Work_WeightNetto = 1,
        Work_WeightNetto_Error = 2,
        Work_WeightZero = 3,
        Work_WeightCount = 4,
        Work_WeightCurrent = 5,
        Work_ErrorShow = 6,
        Work_Start = 7,
        Work_Stop = 8,
        Work_StopDelayed = 9,
        Work_StartDelay = 10,
        Work_BarCode = 11,
        Work_BoxNumber = 12,
        Work_BoxItemsCount = 13,
        Work_BoxWeight = 14,
        Work_BoxMaximum = 15
    }

    /// <summary>
    /// default(ServerDestination) is SendData, not None, so an unassigned value means send.
    /// </summary>
    public enum ServerDestination
    {
        SendData = 0,
        None = 1
    }

    /// <summary>
    /// default(StartStopStatus) is StartNotVisible.
    /// </summary>
    public enum StartStopStatus
    {
        StartNotVisible = 0,
        StartEnable = 1,
        StartDisable = 2,
        StartWaitToStop = 3
    }


}
