/*
 * Locates the serial port a barcode scanner is on by opening every port the system reports and
 * waiting for a known test barcode to arrive. The public method starts one probe per port. Each
 * probe tries the given baud rates in order, and each rate gets an equal slice of the overall
 * timeout. All probes share one linked cancellation token, so the first success, the timeout or
 * the caller stops the rest. Open failures and read errors inside a probe become a null result
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Ports;

namespace Devices
{
    public class BarcodeScannerFinder
    {
        /// <summary>
        /// Probes every port at once, trying its baud rates in turn, and returns the first port that delivers
        /// testBarcode. Returns null on timeout, on cancellation, or when no ports exist.
        /// </summary>
        public static async Task<string?> FindBarcodeScannerPortAsync(string testBarcode, int timeoutSeconds = 10, int[]? baudRates = null, CancellationToken cancellationToken = default)
        {
            // A missing or empty rate list falls back to 9600 alone, which also keeps the slice
            // division below from dividing by zero.
            if (baudRates == null || baudRates.Length == 0) baudRates = new[] { 9600 };

            var portNames = SerialPort.GetPortNames();
            var tasks = new List<Task<string?>>();
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Cancels all probes after timeoutSeconds as well as when the caller's token fires.
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

            // With timeoutSeconds 10 and rates {9600, 115200}, each rate gets a 5-second slice.
            foreach (var portName in portNames)
            {
                // Probes that fail to open return null, so one busy or missing port does not
                // end the search. Each port tries its rates one after another, sharing the timeout.
                tasks.Add(SafeCheckPortRatesAsync(portName, baudRates, testBarcode, TimeSpan.FromSeconds((double)timeoutSeconds / baudRates.Length), cts.Token));
            }

            while (tasks.Count > 0)
            {
                // Finished tasks are removed, so the loop ends once every probe has reported
                // without a match.
                var completed = await Task.WhenAny(tasks);
                tasks.Remove(completed);

                // Only a probe that ran to completion can carry a port name.
                if (completed.Status == TaskStatus.RanToCompletion)
                {
                    var result = await completed;
                    if (result != null)
                    {
                        // Cancels the remaining probes so they stop reading and release their
                        // ports.
                        cts.Cancel();
                        return result;
                    }
                }
            }

            // Every probe returned null: there were no ports, time ran out, or the search was
            // cancelled.
            return null;
        }

        private static async Task<string?> SafeCheckPortAsync(string portName, int baudRate, string testBarcode, CancellationToken token)
        {
            try
            {
                return await CheckPortAsync(portName, baudRate, testBarcode, token);
            }
            catch
            {
                // Any failure, including cancellation from the slice or overall token, counts as
                // no match on this rate.
                return null;
            }
        }

        private static async Task<string?> SafeCheckPortRatesAsync(string portName, int[] baudRates, string testBarcode, TimeSpan slice, CancellationToken token)
        {
            foreach (var baudRate in baudRates)
            {
                // Skips the remaining rates once the overall search is cancelled.
                if (token.IsCancellationRequested) return null;
                // This token fires when the rate's slice ends or when the overall token fires,
                // whichever comes first.
                using var rateCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                rateCts.CancelAfter(slice);
                var result = await SafeCheckPortAsync(portName, baudRate, testBarcode, rateCts.Token);
                if (result != null) return result;
            }
            return null;
        }

        private static async Task<string?> CheckPortAsync(string portName, int baudRate, string testBarcode, CancellationToken token)
        {
            // ReadTimeout bounds each Read call; a timeout is swallowed below and the loop polls
            // again.
            using var port = new SerialPort(portName, baudRate) { ReadTimeout = 500 };
            port.Open();

            var buffer = new System.Text.StringBuilder();
            var readBuffer = new byte[1024];

            // When the token is cancelled during the delay, Task.Delay throws, and
            // SafeCheckPortAsync turns that into null.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    int bytes = port.BytesToRead;
                    if (bytes == 0)
                    {
                        await Task.Delay(50, token);
                        continue;
                    }

                    int read = port.Read(readBuffer, 0, Math.Min(bytes, readBuffer.Length));
                    string received = System.Text.Encoding.ASCII.GetString(readBuffer, 0, read);
                    buffer.Append(received);

                    // Text accumulates across reads, so a barcode split over two reads still
                    // matches, and any other bytes around it are ignored.
                    if (buffer.ToString().Contains(testBarcode))
                    {
                        return portName;
                    }
                }
                catch (TimeoutException) { }
            }

            return null;
        }
    }
}
