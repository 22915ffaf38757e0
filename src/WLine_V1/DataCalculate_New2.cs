/*
 * Estimates a reading from a list of measurements by trying trims of 0 to 2*Expand-1 samples from
 * each end. Each trimmed list is mirrored, smoothed with an integer-weighted moving filter, and
 * measured for peak-to-peak spread, mean and RMS deviation. Two means are each rounded to the step
 * NPV/3000: the mean of the trim with the least scatter inside the allowed total trim, and the
 * average mean over all low-spread trims. CalculateResult reconciles the two into Result, which is
 * cleared when its scaled value passes 3009. The filter coefficients are chosen once and used by
 * every pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WLine_V1;

namespace WLine_V1
{
    internal class DataCalculate_New2
    {
        public static DataResult ConvertData(List<double> listForMeasure, int NPV, int Diap, Common.MainParameters mParam, bool isOldDlc, int Expand, out string sLog)
        {
            List<double> partialList = new List<double>();
            // Indexed by [front trim, back trim]: result holds the filtered spread, partialDelta
            // the filtered mean and r the RMS deviation of each trimmed list.
            double[,] result = new double[Expand * 2, Expand * 2];
            double[,] partialDelta = new double[Expand * 2, Expand * 2];
            double[,] r = new double[Expand * 2, Expand * 2];
            List<double> expandData = ExpandData(listForMeasure);
            string sDi;
            // Coefficients come either from the fixed set or from the mirrored untrimmed list, and
            // the same array is reused for every trim and the final pass.
            int[] intF = mParam.isFixedFilter ? mParam.FixedFilter : DataCalculate_New.CalculateFilter(expandData, out sDi);
            for (int i = 0; i < Expand * 2; i++)
            {
                for (int k = 0; k < Expand * 2; k++)
                {
                    partialList.Clear();
                    // Drops i samples from the front and k from the back, so listForMeasure needs
                    // at least 4*Expand-2 samples or GetRange throws.
                    partialList.AddRange(listForMeasure.GetRange(i, listForMeasure.Count - i - k));
                    result[i, k] = ConvertDataWithDelta(partialList, out var tempFilterData, out partialDelta[i, k], out _, out _, out r[i, k], intF);
                    // Yields the rest of the time slice to other threads between passes.
                    System.Threading.Thread.Sleep(0);
                }
            }

            double minR = 10000;
            double Avrr = 0;
            int mini = 0;
            int minj = 0;


            for (int i = 0; i < Expand * 2; i++)
            {
                for (int j = 0; j < Expand * 2; j++)
                {
                    // Only trims whose total i+j lies between Expand and 3*Expand compete; with
                    // Expand=5 that is 5 to 15 samples. If no RMS is below 10000, Avrr stays 0 and
                    // both trims stay 0.
                    if (minR > r[i, j] && i + j <= Expand * 3 && i + j >= Expand) { minR = r[i, j]; Avrr = partialDelta[i, j]; mini = i; minj = j; }
                    
                }
            }

            double sumOfR = 0;
            int numOfR = 0;
            for (int i = 0; i < Expand * 2; i++)
            {
                for (int j = 0; j < Expand * 2; j++)
                {
                    // Only trims whose filtered peak-to-peak spread is under 150 contribute their
                    // mean to the statistical average.
                    if (result[i, j] < 150)
                    {
                        sumOfR += partialDelta[i, j];
                        numOfR++;
                    }
                }
            }

            sumOfR /= numOfR;
            
            
            DataResult dataResult = new DataResult();
            dataResult.AVG = Avrr;
            dataResult.AverageSumm = sumOfR;
            // Integer division gives the rounding step; NPV 30000 gives 10.
            int ID = NPV / 3000;
            // Rounds to the nearest multiple of the step: 1234.6 / 10 = 123.46, rounded to 123,
            // giving 1230.
            dataResult.Statistic_AVG = (int)Math.Round(sumOfR / ID) * ID;
            dataResult.AVG_Filter = (int)Math.Round(Avrr / ID) * ID;

            partialList.Clear();
            partialList.AddRange(listForMeasure.GetRange(mini, listForMeasure.Count - mini - minj));

            double DMax = 0;
            double DMin = 0;
            // Reruns the chosen trim only to get its filtered extremes; the [0,0] slots it
            // overwrites are not read afterwards.
            ConvertDataWithDelta(partialList, out var tmpListForSend_0, out partialDelta[0,0], out DMax, out DMin, out r[0,0], intF);
            dataResult.Delta = DMax - DMin;
            dataResult.Delta_e = dataResult.Delta / ID;
           

            dataResult.isError = false;



            sLog = "";
            CalculateResult(NPV / 3000, ref dataResult);

            if (dataResult.Result > 0)
            {
                // Converts Result back to the NPV/3000 scale: with NPV 30000, a Result of 1210
                // gives 121, well under the 3009 limit.
                int RR = (dataResult.Result * 3000 / NPV);
                if (RR > 3009)
                {
                    dataResult.Result = 0;
                    dataResult.isOverflow = true;
                    dataResult.isError = true;
                    dataResult.Step = 71;
                }
            }



            return dataResult;



        }

        private static bool CalculateResult(int e, ref DataResult dataResult)
        {
            // A filtered spread above 100 steps rejects the reading outright.
            if (dataResult.Delta_e > 100)
            {
                dataResult.Result = 0;
                return false;
            }
            // The subtraction is done in integers. The gap is rejected in either direction once
            // it exceeds 8 steps.
            double se = (dataResult.Statistic_AVG - dataResult.AVG_Filter) / e;
            if (Math.Abs(se) > 8)
            {
                dataResult.Result = 0;
                return false;
            }
            // With e=10, AVG_Filter 1200 and Statistic_AVG 1250, se is 5, so Result moves one step
            // toward the statistic, to 1210; a gap of 3 steps or fewer keeps 1200.
            if (Math.Abs(se) <= 3)
            {
                dataResult.Result = dataResult.AVG_Filter;
            }
            else
            {
                if (se > 0)
                    dataResult.Result = dataResult.AVG_Filter + e;

                else dataResult.Result = dataResult.AVG_Filter - e;

            }
            return true;
        }

        /// <summary>
        /// Appends a reversed copy and then the original again, so [1,2,3] becomes
        /// 1,2,3,3,2,1,1,2,3 and the list triples in length.
        /// </summary>
        private static List<double> ExpandData(List<double> data)
        {
            List<double> d = new List<double>();
            d.AddRange(data);
            for (int i = data.Count - 1; i >= 0; i--)
            {
                d.Add(data[i]);
            }
            d.AddRange(data);

            return d;
        }


        private static double ConvertDataWithDelta(List<double> inData, out List<double> tempFilterData, out double r_avg, out double DMax, out double DMin, out double skr, int[] koeff)
        {


            List<double> expandData = ExpandData(inData);

            tempFilterData = AddFilter(expandData, koeff);
            List<double> data = new List<double>();
            // Drops the first koeff.Length outputs, whose window reached before the start of the
            // mirrored list.
            data.AddRange(tempFilterData.GetRange(koeff.Length, tempFilterData.Count - koeff.Length));

            double delta = GetDelta(data, out DMax, out DMin);
            double sumFilterData = 0;
            foreach (var item in data)
            {
                sumFilterData += item;
            }
            r_avg = sumFilterData / data.Count;

            skr = GeSKR(data, r_avg);

            return delta;
        }

        private static double GetDelta(List<double> data, out double DMax, out double DMin)
        {
            double max = data[0];
            double min = data[0];
            foreach (var item in data)
            {
                if (item > max)
                {
                    max = item;
                }
                if (item < min)
                {
                    min = item;
                }
            }
            DMax = max;
            DMin = min;
            return max - min;
        }

        private static double GeSKR(List<double> data, double Avr)
        {
            double sum = 0;
            foreach (var item in data)
            {
                sum += (item - Avr) * (item - Avr);
            }
            // Divides by the full count, giving the population RMS deviation about Avr.
            return Math.Sqrt(sum / data.Count);
        }

        /// <summary>
        /// Causal weighted moving average: output i weights sample i by keff[0], sample i-1 by
        /// keff[1] and so on, then divides by the coefficient sum.
        /// </summary>
        private static List<double> AddFilter(List<double> data, int[] keff)
        {
            List<double> output = new List<double>();
            double sum;
            int kSum = 0;
            for (int j = 0; j < keff.Length; j++)
            {
                kSum += keff[j];
            }
            for (int i = 0; i < data.Count; i++)
            {
                sum = 0;
                for (int j = 0; j < keff.Length; j++)
                {
                    int idi = i - j;
                    // Positions before the start add nothing, yet the full kSum still divides,
                    // which pulls the earliest outputs toward zero.
                    sum += (idi >= 0) ? data[idi] * keff[j] : 0;
                }

                output.Add(sum / kSum);
            }

            return output;
        }
    }

}
