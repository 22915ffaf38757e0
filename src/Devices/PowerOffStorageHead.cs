/*
 * Plain result holders for saving data at power-off and recovering it afterwards; the string
 * fields default to empty rather than null.
 */
namespace Devices
{
    public class PowerOffSaveResult
    {
        public bool IsSaved { get; set; }
        public string FileName { get; set; } = "";
        public string Error { get; set; } = "";
    }

    public class PowerOffRecoveryResult
    {
        public bool IsRecovered { get; set; }
        public string FileName { get; set; } = "";
        public int AlreadyStoredCount { get; set; }
        public int RestoredCount { get; set; }
        public string Error { get; set; } = "";
    }
}
