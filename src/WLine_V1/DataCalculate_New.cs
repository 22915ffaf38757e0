using System;
using System.Collections.Generic;
using System.Linq;
using WLine_V1;

namespace WLine_V1
{
    /// <summary>
    /// Представляет методы для расчета данных в контексте аналого-цифрового преобразователя (АЦП).
    /// Класс содержит методы для конвертации данных, применения фильтров, и выполнения статистического анализа,
    /// необходимых для обработки сигналов и получения точных цифровых величин на основе аналоговых входных данных.
    /// </summary>
    internal class DataCalculate_New
    {
        /// <summary>
        /// Конвертирует входные данные в результат, учитывая параметры диапазона, наименьшего разряда, и фильтрации.
        /// </summary>
        /// <param name="inData">Входной список данных для обработки.</param>
        /// <param name="NPV">Номинальное значение, используется для настройки порогов и фильтров.</param>
        /// <param name="Diap">Диапазон значений для фильтрации и обработки данных.</param>
        /// <param name="mParam">Параметры для расчета и коррекции данных.</param>
        /// <param name="sLog">Системный журнал для записи ошибок или отладочной информации.</param>
        /// <returns>Результат обработки данных в виде объекта DataResult.</returns>
        public static DataResult ConvertData(List<double> inData, int NPV, int Diap, Common.MainParameters mParam, bool isOldDlc, out string sLog)
        {
            // These out values are discarded; only the result and the log reach the caller.
            List<double> data;
            int iDelta;
            return ConvertData(inData, NPV, Diap, out data, out iDelta, mParam, isOldDlc, out sLog);
        }

        /// <summary>
        /// Конвертирует входные данные с дополнительными параметрами для более детального контроля процесса фильтрации и вычисления дельты.
        /// </summary>
        /// <param name="inData">Входной список данных для обработки.</param>
        /// <param name="NPV">Номинальное значение, определяющее пороги и параметры фильтрации.</param>
        /// <param name="Diap">Диапазон данных для фильтрации и обработки.</param>
        /// <param name="filtredData">Выходной параметр, содержащий отфильтрованные данные.</param>
        /// <param name="iDelta">Индекс начальной точки в данных для дельта-расчета.</param>
        /// <param name="mParam">Параметры коррекции и расчета, позволяющие подстроить результаты.</param>
        /// <param name="sLog">Выходной параметр для записи системных журналов или отладочной информации.</param>
        /// <returns>Результат обработки данных в виде объекта DataResult.</returns>
        public static DataResult ConvertData(List<double> inData, int NPV, int Diap, out List<double> filtredData, out int iDelta, Common.MainParameters mParam, bool isOldDLC, out string sLog)
        {
            // Any exception, such as a GetRange range error on a short input, ends up in the
            // catch. It returns Step 99 with isError set and iDelta set to -1.
            try
            {
                int i_, D;
                // Default fixed kernel: a symmetric 53-tap trapezoid with a flat top of 135.
                // AddFilter divides by the tap sum, so only the shape matters, not the absolute
                // size.
                int[] data = mParam.FixedFilter == null ? new int[] { 1, 3, 6, 10, 15, 21, 28, 36, 45, 54, 63, 72, 81, 90, 99, 107, 114, 120, 125, 129, 132, 134, 135, 135, 135, 135, 135, 135, 135, 135, 135, 134, 132, 129, 125, 120, 114, 107, 99, 90, 81, 72, 63, 54, 45, 36, 28, 21, 15, 10, 6, 3, 1 } : mParam.FixedFilter;
                List<double> data_;
                List<double> buffD = new List<double>();
                string filtrCFC = "Fixed";
                // The adaptive kernel replaces both the default and mParam.FixedFilter. filtrCFC
                // then carries the three window widths in place of "Fixed".
                if (!mParam.isFixedFilter)
                {
                    data = CalculateFilter(inData, out filtrCFC);
                }

                //Расчет идет за i итераций. Функция луч. фильтра проходит за 7 шагов. + расширение в 30 точек 
                int i = inData.Count / 7 + 30;
                // The pass below takes GetRange(n, Count-10-n) for every n below Count/7+30. For
                // that count to stay non-negative, inData needs roughly 48 samples or more. For
                // example, with 100 samples n reaches 43 and the count is 47.
                double[] Delta = new double[i];
                List<int> buffer = new List<int>();
                bool isOverFlow = false;
                int iE = 0;
                for (int n = 0; n < i; n++)
                {
                    buffD.Clear();
                    // The last 10 samples are always cut off, and each step trims one more sample
                    // from the left. Delta[n] measures how much the filtered window still varies
                    // once the first n samples are dropped.
                    buffD.AddRange(inData.GetRange(n, inData.Count - 10 - n));//Учет наличия помех на правой границе
                    Delta[n] = ConvertDataWithDelta(buffD, out data_, data);
                    int buffint = StatisticFilter3000(data_, NPV, false, out i_, out isOverFlow);
                    // Only windows that did not overflow feed the histogram that later gives
                    // Statistic_AVG. iE counts the others but is never read.
                    if (!isOverFlow)
                    {
                        buffer.Add(buffint);
                    }
                    else
                    {
                        iE++;
                    }
                }

                // isOverFlow here holds only the flag from the last pass, so this exit needs an
                // empty buffer and an overflowing last window. The non-short-circuit & still
                // evaluates both sides.
                if (buffer.Count == 0 & isOverFlow == true)
                {
                    DataResult dataResult_ = new DataResult();
                    dataResult_.isOverflow = true;
                    dataResult_.isError = true;
                    sLog = "OverFlow";
                    filtredData = new List<double>();
                    iDelta = 0;
                    return dataResult_;
                }
                //Конец расчета границы массива для стат. анализатора по остальным фильтрам


                //Расчет по начальным данным, для дополнительной проверки результата после доп. обработки массива
                int NumOfDelta = 0;
                // On ties the earliest index wins, because the comparison is strict.
                double minDelta = Delta[0];
                for (int n = 0; n < Delta.Length; n++)
                {
                    if (minDelta > Delta[n])
                    {
                        minDelta = Delta[n];
                        NumOfDelta = n;
                    }
                }
                List<double> data_Buf = new List<double>();
                // Drops the settling part found above and keeps everything from the quietest start
                // point to the end, including the 10 samples that were excluded earlier.
                data_Buf.AddRange(inData.GetRange(NumOfDelta, inData.Count - NumOfDelta));
                List<double> data_Buf_ = new List<double>();
                // Reverses the data so the same left-trimming search can now trim the tail.
                for (int n = data_Buf.Count - 1; n >= 0; n--)
                {
                    data_Buf_.Add(data_Buf[n]);
                }

                // Subtracts 20 to account for the extension. The result is negative when
                // NumOfDelta is below 20.
                iDelta = NumOfDelta - 20;//Учет расширения

                //Поиск точки минимума дельты на массиве, развернутом в обратном направлении
                i = inData.Count / 20 + 7;
                Delta = new double[i];
                for (int n = 0; n < i; n++)
                {
                    buffD.Clear();
                    buffD.AddRange(data_Buf_.GetRange(n, data_Buf_.Count - n));
                    Delta[n] = ConvertDataWithDelta(buffD, out data_, data);
                }
                NumOfDelta = 0;
                minDelta = Delta[0];
                for (int n = 0; n < Delta.Length; n++)
                {
                    if (minDelta > Delta[n])
                    {
                        minDelta = Delta[n];
                        NumOfDelta = n;
                    }
                }


                buffD.Clear();
                // Keeps the prefix of data_Buf that lies before the quietest tail cut. This window
                // is the final one all result values are computed from.
                buffD.AddRange(data_Buf.GetRange(0, data_Buf.Count - NumOfDelta));
                ConvertDataWithDelta(buffD, out filtredData, data);
                //конец расчета по второстепенным фильтрам

                //Расчет результата 


                int scale = NPV / 3000;


                DataResult dataResult = new DataResult();
                dataResult.filtrCFC = filtrCFC;

                dataResult.Statistic_Filter = StatisticFilter3000(filtredData, NPV, true, out dataResult.Statistic_Filter_width, out isOverFlow);
                // Scaled correction ratio, e.g. dCorrect 2, NPV 15000 gives 2*5/15000 ≈ 0.000667,
                // applied as a multiplier of (1+correct).
                dataResult.AVG_Filter = AvgFilter3000(filtredData, NPV, (mParam.mScaleParam.dCorrect * scale) / NPV);

                dataResult.AVG = AvgFilter(filtredData);
                // Applies the same relative correction to the plain mean that AvgFilter3000
                // applies per sample.
                double plusAVG = (mParam.mScaleParam.dCorrect * scale * dataResult.AVG) / NPV;
                dataResult.AVG += plusAVG;
                // The histogram is built over the per-window StatisticFilter3000 values in bins of
                // NPV/3000. In the old-sensor short-record case, the two-thirds majority rule is
                // waived.
                dataResult.Statistic_AVG = StatisticFilter(buffer, NPV / 3000, isOldDLC && inData.Count < 300, out bool isOverFlow_);

                dataResult.Delta = GetDelta(filtredData);

                dataResult.isError = false;
                dataResult.isOverflow = isOverFlow | isOverFlow_;

                // Converts the peak-to-peak spread into divisions, e.g. Delta 40 with scale 5
                // gives Delta_e 8.
                double plusDelta = dataResult.Delta / scale;
                dataResult.Delta_e = plusDelta;
                dataResult.Weight_e = dataResult.AVG_Filter / scale;
                // For old-sensor records under 300 samples, the histogram mode is used directly.
                // Without isNoCorrectWeight, it is accepted only if it stays within about 15*scale
                // divisions of AVG_Filter; otherwise the result is 0.
                if (isOldDLC && inData.Count < 300)
                {
                    if (mParam.isNoCorrectWeight) { dataResult.Result = dataResult.Statistic_AVG; }
                    else
                    {
                        // Integer division: Math.Abs(...) / scale truncates, so a gap just under
                        // one division counts as 0.
                        dataResult.Result = Math.Abs(dataResult.Statistic_AVG - dataResult.AVG_Filter) / scale <= scale * 15 ? dataResult.Statistic_AVG : 0;
                    }
                }
                else if (mParam.isNoCorrectWeight) { dataResult.Result = dataResult.AVG_Filter; }
                else
                {
                    // TypeFilter 1 uses only the agreement between the histogram filter and the
                    // mean. Every other value uses the full Delta_e decision table.
                    if (mParam.mScaleParam.TypeFilter != 1)
                    {
                        CalculateResult(scale, ref dataResult);
                    }
                    else
                    {
                        CalculateResultAvgOnly(NPV, Diap, scale, ref dataResult, 0);
                    }
                }

                // Both post-checks work in 3000-division indicator units, e.g. Result 15000 at NPV
                // 15000 gives an indicator of 3000. Zero or negative results skip the checks.
                if (dataResult.Result > 0)
                {
                    int DataIndicator = dataResult.Result * 3000 / NPV;
                    int FilterIndicator = dataResult.AVG_Filter * 3000 / NPV;
                    // 3009 matches MAX_SCALE(3000): nine divisions above capacity are allowed
                    // before overflow.
                    if (DataIndicator > 3009)
                    {
                        dataResult.Result = 0; dataResult.isOverflow = dataResult.isError = true; dataResult.Step = 71;
                    }
                    //Проверка отклонения результата от значения фильтра:
                    if (Math.Abs(DataIndicator - FilterIndicator) > Math.Max(dataResult.Delta_e, 2))
                    {
                        dataResult.Result = 0; dataResult.isError = true; dataResult.Step = 72;
                    }
                }

                sLog = "";

                return dataResult;
            }
            catch (Exception ex)
            {
                filtredData = new List<double>();
                iDelta = -1;
                DataResult dataResult = new DataResult() { Step=99};
                dataResult.isError = true;
                sLog = ex.Message;
                return dataResult;
            }

        }

        /// <summary>
        /// Функция для указания результата испытаний, если только значение фильтра может считаться достоверным
        /// </summary>
        /// <param name="NPV">Номинальная шкала.</param>
        /// <param name="Diap">Диапазон.</param>
        /// <param name="e">Единица младшего разряда.</param>
        /// <param name="dataResult">Результат обработки данных.</param>
        /// <param name="LevelIndex">Уровень допуска: 1 и 2 расширяют допустимое отклонение.</param>
        /// <returns>Всегда true.</returns>
        private static bool CalculateResultAvgOnly(int NPV, int Diap, int e, ref DataResult dataResult, int LevelIndex)
        {
            // Tolerance bands widen with the reading in divisions: up to 504, up to 2504, and
            // above that.
            int Koef;
            int eps3, eps16, eps36;
            if (dataResult.Weight_e <= 504)
            {
                eps3 = 6;
                eps16 = 12;
                eps36 = 36;
            }
            else if (dataResult.Weight_e <= 2504)
            {
                eps3 = 8;
                eps16 = 16;
                eps36 = 48;
            }
            else
            {
                eps3 = 12;
                eps16 = 24;
                eps36 = 72;
            }

            switch (LevelIndex)
            {
                case 1:
                    Koef = eps16;

                    break;
                case 2:
                    Koef = eps36;

                    break;
                default:
                    Koef = eps3;

                    break;
            }
            // Checks the unrounded histogram mode against the corrected mean, in units of e times
            // the chosen band.
            if (Math.Abs(dataResult.Statistic_Filter - dataResult.AVG) <= e * Koef)
            {
                // Range 2 uses a finer division below half of the capacity. For 15000 the
                // threshold is fixed at 6000 with division 2. For other listed capacities the
                // threshold is NPV/2 and the division is e/2. An odd e truncates, and e=1 gives 0,
                // which makes AVG/0 infinite before the int cast.
                if (Diap == 2)
                {
                    int buffNPV = NPV;
                    int buffE = e;
                    switch (NPV)
                    {
                        case 6000:
                        case 30000:
                        case 60000:
                            {
                                buffNPV = NPV / 2;
                                buffE = e / 2;
                                break;
                            }
                        case 15000:
                            {
                                buffNPV = 6000;
                                buffE = 2;
                                break;
                            }
                    }
                    if (dataResult.AVG > buffNPV)
                    {
                        // Rounds the mean to the nearest division, e.g. AVG 1502.6 with e 5 gives
                        // 1505. Math.Round uses banker's rounding on exact halves.
                        dataResult.Result = ((int)Math.Round(dataResult.AVG / e)) * e;
                    }
                    else
                    {
                        dataResult.Result = ((int)Math.Round(dataResult.AVG / buffE)) * buffE;
                    }
                }
                else
                {
                    dataResult.Result = ((int)Math.Round(dataResult.AVG / e)) * e;
                }
                // Step 33 is also used by CalculateResult, so the step code alone does not tell
                // the two paths apart.
                dataResult.Step = 33;
            }
            else
            {
                dataResult.Result = 0;
                dataResult.isError = true;
                dataResult.Step = 44;
            }
            return true;
        }

        /// <summary>
        /// Функция проверки и вывода результата в зависимости от флагов
        /// </summary>
        /// <param name="e">Единица младшего разряда.</param>
        /// <param name="dataResult">Результат обработки данных.</param>
        /// <returns>Всегда true.</returns>
        private static bool CalculateResult(int e, ref DataResult dataResult)
        {
            int eps3, eps16, eps36;
            if (dataResult.Weight_e <= 504)
            {
                eps3 = 6;
                eps16 = 12;
                eps36 = 36;
            }
            else if (dataResult.Weight_e <= 2504)
            {
                eps3 = 8;
                eps16 = 16;
                eps36 = 48;
            }
            else
            {
                eps3 = 12;
                eps16 = 24;
                eps36 = 72;
            }
            // -1 stays only if no branch sets a step, which cannot happen since every path returns
            // with a step set.
            dataResult.Step = -1;


            if (dataResult.Delta_e <= eps3)
            {
                if (dataResult.Statistic_Filter == dataResult.AVG_Filter)
                {
                    dataResult.Result = dataResult.AVG_Filter;
                    dataResult.Step = 1;
                    return true;
                }
                else if (Math.Abs(dataResult.Statistic_Filter - dataResult.AVG_Filter) == e)
                {
                    dataResult.Result = dataResult.AVG_Filter;
                    dataResult.Step = 2;
                    return true;
                }
                else if (Math.Abs(dataResult.Statistic_Filter - dataResult.AVG_Filter) == e * 2)
                {
                    dataResult.Result = (dataResult.AVG_Filter + dataResult.Statistic_Filter) / 2;
                    dataResult.Step = 3;
                    return true;
                }
                else
                {
                    dataResult.isError = true;
                    dataResult.Step = 4;
                    return true;
                }
            }
            else if (dataResult.Delta_e <= eps16)
            {
                if (dataResult.Statistic_Filter == dataResult.AVG_Filter)
                {
                    dataResult.Result = dataResult.AVG_Filter;
                    dataResult.Step = 11;
                    return true;
                }
                else if (Math.Abs(dataResult.Statistic_Filter - dataResult.AVG_Filter) == e)
                {
                    if (dataResult.Statistic_Filter == dataResult.Statistic_AVG)
                    {
                        dataResult.Result = dataResult.Statistic_Filter;
                    }
                    else
                    {
                        dataResult.Result = dataResult.AVG_Filter;
                    }
                    dataResult.Step = 12;
                    return true;
                }
                else if (Math.Abs(dataResult.Statistic_Filter - dataResult.AVG_Filter) == e * 2)
                {
                    // Takes the midpoint only when the plain mean lies strictly between the two
                    // filters. Otherwise this tier keeps AVG_Filter, while the next tier keeps
                    // Statistic_Filter.
                    if ((dataResult.Statistic_Filter < dataResult.AVG & dataResult.AVG < dataResult.AVG_Filter) || (dataResult.Statistic_Filter > dataResult.AVG & dataResult.AVG > dataResult.AVG_Filter))
                    {
                        dataResult.Result = (dataResult.AVG_Filter + dataResult.Statistic_Filter) / 2;
                    }
                    else
                    {
                        dataResult.Result = dataResult.AVG_Filter;
                    }
                    dataResult.Step = 13;
                    return true;
                }
                else if (Math.Abs(dataResult.Statistic_Filter - dataResult.AVG_Filter) <= e * 4)
                {
                    dataResult.Result = dataResult.AVG_Filter;
                    dataResult.Step = 14;
                    return true;
                }
                else

                {
                    dataResult.isError = true;
                    dataResult.Step = 15;
                    return true;
                }
            }
            else if (dataResult.Delta_e <= eps36)
            {
                if (dataResult.Statistic_Filter == dataResult.AVG_Filter)
                {
                    dataResult.Result = dataResult.AVG_Filter;
                    dataResult.Step = 21;
                    return true;
                }
                else if (Math.Abs(dataResult.Statistic_Filter - dataResult.AVG_Filter) == e)
                {
                    if (dataResult.Statistic_Filter == dataResult.Statistic_AVG)
                    {
                        dataResult.Result = dataResult.Statistic_Filter;
                    }
                    else
                    {
                        dataResult.Result = dataResult.AVG_Filter;
                    }
                    dataResult.Step = 22;
                    return true;
                }
                else if (Math.Abs(dataResult.Statistic_Filter - dataResult.AVG_Filter) == e * 2)
                {
                    if ((dataResult.Statistic_Filter < dataResult.AVG & dataResult.AVG < dataResult.AVG_Filter) || (dataResult.Statistic_Filter > dataResult.AVG & dataResult.AVG > dataResult.AVG_Filter))
                    {
                        dataResult.Result = (dataResult.AVG_Filter + dataResult.Statistic_Filter) / 2;
                    }
                    else
                    {
                        dataResult.Result = dataResult.Statistic_Filter;
                    }
                    dataResult.Step = 23;
                    return true;
                }
                else if (Math.Abs(dataResult.Statistic_Filter - dataResult.AVG_Filter) <= e * 6)
                {
                    if (Math.Abs(dataResult.Statistic_Filter - dataResult.Statistic_AVG) <= e)
                    {
                        // Picks whichever histogram value lies nearer to AVG_Filter.
                        dataResult.Result = dataResult.Statistic_Filter > dataResult.AVG_Filter ? Math.Min(dataResult.Statistic_Filter, dataResult.Statistic_AVG) : Math.Max(dataResult.Statistic_Filter, dataResult.Statistic_AVG);
                        dataResult.Step = 27;
                    }
                    else
                    {
                        // Moves exactly one division from AVG_Filter toward the histogram result.
                        dataResult.Result = dataResult.Statistic_Filter > dataResult.AVG_Filter ? dataResult.AVG_Filter + e : dataResult.AVG_Filter - e;
                        dataResult.Step = 24;
                    }
                    return true;
                }
                else
                {
                    if (Math.Abs(dataResult.Statistic_Filter - dataResult.Statistic_AVG) <= e)
                    {
                        dataResult.Result = dataResult.Statistic_Filter > dataResult.AVG_Filter ? Math.Min(dataResult.Statistic_Filter, dataResult.Statistic_AVG) : Math.Max(dataResult.Statistic_Filter, dataResult.Statistic_AVG);
                        dataResult.Step = 28;
                        return true;
                    }
                    dataResult.isError = true;
                    dataResult.Step = 25;
                    return true;
                }
            }
            else
            {
                // Spread above eps36: only near-agreement or a two-division gap is accepted
                // outright. Otherwise the histogram values must agree within one division.
                if (Math.Abs(dataResult.Statistic_Filter - dataResult.AVG_Filter) <= e)
                {
                    dataResult.Result = dataResult.AVG_Filter;
                    dataResult.Step = 32;
                    return true;
                }
                else
                {
                    if (Math.Abs(dataResult.Statistic_Filter - dataResult.AVG_Filter) == e * 2)
                    {
                        dataResult.Result = (dataResult.AVG_Filter + dataResult.Statistic_Filter) / 2;
                        dataResult.Step = 33;
                        return true;
                    }
                    else
                    {
                        if (Math.Abs(dataResult.Statistic_Filter - dataResult.Statistic_AVG) <= e)
                        {
                            dataResult.Result = dataResult.Statistic_Filter;
                            dataResult.Step = 34;
                            return true;
                        }
                        else
                        {
                            dataResult.isError = true;
                            dataResult.Step = 31;
                            return true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Используется для фильтрации входных данных, полученных от датчика (например, весоизмерительного устройства), с целью выделения и анализа основной частоты или паттернов сигнала.
        ///Функция возвращает массив целых чисел, который представляет коэффициенты фильтра, адаптированного под конкретные характеристики входных данных.
        ///Фильтр обрабатывается в три шага, каждый из которых уточняет точность определения основной частоты или паттерна в данных.
        /// </summary>
        /// <param name="inData">Входной массив данных, полученный от датчика.</param>
        /// <param name="cfc">Выходной параметр, содержащий коэффициенты фильтра, разделенные запятыми, для каждого шага фильтрации.</param>
        /// <returns>Массив целых чисел, представляющий коэффициенты фильтра, адаптированные к характеристикам входных данных.</returns>
        public static int[] CalculateFilter(List<double> inData, out string cfc)
        {


            // Runs three passes on the mirrored data. Each pass finds a dominant period in a
            // different, progressively lower range, and the box filter for that period is folded
            // into the kernel. Each later pass looks at data already smoothed by the previous
            // kernel.
            List<double> BuffData = ExpandData(inData);
            List<int> data = new List<int>();

            GetFFTFilter(BuffData.ToArray(), 1, ref data, out int fStep_1);

            List<double> BuffData_1 = AddFilter(BuffData, data.ToArray());
            GetFFTFilter(BuffData_1.ToArray(), 2, ref data, out int fStep_2);

            List<double> BuffData_2 = AddFilter(BuffData_1, data.ToArray());
            GetFFTFilter(BuffData_2.ToArray(), 3, ref data, out int fStep_3);

            cfc = string.Format("{0},{1},{2}", fStep_1, fStep_2, fStep_3);
            return data.ToArray();
        }

        /// <summary>
        /// По сглаженным модулям центрального окна данных находит индекс максимума в диапазоне, зависящем от шага,
        /// вычисляет из него ширину скользящего окна F1 и свертывает окно из F1 единиц с текущими коэффициентами фильтра.
        /// </summary>
        /// <param name="inData">Входные данные.</param>
        /// <param name="Step">Номер шага (1, 2 или 3), задающий диапазон поиска.</param>
        /// <param name="filter">Коэффициенты фильтра, дополняемые на этом шаге.</param>
        /// <param name="F1">Ширина найденного скользящего окна.</param>
        /// <returns>Всегда true.</returns>
        private static bool GetFFTFilter(double[] inData, int Step, ref List<int> filter, out int F1)
        {

            // Window size is the largest power of two from 128 to 1024 that the input strictly
            // exceeds, else 128. Mirrored input is three times the raw length.
            int fftWindowSize = 128;
            if (inData.Length > 256)
            {
                fftWindowSize = 256;
            }
            if (inData.Length > 512)
            {
                fftWindowSize = 512;
            }
            if (inData.Length > 1024)
            {
                fftWindowSize = 1024;
            }
            // Шаг 1: Создание окна FFT
            double[] fftWindow = new double[fftWindowSize];
            // The window is centred on the data. Positions past the end are zero-filled.
            int start = Math.Max(0, inData.Length / 2 - fftWindowSize / 2);
            for (int i = 0; i < fftWindowSize; i++)
            {
                int index = start + i;
                fftWindow[i] = index < inData.Length ? Math.Abs(inData[index]) : 0;
            }

            double[] smoothFftWindow = new double[fftWindowSize];
            for (int i = 0; i < fftWindow.Length; i++)
            {
                int count = 0;
                double sum = 0;
                for (int j = -2; j <= 2; j++)
                {
                    int idx = i - j;
                    if (idx >= 0 && idx < fftWindow.Length)
                    {
                        count++;
                        sum += fftWindow[idx];
                    }
                }
                // Five-point moving average; at the edges count drops to 3 or 4, never 0.
                smoothFftWindow[i] = sum / count;
            }

            //// Шаг 2-4: Определение основной частоты и паттерна
            int minRange;
            int maxRange;

            switch (Step)
            {
                case 2:
                    {
                        // Search bands as fractions of the window, e.g. for 512: pass 1 covers
                        // indices 51–127, pass 2 covers 25–45, pass 3 covers 17–24.
                        minRange = (int)(fftWindowSize / 20.0);
                        maxRange = (int)(fftWindowSize / 11.0);
                        break;
                    }
                case 3:
                    {
                        minRange = (int)(fftWindowSize / 30.0);
                        maxRange = (int)(fftWindowSize / 20.0);
                        break;
                    }
                case 1:
                default:
                    {
                        minRange = (int)(fftWindowSize / 10.0);
                        maxRange = (int)(fftWindowSize / 4.0);
                        break;
                    }
            }

            double maxAmplitude = 0.0;
            // Stays 30 only if no value in the band is positive, for example on all-zero input,
            // giving F1 = size/30.
            int mainFrequencyIndex = 30; // По умолчанию, индекс 30
            for (int i = minRange; i < maxRange; i++)
            {
                if (maxAmplitude < smoothFftWindow[i])
                {
                    maxAmplitude = smoothFftWindow[i];
                    mainFrequencyIndex = i;
                }
            }
            
            // Window width, e.g. 512/40 gives 12.8, rounded to 13.
            F1 = (int)Math.Round(fftWindowSize / (double)mainFrequencyIndex);

            int[] pattern = new int[F1];
            for (int i = 0; i < pattern.Length; i++)
            {
                pattern[i] = 1;
            }



            // Integer convolution: the kernel grows by F1-1 taps per pass, and the tap sum
            // multiplies by F1.
            if (filter.Count > 0)
            {
                int[] fotraf = filter.ToArray();
                int[] tempRes = new int[pattern.Length + fotraf.Length - 1];
                for (int j = 0; j < tempRes.Length; j++) { tempRes[j] = 0; }
                for (int i = 0; i < pattern.Length; i++)
                {
                    for (int j = 0; j < fotraf.Length; j++)
                    {
                        tempRes[i + j] += pattern[i] * fotraf[j];
                    }
                }
                filter.Clear();
                filter.AddRange(tempRes);
            }
            else
            {
                filter.AddRange(pattern);
            }
            return true;
        }

        /// <summary>
        /// Осуществляет конверсию данных с обработкой сигнала. Входной список данных сначала фильтруется с использованием указанных коэффициентов,
        /// затем от отфильтрованных данных отделяется часть, указанная начиная с текущего количества данных в inData.
        /// Из этой части вычисляется и возвращается дельта (разница между максимальным и минимальным значениями).
        /// </summary>
        /// <param name="inData">Входной список данных для обработки.</param>
        /// <param name="filtredData">Выходной параметр, содержащий отфильтрованные данные.</param>
        /// <param name="koeff">Массив коэффициентов для фильтрации данных.</param>
        /// <returns>Дельта, рассчитанная для извлеченной части отфильтрованных данных.</returns>
        private static double ConvertDataWithDelta(List<double> inData, out List<double> filtredData, int[] koeff)
        {
            // With the data mirrored on both sides, the filter's startup transient falls in the
            // first copy. The middle copy is read back from index Count for Count-1 samples, so
            // the last sample is never included.
            List<double> buffer = AddFilter(ExpandData(inData), koeff);
            filtredData = new List<double>();
            for (int n = inData.Count; n < inData.Count * 2 - 1; n++)
            {
                filtredData.Add(buffer[n]);
            }
            return GetDelta(filtredData);
        }

        /// <summary>
        /// Вычисляет среднее значение данных в указанном списке.
        /// </summary>
        /// <param name="data">Список данных для вычисления среднего значения.</param>
        /// <returns>Среднее значение элементов в указанном списке.</returns>
        public static double AvgFilter(List<double> data)
        {
            double result = 0;
            foreach (double d in data)
            {
                result += d;
            }
            // Empty input gives 0/0, which is NaN.
            return (result / data.Count);
        }

        /// <summary>
        /// Расширяет список данных путем добавления, перед исходными данными, сначала их же в обратном направлении, 
        /// а затем добавляет исходные данные в том же порядке, в котором они были получены. Таким образом, 
        /// итоговый список содержит в начале исходные данные в обратном порядке, затем исходные данные в том же порядке, 
        /// повторяя исходную последовательность трижды.
        /// </summary>
        /// <param name="data">Список данных для расширения.</param>
        /// <returns>Расширенный список данных, включающий данные в исходной и обратной последовательности.</returns>
        private static List<double> ExpandData(List<double> data)
        {
            List<double> result = new List<double>();
            for (int n = data.Count - 1; n >= 0; n--)
            {
                result.Add(data[n]);
            }
            for (int n = 0; n < data.Count; n++)
            {
                result.Add(data[n]);
            }
            for (int n = data.Count - 1; n >= 0; n--)
            {
                result.Add(data[n]);
            }


            return result;
        }

        /// <summary>
        /// Применяет фильтр к входным данным, используя сверточный алгоритм с заданными коэффициентами. Результатом является список данных, прошедших через фильтр. 
        /// </summary>
        /// <param name="data">Входной список данных для фильтрации.</param>
        /// <param name="keff">Массив коэффициентов фильтра.</param>
        /// <returns>Список данных после применения фильтра.</returns>
        private static List<double> AddFilter(List<double> data, int[] keff)
        {
            List<double> result = new List<double>();
            double buffer;
            int K = 0;
            for (int n = 0; n < keff.Length; n++)
            {
                K += keff[n];
            }
            for (int n = 0; n < data.Count; n++)
            {
                buffer = 0;
                for (int i = 0; i < keff.Length; i++)
                {
                    int j = n - i;
                    buffer += j >= 0 ? data[j] * keff[i] : 0;
                }
                result.Add(buffer / K);
            }
            return result;
        }

        /// <summary>
        /// Вычисляет разницу между максимальным и минимальным значениями в переданном списке данных.
        /// </summary>
        /// <param name="data">Список данных для вычисления дельты.</param>
        /// <returns>Дельта, то есть разница между максимальным и минимальным значениями в списке.</returns>
        private static double GetDelta(List<double> data)
        {
            // Throws on an empty list.
            double min = data[0];
            double max = data[0];
            foreach (double item in data)
            {
                if (item > max) { max = item; }
                if (item < min) { min = item; }
            }

            return max - min;
        }

        /// <summary>
        /// Вычисляет взвешенное среднее значение с учетом коэффициента коррекции (correct) и масштабирования, определяемого NPV. 
        /// Затем корректирует результат в зависимости от NPV и округляет его до целого числа, кратного NPV / 3000.
        /// </summary>
        /// <param name="data">Список данных для вычисления.</param>
        /// <param name="NPV">Предел измерения, используется для масштабирования результата.</param>
        /// <param name="correct">Коэффициент коррекции для корректировки значений данных.</param>
        /// <returns>Скорректированное среднее значение данных, кратное NPV / 3000.</returns>
        private static int AvgFilter3000(List<double> data, int NPV, double correct)
        {
            if (data == null || data.Count <= 0) { return -1; }
            double buffer = 0;
            foreach (double item in data)
            {
                double item_1 = item * (1 + correct);

                buffer += item_1;
            }
            buffer /= data.Count;
            // Adds half of one NPV/3000 division so the truncation below rounds to the nearest
            // division, e.g. NPV 15000 adds 2.5 then floors to a multiple of 5. Negative averages
            // truncate toward zero.
            double plus = buffer + NPV / 6000.0;
            int scale = NPV / 3000;
            return ((int)plus / scale) * scale;
        }

        /// <summary>
        /// Выполняет статистическую фильтрацию данных для специфических значений NPV. В ходе фильтрации вычисляет наиболее частотное значение данных,
        /// а также определяет возможное переполнение и ширину диапазона значений. Этот метод также предусматривает тонкую настройку результата в случае необходимости.
        /// </summary>
        /// <param name="data">Список данных для фильтрации.</param>
        /// <param name="NPV">Определяет предельное значение измерений.</param>
        /// <param name="isFine">Флаг, указывающий, следует ли использовать точную фильтрацию.</param>
        /// <param name="Width">Выходной параметр, содержащий ширину диапазона значений.</param>
        /// <param name="isOvf">Выходной параметр, указывающий, произошло ли переполнение.</param>
        /// <returns>Отфильтрованное значение, которое может быть скорректировано и округлено.</returns>
        private static int StatisticFilter3000(List<double> data, int NPV, bool isFine, out int Width, out bool isOvf)
        {
            int[] Sheduler = new int[4000];
            int Overflow = 0;
            for (int i = 0; i < Sheduler.Length; i++)
            {
                Sheduler[i] = 0;
            }
            foreach (double item in data)
            {
                // Bins in 3000-division units with half-up rounding. Negatives are clamped into
                // bin 0 rather than counted.
                int i = (int)((item * 3000) / NPV + 0.5);
                if (i < 0) { i = 0; }
                if (i >= Sheduler.Length)
                {
                    Overflow++;
                }
                else { Sheduler[i] += 1; }
            }
            int indexMAX = 0;
            int MAX = 0;
            for (int i = 0; i < Sheduler.Length; i++)
            {
                if (Sheduler[i] > MAX)
                {
                    MAX = Sheduler[i];
                    indexMAX = i;
                }
            }
            // Overflow count is compared against the bin index, not the peak count. Overflow is
            // reported only when more samples overflow than the mode's index.
            if (Overflow > indexMAX)
            {
                isOvf = true; Width = data.Count; return 0;
            }
            else
            {
                //Все кроме -3,3;
                if (true)
                {
                    //Считаем ширину
                    Width = 0;
                    if (isFine)
                    {
                        int Startwidth = 0;
                        int Stopwidth = 0;
                        for (int i = 0; i < Sheduler.Length; i++)
                        {
                            {
                                // Counts bins above half the peak. Bin 0 can never start the range
                                // because 0 is the "unset" marker.
                                if (Sheduler[i] > MAX / 2)
                                {
                                    if (Startwidth == 0)
                                    {
                                        Startwidth = i;
                                        Stopwidth = i;
                                    }
                                    else
                                    {
                                        Stopwidth = i;
                                    }
                                }

                            }
                        }
                        Width = Stopwidth - Startwidth + 1;

                        int iMax = Math.Min(indexMAX + 20, Sheduler.Length);
                        // Refines the mode to the centre of the above-half region within ±20 bins.
                        // When the centre falls between two bins, the tie goes to the higher bin.
                        if (indexMAX > 20)
                        {
                            int indexS = 0, indexE = 0;
                            for (int i = indexMAX - 20; i < iMax; i++)
                            {
                                if (indexS == 0 && Sheduler[i] > MAX / 2)
                                {
                                    indexS = i;
                                }
                                if (Sheduler[i] > MAX / 2)
                                {
                                    indexE = i;
                                }
                            }
                            indexMAX = (indexE + indexS) / 2 + (indexE + indexS) % 2 * (Sheduler[indexE] > Sheduler[indexS] ? 1 : 0);
                        }
                    }
                }

                isOvf = false;
                // Bins were rounded half-up, so bin i stands for i divisions, e.g. bin 3000 at
                // NPV 15000 gives 15000.
                return indexMAX * NPV / 3000;
            }

        }

        /// <summary>
        /// Выполняет статистическую фильтрацию данных для NPV, кратного 15000. Функция применяет к данным сложную фильтрацию, включающую сглаживание и анализ ширины распределения, для вычисления наиболее достоверного значения.
        /// </summary>
        /// <param name="data">Список данных для фильтрации.</param>
        /// <param name="NPV">Включает информацию о предельном значении и точности измерений.</param>
        /// <param name="zero">Значение нуля, вычитаемое из данных.</param>
        /// <returns>Отфильтрованное и скорректированное значение на основе статистических данных.</returns>
        public static double StatisticFilter15000(List<double> data, int NPV, double zero)
        {
            // Bins are sized 3009 regardless of NPV. The elevator factor sets the resolution at
            // 12000 or 15000 steps per NPV.
            int[] Sheduler = new int[3009]; //Всегда Max для 15
            int elevator;
            switch (NPV)
            {
                case 60000:
                case 6000:
                    elevator = 12000;
                    break;
                default:
                    elevator = 15000;
                    break;
            }

            int Overflow = 0;
            for (int i = 0; i < Sheduler.Length; i++)
            {
                Sheduler[i] = 0;
            }

            foreach (double item in data)
            {
                // Offset by NPV/100, using integer division, so readings slightly below zero still
                // land in a bin, e.g. NPV 15000 adds 150.
                int i = (int)((item + NPV / 100 - zero) * elevator / NPV);

                if (i < 0 || i >= Sheduler.Length)
                {
                    Overflow++;
                }
                else { Sheduler[i] += 1; }
            }
            // Seven-tap smoothing with weights that sum to 25. Bins within 10 of either edge stay
            // 0 and can never be the mode.
            int[] a = new int[7] { 1, 3, 5, 7, 5, 3, 1 };
            int[] _Sheduler = new int[Sheduler.Length];
            for (int i = 0; i < Sheduler.Length; i++)
            {

                _Sheduler[i] = 0;
                if (i > 10 && i < Sheduler.Length - 10)
                {
                    for (int j = 0; j < a.Length; j++)
                    {
                        _Sheduler[i] += Sheduler[i + j - 3] * a[j];
                    }
                    _Sheduler[i] /= 25;
                }
            }
            Sheduler = _Sheduler;
            int indexMAX = 0;
            int MAX = 0;
            for (int i = 0; i < Sheduler.Length; i++)
            {
                if (Sheduler[i] > MAX)
                {
                    MAX = Sheduler[i];
                    indexMAX = i;
                }
            }
            int iMax = Math.Min(indexMAX + 20, Sheduler.Length);
            if (indexMAX > 20)
            {
                int indexS = 0, indexE = 0;
                for (int i = indexMAX - 20; i < iMax; i++)
                {
                    if (indexS == 0 && Sheduler[i] > MAX / 2)
                    {
                        indexS = i;
                    }
                    if (Sheduler[i] > MAX / 2)
                    {
                        indexE = i;
                    }
                }
                indexMAX = (indexE + indexS) / 2 + (indexE + indexS) % 2 * (Sheduler[indexE] > Sheduler[indexS] ? 1 : 0);
            }

            // Undoes the offset and the scaling; the result is unrounded.
            return ((double)indexMAX) * NPV / elevator - NPV / 100;
        }

        /// <summary>
        /// Выполняет общую статистическую фильтрацию целочисленных данных с шагом e.
        /// Фильтрация включает в себя нахождение максимального значения в распределении и определение возможного переполнения данных.
        /// </summary>
        /// <param name="data">Список целочисленных данных для фильтрации.</param>
        /// <param name="e">Еденица младшего разряда.</param>
        /// <param name="isFullStat">Флаг, разрешающий вернуть результат без проверки доли самого частого значения.</param>
        /// <param name="isOvf">Флаг, указывающий, произошло ли переполнение. Возвращается как выходной параметр.</param>
        /// <returns>Отфильтрованное целочисленное значение на основе статистических данных.</returns>
        private static int StatisticFilter(List<int> data, int e, bool isFullStat, out bool isOvf)
        {
            int[] Sheduler = new int[4000];
            int Overflow = 0;
            int UnderFlow = 0;
            for (int i = 0; i < Sheduler.Length; i++)
            {
                Sheduler[i] = 0;
            }
            foreach (int item in data)
            {
                // Integer division truncates toward zero, so small negatives fall into bin 0. e
                // must be nonzero.
                int i = (item / e);
                if (i >= 0 && i < Sheduler.Length)
                {
                    Sheduler[i] += 1;
                }
                else if (i > 0) { Overflow++; }
                else { UnderFlow++; }
            }
            int indexMAX = 0;
            int MAX = 0;
            for (int i = 0; i < Sheduler.Length; i++)
            {
                if (Sheduler[i] > MAX)
                {
                    MAX = Sheduler[i];
                    indexMAX = i;
                }
            }
            // Same rule as StatisticFilter3000: overflow wins only when more samples overflow than
            // the mode's index.
            if (Overflow > indexMAX)
            {
                isOvf = true; return 0;
            }
            else
            {
                if (UnderFlow > indexMAX)
                {
                    isOvf = false; return 0;
                }
                else
                {
                    isOvf = false;
                    // Needs a strict two-thirds majority of all inputs, e.g. more than 20 of 30,
                    // unless isFullStat. Otherwise it returns 0.
                    if (MAX > data.Count * 2 / 3 | isFullStat)
                    {
                        return indexMAX * e;
                    }
                    else { return 0; }
                }
            }

        }

    }

    /// <summary>
    /// Класс Description: Представляет результат обработки данных с детальной информацией о статистике фильтрации, ошибках, и другие метрики, включая коэффициенты фильтрации и отклонение.
    /// </summary>
    internal class DataResult
    {
        /// <summary>
        /// Результат статистической фильтрации (после применения фильтра).
        /// </summary>
        public int Statistic_Filter;
        
        /// <summary>
        /// Ширина диапазона отфильтрованных данных.
        /// </summary>
        public int Statistic_Filter_width;
        
        /// <summary>
        /// Результат статистической фильтрации для среднего значения.
        /// </summary>
        public int Statistic_AVG;
        
        /// <summary>
        /// Результат статистической фильтрации с активированным средним значением.
        /// </summary>
        public int AVG_Filter;
        
        /// <summary>
        /// Скорректированное среднее значение данных.
        /// </summary>
        public double AVG;
        
        /// <summary>
        /// Максимальное изменение между минимальными и максимальными значениями данных.
        /// </summary>
        public double Delta;
        
        /// <summary>
        /// Отклонение дельты, считанное в единицах младшего разряда(e).
        /// </summary>
        public double Delta_e;
        
        /// <summary>
        /// Результат, выраженный в единицах веса, относительно единицы младшего разряда(e).
        /// </summary>
        public double Weight_e;
        
        /// <summary>
        /// Итоговый результат обработки данных.
        /// </summary>
        public int Result;
        
        /// <summary>
        /// Средняя сумма данных.
        /// </summary>
        public double AverageSumm;
        
        /// <summary>
        /// Флаг, указывающий, произошла ли ошибка в процессе обработки данных.
        /// </summary>
        public bool isError;
        
        /// <summary>
        /// Флаг, указывающий, произошло ли переполнение.
        /// </summary>
        public bool isOverflow;
        
        /// <summary>
        /// Индекс или код шага, на котором завершилась обработка.
        /// </summary>
        public int Step;

        /// <summary>
        /// Используемый для расчета официальной частоты фильтр.
        /// </summary>
        public string filtrCFC = "";
    }
}
