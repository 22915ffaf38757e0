namespace TalriRix
{
    /// <summary>
    /// Values cast from Common.ScaleErrors can fall outside this enum, as ErrorCameraRead and codes
    /// from 35 up are absent here.
    /// </summary>
    public enum WeightErrors
    {
        NoAct = 0,
        Weight_OK = 1,
        ErrorMinGate = 4,	                // Ошибка MinGate
        ErrorMaxGate = 5,	                // Ошибка MaxGate
        ErrorWeight = 6,	                // Ошибка Weight
        ErrorUnderMin = 7,	                // Ошибка UnderMin
        ErrorOverMax = 8,                   // Ошибка OverMax

        Error_ADC_1 = 10,                   // Ошибка датчика 1
        Error_ADC_2 = 11,                   // Ошибка датчика 2
        Error_ADC_1_2 = 12,                   // Ошибка датчиков 1 и 2
        Error_ZeroBase = 13,                   // Ошибка базового датчика
        Error_zero_cur = 14,                   // Ошибка установки нуля не в центе датчика 

        SQL_busy = 32,   //	 SQL сервер занят - операция отложена
        ErrorRead = 33,
        ErrorGate = 34,

        ErrorUnknown = -1,                      // Ошибка не определена

    }

    /// <summary>
    /// No explicit numbers: Kilogramm is 0 and the default, Gramm is 1; reordering swaps them.
    /// </summary>
    public enum Units
    {
        Kilogramm,
        Gramm
    }
}
