/*
 * Holds one staff record; the one-argument constructor fills both name fields and sets ID 10000
 * and AdminCode 15.
 */
using System;

namespace Common;

public class StaffInfo_Class: ICloneable
{
    public int ID = 0;
    public string StaffName = "";
    public string ShortName = "";
    public string Comment = "";
    public int AdminCode = 0;
    public StaffInfo_Class()
    {}
    public StaffInfo_Class(string sName)
    {
        ID =10000;
        StaffName = ShortName = sName;
        AdminCode = 15;
    }
    public object Clone()
    {
        return this.MemberwiseClone();
    }
    public StaffInfo_Class Copy()
    {
        return (StaffInfo_Class)Clone();
    }
}
