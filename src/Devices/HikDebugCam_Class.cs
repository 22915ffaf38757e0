/*
 * Implements ICameraDevice as a TCP client of a camera emulator on port 2000. OpenHikRobot
 * connects with a one-second timeout, publishes the client and stream under _sync, and starts a
 * background reader thread. ReadProcess polls the stream and hands each received chunk to
 * ReceiveComplete, which raises onCameraResult with code 1 for a no-read or 0 with the decoded
 * text. Most focus, mode and timing calls only store values in memory or in the shared hikInfo and
 * log them. HikRobotClose sets the stop flag, detaches the connection under the lock, closes it
 * and briefly waits for the reader.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Common;
using TalriRix;

namespace Devices
{
    public class HikDebugCam_Class : ICameraDevice
    {
        /// <summary>
        /// Every connection goes to this port, whatever address is given.
        /// </summary>
        private const int DefaultPort = 2000;

        public event Action<Hik_Data> onCameraData;
        public event Action<string, string> onCameraLogging;
        public event Action<string, int> onCameraResult;
        public event Action<string, int> onCameraError;

        /// <summary>
        /// Assigned from mParam.mHikRobotInfo, so writes here change the object held by
        /// MainParameters.
        /// </summary>
        public HikRobotInfo hikInfo { get; private set; }

        private readonly MainParameters mParam;
        /// <summary>
        /// Guards _connection, _stream and _readThread so close, TestCamera and the reader see a
        /// consistent set.
        /// </summary>
        private readonly object _sync = new object();
        private TcpClient _connection;
        private NetworkStream _stream;
        private Thread _readThread;
        /// <summary>
        /// Checked by the reader loop and its error handler so that failures after a requested
        /// close are not reported.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Kept within 1..7 by SetPosition.
        /// </summary>
        private int _selectedPosition = 1;
        private CamModes _mode;
        /// <summary>
        /// Copied on the way in and out by SetInitSettings and GetInitSettings, so callers never
        /// hold this instance.
        /// </summary>
        private CameraParameters_Class _cameraParameters = new CameraParameters_Class();

        public HikDebugCam_Class(MainParameters _param)
        {
            mParam = _param;
            hikInfo = mParam.mHikRobotInfo;
        }

        public bool OpenHikRobot(string hikIP, bool isEnable, out string sLog)
        {
            sLog = "";
            // Cleared before connecting so a flag left by an earlier close does not end the new
            // reader loop at once.
            _stopRequested = false;

            // Identity fields are overwritten before connecting, so they change even if the
            // connection then fails.
            hikInfo.HikRobotIP = hikIP ?? "";
            hikInfo.Enable = isEnable;
            hikInfo.SDKVersion = "DEBUG_CAM";
            hikInfo.Version = "TCP camera emulator";
            hikInfo.fwVersion = FirmwareVersion.V402;
            hikInfo.isError = false;

            try
            {
                if (!IPAddress.TryParse(hikIP, out IPAddress address))
                {
                    sLog = "TCP camera: неверный IP камеры";
                    hikInfo.isError = true;
                    return false;
                }

                TcpClient client = new TcpClient();
                // BeginConnect with WaitOne limits the connect attempt to one second; on timeout
                // the client is closed and false returned.
                IAsyncResult connectResult = client.BeginConnect(address, DefaultPort, null, null);
                if (!connectResult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(1)))
                {
                    try { client.Close(); } catch { }
                    sLog = "TCP camera: нет подключения к эмулятору камеры";
                    hikInfo.isError = true;
                    return false;
                }
                // EndConnect rethrows a failed connect, such as a refusal, which the catch below
                // turns into false.
                client.EndConnect(connectResult);

                NetworkStream stream = client.GetStream();
                lock (_sync)
                {
                    _connection = client;
                    _stream = stream;
                }

                // Started only after the fields are published, because ReadProcess exits as soon
                // as it sees a null stream or client.
                _readThread = new Thread(ReadProcess);
                _readThread.IsBackground = true;
                _readThread.Start();

                sLog = $"TCP camera: соединение установлено";
                onCameraLogging?.Invoke(sLog, "OpenHikRobot");
                return true;
            }
            catch (Exception ex)
            {
                hikInfo.isError = true;
                sLog = "TCP camera: ошибка подключения";
                Logging.LogHikCatch(mParam, ex, "HikDebugCam.OpenHikRobot");
                return false;
            }
        }

        public bool HikRobotClose(bool isReturnToNormalMode)
        {
            // Set first so the IOException caused by closing the stream below is treated by the
            // reader as a normal shutdown.
            _stopRequested = true;
            NetworkStream stream;
            TcpClient client;
            Thread thread;

            // Fields are swapped to null under the lock so each connection is closed once and
            // other callers see it as gone.
            lock (_sync)
            {
                stream = _stream;
                client = _connection;
                thread = _readThread;
                _stream = null;
                _connection = null;
                _readThread = null;
            }

            try
            {
                if (stream != null) stream.Close();
            }
            catch { }
            try
            {
                client?.Close();
            }
            catch { }

            if (thread != null && thread.IsAlive)
            {
                try
                {
                    // Waits up to 300 ms; an interrupt ends a reader blocked in Thread.Sleep
                    // through the silent ThreadInterruptedException catch.
                    if (!thread.Join(300)) thread.Interrupt();
                }
                catch { }
            }

            // Returns true even when nothing was open.
            return true;
        }

        public bool SetHikMode(CamModes mode, bool isStore)
        {
            // The mode is only stored and logged; nothing is sent to the emulator.
            _mode = mode;
            onCameraLogging?.Invoke($"TCP camera: mode={mode}", "SetHikMode");
            return true;
        }

        public bool TestCamera()
        {
            lock (_sync)
            {
                // TcpClient.Connected reflects the last socket operation, not a fresh probe; a
                // failure raises error code 12, the same code as a reader failure.
                bool connected = !_stopRequested && _connection != null && _connection.Connected;
                if (!connected)
                {
                    hikInfo.isError = true;
                    onCameraError?.Invoke("Error", 12);
                }
                return connected;
            }
        }

        public bool SetPosition(int position)
        {
            // Positions outside 1..7 are rejected and leave the current one unchanged.
            if (position < 1 || position > 7) return false;
            _selectedPosition = position;
            onCameraLogging?.Invoke($"TCP camera: focus position={position}", "SetPosition");
            return true;
        }

        public int GetSelectedPosition()
        {
            return _selectedPosition;
        }

        public bool ApplyTimingSettings(TalriRix.WLineCommon.TimingSettings timing, bool rejectFromCamera)
        {
            if (timing == null) return false;

            hikInfo.TriggerOffset = timing.CamTriggerDelay;
            // Reject output timing is copied only when the camera drives the reject; otherwise
            // earlier values stay.
            if (rejectFromCamera)
            {
                hikInfo.LineOutDelay = timing.PlkRejectDelay;
                hikInfo.LineOutDuration = timing.PlkRejectDuration;
            }

            onCameraLogging?.Invoke("TCP camera: timing settings applied", "ApplyTimingSettings");
            return true;
        }

        public async Task<bool> SetAutoFocus(TimeSpan timeout)
        {
            // The simulated focus time is capped at 100 ms: a 5 s timeout waits 100 ms, a 30 ms
            // timeout waits 30 ms.
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(timeout.TotalMilliseconds, 100)));
            _selectedPosition = Math.Max(_selectedPosition, 1);
            onCameraLogging?.Invoke("TCP camera: autofocus completed", "SetAutoFocus");
            return true;
        }

        public CameraParameters_Class GetInitSettings()
        {
            return CloneCameraParameters(_cameraParameters);
        }

        public bool ManualStep(int direction)
        {
            // A zero step is rejected; any other direction is only logged.
            if (direction == 0) return false;
            onCameraLogging?.Invoke($"TCP camera: manual focus step={direction}", "ManualStep");
            return true;
        }

        public bool StoreFocusPosition()
        {
            onCameraLogging?.Invoke("TCP camera: focus position stored", "StoreFocusPosition");
            return true;
        }

        public bool SetInitSettings(CameraParameters_Class CamParameters)
        {
            if (CamParameters == null) return false;
            _cameraParameters = CloneCameraParameters(CamParameters);
            onCameraLogging?.Invoke("TCP camera: settings updated", "SetInitSettings");
            return true;
        }

        private void ReadProcess()
        {
            // Each Read takes up to 5000 bytes and is handled as one message, with no framing
            // across reads.
            byte[] data = new byte[5000];
            try
            {
                while (!_stopRequested)
                {
                    NetworkStream stream;
                    TcpClient client;
                    lock (_sync)
                    {
                        stream = _stream;
                        client = _connection;
                    }

                    if (stream == null || client == null || !client.Connected) break;
                    // With no buffered data and a false Poll, the socket is idle, so the loop
                    // sleeps 50 ms; a true Poll with no data means the peer closed, and Read then
                    // returns 0.
                    if (!stream.DataAvailable && !client.Client.Poll(0, SelectMode.SelectRead))
                    {
                        Thread.Sleep(50);
                        continue;
                    }

                    int len = stream.Read(data, 0, data.Length);
                    // Zero bytes means the emulator closed the connection; it is thrown so it
                    // takes the common error path.
                    if (len <= 0)
                    {
                        throw new IOException("TCP camera: connection closed by emulator");
                    }

                    ReceiveComplete(data, len);
                }
            }
            catch (ThreadInterruptedException)
            {
            }
            catch (Exception ex)
            {
                // Errors after a requested close are shutdown noise and are dropped.
                if (!_stopRequested)
                {
                    hikInfo.isError = true;
                    Logging.LogHikCatch(mParam, ex, "HikDebugCam.ReadProcess");
                    onCameraError?.Invoke("Error", 12);
                }
            }
        }

        private void ReceiveComplete(byte[] data, int len)
        {
            try
            {
                // Decoded with the system default encoding; spaces, NULs and line breaks are
                // trimmed from both ends.
                string result = Encoding.Default.GetString(data, 0, len).Trim(' ', '\0', '\r', '\n');
                if (string.IsNullOrWhiteSpace(result)) return;

                // Any chunk containing NOREAD in any letter case counts as a no-read, reported as
                // empty text with code 1.
                if (result.Contains("NOREAD", StringComparison.OrdinalIgnoreCase))
                {
                    onCameraLogging?.Invoke("NoRead", "ReceiveComplete");
                    onCameraResult?.Invoke("", 1);
                    return;
                }

                onCameraLogging?.Invoke(result, "ReceiveComplete");
                onCameraResult?.Invoke(result, 0);
            }
            catch (Exception ex)
            {
                Logging.LogHikCatch(mParam, ex, "HikDebugCam.ReceiveComplete");
                // Code 112 separates decode or handler failures, including exceptions thrown by
                // onCameraResult subscribers, from connection errors (12).
                onCameraError?.Invoke("Error", 112);
            }
        }

        /// <summary>
        /// Copies exactly the nine listed properties into a new instance.
        /// </summary>
        private static CameraParameters_Class CloneCameraParameters(CameraParameters_Class source)
        {
            return new CameraParameters_Class
            {
                FocusStep = source.FocusStep,
                MaxFrequency = source.MaxFrequency,
                isQRCode = source.isQRCode,
                isDMatrix = source.isDMatrix,
                isEAN128 = source.isEAN128,
                isEAN13 = source.isEAN13,
                CamTimeout = source.CamTimeout,
                ExposureTime = source.ExposureTime,
                Gain = source.Gain
            };
        }
    }
}
