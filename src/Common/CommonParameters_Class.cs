/*
 * Groups the program-wide on/off switches and a few program paths into one cloneable object held
 * by MainParameters.
 */
using System;

namespace Common
{
    public class CommonParameters_Class : ICloneable
    {
        public bool isDataBaseEn = true;
        public CameraDeviceType CameraType = CameraDeviceType.HikRobot;
        public bool isAutoCloseOrders;
        public bool isCameraEn = true;
        public bool isBoxEnable = true;
        public bool isPallettEnable = true;
        public bool isSplitOrderEnable;
        public bool isEnableChangeDate;
        public bool isPlkEnable;
        public bool isServerEn;
        public bool isLogData;
        public bool isScreenModeFull;
        public bool isLog;
        public bool isTestMode;
        public bool isSound;
        public bool isUseOrders = true;
        public string UpdateServer = "http://updates.example";
        public bool isSqlExternal = true;
        public bool isFillBox = true;

        public bool CameraSetting_Opened;
        public string ScreenProgramm = "";
        public string LR4_Programm = "";
        /// <summary>
        /// MemberwiseClone gives a copy whose bools stand alone, and its strings need no deeper
        /// copy because strings are immutable; Copy only adds the cast.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
        public CommonParameters_Class Copy()
        {
            return (CommonParameters_Class)Clone();
        }
    }
}
