using System.IO.Ports;
using static TalriRix.WLineCommon;

namespace TalriRix
{
  /// <summary>
  /// Finds a serial port that answers the Prot100 system-info query.
  /// </summary>
  public class ScaleProt100Finder
  {
    /// <summary>
    /// Асинхронно перебирает все COM‑порты и опрашивает на них весы,
    /// ожидая успешного ответа.
    /// </summary>
    /// <param name="testBarcode">Строка‑штрихкод (не используется при опросе).</param>
    /// <param name="timeoutSeconds">Общее время поиска (в с).</param>
    /// <param name="baudRates">Перечень допустимых скоростей соединения к весам.</param>
    /// <param name="cancellationToken">Cancellation токен для прерывания поиска.</param>
    /// <returns>Имя найденного COM‑порта или null, если весы не обнаружены.</returns>
    public static async Task<string?> FindScalePortAsync(
        string testBarcode,
        int timeoutSeconds = 10,
        int[]? baudRates = null,
        CancellationToken cancellationToken = default)
    {
      // Список скоростей соединения с весами, которые мы будем перебирать, если разные
      // скорости не указаны явно, используем стандартный набор:
      if (baudRates == null || baudRates.Length == 0)
      {
        baudRates = new int[] { 9600 };
      }

      var ports = SerialPort.GetPortNames();

      // Существующие реализации Check*Async выполняются в фоне,
      // поэтому мы можем запускать их параллельно.
      var tasks = new List<Task<string?>>();

      // The timeout and the caller's token share one source, so either one stops every probe that
      // is still running.
      var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

      foreach (var port in ports)
      {
        var thisPort = port;

        // One probe is started for each port, all ports running at the same time; the speeds of one
        // port are tried one after another.
        tasks.Add(CheckPortBaudRatesAsync(thisPort, baudRates, cts.Token));
      }

      // Ждём первую завершённую задачу, проверяем результат,
      // при успехе отменяем остальные и возвращаем результат.
      while (tasks.Count > 0)
      {
        // The first probe that returns a name wins; empty or null results and faulted tasks are
        // skipped until none are left.
        var completed = await Task.WhenAny(tasks);
        tasks.Remove(completed);

        if (completed.Status == TaskStatus.RanToCompletion)
        {
          var result = await completed; // result != null => порт подходит
          if (result != null && result != "")
          {
            // The probes still running are cancelled but not awaited, so their ports close only
            // when each probe leaves its using block.
            cts.Cancel(); // остановить остальные задачи
            return result;
          }
        }
        // Если задача провалилась – просто пропускаем её, всё равно отмена
      }

      // Returned when there are no ports or every probe failed or ran past the timeout.
      return null;
    }

    /// <summary>
    /// Проверяет, подходит ли COM‑порт <paramref name="portName"/>.
    /// Возвращает имя порта при успешной связи, пустую строку или null – при неудачной.
    /// </summary>
    /// <param name="portName">Имя COM‑порта (например, COM5 или /dev/ttyUSB0).</param>
    /// <param name="baudRates">Скорости соединения, по очереди.</param>
    /// <param name="token">Токен отмены операции.</param>
    private static async Task<string?> CheckPortBaudRatesAsync(string portName, int[] baudRates, CancellationToken token)
    {
      foreach (var baud in baudRates)
      {
        var result = await SafeCheckPortAsync(portName, baud, token);
        if (!string.IsNullOrEmpty(result))
          return result;
      }
      return null;
    }

    private static async Task<string?> SafeCheckPortAsync(string portName, int baudRate, CancellationToken token)
    {
      // Turns cancellation and port exceptions into null so that one bad port cannot fault the
      // search.
      try
      {
        return await CheckPortAsync(portName, baudRate, token);
      }
      catch (Exception)
      {
        // treat any exception as a failed check
        return null;
      }
    }

    private static async Task<string?> CheckPortAsync(string portName, int baudRate, CancellationToken token)
    {
      using (var mScale = new ScalesSyrifenLocal(portName, baudRate))
      {
        int ret = mScale.OpenConnection();
        // An empty string marks a failed check, the same as null for the caller.
        if (ret != 0)
          return "";

        await Task.Delay(100, token);

        ret = mScale.ReadScaleSystemInfo();
        if (ret != 0)
          return "";

        return portName;
      }
    }
  }
}
