/*
 * Stores the controller's address, timing and reject settings as plain properties, with defaults
 * set in the constructor.
 */
using System;

namespace Common
{
    public class PlcInfo_Class: ICloneable
    {
        public string ClassName { get { return "PlcInfo_Class"; } }
        public string IP_Address { get; set; } 
        public int RejectDuration { get; set; }
        public int SplitterDelay { get; set; }
        public int RejectDelay { get; set; }
        public int InJitter { get; set; }
        public int MaxWaitTime { get; set; }
        public int MoveLengthAftrerStop { get; set; }
        public int OutJitter { get; set; }
        public int Velocity { get; set; }
        public int VCFC { get; set; }
        public int JCFC { get; set; }
        public int RejectType { get; set; }
        public string Version { get; set; }
        public int iVersion { get; set; }
        
        public bool RejectFromCamera_En { get; set; }
        public int LocalPrintDelay { get; set; }
        /// <summary>
        /// MoveLengthAftrerStop is not set here, so it starts at 0; ClassName needs no setting
        /// because it always returns the same text.
        /// </summary>
        public PlcInfo_Class()
        {
            IP_Address = "";
            RejectDuration = 0;
            SplitterDelay = 0;
            RejectDelay = 0;
            InJitter = 0;
            MaxWaitTime = 1000;
            OutJitter = 0;
            Velocity = 5;
            VCFC = 333;
            JCFC = 333;
            RejectType = 0;
            Version = "0.0";
            iVersion = 0;
            RejectFromCamera_En = false;
            LocalPrintDelay = 30;
        }
        public object Clone()
        {
            return this.MemberwiseClone();
        }
        /// <summary>
        /// The copy stands alone, since every property is an int, a bool or an immutable string.
        /// </summary>
        public PlcInfo_Class Copy()
        {
            return (PlcInfo_Class)Clone();
        }
    }
}
