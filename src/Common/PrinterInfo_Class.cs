/*
 * Describes one label printer, including its addresses, model, speed, density, direction and
 * counters. Compare detects changed settings, Clone/Copy take snapshots, and GetPrinterModel maps
 * the free-text model name to a PrinterModels value.
 */
using System;
using System.Text;

namespace Common
{
    [Serializable]
    public class PrinterInfo_Class: ICloneable
    {
        public int id;
        public int Speed;
        public int Density;
        public int ActionAfter = 3;
        public int reverseLen;
        public string IP_Adress = "";
        public string IP_Adress_D = "";
        public string Model = "";
        public int PPM = 8;
        public int Direction = -1;
        public int isUse=0;
        public int isUse_D=0;
        public bool isEnable;
        public int Rotation;
        public int PrintedLabels=0;
        public bool isCloseInWork=false;
        public int WaitTime = 0;
        public Encoding encode=Encoding.UTF8;

        /// <summary>
        /// A null argument counts as equal. WaitTime and encode are not compared, so a change to
        /// only those still returns true.
        /// </summary>
        public bool Compare(PrinterInfo_Class _test)
        {
            if(_test==null)
                return true;
            if (id != _test.id)
                return false;
            if (Speed != _test.Speed)
                return false;
            if (Density != _test.Density)
                return false;
            if (ActionAfter != _test.ActionAfter)
                return false;
            if (reverseLen != _test.reverseLen)
                return false;
            if (IP_Adress != _test.IP_Adress)
                return false;
            if (IP_Adress_D != _test.IP_Adress_D)
                return false;
            if (Model != _test.Model)
                return false;
            if (PPM != _test.PPM)
                return false;
            if (Direction != _test.Direction)
                return false;
            if (isUse != _test.isUse)
                return false;
            if(isUse_D != _test.isUse_D)
                return false;
            if (isEnable != _test.isEnable)
                return false;
            if (Rotation != _test.Rotation)
                return false;
            if (PrintedLabels != _test.PrintedLabels)
                return false;
            if (isCloseInWork != _test.isCloseInWork)
                return false;
            return true;
        }
        public object Clone()
        {
            return this.MemberwiseClone();
        }
        public static PrinterInfo_Class Clone(PrinterInfo_Class st)
        {
            return (PrinterInfo_Class)st.Clone();
        }
        
        /// <summary>
        /// The copy shares the same Encoding object as the original; every other field is a value
        /// or a string.
        /// </summary>
        public PrinterInfo_Class Copy()
        {
            return (PrinterInfo_Class)this.Clone();
        }
        /// <summary>
        /// Upper-cases Model and looks for the member name inside it, so "godex ez" gives GODEX.
        /// GODEX is tested first, so a name containing both gives GODEX, and no match gives
        /// UNDEFINED.
        /// </summary>
        public PrinterModels GetPrinterModel()
        {
            if (Model.ToUpper().Contains(PrinterModels.GODEX.ToString()))
            {
                return PrinterModels.GODEX;
            }
            if (Model.ToUpper().Contains(PrinterModels.TSC.ToString()))
            {
                return PrinterModels.TSC;
            }
            return PrinterModels.UNDEFINED;
        }
    }
}
