namespace Common
{
    /// <summary>Коды ошибок контроллера.</summary>
    public enum Plk_Errors
    {
        no_ERR = 0,
        EpromERR = 1,
        InErrNotUSE = 2,
        AddProductERR = 3,
        DelPrERR = 4,
        NoFindID_weight = 5,
        NoFindID_weight_PC = 6,
        NoFindID_devider = 7,
        NoFindID_cam_for_cam = 8,
        Product_not_reject = 9,
        NoFindID_cam = 10,
        /// <summary>
        /// Written in hex, this is 65530, well outside the 0 to 10 block of the other codes.
        /// </summary>
        err_CM4_ = 0xFFFA
    }

    /// <summary>Стратегия работы производственной линии. 0 — полный цикл.</summary>
    public enum CheckweigherStrategy
    {
        /// <summary>
        /// Full is 0, so default(CheckweigherStrategy) and any unset field mean the full cycle.
        /// </summary>
        Full = 0,
        ScanWithInspector = 1,
        InspectorOnly = 2,
        Applicator = 3,
        ScanOnly = 4,
        RejectOnly = 5,
        StaticCameraPrinter = 6
    }

    /// <summary>Тип поверки весов.</summary>
    public enum MetrologyVerificationType
    {
        /// <summary>Первичная поверка.</summary>
        Primary,

        /// <summary>Вторичная (периодическая) поверка.</summary>
        Secondary
    }

    /// <summary>Коды причин остановки линии.</summary>
    public enum StopWorkReason
    {
        /// <summary>
        /// Codes are sparse; casting an integer from a gap, such as 6, gives an unnamed value
        /// without error.
        /// </summary>
        PlannedStop = 5,
        StartupCryptoCodesUnavailable = 7,

        /// <summary>Заказ выполнен.</summary>
        OrderCompleted = 39,

        /// <summary>Устаревшая отложенная остановка.</summary>
        LegacyStopDelayElapsed = 41,

        /// <summary>Контроллер остановил движение линии.</summary>
        PlkMotionStopped = 42,
        PlkHardFault = 43,
        PlkCm4Fault = 44,

        /// <summary>Контроллер снял разрешение на работу.</summary>
        PlkWorkPermitLost = 46,
        EmergencyStop = 47,
        PowerOff = 48,

        /// <summary>Коды маркировки продукта закончились.</summary>
        ProductCryptoCodesExhausted = 51,

        /// <summary>Коды маркировки коробов закончились.</summary>
        BoxCryptoCodesExhausted = 52,
        PrinterOrStartupPreparationFailure = 53,
        PlkCommunicationFailure = 81,
        CameraFailure = 82,
        OrderNotFound = 101,
        OrderMaximumWeightReached = 102,
        OrderMaximumBoxCountReached = 103,
        OrderClosedOrMeasurementLost = 104
    }

    public enum StaffAdminCode
    {
        /// <summary>
        /// Zero is the default of an unset field, so such a field reads as Empty.
        /// </summary>
        Empty = 0,
        FullAdmin = 0xFF
    }
}
