/*
 * Reads and writes the text files of a weighing check under InitDirectory/Log: dataResult.txt
 * holds one measurement per line, and check.txt is the growing report. Calculate parses the
 * measurements into a Check_Results with averages, spreads and a noise standard deviation, and
 * GetResults turns them into numbered display lines. StoreInit, StoreAngle and StoreResults append
 * report sections, while the Delete and Clear methods remove the files between runs. Each append
 * opens and closes the file separately, so a section is written line by line.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
namespace Common
{
    public class CheckResults
    {
        const string checkFileName = "check.txt";
        /// <summary>
        /// Returns true only when the file existed and was removed; a failing delete throws to the
        /// caller, unlike ClearReport, which swallows errors and returns false.
        /// </summary>
        public static bool DeleteResults(MainParameters mParam)
        {
            string newPath = Path.Combine(mParam.InitDirectory, "Log", "dataResult.txt");
            
            if (File.Exists(newPath))
            {
                File.Delete(newPath);
                return true;
            }
            return false;
        }
        public static void DeleteResultsCopy(MainParameters mParam)
        {
            string newPath = Path.Combine(mParam.InitDirectory, "Log", "dataResultCpy.txt");
            if (File.Exists(newPath))
            {
                File.Delete(newPath);
            }
        }
        public static bool ClearReport(MainParameters mParam)
        {
            try
            {
                string outFile = Path.Combine(mParam.InitDirectory, "Log", checkFileName);
                if (File.Exists(outFile))
                {
                    File.Delete(outFile);
                    return true;
                }
            }catch
            {
                
            }
            return false;
        }
        /// <summary>
        /// Reads filter.cfg from the process's current directory, not from InitDirectory, and
        /// copies its second and third lines to the output. A file with fewer than three lines
        /// writes an error line instead, and a missing file writes nothing.
        /// </summary>
        public static void AddFilter(string OutputFileName,bool mode)
        {
            if (File.Exists("filter.cfg"))
            {
                string[] filterText = File.ReadAllLines("filter.cfg");
                if (filterText.Length >= 3)
                {
                    File.AppendAllText(OutputFileName, String.Format("Filter:{0} \r\n", filterText[1]));
                    File.AppendAllText(OutputFileName, String.Format("{0} \r\n", filterText[2]));
                }
                else
                {
                    File.AppendAllText(OutputFileName, String.Format("Filter: Error \r\n"));
                }
            }
        }
        /// <summary>
        /// Returns null when the data file is missing. Otherwise returns one line per measurement,
        /// numbered from 1, showing the weight in grams or a no-weight label when the weight is 0.
        /// </summary>
        public static List<string> GetResults(MainParameters mParam)
        {
            if (!File.Exists(Path.Combine(mParam.InitDirectory, "Log", "dataResult.txt")))
                return null;
            string[] data = File.ReadAllLines(Path.Combine(mParam.InitDirectory, "Log", "dataResult.txt"));
            List<string> GridData = new List<string>();
            int Idx = 0;
            foreach (string st in data)
            {
                int WeightI = 0;
                double ValueX = 0;
                char[] splittr = { '=', ';', ' ' };
                // Splitting on '=', ';' and space while dropping empties leaves names and values
                // alternating, so odd indexes hold values; decimal commas survive the split and
                // are turned into points afterwards.
                string[] result = st.Split(splittr, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // If this parse throws, WeightI stays 0 and the line shows as no weight; a
                    // weight that parsed is kept even when index 3 is missing.
                    WeightI = int.Parse(result[1]);
                    if(!double.TryParse(result[3].Replace(',','.'), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out ValueX))
                    {
                        ValueX = -1;
                    }
                }catch
                {
                    
                }
                GridData.Add(String.Format("{0}:     {1}", ++Idx, (WeightI==0)?"Нет веса":(WeightI.ToString()+"гр")));
            }
            return GridData;
        }
        /// <summary>
        /// Lines whose weight is 0 or that fail to parse count in FullErrors and are left out of
        /// the statistics, but every line still gets a row in dataResult. For this, a row is
        /// weight, reading, noise and error code, the order StoreResults' header uses.
        /// </summary>
        public static Check_Results Calculate(MainParameters mParam,string Step)
        {
            if (!File.Exists(Path.Combine(mParam.InitDirectory, "Log", "dataResult.txt")))
                return null;
            string[] data = File.ReadAllLines(Path.Combine(mParam.InitDirectory, "Log", "dataResult.txt"));
            Check_Results mCheck = new Check_Results();
            mCheck.FullMeasureCount = data.Length;
            List<int> weights = new List<int>();
            List<double> sigma = new List<double>();
            List<double> values = new List<double>();
            foreach (string st in data)
            {
                int WeightI = 0;
                double Sigma = 0;
                double ValueX = 0;
                int mError = 0;
                char[] splittr = { '=', ';', ' ' };
                // A line must give at least 12 tokens: weight at 1, noise at 3, reading at 5 and
                // error code at 11. For example, "W=1000;S=2.5;V=999.8" gives W, 1000, S, 2.5, V
                // and 999.8, but it has no index 11, so the catch below marks it as an error.
                string[] result = st.Split(splittr, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    WeightI = int.Parse(result[1]);
                    
                    // AllowDecimalPoint alone rejects a sign, so a negative noise or reading fails
                    // TryParse and is stored as -1.
                    if (!double.TryParse(result[3].Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out Sigma))
                    {
                        Sigma = -1;
                    }
                    if (!double.TryParse(result[5].Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out ValueX))
                    {
                        ValueX = -1;
                    }
                    mError = int.Parse(result[11]);
                }
                catch
                {
                    // Any failure, including too few tokens, forces the weight to 0, so the line
                    // is counted as an error even if its numbers were read.
                    mError = 81;
                    WeightI = 0;
                }
                if (WeightI == 0)
                {
                    mCheck.FullErrors++;
                }
                else
                {
                    weights.Add(WeightI);
                    sigma.Add(Sigma);
                    values.Add(ValueX);
                }
                mCheck.dataResult.Add(String.Format("{0}; {1:0.0}; {2:0.0}; {3}", WeightI, ValueX, Sigma, mError));
            }
            // WeightAvg and WeightDelta come from the readings at index 5, not from the integer
            // weights. The three lists are filled together, so their counts match.
            if (weights.Count > 0)
            {
                double Max = 0.0, Min = 0.0;
                Min = Max = values[0];
                mCheck.WeightAvg = 0.0;
                foreach (double sg in values)
                {
                    mCheck.WeightAvg += sg;
                    if (Max < sg)
                        Max = sg;
                    if (Min > sg)
                        Min = sg;
                }
                mCheck.WeightAvg = mCheck.WeightAvg / values.Count;
                mCheck.WeightDelta = Max - Min;
            }
            // SigmaSKO is the population standard deviation, dividing by the count: noise values 1
            // and 3 give a mean of 2, a spread of 2 and an SKO of sqrt((1+1)/2) = 1.
            if (sigma.Count > 0)
            {
                double Max = 0.0, Min = 0.0;
                Min = Max = sigma[0];
                mCheck.Sigma = 0;
                foreach (double sg in sigma)
                {
                    mCheck.Sigma += sg;
                    if (Max < sg)
                        Max = sg;
                    if (Min > sg)
                        Min = sg;
                }
                mCheck.Sigma = mCheck.Sigma / sigma.Count;
                mCheck.SigmsDelta = Max - Min;

                mCheck.SigmaSKO = 0;
                foreach (double d in sigma)
                {
                    mCheck.SigmaSKO += (d - mCheck.Sigma) * (d - mCheck.Sigma);
                }
                mCheck.SigmaSKO = Math.Sqrt(mCheck.SigmaSKO / sigma.Count);
            }
            return mCheck;
        }
        
        /// <summary>
        /// Starts a report section with the run time, model and serial number, writing a latitude
        /// of 0 as not set. Returns false instead of throwing if the file can't be written.
        /// </summary>
        public static bool StoreInit(MainParameters mParam, String stype, String snum,int Latitude,int LatUser)
        {
            String outputFile = Path.Combine(mParam.InitDirectory, "Log", checkFileName);
            try
            {
                File.AppendAllText(outputFile, String.Format("Запуск: {0} {1}\r\n", DateTime.Now.ToShortDateString(),
                    DateTime.Now.ToLongTimeString()));
                File.AppendAllText(outputFile, String.Format("Модель = {0}, SN = {1}\r\n", stype, snum));
                File.AppendAllText(outputFile, String.Format("Щирота поверки = {0}\r\n", (Latitude==0)?"Не задана":Latitude.ToString()));
                File.AppendAllText(outputFile, String.Format("Щирота юстриовки (использования) = {0}\r\n", (LatUser==0)?"Не задана":LatUser.ToString()));
                File.AppendAllText(outputFile, "\r\n");
                return true;
            }
            catch
            {
                return false;
            }
        }
        public static bool StoreAngle(MainParameters mParam, Check_Angles cha)
        {
            String outputFile = Path.Combine(mParam.InitDirectory, "Log", checkFileName);
            try
            {
                File.AppendAllText(outputFile, String.Format("Проверка угловой погрешности  {0} {1}\r\n", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString()));
                File.AppendAllText(outputFile, String.Format("Вес груза = {0:0.0000} кг\r\nВес груза с учетом поправки на широту = {1:0.0000} кг\r\n",cha.Weight,cha.WeightLat));
                File.AppendAllText(outputFile, String.Format("Центр ={0:0.0000} кг\r\n", cha.Angle_C));
                File.AppendAllText(outputFile, String.Format("Угол 1 ={0:0.0000} кг\r\n", cha.Angle_1));
                File.AppendAllText(outputFile, String.Format("Угол 2 ={0:0.0000} кг\r\n", cha.Angle_2));
                File.AppendAllText(outputFile, String.Format("Угол 3 ={0:0.0000} кг\r\n", cha.Angle_3));
                File.AppendAllText(outputFile, String.Format("Угол 4 ={0:0.0000} кг\r\n", cha.Angle_4));
                File.AppendAllText(outputFile, "\r\n");
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// This method has no catch, so a write failure throws to the caller. WeightAvg is divided
        /// by 1000 for its kg line, while the spread and noise figures are printed unscaled with a
        /// gram label.
        /// </summary>
        public static bool StoreResults(MainParameters mParam, Check_Results cr, string sStep)
        {
            String outputFile = Path.Combine(mParam.InitDirectory, "Log", checkFileName);
            File.AppendAllText(outputFile, String.Format("{2} {0} {1}\r\n", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(),sStep));
            File.AppendAllText(outputFile, String.Format("Значение веса груза: {0} кг\r\n", cr.WeightForTest));
            File.AppendAllText(outputFile, String.Format("Значение веса груза с поправкой на широту:  {0} кг\r\n", cr.WeightForTestLat));
            File.AppendAllText(outputFile, "Результаты\r\n");
            File.AppendAllText(outputFile, String.Format("Среднее значение веса: {0:0.0000} кг\r\n", cr.WeightAvg / 1000));
            File.AppendAllText(outputFile, String.Format("Разброс веса веса: {0:0.00} гр\r\n", cr.WeightDelta));
            File.AppendAllText(outputFile, String.Format("Средний шум сигнала: {0:0.0} гр\r\n", cr.Sigma));
            File.AppendAllText(outputFile, String.Format("Разброс шума сигнала: {0:0.0} гр\r\n", cr.SigmsDelta));
            File.AppendAllText(outputFile, String.Format("СКО шума сигнала: {0:0.0} гр\r\n", cr.SigmaSKO));
            File.AppendAllText(outputFile, String.Format("Измерения\r\n"));
            File.AppendAllText(outputFile, String.Format("{0}; {1}; {2}; {3}\r\n","Показания","Вес","Шум","Код ошибки"));
            File.AppendAllLines(outputFile, cr.dataResult);
            File.AppendAllText(outputFile, "\r\n");
            return true;
        }
    }
}
