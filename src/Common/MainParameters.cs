/*
 * Bundles the program's settings objects with the base directory that CheckResults uses to find
 * its Log folder.
 */
using System;
using TalriRix;

namespace Common;

public class MainParameters: ICloneable
{
    public string InitDirectory = "";
    public ScaleParam_Class mScaleParam=new ScaleParam_Class();
    public UsingInfo_Class mUsingInfo = new UsingInfo_Class();
    public CommonParameters_Class mCommonParameters=new CommonParameters_Class();
    public HikRobotInfo mHikRobotInfo = new HikRobotInfo();
    public PlcInfo_Class mPlcInfo = new PlcInfo_Class();
    public StaffInfo_Class mStaffInfo = new StaffInfo_Class();
    public ScannerClass mScanner = new ScannerClass();
    public int iVersion = 0;
    public string Version = "";
    public int ServerPort = 21053;
    public PrinterInfo_Class mPrinterLocal = new PrinterInfo_Class();
    public PrinterInfo_Class mPrinterResume = new PrinterInfo_Class();
    public PrinterInfo_Class mPrinterPallett = new PrinterInfo_Class();
    public int LineID = 1;
    public bool isFixedFilter=true;
    public int CESTOP=0;
    public double dZeroPoint = 0;
    public bool ServerEnable = false;
    public DB_Info_Class mSqlInfo = new DB_Info_Class();
    public bool isNoCorrectWeight;
    public Statistic_Class mStatistic = new Statistic_Class();
    public Unload_Params mUnloadParam = new Unload_Params();
    public WLineCommon.TimingSettings mTiming = new WLineCommon.TimingSettings();

    /// <summary>
    /// Stays null until assigned.
    /// </summary>
    public int[] FixedFilter = null;
    public MainParameters()
    {
    }
    public MainParameters(string initDir)
    {
        InitDirectory = initDir;
    }
    public object Clone()
    {
        return this.MemberwiseClone();
    }
    /// <summary>
    /// MemberwiseClone alone would leave both objects sharing their nested settings, so ten of them
    /// are replaced with their own Copy(). mUsingInfo, mStatistic, mUnloadParam, mTiming and the
    /// FixedFilter array are not replaced, so a change made through either object shows in both.
    /// </summary>
    public MainParameters Copy()
    {
        MainParameters outpt = (MainParameters)Clone();
        outpt.mCommonParameters=mCommonParameters.Copy();
        outpt.mHikRobotInfo=mHikRobotInfo.Copy();
        outpt.mPlcInfo=mPlcInfo.Copy();
        outpt.mScaleParam=mScaleParam.Copy();
        outpt.mPrinterLocal = mPrinterLocal.Copy();
        outpt.mPrinterResume = mPrinterResume.Copy();
        outpt.mPrinterPallett = mPrinterPallett.Copy();
        outpt.mSqlInfo = mSqlInfo.Copy();
        outpt.mScanner = mScanner.Copy();
        outpt.mStaffInfo = mStaffInfo.Copy();
        return outpt;
    }
}
