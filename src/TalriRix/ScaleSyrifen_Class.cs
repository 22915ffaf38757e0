/*
 * Connects to a weighing scale on a serial port and reports its readings through events, using a
 * polling loop that runs in the background. The constructor and SetupProduct fill mParam, and
 * StartAsync then starts one of two loops. The Prot100 loop reads device information once and then
 * polls a ScalesSyrifenLocal device. The Prot3 loop reads raw frames straight from the port.
 * StopAsync cancels the running loop and waits up to five seconds for it to end. The loops read
 * gates, fixed weight and Pmin from mParam on every reading, so product changes apply while a loop
 * runs.
 */
using System.IO.Ports;
using Common;
using static TalriRix.WLineCommon;

namespace TalriRix
{
  public class ScaleSyrifen_Class
  {
    /// <summary>
    /// Shared working parameters. Both loops read this field rather than their _param argument.
    /// </summary>
    private MainParameters_Plk mParam;
    /// <summary>
    /// Reset by StartAsync. The Prot3 loop stops when this is set, and it sets the flag itself when
    /// it finds the port closed.
    /// </summary>
    private volatile bool isGlobalStop;
    private bool flagSetZero;

    /// <summary>
    /// Both fields are non-null only between StartAsync and the end of StopAsync.
    /// </summary>
    private CancellationTokenSource _cts;
    private Task _scaleTask;

    public event ScaleStatusEvent onScaleStatus;
    public event ScaleStatusEvent onScaleResult;
    public event ScaleErrorEvent onScaleError;
    public event ScaleInfoEvent onScaleInfo;

    /// <summary>
    /// The Prot3 loop sets this to true on entry and to false when opening fails or an exception
    /// ends the loop.
    /// </summary>
    public volatile bool isWorkEnable = true; // Флаг наличия соединения с портом весов

    public delegate void ScaleErrorEvent(string sError, bool isHalted, bool isPlkEnable);
    public delegate void ScaleInfoEvent(ScalePlkInfo _scaleInfo);
    public delegate void ScaleStatusEvent(ScaleData _scaleData);

    /// <summary>
    /// An empty InitDirectory falls back to the process's current directory. Pmin is the weight
    /// threshold that both loops use.
    /// </summary>
    public ScaleSyrifen_Class(Common.MainParameters _param)
    {
      mParam = new MainParameters_Plk();

      mParam.InitDirectory = _param.InitDirectory == "" ?
          Directory.GetCurrentDirectory() : _param.InitDirectory;

      mParam.Pmin = _param.mScaleParam.PMin;
    }
    
    /// <summary>
    /// A null product sets all three values to 0. Each check in the loops needs a value above 0, so
    /// zero turns that check off.
    /// </summary>
    public void SetupProduct(Common.ProductionClass _prod)
    {
      if (_prod != null)
      {
        mParam.MinGate = _prod.WinMin;
        mParam.MaxGate = _prod.WinMax;
        mParam.FixWeight = _prod.FixWeight;
      }
      else
      {
        mParam.MinGate = 0;
        mParam.MaxGate = 0;
        mParam.FixWeight = 0;
      }
    }

    /// <summary>
    /// Throws only while a previous loop is still running; a finished task is replaced. Nothing is
    /// awaited here, so the returned task is already complete.
    /// </summary>
    public async Task StartAsync(string _port, int _protokol)
    {
      if (_scaleTask != null && !_scaleTask.IsCompleted)
          throw new InvalidOperationException("Предыдущий процесс ещё не остановлен");

      _cts = new CancellationTokenSource();
      isGlobalStop = false;

      // The loop blocks on the port, so it runs on a pool thread and StartAsync returns at once;
      // protocol 0 selects Prot100, every other value selects Prot3.
      CancellationToken token = _cts.Token;
      // Task.Run with an async lambda unwraps the inner task, so _scaleTask completes when the
      // loop ends, not at its first await.
      _scaleTask = Task.Run(() =>
          _protokol == 0
              ? SyrifenScaleProcessProt100(mParam, _port, token)
              : SyrifenScaleProcessProt3(mParam, _port, token));
    }

    /// <summary>
    /// The finally block always clears the fields, even after a timeout, so StartAsync can be
    /// called again while the old loop may still be ending.
    /// </summary>
    public async Task StopAsync()
    {
      if (_scaleTask == null)
          return;

      _cts?.Cancel();

      try
      {
        await Task.WhenAny(_scaleTask, Task.Delay(5000));
        if (!_scaleTask.IsCompleted)
            throw new TimeoutException("SyrifenScaleProcess не остановился вовремя");
      }
      finally
      {
        _cts?.Dispose();
        _cts = null;
        _scaleTask = null;
      }
    }

    /// <summary>
    /// Startup runs in a fixed order with a 100 ms pause between steps: open, system info, scale
    /// info, base parameters. Any failed step reports a halting error and returns. The loop that
    /// follows ends only when cancelled or after repeated read errors.
    /// </summary>
    public async Task SyrifenScaleProcessProt100(MainParameters_Plk _param, string _port, CancellationToken token)
    {
      bool LastStatusStable = true;

      int c = 0;
      bool WeightFixedFlag = false;

      try
      {
        using (ScalesSyrifenLocal mScale = new ScalesSyrifenLocal(_port, 115200))
        {
          c = mScale.OpenConnection();
          if (c != 0)
          {
            onScaleError?.Invoke("ReadScaleSystemInfo (0)", true, false);
            return;
          }

          await Task.Delay(100, token);
          c = mScale.ReadScaleSystemInfo();
          if (c != 0) 
          { 
            onScaleError?.Invoke("ReadScaleSystemInfo (1)", true, false); 
            return; 
          }

          await Task.Delay(100, token);
          c = mScale.ReadScaleInfo();
          if (c != 0) 
          { 
            onScaleError?.Invoke("ReadScaleSystemInfo (3)", true, false); 
            return;
          }

          await Task.Delay(100, token);
          c = mScale.ReadBaseParameters();
          // A failure here is tolerated when P100Version is 2 or lower.
          if (c != 0 && (mScale.mConnection.P100Version > 2)) // Для P400 всегда будет 108 - нет таких команд
          { 
            onScaleError?.Invoke("ReadScaleSystemInfo (2)", true, false); 
            return; 
          }

          await Task.Delay(100, token);
          ScalePlkInfo mScalePlkInfo = new ScalePlkInfo();
          mScalePlkInfo.CalCode = mScale.ScaleMain_Par.CalibrationCode;
          // Splitting on space and '=' keeps the second token, so "e=2" gives "2". A string with
          // fewer than two tokens gives an empty value.
          string[] arr = mScale.Metrologic_Par.M_e.Split(new[] { ' ', '=' });
          mScalePlkInfo.e = arr != null && arr.Length > 1 ? arr[1] : "";
          arr = mScale.Metrologic_Par.M_Max.Split(new[] { ' ', '=' });
          mScalePlkInfo.NPV_Str = arr != null && arr.Length > 1 ? arr[1] : "";
          mScalePlkInfo.Dlc_SN = mScale.ScaleMain_Par.SerialNumber;
          mScalePlkInfo.Dlc_PO = mScale.ScaleMain_Par.ScaleType;
          mScalePlkInfo.isPlkDisable = true;

          onScaleInfo?.Invoke(mScalePlkInfo);

          int ErrorCount = 0;

          // Polls every 50 ms. Cancellation surfaces as an exception from Task.Delay, which the
          // generic catch below handles.
          while (true)
          {
            await Task.Delay(50, token);

            // Обработка переменных весов
            if (flagSetZero)
            {
              // This is a blocking sleep, so it holds the pool thread for 100 ms before the flag
              // is cleared.
              mScale.WriteZero();
              System.Threading.Thread.Sleep(100);
              flagSetZero = false;
            }

            // Получение данных с общим обменом
            c = mScale.ReadSyrifen();
            if (c == 0) // --------------------------------------------------------------------------- ЭТО НОРМАЛЬНО
            {
              // A weight at or below Pmin re-arms registration, so the next stable weighing is
              // reported again.
              if (mScale.Weight_Par.Weight <= mParam.Pmin)
              {
                WeightFixedFlag = false;
              }

              // Обработка взвешивания
              if (!LastStatusStable && mScale.Weight_Par.Stable > 0 && mScale.Weight_Par.Weight > 50) // Вернули стабильность и НЕ пусто
              {
                // Это режим регистрации не отправляем данные повторно
                if (WeightFixedFlag == false)
                {
                  // Если в режиме регистрации то выдаем значение
                  ScaleData mScaleResult_Data = new();
                  // A result is sent only on the switch from unstable to stable with a weight over
                  // 50, and only once until WeightFixedFlag is re-armed. While the scale stays
                  // stable, the else branch keeps sending plain status updates.
                  mScaleResult_Data.Flag = 1;
                  // The raw weight is divided by 1000 only for display. With a reading of 1250,
                  // WeightCurrent is 1.25, Result is 1250 and Flt1 is 12500.
                  mScaleResult_Data.WeightCurrent = mScale.Weight_Par.Weight / 1000d;

                  mScaleResult_Data.Result = (double)mScale.Weight_Par.Weight;
                  mScaleResult_Data.Flt1 = mScaleResult_Data.Result * 10;

                  // Проверка на значения больше мах и меньше min
                  if (mParam.MinGate > 0 && (mScaleResult_Data.Result < mParam.MinGate))
                  {
                    // The gates are compared against the raw Result and the first match wins. With
                    // MinGate 1000 and Result 950, Flag becomes 4. The fixed weight replaces
                    // Result only when neither gate triggers, and Flag then stays 1.
                    mScaleResult_Data.Flag = 4; // " Значение ниже допустимого"
                  }
                  else if (mParam.MaxGate > 0 && (mScaleResult_Data.Result > mParam.MaxGate))
                  {
                    mScaleResult_Data.Flag = 5; // "Значение выше допустимого"
                  }
                  else if (mParam.FixWeight > 0)
                  {
                    mScaleResult_Data.Result = mParam.FixWeight; // Тут возникает неординарный момент
                    // Как правило, вес при контрольном взвешивании превышает какой-то эталонный
                    // соответствующий ассортименту. Даже неподвижные объекты показывают разницу 
                    // в несколько грамм за счет колебаний температуры и иных условий.
                    // Так что при фиксированном весе просто фиксируем установленное значение
                  }

                  onScaleResult?.Invoke(mScaleResult_Data);

                  WeightFixedFlag = true;
                }
              }
              else
              {
                // Если весов не стабильны то отправляем весы
                ScaleData mScaleStatus_Data = new();
                mScaleStatus_Data.Flag = 0;
                mScaleStatus_Data.WeightCurrent = mScale.Weight_Par.Weight / 1000d;
                mScaleStatus_Data.Result = 0;

                onScaleStatus?.Invoke(mScaleStatus_Data);
              }

              // A good read clears the run of consecutive errors.
              ErrorCount = 0;
            }
            else if (mScale.ErrorCode == 108)
            {
              ErrorCount = 0;

              ScaleData mScaleStatus_Data = new();
              // WeightCurrent is left at its default here. Error 108 also resets the error
              // counter.
              mScaleStatus_Data.Flag = (int)Flag_Listener.Err108;
              mScaleStatus_Data.Result = 0;
              onScaleStatus?.Invoke(mScaleStatus_Data);
            }
            else if ((mScale.ErrorCode == 109) || (mScale.ErrorCode == 124))
            {
              // Errors 109 and 124 report zero weight and leave ErrorCount unchanged, so they
              // neither count as failures nor reset the run.
              ScaleData mScaleStatus_Data = new();
              mScaleStatus_Data.Flag = 0;
              mScaleStatus_Data.WeightCurrent = 0;
              mScaleStatus_Data.Result = 0;
              onScaleStatus?.Invoke(mScaleStatus_Data);
            }
            else
            {
              // The check uses post-increment, so values 0 to 4 pass. The sixth consecutive
              // counted failure ends the loop.
              if (ErrorCount++ > 4)   // Убрал 110, так как они возникают при незначительных сбоях
              {
                onScaleError?.Invoke("SyrifenScaleProcessProt100 (8)", true, false);

                // Code 1 is reported but not written to the log.
                if (c != 1)
                  Common.Logging.LogFile(new Common.MainParameters(mParam.InitDirectory), "scale_errors.txt", string.Format("Ошибка dtcjd {0}", c), "SyrifenScaleProcessProt100");

                return;
              }
            }

            // This value is saved for the stability-transition check on the next pass, after every
            // read including failed ones.
            LastStatusStable = (mScale.Weight_Par.Stable > 0);
          }
        } // using 
      }
      catch (ThreadAbortException ex)
      {
        Logging.LogCatch(mParam, ex, "ScalewProcess");

        onScaleError?.Invoke(ex.Message, true, false);
        
      }
      catch (Exception ex)
      {
        // This also catches the OperationCanceledException raised by cancellation, so a normal
        // stop is reported through onScaleError as well.
        Logging.LogCatch(mParam, ex, "ScalewProcess");

        onScaleError?.Invoke(ex.Message, true, false);
      }
    }

    /// <summary>
    /// Listens passively at 4800 baud, 8N1, and sends no requests. Before looping it publishes an
    /// info record and a zero status.
    /// </summary>
    private async Task SyrifenScaleProcessProt3(MainParameters_Plk _param, string _port, CancellationToken token)
    {
      int step = 0;
      isWorkEnable = true;
      byte[] buffin = new byte[1000];

      using (var mPort = new SerialPort(_port, 4800, Parity.None, 8, StopBits.One))
      {
        try
        {
          mPort.Open();
          // The step value is added to the log entry by the generic catch, which shows whether
          // Open had already succeeded.
          step = 1;
          if (!mPort.IsOpen)
          {
            onScaleError?.Invoke($"Ошибка соединения \"{_port}\"", true, false);
            isWorkEnable = false;
            return;
          }

          ScalePlkInfo mScaleInfo = new ScalePlkInfo();
          mScaleInfo.isPlkDisable = true;

          onScaleInfo?.Invoke(mScaleInfo);

          ScaleData mData = new ScaleData();
          mData.Flag = 0;
          mData.WeightCurrent = 0;
          mData.Result = 0;
          onScaleStatus?.Invoke(mData);

          // The loop ends on isGlobalStop, on cancellation, or when the port is found closed.
          while (!isGlobalStop && !token.IsCancellationRequested)
          {
            await Task.Delay(50, token);

            if (mPort.IsOpen)
            {
              if (mPort.BytesToRead > 0)
              {
                // Reads whatever has arrived into a 1000-byte buffer and starts each pass at
                // offset 0.
                int reads = mPort.Read(buffin, 0, mPort.BytesToRead);
                if (reads > 0)
                {
                  // контроль на медленную передачу
                  if (reads < 10)
                  {
                    // A short read gets one 50 ms wait and one append. Only exactly 10 bytes count
                    // as a frame: 6 then 4 is accepted, while 6 then 5 makes 11 and yields Flag 6.
                    await Task.Delay(50, token);
                    if (mPort.BytesToRead > 0)
                      reads += mPort.Read(buffin, reads, mPort.BytesToRead);
                  }

                  ScaleData mScaleResult_Data = new();
                  if (reads == 10) // нормальные данные с весов
                  {
                    // A parsed weight at or below Pmin produces no event at all.
                    if (WLineCommon.GetWeightFromProt3(buffin, ref mScaleResult_Data) && (mScaleResult_Data.Result > mParam.Pmin))
                    {
                      // The gate and fixed-weight rules match those of the Prot100 loop.
                      mScaleResult_Data.Flt1 = mScaleResult_Data.Result * 10;

                      // Проверка на значения больше мах и меньше min
                      if (mParam.MinGate > 0 && (mScaleResult_Data.Result < mParam.MinGate))
                      {
                        mScaleResult_Data.Flag = 4; // " Значение ниже допустимого"
                      }
                      else if (mParam.MaxGate > 0 && (mScaleResult_Data.Result > mParam.MaxGate))
                      {
                        mScaleResult_Data.Flag = 5; // "Значение выше допустимого"
                      }
                      else if (mParam.FixWeight > 0)
                      {
                        mScaleResult_Data.Result = mParam.FixWeight; // Тут возникает неординарный момент
                                                                     // Как правило, вес при контрольном взвешивании превышает какой-то эталонный
                                                                     // соответствующий ассортименту. Даже неподвижные объекты показывают разницу 
                                                                     // в несколько грамм за счет колебаний температуры и иных условий.
                                                                     // Так что при фиксированном весе просто фиксируем установленное значение
                      }

                      onScaleResult?.Invoke(mScaleResult_Data);
                    }
                  }
                  else
                  {
                    // Any byte count other than 10 is reported as a result with Flag 6 and zero
                    // weight.
                    mScaleResult_Data.Flag = 6;
                    mScaleResult_Data.Result = 0;
                    onScaleResult?.Invoke(mScaleResult_Data);
                  }
                }
              } // mPort.BytesToRead > 0
            }
            else
            {
              isGlobalStop = true;
            }
          } // While 

        }
        catch(OperationCanceledException ex)
        {

          // Cancellation from StopAsync ends up here, so a requested stop is also reported as a
          // halting error.
          Logging.LogCatch(mParam, ex, "ScalewProcess");

          onScaleError?.Invoke(ex.Message, true, false);

          isWorkEnable = false;
          return;
        }
        catch (Exception ex)
        {
          Logging.LogCatch(mParam, ex, "ScalewProcess" + " + step = " + step.ToString());

          onScaleError?.Invoke(ex.Message, true, false);

          isWorkEnable = false;
          return; // При ошибке - выход из потока
        }
        finally
        {
          // Any exception from Close is swallowed. The closing event that follows fires on every
          // exit, so an error exit sends two error events.
          try
          {
            // Закрытие соединения
            mPort.Close();
          }
          catch
          {
          }

          onScaleError?.Invoke($"Порт весов закрыт", true, false);
        }
      } // using
    }

    /// <summary>
    /// Searches every port at 9600 baud with a 10-second limit. Null from the finder becomes an
    /// empty string.
    /// </summary>
    public static async Task<string> TestForComPort(int Protokol)
    {
      string? portTask = await ScaleProt100Finder
        .FindScalePortAsync(testBarcode: "", timeoutSeconds: 10, baudRates: new[] { 9600 });

      return portTask != null ? portTask : "";
    }
  }
}
