namespace Common
{
    /// <summary>
    /// Reject codes written to the database. The values are stored, so changing a constant alters
    /// the meaning of existing rows.
    /// </summary>
    public static class RejectCodeMap
    {
        public const int CameraRead = 1;
        public const int DuplicateCode = 2;
        public const int GtinMismatch = 3;
        public const int DataMatrixMismatch = 4;
        public const int InvalidBarcodeWeight = 5;
        public const int WeightMeasureError = 6;
        public const int WeightBelowRange = 7;
        public const int WeightAboveRange = 8;
        public const int WeightOutOfRange = 9;
        public const int WeightOverload = 10;
        public const int WeightBelowMinimum = 11;

        public const int Unknown = 128;

        /// <summary>
        /// Scale fault codes without a mapping become Unknown (128) instead of failing.
        /// </summary>
        public static int ToDbRejectCode(int scaleErrorCode)
        {
            return (ScaleErrors)scaleErrorCode switch
            {
                ScaleErrors.ErrorCameraRead => CameraRead,
                ScaleErrors.Error_DoubleQS => DuplicateCode,
                ScaleErrors.Error_BadBarCode => DataMatrixMismatch,
                ScaleErrors.Error_GTIN => GtinMismatch,
                ScaleErrors.ErrorMinGate => WeightBelowRange,   // 7 - historic Min gate maps to below range
                ScaleErrors.ErrorMaxGate => WeightAboveRange,   // 8 - historic Max gate maps to above range
                ScaleErrors.ErrorWeight => WeightMeasureError,
                ScaleErrors.ErrorUnderMin => WeightBelowMinimum,
                ScaleErrors.ErrorOverMax => WeightOverload,
                _ => Unknown
            };
        }

        /// <summary>
        /// The below and above range codes 7 and 8, which the Min and Max gate faults map to, count
        /// as gate rejects, as does WeightOutOfRange.
        /// </summary>
        public static bool IsGateRejectCode(int rejectCode)
        {
            return rejectCode == WeightBelowRange || rejectCode == WeightAboveRange || rejectCode == WeightOutOfRange;
        }

        public static bool IsCameraReadRejectCode(int rejectCode)
        {
            return rejectCode == CameraRead;
        }
    }
}
