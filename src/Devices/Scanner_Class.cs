/*
 * Reads barcodes from a serial scanner in the background and raises an event for each complete
 * CRLF-terminated line. StartReading opens the port if needed, discards bytes already waiting and
 * starts a polling loop on the thread pool. StopReading cancels that loop and waits up to one
 * second for it to end. The loop appends received UTF-8 text to a buffer, and the line splitter
 * raises onScannerData for each barcode and keeps the unterminated tail for the next read. When
 * the loop ends it raises onScannerData with null, and errors are logged and reported through
 * onScannerError.
 */
using Common;
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Devices
{
    /// <summary>
    /// Owns the port and the reading task; Dispose stops the task before closing the port.
    /// </summary>
    public class Scanner_Class : IDisposable
    {
        private SerialPort _serialPort;
        private bool _disposed = false;
        private CancellationTokenSource _cts;
        private Task _readingTask;

        private MainParameters mParam;

        public delegate void ScannerDataEvent(string _scannerData);
        public event ScannerDataEvent onScannerData;
        public event ScannerDataEvent onScannerError;


        private string portName;
        private int baudRate;

        public Scanner_Class(MainParameters _Param, string _portName, int _baudRate)
        {
            mParam = _Param;
            portName = _portName;
            baudRate = _baudRate;


        }

        public bool StartReading()
        {
            // Cancels any loop already running so that two loops never read the same port.
            StopReading();

            // An open port is reused; otherwise a new one is created with 8 data bits, no parity,
            // one stop bit and no handshake.
            if (_serialPort == null || _serialPort.IsOpen == false)
            {
                try
                {
                    _serialPort?.Dispose();
                    _serialPort = new SerialPort(portName, baudRate)
                    {
                        ReadTimeout = 500,
                        Parity = Parity.None,
                        StopBits = StopBits.One,
                        DataBits = 8,
                        Handshake = Handshake.None
                    };
                    _serialPort.Open();
                    // Drops bytes buffered before reading starts so stale scans are not reported.
                    _serialPort.ReadExisting();
                }
                catch (Exception ex)
                {
                    // After an open failure is logged and reported, the IsOpen check below returns
                    // false.
                    Logging.LogCatch(mParam, ex, "Scanner_Class");
                    if (onScannerError != null)
                        onScannerError(ex.Message);
                }
            }

            if (_serialPort == null || _serialPort.IsOpen == false) return false;



            // A fresh token source is needed on each start because StopReading disposes the
            // previous one.
            _cts = new CancellationTokenSource();
            _readingTask = Task.Run(() => ReadScannerData(_cts.Token), _cts.Token);

            return true;


        }

        public void StopReading()
        {
            _cts?.Cancel();
            try
            {
                // Waits at most one second; the loop sees cancellation through the token passed to
                // Delay and ReadAsync.
                _readingTask?.Wait(TimeSpan.FromSeconds(1));
            }
            catch (AggregateException) { }
            finally
            {
                // Clearing the fields lets a later StartReading or StopReading treat the reader as
                // idle.
                _cts?.Dispose();
                _cts = null;
                _readingTask = null;
            }
        }

        private async Task ReadScannerData(CancellationToken token)
        {
            var buffer = new StringBuilder();
            var readBuffer = new byte[1024];

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Polls every 50 ms while nothing is waiting, so ReadAsync is only called when
                    // bytes are available.
                    if (_serialPort.BytesToRead == 0)
                    {
                        await Task.Delay(50, token);
                        continue;
                    }

                    int bytesRead = await _serialPort.BaseStream.ReadAsync(readBuffer, 0, readBuffer.Length, token);
                    string received = Encoding.UTF8.GetString(readBuffer, 0, bytesRead);
                    buffer.Append(received);

                    ProcessScannedData(buffer, token);
                }
                catch (TimeoutException) { }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (onScannerError != null)
                        onScannerError(ex.Message);
                    Logging.LogCatch(mParam, ex, "ReadScannerData");
                    break;
                }
            }
            // A null value tells subscribers that the loop has ended, whether by cancellation or
            // by error.
            if (onScannerData != null)
                onScannerData(null);
        }

        private void ProcessScannedData(StringBuilder buffer, CancellationToken token)
        {
            string data = buffer.ToString();
            // Only text up to the last CRLF is complete. Example: a buffer holding A1, CRLF, B2,
            // CRLF, C raises A1 and B2 and leaves C in the buffer.
            int newLine = data.LastIndexOf("\r\n", StringComparison.Ordinal);

            if (newLine >= 0)
            {
                // RemoveEmptyEntries drops blank lines produced by consecutive CRLFs.
                string[] barcodes = data.Substring(0, newLine).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string barcode in barcodes)
                {
                    // On cancellation it returns before the buffer is trimmed.
                    if (token.IsCancellationRequested) return;
                    if (onScannerData != null)
                        onScannerData(barcode);
                }
                buffer.Clear();
                buffer.Append(data.Substring(newLine + 2));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing after the first.
            if (_disposed) return;
            // The finalizer passes false, so the port and the reading task are only touched from
            // an explicit Dispose.
            if (disposing)
            {
                StopReading();
                // Errors while closing are ignored so that the disposed flag is still set.
                try
                {
                    if (_serialPort != null)
                    {
                        if (_serialPort.IsOpen) _serialPort.Close();
                        _serialPort.Dispose();
                        _serialPort = null;
                    }
                }
                catch (Exception) { }
            }

            _disposed = true;
        }

        ~Scanner_Class() => Dispose(false);



    }
}
