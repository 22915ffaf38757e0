/*
 * Keeps a lock-guarded list of GS1_Content entries that callers fill with Add, hand out one at a
 * time with GetFirst, then confirm with SetCheck or drop with Delete. Each entry carries two
 * flags, isUsed (set to 1 by GetFirst) and isCheck (set to 1 by SetCheck), and the counting and ID
 * methods report on them. Most methods lock on mStack itself, so outside code touching the public
 * list should lock on the same object.
 */
using System;
using System.Collections.Generic;
using Common;

namespace Collate
{
    public class CriptoStack
    {
        public bool InputDataReady = false;
        public List<GS1_Content> mStack = new List<GS1_Content>(); 
        public int GetCount()
        {
            return mStack.Count;
        }
        /// <summary>
        /// With isFree set, counts entries whose isUsed is 0; otherwise returns the total. If
        /// anything throws, returns a negative number built from the step marker a_count, the loop
        /// index and the last index reached, so a negative result shows the count failed and
        /// roughly where.
        /// </summary>
        public int GetCount(bool isFree)
        {
            int a_count=0;
            int a = 0;
            int c=mStack.Count;
            int res = 0;
            try
            {
                a_count = 1;
                lock (mStack)
                {
                    a_count = 2;
                    if (isFree)
                    {
                        a_count = 3;
                        for (a = 0; a < mStack.Count; a++)
                        {
                            a_count = 4;
                            c = a;
                            if (mStack[a].isUsed == 0)
                            {
                                a_count = 5;
                                res++;
                            }
                        }
                        a_count = 6;
                        return res;
                    }
                    a_count = 7;
                    return mStack.Count;
                }
                
            }
            catch (System.Exception)
            {
                return (-a_count-a-c);
            }
        }
        public bool Clear()
        {
            lock (mStack)
            {
                mStack.Clear();
            }
            return true;
        }
        public int Add(GS1_Content gs1)
        {
            lock (mStack)
            {
                mStack.Add(gs1);
                return mStack.Count;
            }
        }
        public int Add(List<GS1_Content> gs1)
        {
            lock (mStack)
            {
                mStack.AddRange(gs1);
                
            }
            return mStack.Count;
        }
        /// <summary>
        /// Scans in list order, marks the first entry with isUsed 0 as taken and returns its
        /// Copy(). The marking happens under the lock, so two concurrent calls never get the same
        /// entry. Returns null when the list is empty or every entry is used.
        /// </summary>
        public GS1_Content GetFirst()
        {
            lock (mStack)
            {
                for(int x = 0; x < mStack.Count; x++)
                {
                    if (mStack[x].isUsed == 0)
                    {
                        mStack[x].isUsed = 1;
                        return mStack[x].Copy();
                    }
                }
            }
            
            return null;
        }
        /// <summary>
        /// Flags the first entry with a matching CriptoID and returns true, or returns false when
        /// no entry has that ID.
        /// </summary>
        public bool SetCheck(int id)
        {
            lock (mStack)
            {
                for(int x = 0; x < mStack.Count; x++)
                {
                    if(mStack[x].CriptoID == id)
                    {
                        mStack[x].isCheck = 1;
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Removes only the first matching entry and returns the index it had; returns 0 when no
        /// entry matches.
        /// </summary>
        public int Delete(int CriptoId)
        {
            lock (mStack)
            {
                for (int x = 0; x < mStack.Count; x++)
                {
                    if (mStack[x].CriptoID == CriptoId)
                    {
                        mStack.RemoveAt(x);
                        return x;
                    }
                }
                return 0;
            }
        }
        /// <summary>
        /// Collects the IDs of entries with isCheck 0. With isUsed_check true every such entry
        /// counts; with false, only those not yet handed out. Returns a new list, empty when
        /// nothing matches.
        /// </summary>
        public List<int> GetNotChecketIDs(bool isUsed_check)
        {
            List<int> mIds = new List<int>();
            lock (mStack)
            {
                for (int x = 0; x < mStack.Count; x++)
                {
                    if (mStack[x].isCheck == 0)
                    {
                        if (isUsed_check)
                        {
                            mIds.Add(mStack[x].CriptoID);
                        }
                        else
                        {
                            if (mStack[x].isUsed == 0)
                            {
                                mIds.Add(mStack[x].CriptoID);
                            }
                        }
                    }
                }
            }
            
            return mIds;
        }
    }
}
