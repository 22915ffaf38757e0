/*
 * Mutable record of a line's state at power-off. It holds identity and metadata with defaults, the
 * line, order and product keys, and two parallel groups of lists of the same five element types,
 * each started empty so callers can add or iterate without null checks.
 */
using Common;

namespace Devices
{
	public class PowerOffEmergencySnapshot
    {
        /// <summary>
        /// Each new instance gets a fresh random id unless a caller assigns one.
        /// </summary>
        public Guid IncidentId { get; set; } = Guid.NewGuid();
        public int FormatVersion { get; set; } = 1;
        /// <summary>
        /// Local time, not UTC, taken at construction, so it records creation unless reassigned.
        /// </summary>
        public DateTime SaveDate { get; set; } = DateTime.Now;
        public string Reason { get; set; } = "Power_Off";
        public int LineId { get; set; }
        public long OrderId { get; set; }
        public int OrderNum { get; set; }
        public long ProductId { get; set; }
        //------------------------------------------------------------
        public DateTime WorkDate { get; set; } = DateTime.MinValue;
        //------------------------------------------------------------
        public List<long> FreeItemCriptoIds { get; set; } = [];
        public List<long> FreeBoxCriptoIds { get; set; } = [];
        public List<Results> ResultsToStore { get; set; } = [];
        public List<Rejecting> RejectsToStore { get; set; } = [];
        public List<ResultBox> BoxesToStore { get; set; } = [];
        public List<BoxBarCodes> BoxCodesToStore { get; set; } = [];
        public List<ResultPallett> PallettesToStore { get; set; } = [];
        //------------------------------------------------------------
        public List<Results> WritingResults { get; set; } = [];
        public List<Rejecting> WritingRejects { get; set; } = [];
        public List<ResultBox> WritingBoxes { get; set; } = [];
        public List<BoxBarCodes> WritingBoxCodes { get; set; } = [];
        public List<ResultPallett> WritingPallettes { get; set; } = [];
        //------------------------------------------------------------
    } // End of PowerOffEmergencySnapshot
} // End of namespace Devices
