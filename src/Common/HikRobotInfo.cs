/*
 * Holds the network and I/O line settings of one camera, with Compare to detect changed settings
 * and Clone/Copy to take a snapshot.
 */
using System;
using Devices;

namespace Common
{
    public class HikRobotInfo: ICloneable
    {
        public string HikRobotIP = "";
        public bool Enable = false;
        public bool isError=false;
        public string HikName = "";
        public int LineTriggerIn;
        public int LineOutOk = 3;
        public int LineOutErr = 4;
        public int TriggerOffset = 0;
        public int LineOutDelay = 1000000;
        public int LineOutDuration = 0;
        public bool LineOutEnable = true;
        public string Version = "";
        public string SDKVersion = "";
        public FirmwareVersion fwVersion = FirmwareVersion.Unknown;
        /// <summary>
        /// A null argument counts as equal, so the result is true rather than an exception.
        /// Version, SDKVersion and fwVersion are not compared, so objects differing only in those
        /// still return true.
        /// </summary>
        public bool Compare(HikRobotInfo test)
        {
            if(test == null)
                return true;
            if (HikRobotIP != test.HikRobotIP)
                return false;
            if (Enable != test.Enable)
                return false;
            if (isError != test.isError)
                return false;
            if (HikName != test.HikName)
                return false;
            if (LineTriggerIn != test.LineTriggerIn)
                return false;
            if(LineOutOk != test.LineOutOk)
                return false;
            if (LineOutErr != test.LineOutErr)
                return false;
            if (TriggerOffset != test.TriggerOffset)
                return false;
            if(LineOutDelay != test.LineOutDelay)
                return false;
            if(LineOutDuration != test.LineOutDuration)
                return false;
            if(LineOutEnable != test.LineOutEnable)
                return false;
            return true;
        }
        public object Clone()
        {
            return this.MemberwiseClone();
        }
        /// <summary>
        /// Throws a NullReferenceException when st is null, because it calls Clone on it directly.
        /// </summary>
        public static HikRobotInfo Clone(HikRobotInfo st)
        {
            return (HikRobotInfo)st.Clone();
        }
        public HikRobotInfo Copy()
        {
            return (HikRobotInfo)this.Clone();
        }
    }
}
