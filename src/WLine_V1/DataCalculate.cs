/*
 * Turns a stream of scale readings into load weights. AddData smooths each reading with a weighted
 * moving average and appends the smoothed value, the status code and the raw value (the two values
 * scaled by 1000) to lists that it trims together at MAX_DATA. The mean of the first START_DATA
 * smoothed values becomes Zero. The other methods scan those lists backwards from the newest
 * sample to find a load, then either average between peaks or build histograms at three bin widths
 * from Metr and pick one. Tare and NPV, set through SetTare and SetNPV, enter every result
 * computed after they are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace WLine_V1
{
    class DataCalculate
    {
        /// <summary>
        /// Default overwritten by both constructors; it becomes a sample count as TIME_ON_PLATE *
        /// FREQ / START_DATA, e.g. 1000 * 190 / 1000 = 190 samples.
        /// </summary>
        int TIME_ON_PLATE = 1000;
        /// <summary>
        /// Each entry is the moving-average output of AddData multiplied by 1000, so Zero, Tare and
        /// the MIN_LOAD thresholds are all compared in these scaled units.
        /// </summary>
        private List<double> WData = new List<double>();//отфильтрованный
        /// <summary>
        /// Holds one code per AddData call; GetDataToMeasure and GetDataMax_StatisticFilter test
        /// bits 32 and 64 of these codes to locate a load.
        /// </summary>
        private List<int> WStatus = new List<int>();
        private List<double> WDataNoFiltr = new List<double>();//все данные без фильтра
        /// <summary>
        /// Sliding window of the newest raw readings, never longer than koeff, with the oldest
        /// first so W4last[i] pairs with koeff[i].
        /// </summary>
        private List<double> W4last = new List<double>();

        private List<double> WDataFFT = new List<double>();
        private const string App = "B07_";


        /// <summary>
        /// Integer weights of the moving average; its length also sets the AddData window length
        /// and the offsets and sizes in GetDataMax_StatisticFilter.
        /// </summary>
        private int[] koeff = null;

        const int FREQ = 190;
        const double KOEF = 0.9;
        const int Mult = 1;
        const bool isCutData = true;

        double W_AVG = 0.0f;

        /// <summary>
        /// MAX_DATA caps every list in AddData; START_DATA is both the warm-up length averaged into
        /// Zero and the factor 1000 used by SetNPV and the sample-count conversions.
        /// </summary>
        const int MAX_DATA = 5000;
        const int START_DATA = 1000;

        /// <summary>
        /// MIN_LOAD is the height above Zero, in scaled units, that marks a sample as loaded;
        /// MIN_LOAD_D_INT1 (20) serves as the velocity limit for the kernel choice, the minimum
        /// histogram hit count, the start shift in GetDataToMeasure and the sample count of
        /// getLast20.
        /// </summary>
        const int MIN_LOAD = 70;
        const int MIN_LOAD_D_INT1 = 20;
        const int MIN_LOAD_D_INT2 = 50;
        const int MIN_LOAD_D_INT3 = 100;

        /// <summary>
        /// Baseline in the scaled units of WData; AddData rewrites it on each warm-up call and
        /// afterwards only correctZero changes it.
        /// </summary>
        private double Zero;
        /// <summary>
        /// Scaled by 1000 in SetTare and subtracted from samples before averaging or binning.
        /// </summary>
        private int Tare;
        private int Price;
        private int countRec = 0;

        /// <summary>
        /// Scaled value passed to every Metr call; SetNPV stores its argument times 1000.
        /// </summary>
        private int NPV = 200000;
        private Common.MainParameters mParam;
        private int filecount = 0;



        double DataAccum = 0;
        int DataAccumCount = 0;
        /// <summary>
        /// Field initializers run before this body, so both kernels exist here: a velocity of 20 or
        /// less selects the long bell-shaped koeff20, anything higher the shorter trapezoid
        /// koeff40.
        /// </summary>
        public DataCalculate(Common.MainParameters mPar)
        {
            TIME_ON_PLATE = mPar.mScaleParam.TimeOnPlate;
            koeff = mPar.mPlcInfo.Velocity <= MIN_LOAD_D_INT1 ? koeff20 : koeff40;
            mParam = mPar;
        }
        /// <summary>
        /// Uses the given weights as they stand, e.g. from ReadFilter; AddData reads koeff.Length
        /// on every call, so the array must not be null.
        /// </summary>
        public DataCalculate(Common.MainParameters mPar, int[] filter)
        {
            TIME_ON_PLATE = mPar.mScaleParam.TimeOnPlate;
            koeff = filter;
            mParam = mPar;
        }


        /// <summary>
        /// Trapezoid weights ramping up, flat, then ramping down; the bell-shaped koeff20 below is
        /// much longer, so it smooths over more samples.
        /// </summary>
        int[] koeff40 = { 1, 2, 3, 4, 5, 6, 7, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 7, 6, 5, 4, 3, 2, 1 };
        int[] koeff20 = { 1, 4, 10, 19, 31, 46, 64, 84, 105, 126, 147, 168, 189, 210, 231, 252, 273, 294, 315, 336, 357, 378, 399, 420, 441, 461, 479, 494, 506, 515, 521, 524, 525, 525, 524, 521, 515, 506, 494, 479, 461, 441, 420, 399, 378, 357, 336, 315, 294, 273, 252, 231, 210, 189, 168, 147, 126, 105, 84, 64, 46, 31, 19, 10, 4, 1 };
        /// <summary>
        /// Example: SetNPV(60) stores 60000, the value GetNPV_gramm returns and every Metr call
        /// receives.
        /// </summary>
        public void SetNPV(int _NPV)
        {
            NPV = _NPV * START_DATA;
        }
        public int GetNPV_gramm()
        {
            return NPV;
        }

        /// <summary>
        /// The cast truncates toward zero, so 0.2509 becomes 250.
        /// </summary>
        public void SetTare(double tare)
        {
            Tare = (int)(tare * 1000);
        }

        /// <summary>
        /// Scaled by 100 and truncated, e.g. 12.349 becomes 1234.
        /// </summary>
        public void SetPrice(double price)
        {
            Price = (int)(price * 100);
        }

        /// <summary>
        /// W4last keeps its window, so smoothing continues across the reset, and because WData
        /// restarts below START_DATA the next AddData calls compute Zero again.
        /// </summary>
        public void Reset()
        {
            WData.Clear();
            WDataNoFiltr.Clear();
        }

        /// <summary>
        /// Returns false during warm-up and true once more than START_DATA samples exist. The
        /// average divides by the sum of the weights actually used, so while the window fills only
        /// the leading weights apply: with koeff40 and two readings x0, x1 the output is (x0*1 +
        /// x1*2) / 3.
        /// </summary>
        public bool AddData(double dtadta, int status)
        {
            double dd = 0;
            W4last.Add(dtadta);

            // Drops the oldest reading once the window is one longer than the kernel, keeping
            // weights aligned with readings.
            if (W4last.Count > koeff.Length)
                W4last.RemoveAt(0);
            double w = 0;
            int d = 0;
            for (int i = 0; i < W4last.Count; i++)
            {
                w += W4last[i] * koeff[i];
                d += koeff[i];
            }
            w /= d;

            WData.Add(w * 1000);
            WStatus.Add(status);
            WDataNoFiltr.Add(dtadta * 1000);

            // Each warm-up call recomputes Zero as the mean of all smoothed samples so far, so it
            // settles on the mean of the first START_DATA samples.
            if (WData.Count <= START_DATA)
            {
                dd = 0;
                for (int i = 0; i < WData.Count; i++)
                    dd += WData[i];

                Zero = dd / WData.Count;
                return false;
            }
            else if (WData.Count > MAX_DATA)
            {
                // Removing index 0 from all three lists together keeps each index referring to the
                // same moment, and holds them at MAX_DATA entries.
                WData.RemoveAt(0);
                WStatus.RemoveAt(0);
                WDataNoFiltr.RemoveAt(0);
            }
            return true;
        }
        /// <summary>
        /// Throws ArgumentOutOfRangeException when no data has been added.
        /// </summary>
        public int GetLastStatus()
        {
            return WStatus[WStatus.Count - 1];
        }
        /// <summary>
        /// Walks back from the newest sample: first past the trailing samples within MIN_LOAD of
        /// Zero, then counts the run above MIN_LOAD before them. The load counts as ended when that
        /// run is longer than the TIME_ON_PLATE sample count (190 by default) and the two newest
        /// samples together are under 35 above twice Zero, i.e. average under 17.5. Needs at least
        /// two samples.
        /// </summary>
        public bool isLoadEnded()
        {
            int ii = 0;
            int d = WData.Count - 1;

            // The conditional stops the scan at d < 0 without reading WData[-1].
            for (; d >= 0 ? WData[d] - Zero <= MIN_LOAD : false; d--)
                ;
            for (; d >= 0 ? WData[d] - Zero > MIN_LOAD : false; d--)
            {
                ii++;
            }

            if (ii > TIME_ON_PLATE * FREQ / START_DATA)
                if (WData[WData.Count - 1] + WData[WData.Count - 2] - Zero * 2 < 35)
                    return true;
            return false;
        }

        /// <summary>
        /// Takes the newest N_ON_PLITE smoothed samples, newest first, with Zero and Tare removed;
        /// finds local peaks above Metr.MIN_SCALE(NPV), keeps those at 70% or more of the largest
        /// value, averages the samples between the first and last kept peak and rounds the mean to
        /// a multiple of Metr.DISCRETA(NPV, Diap). Returns false with zeros when no span exists,
        /// and true with ErrorCode 21 and zero when the weight plus Tare exceeds
        /// Metr.MAX_SCALE(NPV). WData must hold at least N_ON_PLITE samples.
        /// </summary>
        public bool GetDataMax(out double result, out int ErrorCode, int Diap)
        {
            int i = 0;
            int d = WData.Count - 1;
            int point = 0;
            double max = 0.0;
            List<double> WW = new List<double>();
            point = d;
            int N_ON_PLITE = TIME_ON_PLATE * FREQ / START_DATA;
            while (d > (point - N_ON_PLITE))
            {
                if (max < WData[d]) max = WData[d];
                WW.Add(WData[d] - Zero - Tare);
                d--;
                i++;
            }


            List<int> nPoint = new List<int>();

            int tmp = 1;
            double maxSum = 0;
            // tmp carries the previous direction and starts at 1, so index 0 can already be a
            // peak; equal neighbours count as falling.
            for (int ii = 0; ii < WW.Count - 1; ii++)
            {
                int cur_ud = 1;
                if (WW[ii] >= WW[ii + 1])
                    cur_ud = -1;
                if (WW[ii] < WW[ii + 1])
                    cur_ud = 1;
                if (WW[ii] > maxSum)
                    maxSum = WW[ii];

                // A peak is a step that rose and now falls while above Metr.MIN_SCALE(NPV).
                if (tmp == 1 && cur_ud == -1 && WW[ii] > Metr.MIN_SCALE(NPV))
                    nPoint.Add(ii);
                tmp = cur_ud;
            }

            // Iterating backwards keeps RemoveAt from shifting indexes not yet visited.
            for (int jj = nPoint.Count - 1; jj >= 0; jj--)
            {
                if (WW[nPoint[jj]] < maxSum * 0.7)
                    nPoint.RemoveAt(jj);
            }

            if (nPoint.Count == 0)
            {
                result = 0;
                ErrorCode = 0;
                return false;
            }

            List<double> AVG = new List<double>();
            // The range excludes the last peak, and with a single surviving peak it is empty,
            // which the next check turns into a false return.
            for (int ii = nPoint[0]; ii < nPoint[nPoint.Count - 1]; ii++)
            {
                AVG.Add(WW[ii]);
            }
            if (AVG.Count == 0)
            {
                result = 0;
                ErrorCode = 0;
                return false;
            }
            double Sum = 0;
            for (int ii = 0; ii < AVG.Count; ii++)
                Sum += AVG[ii];

            // Example: a mean of 12345 with a step of 20 rounds 617.25 to 617, giving 12340, which
            // the final division reports as 12.34.
            double Discreta = Metr.DISCRETA(NPV, Diap);
            result = Math.Round((Sum / AVG.Count) / Discreta) * Discreta;


            // The overload check adds Tare back because WW had it removed.
            if (result + Tare > Metr.MAX_SCALE(NPV))
            {
                ErrorCode = 21;
                result = 0;
                return true;
            }

            result = result / 1000.0;
            ErrorCode = 0;
            return true;
        }
        /// <summary>
        /// With delta 0 returns a copy of all smoothed values, oldest first. Otherwise returns,
        /// newest first, the trailing samples within delta of Zero and stops at the first one
        /// outside; the values keep their scaled units with Zero still included.
        /// </summary>
        public List<double> GetInDataFiltred(double delta)
        {
            List<double> lstRet = new List<double>();
            if (WData.Count == 0)
                return lstRet;
            double lstD = WData[WData.Count - 1];
            if (delta == 0)
                lstRet.AddRange(WData);
            else
            {
                for (int i = WData.Count - 1; i >= 0; i--)
                {

                    if (Math.Abs(WData[i] - Zero) <= delta)
                        lstRet.Add(WData[i]);
                    else
                        return lstRet;
                }
            }
            return lstRet;
        }
        /// <summary>
        /// Picks a window of raw samples that ends just before the newest one and returns them with
        /// Zero and Tare removed; points gets the window length and FiltredResult is always null.
        /// Fewer than 41 samples, or no earlier sample with status bit 32, gives an empty list.
        /// </summary>
        public List<double> GetDataToMeasure(int ScaleFrequency, double dTare, int StopPoints, out int points, out List<double> FiltredResult)
        {

            FiltredResult = null;
            points = 0;
            int iStart, iEnd;
            iStart = iEnd = WDataNoFiltr.Count - 1;
            if (iEnd < 40)
                return new List<double>();
            bool bLoadFounded = false;

            // Steps back at least once, then past every sample whose status has bit 32 set,
            // stopping on a clear sample or at index 0.
            do
            {
                iStart--;
            } while (iStart > 0 && (WStatus[iStart] & 32) != 0);
            // Moves StopPoints further back before searching for the newest earlier sample that
            // has bit 32 set.
            iStart -= StopPoints;
            if (iStart < 0)
                iStart = 0;
            do
            {
                if ((WStatus[iStart] & 32) != 0)
                {
                    bLoadFounded = true;
                }
                else
                    iStart--;
            } while (!bLoadFounded && iStart >= 0);

            iStart = iStart > MIN_LOAD_D_INT1 ? iStart - MIN_LOAD_D_INT1 : 0;//Стартовая точка всегда сдвигается на 20 точек

            // If the search ran below index 0 the start was already set to 0 above, and this
            // return discards it.
            if (!bLoadFounded)
                return new List<double>();
            List<double> lstRet = new List<double>();
            // Moves the start forward by a travel-based count: PhotoRightLength 500 and Velocity
            // 30 give 1000, and ScaleFrequency 190 turns that into 190 points; integer division
            // throws when Velocity is zero.
            if (mParam.mScaleParam.PhotoRightLength > 0)
            {
                int npoints = (mParam.mScaleParam.PhotoRightLength * 60) / mParam.mPlcInfo.Velocity;

                npoints = (npoints * ScaleFrequency) / START_DATA;
                iStart += npoints;

            }
            points = iEnd - iStart;
            // GetRange copies iStart up to but not including iEnd, so the newest sample is never
            // returned.
            lstRet.AddRange(WDataNoFiltr.GetRange(iStart, iEnd - iStart));
            for (int ii = 0; ii < lstRet.Count; ii++)
            {
                lstRet[ii] = lstRet[ii] - Zero - this.Tare;
            }
            return lstRet;
        }

        /// <summary>
        /// Same search as the overload above except that StopPoints is not applied and Expand
        /// replaces the fixed shift of 20. The copied range then starts a further Expand before
        /// iStart and still ends just before iEnd, while points keeps the unexpanded length.
        /// GetRange throws ArgumentException if iStart - Expand falls below zero.
        /// </summary>
        public List<double> GetDataToMeasure(int ScaleFrequency, double dTare, int StopPoints, int Expand, out int points, out List<double> FiltredResult)
        {

            FiltredResult = null;
            points = 0;
            int iStart, iEnd;
            iStart = iEnd = WDataNoFiltr.Count - 1;
            if (iEnd < 40)
                return new List<double>();
            bool bLoadFounded = false;

            do
            {
                iStart--;
            } while (iStart > 0 && (WStatus[iStart] & 32) != 0);


            if (iStart < 0)
                iStart = 0;
            do
            {
                if ((WStatus[iStart] & 32) != 0)
                {
                    bLoadFounded = true;
                }
                else
                    iStart--;
            } while (!bLoadFounded && iStart >= 0);

            // This shift is applied before the load check, so a failed search returns an empty
            // list either way.
            iStart = iStart > Expand ? iStart - Expand : 0;

            if (!bLoadFounded)
                return new List<double>();
            List<double> lstRet = new List<double>();
            List<double> lst;


            if (mParam.mScaleParam.PhotoRightLength > 0)
            {
                int npoints = (mParam.mScaleParam.PhotoRightLength * 60) / mParam.mPlcInfo.Velocity;

                npoints = (npoints * ScaleFrequency) / START_DATA;

                iStart += npoints;
            }

            points = iEnd - iStart;
            // Count iEnd + Expand - iStart from start iStart - Expand ends exactly at iEnd.
            lst = WDataNoFiltr.GetRange(iStart - Expand, iEnd + Expand - iStart);
            lstRet.AddRange(lst);
            for (int ii = 0; ii < lstRet.Count; ii++)
            {
                lstRet[ii] = lstRet[ii] - Zero - this.Tare;
            }
            return lstRet;
        }

        /// <summary>
        /// Locates a load, re-filters a raw window around its centre, bins the filtered values into
        /// up to three histograms (Diap chooses how many) and reads the weight from the finest
        /// histogram whose smoothed peak beats its overflow count. Returns false when 20 or fewer
        /// samples land in the coarse histogram, and true otherwise, including ErrorCode 21 with
        /// zero.
        /// </summary>
        public bool GetDataMax_StatisticFilter(out double result, out int ErrorCode, int Diap, bool PhotoEnable)
        {
            result = 0;
            ErrorCode = 0;
            int[] dNum3000 = new int[Metr.MAX_INTERVALS_3000(NPV)];
            int MaxInt3000 = 0;
            double[] d3000 = new double[Metr.MAX_INTERVALS_3000(NPV)];

            int[] dNum7500 = new int[Metr.MAX_INTERVALS_7500(NPV, Diap)];
            int MaxInt7500 = 0;
            double[] d7500 = new double[Metr.MAX_INTERVALS_7500(NPV, Diap)];

            int[] dNum15000 = new int[Metr.MAX_INTERVALS_15000(NPV)];
            int MaxInt15000 = 0;
            double[] d15000 = new double[Metr.MAX_INTERVALS_15000(NPV)];

            // These loops only restate the zero values that new int arrays already hold.
            for (int ii = 0; ii < Metr.MAX_INTERVALS_3000(NPV); ii++)
                dNum3000[ii] = 0;

            for (int ii = 0; ii < Metr.MAX_INTERVALS_7500(NPV, Diap); ii++)
                dNum7500[ii] = 0;

            for (int ii = 0; ii < Metr.MAX_INTERVALS_15000(NPV); ii++)
                dNum15000[ii] = 0;

            int i = 0;
            int Start = WData.Count - 1;
            List<double> WW = new List<double>();
            int Limit = 46;

            int End = 0;
            int Begin = 0;
            double Max = 0.0;
            // Threshold mode: End ends as the oldest index of the trailing quiet run within Limit
            // of Zero, and Begin as the index just before the loaded run that precedes it.
            if (!PhotoEnable)
            {
                for (; Start >= 0 ? WData[Start] - Zero <= Limit : false; Start--)
                {
                    End = Start;
                }
                for (; Start >= 0 ? WData[Start] - Zero > Limit : false;)
                {

                    if (Max < WData[Start])
                        Max = WData[Start];
                    WW.Add(WData[Start]);
                    Start--;
                    i++;
                    Begin = Start;
                }
            }
            else
            {
                // Status mode: End ends as the oldest index of the trailing run with bit 64 set,
                // or the newest index if that bit is clear there. The following loop keeps
                // stepping back until it has passed a sample with bit 32 set whose successor lacks
                // it.
                End = Start;
                for (; (WStatus[Start] & 64) != 0; Start--)
                    End = Start;
                bool end = true;
                while (end)
                {
                    // The flag is only recomputed once Start + 1 is a valid index below the last
                    // one, so the first samples are always taken.
                    if (Start < WStatus.Count - 2)
                        end = (WStatus[Start] & 32) == 0 || (WStatus[Start + 1] & 32) != 0;
                    if (Max < WData[Start])
                        Max = WData[Start];
                    WW.Add(WData[Start]);
                    Start--;
                    i++;
                    Begin = Start;
                }
            }

            // Centre of the load less half the kernel length. Example: End 4000, Begin 3600 and
            // koeff40 (29 weights) give 3800 - 14 = 3786, and with 190 samples per plate
            // StartIndex becomes 3691.
            int Points = (End + Begin) / 2 - (koeff.Length / 2);

            int N_ON_PLATE = TIME_ON_PLATE * FREQ / START_DATA;
            int StartIndex = Points - N_ON_PLATE / 2;
            List<double> ListForAVG = new List<double>();
            // With koeff40 and 190 samples this is 9 + 58 / 190 = 9.
            int size = 9 + (2 * koeff.Length) / N_ON_PLATE;
            // The inner index depends only on jj, so ListForAVG holds the same N_ON_PLATE raw
            // samples repeated size times.
            for (int ii = 0; ii < size; ii++)
            {
                for (int jj = 0; jj < N_ON_PLATE; jj++)
                {
                    if (StartIndex + jj < WDataNoFiltr.Count)
                        ListForAVG.Add(WDataNoFiltr[StartIndex + jj]);
                }
            }

            double AVG = 0;
            for (int ii = 0; ii < ListForAVG.Count; ii++)
            {
                AVG += ListForAVG[ii];
            }
            AVG /= ListForAVG.Count;


            List<double> ListForFilter = new List<double>();
            int next = 0;
            foreach (double d in ListForAVG)
            {
                ListForFilter.Add(d);
            }
            double dw = 0;
            for (int ii = 0; ii < koeff.Length; ii++)
            {
                next += koeff[ii];
            }
            List<double> DataFilter = new List<double>();
            // Unlike AddData, each output uses the full kernel over consecutive samples, giving
            // ListForFilter.Count - koeff.Length values.
            for (int kk = 0; kk < ListForFilter.Count - koeff.Length; kk++)
            {
                dw = 0;
                for (int zz = 0; zz < koeff.Length; zz++)
                {
                    dw += (ListForFilter[zz + kk] * koeff[zz]);
                }
                dw /= next;
                DataFilter.Add(dw);
            }

            double[] m = new double[DataFilter.Count];
            for (int tt = 0; tt < DataFilter.Count; tt++)
            {
                m[tt] = DataFilter[tt];
            }

            int d3den = m.Length - 1;
            int k1_n = d3den;
            int k2_n = d3den;
            int k3_n = d3den;
            int count = 0;//счетчик ошибок разряда
            int count2 = 0;
            try
            {
                // Scans from the last filtered value backwards while it is above MIN_LOAD, or
                // until 10 samples land in range. Bin = (value - Zero - Tare - 2.5) scaled by
                // INTERVALS/NPV and truncated: with a bin width of 20, 12345 gives 617.125, i.e.
                // bin 617. Samples past the top bin are tallied in count; an index below zero
                // throws and the empty catch ends the scan.
                for (; (m[k3_n] - Zero > MIN_LOAD && k3_n > 1) || count2 < 10; k3_n--)
                {
                    int curD = (int)(((m[k3_n] - (double)Zero - Tare) - 2.5) * Metr.INTERVALS_3000(NPV) / NPV);
                    if (curD >= 0 && curD < Metr.MAX_INTERVALS_3000(NPV))
                    {
                        dNum3000[curD]++;
                        count2++;
                    }
                    else if (curD >= Metr.MAX_INTERVALS_3000(NPV))//ошибка разряд
                        count++;
                }
            }
            catch (Exception) { }


            // Same binning at the middle resolution with a 1 offset; the k2_n >= 0 test ends the
            // scan at the array start and the overflow tally goes to MaxInt7500.
            if (Diap > 1)
                for (int count1 = 0; k2_n >= 0 && ((m[k2_n] - Zero > MIN_LOAD && k2_n > 1) || count1 < 10); k2_n--)
                {
                    int curD = (int)(((m[k2_n] - (double)Zero - Tare) - 1) * Metr.INTERVALS_7500(NPV) / NPV);
                    if (curD >= 0 && curD < Metr.MAX_INTERVALS_7500(NPV, Diap))
                    {
                        dNum7500[curD]++;
                        count1++;
                    }
                    else if (curD >= Metr.MAX_INTERVALS_7500(NPV, Diap))
                        MaxInt7500++;
                }
            // Finest resolution with a 0.5 offset; it also stops once 10 samples have overflowed
            // into MaxInt15000.
            if (Diap > 2)
                for (int count1 = 0; (m[k1_n] - Zero > MIN_LOAD && k1_n > 1) || (count1 < 10 && MaxInt15000 < 10); k1_n--)
                {
                    int curD = (int)(((m[k1_n] - (double)Zero - Tare) - 0.5) * Metr.INTERVALS_15000(NPV) / NPV);
                    if (curD >= 0 && curD < Metr.MAX_INTERVALS_15000(NPV))
                    {
                        dNum15000[curD]++;
                        count1++;
                    }
                    else if (curD >= Metr.MAX_INTERVALS_15000(NPV))
                        MaxInt15000++;
                }
            // Each bin becomes the sum of itself and two neighbours on each side divided by 5, and
            // missing edge neighbours count as zero.
            if (count2 > MIN_LOAD_D_INT1)
            {
                for (int ii = 0; ii < Metr.MAX_INTERVALS_3000(NPV); ii++)
                {
                    d3000[ii] = 0;
                    for (int jj = ii - 2; jj <= ii + 2; jj++)
                    {
                        d3000[ii] += jj >= 0 && jj < Metr.MAX_INTERVALS_3000(NPV) ? dNum3000[jj] : 0;
                    }
                    d3000[ii] /= 5;
                }
                if (Diap > 1)
                {
                    for (int ii = 0; ii < Metr.MAX_INTERVALS_7500(NPV, Diap); ii++)
                    {
                        d7500[ii] = 0;
                        // Neighbour weights are 1.1 at the centre, 1.15 at distance 1 and 1.2 at
                        // distance 2, from |kk| * 0.05 + 1.1.
                        for (int jj = ii - 2, kk = -2; jj <= ii + 2; jj++, kk++)
                        {
                            d7500[ii] += jj >= 0 && jj < Metr.MAX_INTERVALS_7500(NPV, Diap) ? dNum7500[jj] * ((Math.Abs(kk) * 0.1 / 2.0) + 1.1) : 0;
                        }
                        d7500[ii] /= 5;
                    }
                    if (Diap > 2)
                    {
                        for (int ii = 0; ii < Metr.MAX_INTERVALS_15000(NPV); ii++)
                        {
                            d15000[ii] = 0;
                            for (int jj = ii - 2; jj <= ii + 2; jj++)
                            {
                                d15000[ii] += jj >= 0 && jj < Metr.MAX_INTERVALS_15000(NPV) ? dNum15000[jj] : 0;
                            }
                            d15000[ii] /= 5;
                        }
                    }
                }


                double b3000 = 0.0;
                int SC3000 = 0;
                int CalN3000 = 0;
                int CalN15000 = 0;
                int CalN7500 = 0;
                SC3000 = 0;
                CalN7500 = 0;
                CalN15000 = 0;
                // Finest histogram: the index mean of all bins above half the peak, rounded; b3000
                // stays 0 when Diap is 2 or less.
                if (Diap > 2)
                {
                    for (int ii = 0; ii < Metr.MAX_INTERVALS_15000(NPV); ii++)
                    {
                        if (b3000 < d15000[ii])
                            b3000 = d15000[ii];
                    }
                    for (int ii = 0; ii < Metr.MAX_INTERVALS_15000(NPV); ii++)
                    {
                        // Every bin above half the peak is averaged into the 15000 estimate.
                        if (d15000[ii] > b3000 / 2.0)
                        {
                            SC3000 += ii;
                            CalN15000++;
                        }
                    }
                    SC3000 = (int)(Math.Round((double)SC3000 / CalN15000));
                }
                // Accepted only when the peak beats the overflow count; bin n maps to (n + 1) *
                // NPV / INTERVALS_15000, then /1000 to leave scaled units.
                if (Diap == 3 && b3000 > MaxInt15000)
                {
                    result = (SC3000 + 1) * (double)NPV / (double)Metr.INTERVALS_15000(NPV);
                    result /= 1000;
                }
                else
                {
                    b3000 = 0.0;
                    SC3000 = 0;
                    if (Diap > 1)
                    {
                        for (int ii = 0; ii < Metr.MAX_INTERVALS_7500(NPV, Diap); ii++)
                        {
                            if (b3000 < d7500[ii])
                            {
                                b3000 = d7500[ii];
                                SC3000 = ii;
                            }
                        }
                        // The index found with the peak is discarded; only the half-peak mean is
                        // used, and the result maps with an offset of 2 bins.
                        SC3000 = 0;
                        CalN7500 = 0;
                        for (int ii = 0; ii < Metr.MAX_INTERVALS_7500(NPV, Diap); ii++)
                        {
                            if (d7500[ii] > b3000 / 2.0)
                            {
                                SC3000 += ii;
                                CalN7500++;
                            }
                        }
                        SC3000 = (int)(Math.Round(((double)SC3000 / CalN7500)));
                    }
                    if (Diap >= 2 && b3000 > MaxInt7500)
                    {
                        result = (SC3000 + 2) * (double)NPV / (double)Metr.INTERVALS_7500(NPV);
                        result /= 1000;

                    }
                    else
                    {
                        b3000 = 0.0;
                        SC3000 = 0;
                        for (int ii = 0; ii < Metr.MAX_INTERVALS_3000(NPV); ii++)
                        {
                            if (b3000 < d3000[ii])
                            {
                                b3000 = d3000[ii];
                                SC3000 = ii;
                            }
                        }

                        // The coarse result is refused with ErrorCode 21 when overflowing samples
                        // outnumber the smoothed peak.
                        if (b3000 < count)
                        {
                            ErrorCode = 21;
                            result = 0;
                            return true;
                        }

                        SC3000 = 0;
                        CalN3000 = 0;
                        for (int ii = 0; ii < Metr.MAX_INTERVALS_3000(NPV); ii++)
                        {
                            // The coarse histogram uses a two-thirds threshold instead of one
                            // half.
                            if (d3000[ii] > (((b3000 / 3.0) * 2.0)))
                            {
                                SC3000 += ii;
                                CalN3000++;
                            }
                        }

                        // Adds two bins of correction, or none when NPV exceeds 15000.
                        int koef_sp = 2;
                        if (NPV > 15000) koef_sp = 0;
                        SC3000 = (int)Math.Round((double)SC3000 / CalN3000) + koef_sp;
                        result = SC3000 * (double)NPV / (double)Metr.INTERVALS_3000(NPV);
                        result /= 1000;
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Variant that adds offset (times 1000) to every smoothed sample. It takes the newest
        /// loaded run at 70 above Zero and, if it is longer than aan, keeps the middle aan samples,
        /// then applies the same histogram selection as GetDataMax_StatisticFilter. Any exception,
        /// such as an empty run making the first m[l] read fail, ends with ErrorCode 72, result -1
        /// and false.
        /// </summary>
        public bool GetDataMax(out double result, out int ErrorCode, double offset, int Diap)
        {
            try
            {
                result = 0;
                ErrorCode = 0;

                int dOffset = (int)(offset * 1000);

                int[] dNum3000 = new int[Metr.MAX_INTERVALS_3000(NPV)];
                int MaxInt3000 = 0;
                double[] d3000 = new double[Metr.MAX_INTERVALS_3000(NPV)];

                int[] dNum7500 = new int[Metr.MAX_INTERVALS_7500(NPV, Diap)];
                int MaxInt7500 = 0;
                double[] d7500 = new double[Metr.MAX_INTERVALS_7500(NPV, Diap)];

                int[] dNum15000 = new int[Metr.MAX_INTERVALS_15000(NPV)];
                int MaxInt15000 = 0;
                double[] d15000 = new double[Metr.MAX_INTERVALS_15000(NPV)];

                for (int ii = 0; ii < Metr.MAX_INTERVALS_3000(NPV); ii++)
                    dNum3000[ii] = 0;

                for (int ii = 0; ii < Metr.MAX_INTERVALS_7500(NPV, Diap); ii++)
                    dNum7500[ii] = 0;

                for (int ii = 0; ii < Metr.MAX_INTERVALS_15000(NPV); ii++)
                    dNum15000[ii] = 0;


                int i = 0;
                int d = WData.Count - 1;
                List<double> lst = new List<double>();

                for (; d >= 0 ? (WData[d] + dOffset - Zero <= 70) : false; d--)
                    ;

                // The run is collected newest first, so m[0] is the newest sample and the binning
                // loops below walk from the oldest end toward it.
                for (; d >= 0 ? (WData[d] + dOffset - Zero > 70) : false;)
                {
                    lst.Add(WData[d]);
                    d--;
                    i++;
                }

                // With TIME_ON_PLATE 1000 this is 171000, above the MAX_DATA cap, so the whole run
                // is kept.
                int aan = (int)(TIME_ON_PLATE * FREQ * KOEF);
                double[] m;
                if (lst.Count > aan)
                {
                    m = new double[aan];
                    // Example: a run of 300 with aan 200 skips 50 samples at each end.
                    int ee = (lst.Count - aan) / 2;
                    for (int j = 0; j < aan; j++)
                    {
                        m[j] = lst[j + ee] + offset * 1000;
                    }
                }
                else
                {
                    m = new double[lst.Count];
                    for (int j = 0; j < lst.Count; j++)
                    {
                        m[j] = lst[j] + offset * 1000;
                    }
                }

                // Trims samples less than 70 above Zero from the oldest end, stopping at index 1.
                int l = m.Length - 1;
                for (; m[l] - Zero < 70 && l > 1; l--)
                    ;
                int k1_n = l;
                int k2_n = k1_n;
                int k3_n = k1_n;
                if (l < 0)
                {
                    return false;
                }
                int count = 0;//счетчик ошибок разряда
                int count1 = 0;
                int count2 = 0;
                int count3 = 0;
                try
                {
                    // Binning matches the statistic-filter variant, but the 7500 and 15000 scans
                    // have no index-zero check, so running off the array is caught by the outer
                    // handler.
                    for (; (m[k3_n] - Zero > 70 && k3_n > 1) || count3 < 10; k3_n--)
                    {
                        int curD = (int)((m[k3_n] - Zero - Tare - 2.5) * Metr.INTERVALS_3000(NPV) / NPV);
                        if (curD >= 0 && curD < Metr.MAX_INTERVALS_3000(NPV))
                        {
                            dNum3000[curD]++;
                            count3++;
                        }
                        else if (curD >= Metr.MAX_INTERVALS_3000(NPV))
                            count++;
                    }
                }
                catch (Exception)
                {

                }
                if (Diap > 1)
                    for (; (m[k2_n] - Zero > 70 && k2_n > 1) || count2 < 10; k2_n--)
                    {
                        int curD = (int)((m[k2_n] - Zero - Tare - 1) * Metr.INTERVALS_7500(NPV) / NPV);
                        if (curD >= 0 && curD < Metr.MAX_INTERVALS_7500(NPV, Diap))
                        {
                            dNum7500[curD]++;
                            count2++;
                        }
                        else if (curD >= Metr.MAX_INTERVALS_7500(NPV, Diap))
                            MaxInt7500++;
                    }
                if (Diap > 2)
                    for (; (m[k1_n] - Zero > 70 && k1_n > 1) || (count1 < 10 && MaxInt15000 < 10); k1_n--)
                    {
                        int curD = (int)((m[k1_n] - Zero - Tare - 0.5) * Metr.INTERVALS_15000(NPV) / NPV);
                        if (curD >= 0 && curD < Metr.MAX_INTERVALS_15000(NPV))
                        {
                            dNum15000[curD]++;
                            count1++;
                        }
                        else if (curD >= Metr.MAX_INTERVALS_15000(NPV))
                            MaxInt15000++;
                    }
                if (count3 > MIN_LOAD_D_INT1)
                {
                    for (int ii = 0; ii < Metr.MAX_INTERVALS_3000(NPV); ii++)
                    {
                        d3000[ii] = 0;
                        for (int jj = ii - 2; jj <= ii + 2; jj++)
                        {
                            d3000[ii] += jj >= 0 && jj < Metr.MAX_INTERVALS_3000(NPV) ? dNum3000[jj] : 0;
                        }
                        d3000[ii] /= 5;
                    }
                    if (Diap > 1)
                    {
                        for (int ii = 0; ii < Metr.MAX_INTERVALS_7500(NPV, Diap); ii++)
                        {
                            d7500[ii] = 0;
                            for (int jj = ii - 2, kk = -2; jj <= ii + 2; jj++, kk++)
                            {
                                d7500[ii] += jj >= 0 && jj < Metr.MAX_INTERVALS_7500(NPV, Diap) ? dNum7500[jj] * ((Math.Abs(kk) * 0.1 / 2.0) + 1.1) : 0;
                            }
                            d7500[ii] /= 5;
                        }
                        if (Diap > 2)
                        {
                            for (int ii = 0; ii < Metr.MAX_INTERVALS_15000(NPV); ii++)
                            {
                                d15000[ii] = 0;
                                for (int jj = ii - 2; jj <= ii + 2; jj++)
                                {
                                    d15000[ii] += jj >= 0 && jj < Metr.MAX_INTERVALS_15000(NPV) ? dNum15000[jj] : 0;
                                }
                                d15000[ii] /= 5;
                            }
                        }
                    }
                    // From here the selection repeats the statistic-filter logic: 15000 with a
                    // half-peak mean and +1 bin, then 7500 with +2 bins, then 3000 with a
                    // two-thirds mean, error 21 on overflow and the NPV-dependent correction.
                    double b3000 = 0.0;
                    int SC3000 = 0;
                    int CalN3000 = 0;
                    double SC15000 = 0.0;
                    int CalN15000 = 0;
                    double SC7500 = 0.0;
                    int CalN7500 = 0;
                    SC3000 = 0;
                    CalN7500 = 0;
                    CalN15000 = 0;
                    if (Diap > 2)
                    {
                        for (int ii = 0; ii < Metr.MAX_INTERVALS_15000(NPV); ii++)
                        {
                            if (b3000 < d15000[ii])
                                b3000 = d15000[ii];
                        }
                        for (int ii = 0; ii < Metr.MAX_INTERVALS_15000(NPV); ii++)
                        {
                            if (d15000[ii] > b3000 / 2.0)
                            {
                                SC3000 += ii;
                                CalN15000++;
                            }
                        }
                        SC3000 = (int)(Math.Round((double)SC3000 / CalN15000));
                    }
                    if (Diap == 3 && b3000 > MaxInt15000)
                    {
                        result = (SC3000 + 1) * (double)NPV / (double)Metr.INTERVALS_15000(NPV);
                        result /= 1000;
                    }
                    else
                    {
                        b3000 = 0.0;
                        SC3000 = 0;
                        if (Diap > 1)
                        {
                            for (int ii = 0; ii < Metr.MAX_INTERVALS_7500(NPV, Diap); ii++)
                            {
                                if (b3000 < d7500[ii])
                                {
                                    b3000 = d7500[ii];
                                    SC3000 = ii;
                                }
                            }
                            SC3000 = 0;
                            CalN7500 = 0;
                            for (int ii = 0; ii < Metr.MAX_INTERVALS_7500(NPV, Diap); ii++)
                            {
                                if (d7500[ii] > b3000 / 2.0)
                                {
                                    SC3000 += ii;
                                    CalN7500++;
                                }
                            }
                            SC3000 = (int)(Math.Round(((double)SC3000 / CalN7500)));
                        }
                        if (Diap >= 2 && b3000 > MaxInt7500)
                        {
                            result = (SC3000 + 2) * (double)NPV / (double)Metr.INTERVALS_7500(NPV);
                            result /= 1000;

                        }
                        else
                        {
                            b3000 = 0.0;
                            SC3000 = 0;
                            for (int ii = 0; ii < Metr.MAX_INTERVALS_3000(NPV); ii++)
                            {
                                if (b3000 < d3000[ii])
                                {
                                    b3000 = d3000[ii];
                                    SC3000 = ii;
                                }
                            }

                            if (b3000 < count)
                            {
                                ErrorCode = 21;
                                result = 0;
                                return true;
                            }

                            SC3000 = 0;
                            CalN3000 = 0;
                            for (int ii = 0; ii < Metr.MAX_INTERVALS_3000(NPV); ii++)
                            {
                                if (d3000[ii] > (((b3000 / 3.0) * 2.0)))
                                {
                                    SC3000 += ii;
                                    CalN3000++;
                                }
                            }

                            int koef_sp = 2;
                            if (NPV > 15000) koef_sp = 0;
                            SC3000 = (int)Math.Round((double)SC3000 / CalN3000) + koef_sp;
                            result = SC3000 * (double)NPV / (double)Metr.INTERVALS_3000(NPV);
                            result /= 1000;
                        }
                    }
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                ErrorCode = 72;
                result = -1;
                return false;
            }
        }

        /// <summary>
        /// Marks the stored load as used by replacing every smoothed sample at least 70 above Zero
        /// with Zero + 17 and returning how many changed. The new value stays under Limit 46 and
        /// MIN_LOAD, and two such samples sum to 34, under the 35 that isLoadEnded checks.
        /// </summary>
        public int SetDataUse()
        {
            int cnt = 0;
            for (int i = 0; i < WData.Count; i++)
            {
                if (WData[i] - Zero >= 70)
                {
                    WData[i] = 17 + Zero;
                    cnt++;
                }
            }
            return cnt;
        }

        /// <summary>
        /// Divides by 1000 to return to the units of the input readings.
        /// </summary>
        public double getZero()
        {
            return Zero / 1000.0;
        }
        public double getZero_gramm()
        {
            return Zero;
        }
        /// <summary>
        /// Example: dCorrect 0.005 raises Zero by 5 scaled units.
        /// </summary>
        public double correctZero(double dCorrect)
        {
            Zero += dCorrect * 1000;
            return Zero / 1000.0;
        }
        /// <summary>
        /// Throws ArgumentOutOfRangeException when WData is empty.
        /// </summary>
        public double getLast()
        {
            return (WData[WData.Count - 1] - Zero) / 1000.0;
        }

        /// <summary>
        /// The &gt; 0 test excludes index 0, so one sample returns 0 and five samples average
        /// indexes 4 down to 1.
        /// </summary>
        public double getLast20()
        {
            double dd = 0;
            int ii = 0;
            for (int i = 0; i < MIN_LOAD_D_INT1; i++)
            {
                if (WData.Count - 1 - i > 0)
                {
                    ii++;
                    dd += (WData[WData.Count - 1 - i] - Zero) / 1000.0;
                }
            }

            if (ii <= 0) return 0;
            return dd / ii;
        }

#region Static
        /// <summary>
        /// Parses the first line of filter.cfg in initDir as comma-separated integers; int.Parse
        /// accepts the spaces around each value. Returns null when the file is missing, and the
        /// catch also returns null for an empty file or any value that fails to parse.
        /// </summary>
        public static int[] ReadFilter(string initDir)
        {
            try
            {
                if (!File.Exists(Path.Combine(initDir, "filter.cfg")))
                    return null;
                string[] str = File.ReadAllLines(Path.Combine(initDir, "filter.cfg"))[0].Split(',');
                int[] rtrn = new int[str.Length];
                for (int i = 0; i < rtrn.Length; i++)
                {
                    rtrn[i] = int.Parse(str[i]);
                }
                return rtrn;
            }
            catch
            {
                return null;
            }
        }
#endregion
    }
}
