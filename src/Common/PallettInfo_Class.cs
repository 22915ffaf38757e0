/*
 * Pallet record made of integer fields, which can be duplicated through Clone or its typed wrapper
 * Copy.
 */
using System;

namespace Common
{
    public class PallettInfo_Class : ICloneable
    {
        public int ID = 0;
        public int Next_ID = 0;
        public int PallettNum = 0;
        public int LineId = 0;
        public int OrderId = 0;
        public int PallettWeight = 0;
        public int Items = 0;
        public int BoxQuantity = 0;
        public int updatedBoxes = 0;
        public int isPrinted = 0;
        public int isClosed = 0;

        public PallettInfo_Class() { }


        /// <summary>
        /// Only ID and PallettNum are set; every other field stays 0.
        /// </summary>
        public PallettInfo_Class(int _PallettId, int _PallettNum)
        {
            ID = _PallettId;
            PallettNum = _PallettNum;
        }

        public object Clone()
        {
        // MemberwiseClone makes a shallow copy, and since every field is an int, the copy shares
        // no state with the original.
        return this.MemberwiseClone();
        }

        public PallettInfo_Class Copy()
        {
            return ((PallettInfo_Class)this.Clone());
        }


    }
}
