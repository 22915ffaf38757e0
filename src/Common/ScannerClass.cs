/*
 * Holds one scanner's settings as three flags and a port string; every copy method returns a
 * shallow member-wise clone of them.
 */
using System;

namespace Common
{
    public class ScannerClass : ICloneable
    {
        public object Clone() { return this.MemberwiseClone(); }

        /// <summary>
        /// Passing null throws NullReferenceException.
        /// </summary>
        public static ScannerClass Clone(ScannerClass st) { return (ScannerClass)st.Clone(); }
        public ScannerClass Copy() { return (ScannerClass)this.Clone(); }

        public bool isUse = false;
        public bool isReplyDefault = false;
        public bool isError = false;
        public string ScannerPort = "";
    }        
}
