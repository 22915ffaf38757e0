/*
 * Connects to one IRayple code-reading camera through the IRaypleSdk wrapper and exposes it as an
 * ICameraDevice. OpenCamera picks a device by the configured IP, or takes the first one found when
 * no IP is set. It opens the device, sets the hardware trigger and the output lines, saves
 * UserSet1, registers the frame and connection callbacks and starts grabbing. Only then does it
 * store the handle in _camera, which every public operation checks first. Frames come back through
 * OnFrame: decoded text goes to onCameraResult, and an image with code outlines goes to
 * onCameraData. Settings are read and written through lists of candidate feature names. FocusStep
 * is backed by a local file whenever the camera cannot give or take it.
 */
using Avalonia.Media.Imaging;

using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using TalriRix;

namespace Devices;

public sealed class IRaypleNet_Class : ICameraDevice
{
    /// <summary>
    /// Used when the local focus-step file is missing, unreadable or holds a value of zero or less,
    /// and by NormalizeFocusStep for any non-positive step.
    /// </summary>
    private const int DefaultLocalFocusStep = 10;

    /// <summary>
    /// Shared configuration: the camera IP, the two output line numbers and the init directory are
    /// read from it, and OpenHikRobot writes the requested IP back into it.
    /// </summary>
    private readonly Common.MainParameters _parameters;
    /// <summary>
    /// Text file under InitDirectory/Config holding one integer, the last known focus step, so it
    /// survives restarts.
    /// </summary>
    private readonly string _localFocusStepPath;
    /// <summary>
    /// Status object handed out through hikInfo; ApplyDeviceInfo fills it on connect, Stop clears
    /// Enable and OnConnection sets isError.
    /// </summary>
    private readonly HikRobotInfo _info = new();
    /// <summary>
    /// Non-null only after OpenCamera has finished every step including start of grabbing; Stop
    /// sets it back to null before closing the device.
    /// </summary>
    private IRaypleSdk? _camera;
    /// <summary>
    /// The callback delegates are kept in fields so they stay reachable, and are not garbage
    /// collected, while the native SDK may still call them.
    /// </summary>
    private IRaypleSdk.EidFrameCallback? _frameCallback;
    private IRaypleSdk.EidConnectionCallback? _connectionCallback;
    /// <summary>
    /// Stored value in the range 1 to 7; in this class it is only set by SetPosition and returned
    /// by GetSelectedPosition.
    /// </summary>
    private int _selectedGroup = 1;
    /// <summary>
    /// Focus step cached in memory and mirrored to _localFocusStepPath; every assignment goes
    /// through LoadLocalFocusStep or NormalizeFocusStep, so it stays positive.
    /// </summary>
    private int _localFocusStep;
    /// <summary>
    /// Once true, camera reads of FocusStep no longer replace the cached value; only a successful
    /// write with matching read-back in SetCameraInitSettings resets it to false.
    /// </summary>
    private bool _useLocalFocusStepFallback;
    /// <summary>
    /// Keeps the "FocusStep read is unavailable" message to one log entry until the camera value is
    /// read again.
    /// </summary>
    private bool _focusStepReadUnavailableLogged;
    /// <summary>
    /// Last message passed to Log; OpenHikRobot returns it as the failure text.
    /// </summary>
    private string _lastLog = "";

    /// <summary>
    /// Raised per frame that converts to a bitmap, carrying the image, the decoded text and the
    /// code outlines.
    /// </summary>
    public event Action<Hik_Data>? onCameraData;
    public event Action<string, string>? onCameraLogging;
    /// <summary>
    /// Second argument is 1 when the frame carried no readable text, 0 otherwise.
    /// </summary>
    public event Action<string, int>? onCameraResult;
    /// <summary>
    /// Codes used here: 112 for an exception while handling a frame, 12 for a lost connection.
    /// </summary>
    public event Action<string, int>? onCameraError;

    /// <summary>
    /// Loads the cached focus step and queries the SDK version before any device is opened; a
    /// failing SDK load is logged rather than thrown.
    /// </summary>
    public IRaypleNet_Class(Common.MainParameters parameters)
    {
        _parameters = parameters;
        _info.HikRobotIP = parameters.mHikRobotInfo.HikRobotIP;
        _localFocusStepPath = Path.Combine(parameters.InitDirectory, "Config", "IRaypleFocusStep.txt");
        _localFocusStep = LoadLocalFocusStep();
        _info.SDKVersion = "EasyID SDK: " + SafeSdkVersion();
    }

    public HikRobotInfo hikInfo => _info;
    public bool IsConnected => _camera is not null;

    /// <summary>
    /// Stores the IP even when the camera is disabled, so a later StartAsync uses it. A disabled
    /// camera reports success without connecting.
    /// </summary>
    public bool OpenHikRobot(string hikIP, bool isEnable, out string sLog)
    {
        _parameters.mHikRobotInfo.HikRobotIP = hikIP ?? "";
        _info.HikRobotIP = _parameters.mHikRobotInfo.HikRobotIP;

        if (!isEnable)
        {
            sLog = "IRayple disabled";
            return true;
        }

        // Any open handle is closed first, without saving the user set, so a reconnect never
        // leaves two handles on the device.
        Stop(saveNormalMode: false);
        var ok = OpenCamera();
        // On failure _lastLog holds the last message OpenCamera logged, for example "IRayple
        // devices not found".
        sLog = ok ? "IRayple connected" : _lastLog;
        return ok;
    }

    public bool HikRobotClose(bool isReturnToNormalMode)
    {
        Stop(isReturnToNormalMode);
        return true;
    }

    public bool SetHikMode(CamModes mode, bool isStore) => SetCameraMode(mode, isStore);

    public bool TestCamera()
    {
        // isError is set by OnConnection when the link drops and cleared by ApplyDeviceInfo on the
        // next successful open.
        return _camera is not null && !_info.isError;
    }

    public bool SetPosition(int position)
    {
        // Positions outside 1..7, or a call while disconnected, return false and leave the
        // previous group unchanged; for example SetPosition(8) keeps 1.
        if (_camera is null || position < 1 || position > 7) return false;
        _selectedGroup = position;
        return true;
    }

    public int GetSelectedPosition()
    {
        return _selectedGroup;
    }

    public bool ApplyTimingSettings(WLineCommon.TimingSettings timing, bool rejectFromCamera)
    {
        // Always logs and returns false; no timing values reach the camera.
        Log("IRayple timing settings are not supported for SCALEPLK");
        return false;
    }

    public Task<bool> SetAutoFocus(TimeSpan timeout) => SetCameraCalibrate();

    public CameraParameters_Class? GetInitSettings() => GetCameraCurrentSettings();

    public bool ManualStep(int direction) => ManualFocusPosition(direction);

    public bool SetInitSettings(CameraParameters_Class CamParameters) => SetCameraInitSettings(CamParameters);

    /// <summary>
    /// Returns true at once when already connected; otherwise runs the blocking OpenCamera on the
    /// thread pool.
    /// </summary>
    public Task<bool> StartAsync()
    {
        if (_camera is not null) return Task.FromResult(true);
        return Task.Run(OpenCamera);
    }

    /// <summary>
    /// No-op when not connected. The handle is detached first, so other methods see a disconnected
    /// camera even if closing throws; exceptions are logged, not rethrown.
    /// </summary>
    public void Stop(bool saveNormalMode)
    {
        if (_camera is null) return;

        var camera = _camera;
        _camera = null;
        _info.Enable = false;

        try
        {
            camera.eidStopGrabbing_Net();
            if (saveNormalMode)
            {
                // Runs only when the device offers UserSetSave as a writable command.
                TryExec(camera, "UserSetSave");
            }
            camera.eidCloseDevice_Net();
            camera.eidReleaseHandle_Net();
            Log("IRayple disconnected");
        }
        catch (Exception ex)
        {
            Log("IRayple close error: " + ex);
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Tries each autofocus command name in order,
    /// and the first one that executes ends the search.
    /// </summary>
    public Task<bool> SetCameraCalibrate()
    {
        if (_camera is null)
        {
            Log("Camera is not connected");
            return Task.FromResult(false);
        }

        foreach (var name in AutoFocusCommandNames)
        {
            if (TryExec(_camera, name))
            {
                Log("IRayple autofocus command: " + name);
                return Task.FromResult(true);
            }
        }

        Log("IRayple autofocus feature is not available");
        return Task.FromResult(false);
    }

    /// <summary>
    /// Moves the lens by one step in the sign of direction. The current position is read from the
    /// read-feature list and the step is picked by ResolveManualFocusStep. The result is kept
    /// within the min, max and inc of FocusPosition. Example: position 500, direction -1, step 10,
    /// range 0..1000 with inc 1 gives 490; from position 5 it gives -5, clamped to 0.
    /// </summary>
    public bool ManualFocusPosition(int direction)
    {
        if (_camera is null)
        {
            Log("Camera is not connected");
            return false;
        }

        long position = 0;
        if (!TryGetLongFeature(_camera, FocusPositionReadFeatureNames, ref position))
        {
            Log("IRayple current focus position is not readable");
            return false;
        }

        long cameraFocusStep = 0;
        // The camera step counts only when the feature reads successfully and is positive;
        // otherwise 0 is passed on and ResolveManualFocusStep uses other sources.
        var hasCameraStep = TryGetLongFeature(_camera, FocusStepFeatureNames, ref cameraFocusStep) && cameraFocusStep > 0;
        var focusInfo = default(IRaypleSdk.EidIntFeatureInfo);
        if (!TryGetLongFeatureInfo(_camera, FocusPositionWriteFeatureNames, requireWrite: true, ref focusInfo))
        {
            Log("IRayple focus position feature is not writable");
            return false;
        }

        // An increment of zero or less from the SDK is treated as 1.
        var increment = focusInfo.inc > 0 ? focusInfo.inc : 1;
        var step = ResolveManualFocusStep(hasCameraStep ? cameraFocusStep : 0, increment);
        var next = position + direction * step;
        next = ClampToIntFeatureRange(next, focusInfo);
        // An unchanged position after clamping means the lens is at a range limit; this is
        // reported as success without writing.
        if (next == position)
        {
            Log($"IRayple focus position is already at limit: {position}");
            return true;
        }

        if (!TrySetLongFeature(_camera, FocusPositionWriteFeatureNames, next))
        {
            Log("IRayple manual focus feature is not writable");
            return false;
        }

        Log($"IRayple focus position: {position} -> {next} (step {step})");
        return true;
    }

    /// <summary>
    /// Executes every save command in the list rather than stopping at the first, and succeeds if
    /// at least one of them ran.
    /// </summary>
    public bool StoreFocusPosition()
    {
        if (_camera is null)
        {
            Log("Camera is not connected");
            return false;
        }

        var executed = false;
        foreach (var name in FocusSaveCommandNames)
        {
            executed |= TryExec(_camera, name);
        }

        if (!executed)
        {
            Log("IRayple focus save feature is not available");
            return false;
        }

        Log("IRayple focus/settings saved");
        return true;
    }

    /// <summary>
    /// Builds a settings snapshot from the camera. Each symbology flag starts false and stays false
    /// when no matching readable feature exists. Returns null only when disconnected.
    /// </summary>
    public CameraParameters_Class? GetCameraCurrentSettings()
    {
        if (_camera is null)
        {
            Log("Camera is not connected");
            return null;
        }

        var parameters = new CameraParameters_Class
        {
            FocusStep = 0,
            isDMatrix = false,
            isQRCode = false,
            isEAN128 = false,
            isEAN13 = false
        };

        TryGetBoolFeature(_camera, DirectDmFeatureNames, ref parameters.isDMatrix);
        TryGetBoolFeature(_camera, QrFeatureNames, ref parameters.isQRCode);
        TryGetBoolFeature(_camera, DirectCode128FeatureNames, ref parameters.isEAN128);
        // EAN13 is reported from the UPCA feature when no EAN13 feature can be read.
        if (!TryGetBoolFeature(_camera, DirectEan13FeatureNames, ref parameters.isEAN13))
        {
            TryGetBoolFeature(_camera, UpcaFeatureNames, ref parameters.isEAN13);
        }

        // TryReadFocusStep may briefly stop and restart grabbing when a direct read fails; the
        // same applies to the info read below.
        var focusStepRead = TryReadFocusStep(ref parameters.FocusStep);
        var focusStepInfo = default(IRaypleSdk.EidIntFeatureInfo);
        var focusStepInfoRead = TryGetFocusStepInfo(ref focusStepInfo);
        // A camera value is trusted only while fallback is off: it is normalized, cached and
        // written to the local file.
        if (!_useLocalFocusStepFallback && focusStepRead)
        {
            _localFocusStep = NormalizeFocusStep(parameters.FocusStep);
            _focusStepReadUnavailableLogged = false;
            SaveLocalFocusStep();
        }
        else
        {
            // A single failed read, or fallback already active, switches to the cached value;
            // fallback then stays on until SetCameraInitSettings confirms a write.
            _useLocalFocusStepFallback = true;
            parameters.FocusStep = _localFocusStep;
            if (!focusStepRead && !_focusStepReadUnavailableLogged)
            {
                Log($"IRayple FocusStep read is unavailable; using local fallback {_localFocusStep}");
                _focusStepReadUnavailableLogged = true;
            }
        }
        // FocusStep min, max and inc are published only when the reported step came from the
        // camera.
        if (!_useLocalFocusStepFallback && focusStepInfoRead) ApplyIntFeatureLimits(parameters, focusStepInfo);
        // Timeout is tried as an integer feature first, then as a float feature truncated toward
        // zero.
        if (!TryGetIntFeature(_camera, DecodeTimeoutFeatureNames, ref parameters.CamTimeout))
        {
            TryGetFloatFeatureAsInt(_camera, DecodeTimeoutFeatureNames, ref parameters.CamTimeout);
        }
        TryGetFloatFeatureAsInt(_camera, ExposureTimeFeatureNames, ref parameters.ExposureTime);
        TryGetFloatFeatureAsInt(_camera, FrameRateFeatureNames, ref parameters.MaxFrequency);
        TryGetFloatFeature(_camera, GainFeatureNames, ref parameters.Gain);

        return parameters;
    }

    /// <summary>
    /// Writes each setting to the first writable candidate name, enables lighting, then, with
    /// grabbing stopped, applies output lines and saves UserSet1 as the default set. Failure of
    /// that save returns false before the focus-step bookkeeping runs. Once it succeeds the method
    /// always returns true, whether or not any single feature was written.
    /// </summary>
    public bool SetCameraInitSettings(CameraParameters_Class parameters)
    {
        if (_camera is null)
        {
            Log("Camera is not connected");
            return false;
        }

        var applied = false;
        var focusStepWritten = false;
        // Zero or negative requested steps become DefaultLocalFocusStep, so the camera and the
        // local file never receive them.
        var requestedFocusStep = NormalizeFocusStep(parameters.FocusStep);

        applied |= TrySetBool(_camera, DirectDmFeatureNames, parameters.isDMatrix);
        applied |= TrySetBool(_camera, QrFeatureNames, parameters.isQRCode);
        applied |= TrySetBool(_camera, DirectCode128FeatureNames, parameters.isEAN128);
        applied |= TrySetBool(_camera, DirectEan13FeatureNames, parameters.isEAN13);
        // The same EAN13 flag is also written to the UPCA features.
        applied |= TrySetBool(_camera, UpcaFeatureNames, parameters.isEAN13);
        focusStepWritten = TryWriteFocusStep(requestedFocusStep);
        applied |= focusStepWritten;
        applied |= TrySetInt(_camera, DecodeTimeoutFeatureNames, parameters.CamTimeout);
        applied |= TrySetFloat(_camera, ExposureTimeFeatureNames, parameters.ExposureTime);
        applied |= TrySetFloat(_camera, FrameRateFeatureNames, parameters.MaxFrequency);
        applied |= TrySetFloat(_camera, GainFeatureNames, parameters.Gain);

        // Result is ignored; devices without this command simply skip it.
        TryExec(_camera, "LightingAllEnable");
        // The && chain short-circuits: if the output lines fail, the user set is neither selected
        // nor saved. If grabbing cannot be stopped, the helper returns default(bool), which is
        // false.
        var saved = ExecuteWithGrabbingRestart(() =>
        {
            return ConfigureOutputLines(_camera, out _, setOutputParameters: true)
                && TrySetEnumSymbol(_camera, "UserSetSelector", "UserSet1")
                && TryExec(_camera, "UserSetSave")
                && TrySetEnumSymbol(_camera, "UserSetDefault", "UserSet1");
        }, "save output settings");
        if (!saved)
        {
            Log("IRayple settings save to UserSet1 error");
            return false;
        }
        applied = true;

        // Three outcomes follow: no writable feature, so the step is kept locally; a read-back
        // that matches, so the camera value is trusted again; a mismatch or an unreadable value,
        // so the requested step is cached and fallback turned on.
        if (!focusStepWritten)
        {
            Log("IRayple FocusStep was not written: writable feature was not found");
            ApplyLocalFocusStepFallback(requestedFocusStep, $"IRayple FocusStep applied locally: {requestedFocusStep}");
            applied = true;
        }
        else
        {
            var actualFocusStep = 0;
            if (TryReadFocusStep(ref actualFocusStep))
            {
                if (actualFocusStep == requestedFocusStep)
                {
                    _localFocusStep = NormalizeFocusStep(actualFocusStep);
                    _useLocalFocusStepFallback = false;
                    _focusStepReadUnavailableLogged = false;
                    SaveLocalFocusStep();
                    Log($"IRayple FocusStep applied: {actualFocusStep}");
                }
                else
                {
                    Log($"IRayple FocusStep write mismatch: requested {requestedFocusStep}, read back {actualFocusStep}");
                    ApplyLocalFocusStepFallback(requestedFocusStep, $"IRayple FocusStep fallback is active: {requestedFocusStep}");
                }
            }
            else
            {
                // The write was accepted but cannot be verified, so the requested value is cached
                // and used from now on.
                ApplyLocalFocusStepFallback(requestedFocusStep, $"IRayple FocusStep applied via write-only path; using cached value {requestedFocusStep}");
            }
        }

        Log(applied ? "IRayple parameters applied" : "IRayple writable parameter features were not found");
        return applied;
    }

    /// <summary>
    /// Returns -1 when disconnected or when no position feature is readable; the long value is cast
    /// to int without range checking.
    /// </summary>
    public int GetCamPosition()
    {
        if (_camera is null) return -1;
        long position = -1;
        if (!TryGetLongFeature(_camera, FocusPositionReadFeatureNames, ref position)) return -1;
        return (int)position;
    }

    /// <summary>
    /// Calibrate switches to free run at 5 frames per second; every other mode restores the
    /// hardware trigger and can save the user set. Returns true whenever connected, even if single
    /// writes fail.
    /// </summary>
    public bool SetCameraMode(CamModes mode, bool store)
    {
        if (_camera is null) return false;

        if (mode == CamModes.Calibrate)
        {
            // Together with RunningMode 2 and TriggerMode 0 below, this undoes the trigger setup
            // written by ConfigureHardwareTrigger.
            ConfigureTriggerType(_camera, "FreeRun");
            TrySetEnum(_camera, "RunningMode", 2);
            TrySetEnum(_camera, "TriggerMode", 0);
            TrySetFloat(_camera, FrameRateFeatureNames, 5f);
        }
        else
        {
            ConfigureHardwareTrigger(_camera);
            if (store)
            {
                TryExec(_camera, "UserSetSave");
            }
        }

        return true;
    }

    /// <summary>
    /// Disposing saves the current settings to the active user set before closing.
    /// </summary>
    public void Dispose()
    {
        Stop(saveNormalMode: true);
    }

    /// <summary>
    /// Steps run in a fixed order: find, create, open, trigger, output lines, user set, callbacks,
    /// start grabbing. Failures after a successful open close and release the device. _camera is
    /// assigned last, so nothing else uses a half-configured handle. Any exception is logged and
    /// returns false.
    /// </summary>
    private bool OpenCamera()
    {
        try
        {
            Log($"IRayple start: {RuntimeInformation.OSDescription}, {RuntimeInformation.ProcessArchitecture}, path={AppContext.BaseDirectory}");
            _info.SDKVersion = "EasyID SDK: " + SafeSdkVersion();
            Log(_info.SDKVersion);

            if (!TryFindDevice(out var selectedDevice, out var createData, out var createType))
            {
                Log("IRayple devices not found");
                return false;
            }

            var camera = new IRaypleSdk();
            var status = camera.eidCreateDevice_Net(createData, createType);
            if (status != IRaypleSdk.eidErrorOK)
            {
                Log($"IRayple create device error: {status}");
                return false;
            }

            status = camera.eidOpenDevice_Net();
            if (status != IRaypleSdk.eidErrorOK)
            {
                camera.eidReleaseHandle_Net();
                Log($"IRayple open device error: {status}");
                return false;
            }

            // Trigger settings are written here only if they differ; the return value says whether
            // anything changed and so whether a save is needed.
            var triggerChanged = ConfigureHardwareTrigger(camera);
            // Invalid or unsupported output line configuration aborts the connection, because the
            // reader's result outputs would be undefined.
            if (!ConfigureOutputLines(camera, out var outputChanged, setOutputParameters: false))
            {
                camera.eidCloseDevice_Net();
                camera.eidReleaseHandle_Net();
                return false;
            }

            // UserSet1 is always selected, but only saved and made the default when the trigger or
            // output assignment actually changed.
            var persist = TrySetEnumSymbol(camera, "UserSetSelector", "UserSet1");
            if ((triggerChanged || outputChanged) && persist)
            {
                var saved = TryExec(camera, "UserSetSave");
                var selected = TrySetEnumSymbol(camera, "UserSetDefault", "UserSet1");
                if (saved && selected)
                {
                    Log("IRayple trigger and output line assignments saved");
                }
                else
                {
                    Log("IRayple trigger and output line assignments save error");
                }
            }
            else if (!persist)
            {
                Log("IRayple UserSet1 selection error");
            }

            // Marks the camera enabled and clears isError before the callbacks can fire.
            ApplyDeviceInfo(selectedDevice);
            _frameCallback = OnFrame;
            _connectionCallback = OnConnection;
            // Both callbacks are registered before grabbing starts, so the first frames and
            // connection events reach this object.
            camera.eidRegisterFrameCallback_Net(_frameCallback, IntPtr.Zero);
            camera.eidRegisterConnectionCallback_Net(_connectionCallback, IntPtr.Zero);

            status = camera.eidStartGrabbing_Net(0);
            if (status != IRaypleSdk.eidErrorOK)
            {
                camera.eidCloseDevice_Net();
                camera.eidReleaseHandle_Net();
                Log($"IRayple start grabbing error: {status}");
                return false;
            }

            _camera = camera;
            Log("IRayple connected");
            return true;
        }
        catch (Exception ex)
        {
            Log("IRayple open exception: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Enumerates devices. With a configured IP, only a device reporting that IP, compared without
    /// regard to case, is accepted and opened by IP. Without one, the first device is opened by
    /// serial number, or by device ID when the serial is blank. Fails when nothing usable is found.
    /// </summary>
    private bool TryFindDevice(out IRaypleSdk.EidDeviceInfo selected, out string createData, out IRaypleSdk.EidDeviceDataType createType)
    {
        selected = default;
        createData = "";
        createType = IRaypleSdk.EidDeviceDataType.eidDeviceDataTypeSN;

        var deviceList = default(IRaypleSdk.EidDeviceList);
        var status = IRaypleSdk.eidEnumDevices_Net(ref deviceList, uint.MaxValue);
        if (status != IRaypleSdk.eidErrorOK || deviceList.num == 0 || deviceList.infos == IntPtr.Zero)
        {
            Log($"IRayple enum devices error: {status}, count={deviceList.num}");
            return false;
        }

        var requestedIp = _parameters.mHikRobotInfo.HikRobotIP?.Trim() ?? "";
        // The SDK returns a packed array of EidDeviceInfo at infos; element i is read at infos + i
        // * infoSize, so index 2 sits two struct sizes past the start.
        var infoSize = Marshal.SizeOf<IRaypleSdk.EidDeviceInfo>();
        var firstDevice = default(IRaypleSdk.EidDeviceInfo);
        var first = false;
        for (var index = 0; index < deviceList.num; index++)
        {
            var info = Marshal.PtrToStructure<IRaypleSdk.EidDeviceInfo>(IntPtr.Add(deviceList.infos, index * infoSize));
            if (!first)
            {
                firstDevice = info;
                first = true;
            }

            var ip = InfoToIp(info);
            if (!string.IsNullOrWhiteSpace(requestedIp) &&
                string.Equals(ip, requestedIp, StringComparison.OrdinalIgnoreCase))
            {
                selected = info;
                createData = ip;
                createType = IRaypleSdk.EidDeviceDataType.eidDeviceDataTypeIP;
                return true;
            }
        }

        if (!first) return false;

        // A configured but unmatched IP is an error; the first device is not used in its place.
        if (!string.IsNullOrWhiteSpace(requestedIp))
        {
            Log($"IRayple camera with IP {requestedIp} was not found");
            return false;
        }

        selected = firstDevice;
        var serialNumber = firstDevice.serialNumber ?? string.Empty;
        var deviceId = firstDevice.deviceID ?? string.Empty;
        createData = !string.IsNullOrWhiteSpace(serialNumber) ? serialNumber : deviceId;
        createType = string.IsNullOrWhiteSpace(serialNumber)
            ? IRaypleSdk.EidDeviceDataType.eidDeviceDataTypeID
            : IRaypleSdk.EidDeviceDataType.eidDeviceDataTypeSN;
        return !string.IsNullOrWhiteSpace(createData);
    }

    /// <summary>
    /// Overwrites HikRobotIP with the IP the device reports, which is empty for devices without
    /// GigE info.
    /// </summary>
    private void ApplyDeviceInfo(IRaypleSdk.EidDeviceInfo info)
    {
        _info.HikName = $"{info.vendorName} {info.modelName} SN = {info.serialNumber}".Trim();
        _info.Version = info.deviceVersion ?? "";
        _info.HikRobotIP = InfoToIp(info);
        _info.Enable = true;
        _info.isError = false;
    }

    /// <summary>
    /// The GigE block is pinned so its bytes can be read in place as an EidGigeDeviceInfo; the
    /// handle is freed in finally even if marshaling throws. Returns an empty string when the block
    /// is null.
    /// </summary>
    private static string InfoToIp(IRaypleSdk.EidDeviceInfo info)
    {
        if (info.stSpecialInfo.gigeDeviceInfo is null) return "";

        var handle = GCHandle.Alloc(info.stSpecialInfo.gigeDeviceInfo, GCHandleType.Pinned);
        try
        {
            var gigeInfo = Marshal.PtrToStructure<IRaypleSdk.EidGigeDeviceInfo>(handle.AddrOfPinnedObject());
            return gigeInfo.ipAddress ?? "";
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>
    /// Called by the SDK for each grabbed frame. Codes are reported before the image is built, so a
    /// failing conversion still delivers the text; exceptions are logged and raised as error 112.
    /// </summary>
    private void OnFrame(ref IRaypleSdk.EidFrameInfo frameInfo, nint userData)
    {
        try
        {
            var output = ReadCodes(frameInfo, out var points);
            onCameraResult?.Invoke(output, string.IsNullOrWhiteSpace(output) ? 1 : 0);

            var bitmap = CreateBitmap(frameInfo);
            if (bitmap is not null)
            {
                onCameraData?.Invoke(new Hik_Data(bitmap, output, points));
            }
        }
        catch (Exception ex)
        {
            Log("IRayple frame error: " + ex);
            onCameraError?.Invoke(ex.Message, 112);
        }
    }

    /// <summary>
    /// Any state other than online marks the camera as in error and raises error 12; the handle in
    /// _camera is kept.
    /// </summary>
    private void OnConnection(ref IRaypleSdk.EidConnectionInfo info, nint userData)
    {
        Log($"IRayple connection state: {info.state}");
        if (info.state != IRaypleSdk.EidConnectionState.eidConnStateOnline)
        {
            _info.isError = true;
            // The message text is passed to subscribers unchanged.
            onCameraError?.Invoke("Потеряно соединение с камерой IRayple", 12);
        }
    }

    /// <summary>
    /// Reads codeNum entries of EidCodeInfo laid out one after another at codeList. Blank texts are
    /// dropped and the rest trimmed and joined with Environment.NewLine, so codes "A" and "B" give
    /// "A" + newline + "B". Outlines are added even for codes with blank text.
    /// </summary>
    private static string ReadCodes(IRaypleSdk.EidFrameInfo frameInfo, out List<Avalonia.Point[]> points)
    {
        points = new List<Avalonia.Point[]>();
        if (frameInfo.codeNum == 0 || frameInfo.codeList == IntPtr.Zero) return "";

        var items = new List<string>();
        var codeInfoSize = Marshal.SizeOf<IRaypleSdk.EidCodeInfo>();
        for (var index = 0; index < frameInfo.codeNum; index++)
        {
            var codeInfo = Marshal.PtrToStructure<IRaypleSdk.EidCodeInfo>(IntPtr.Add(frameInfo.codeList, index * codeInfoSize));
            var text = Marshal.PtrToStringAnsi(codeInfo.data);
            if (!string.IsNullOrWhiteSpace(text))
            {
                items.Add(text.Trim());
            }

            if (codeInfo.position is not null && codeInfo.position.Length >= 4)
            {
                // Four corners plus the first corner repeated, so the outline is a closed polygon
                // of five points.
                var polygon = new Avalonia.Point[5];
                for (var corner = 0; corner < 4; corner++)
                {
                    polygon[corner] = new Avalonia.Point(codeInfo.position[corner].x, codeInfo.position[corner].y);
                }
                polygon[4] = polygon[0];
                points.Add(polygon);
            }
        }

        return string.Join(Environment.NewLine, items);
    }

    /// <summary>
    /// Copies the native buffer into managed memory first. JPEG data is decoded directly; raw data
    /// is converted into a 96-DPI Bgra8888 premultiplied bitmap. Returns null when the frame
    /// carries no image data.
    /// </summary>
    private static Bitmap? CreateBitmap(IRaypleSdk.EidFrameInfo frameInfo)
    {
        if (frameInfo.imageData == IntPtr.Zero || frameInfo.imageDataLen == 0) return null;

        var imageData = new byte[(int)frameInfo.imageDataLen];
        Marshal.Copy(frameInfo.imageData, imageData, 0, imageData.Length);
        if (frameInfo.isJpeg)
        {
            return new Bitmap(new MemoryStream(imageData));
        }

        // checked casts throw OverflowException for sizes above int.MaxValue; OnFrame catches it.
        var width = checked((int)frameInfo.width);
        var height = checked((int)frameInfo.height);
        var writeable = new WriteableBitmap(new Avalonia.PixelSize(width, height), new Avalonia.Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
        using (var frameBuffer = writeable.Lock())
        {
            // The destination is sized by RowBytes rather than width * 4 because locked rows can
            // be padded.
            var buffer = new byte[frameBuffer.RowBytes * height];
            FillBgra(imageData, buffer, width, height, frameBuffer.RowBytes, frameInfo.format);
            Marshal.Copy(buffer, 0, frameBuffer.Address, buffer.Length);
        }
        return writeable;
    }

    /// <summary>
    /// Expects tightly packed source rows, width * channels bytes long, and writes into rows of
    /// rowBytes. Example for Mono8 with width 4 and rowBytes 16: pixel x=1, y=2 reads source[9] and
    /// writes at 36. Mono8, Mono8S, RGB8, BGR8, RGBA8 and BGRA8 are handled; any other format
    /// returns and leaves dest unchanged.
    /// </summary>
    private static void FillBgra(byte[] source, byte[] dest, int width, int height, int rowBytes, IRaypleSdk.EidPixelFormat format)
    {
        if (format == IRaypleSdk.EidPixelFormat.eidPixelMono8 || format == IRaypleSdk.EidPixelFormat.eidPixelMono8S)
        {
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var gray = source[y * width + x];
                    var target = y * rowBytes + x * 4;
                    dest[target] = gray;
                    dest[target + 1] = gray;
                    dest[target + 2] = gray;
                    dest[target + 3] = 255;
                }
            }
            return;
        }

        var rgb = format == IRaypleSdk.EidPixelFormat.eidPixelRGB8;
        var bgr = format == IRaypleSdk.EidPixelFormat.eidPixelBGR8;
        var bgra = format == IRaypleSdk.EidPixelFormat.eidPixelBGRA8;
        var rgba = format == IRaypleSdk.EidPixelFormat.eidPixelRGBA8;
        if (!rgb && !bgr && !bgra && !rgba) return;

        var sourceChannels = bgra || rgba ? 4 : 3;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var source0 = ((y * width) + x) * sourceChannels;
                var target0 = y * rowBytes + x * 4;
                // RGB-ordered sources are swapped into B, G, R order; BGR sources copy straight
                // across.
                if (rgb || rgba)
                {
                    dest[target0] = source[source0 + 2];
                    dest[target0 + 1] = source[source0 + 1];
                    dest[target0 + 2] = source[source0];
                }
                else
                {
                    dest[target0] = source[source0];
                    dest[target0 + 1] = source[source0 + 1];
                    dest[target0 + 2] = source[source0 + 2];
                }
                // Four-channel sources keep their alpha byte; three-channel sources get fully
                // opaque 255.
                dest[target0 + 3] = sourceChannels == 4 ? source[source0 + 3] : (byte)255;
            }
        }
    }

    /// <summary>
    /// Any exception from the version call is logged and turned into a text, so the constructor and
    /// OpenCamera do not throw here.
    /// </summary>
    private string SafeSdkVersion()
    {
        try
        {
            return IRaypleSdk.eidGetVersion_Net();
        }
        catch (Exception ex)
        {
            Log("IRayple SDK load error: " + ex);
            return "unavailable (" + ex.Message + ")";
        }
    }

    /// <summary>
    /// Candidate names are tried in order; names that are missing, of another type or not readable
    /// are skipped, and the first successful read wins. value is left untouched when nothing reads.
    /// </summary>
    private static bool TryGetBoolFeature(IRaypleSdk camera, string[] names, ref bool value)
    {
        foreach (var name in names)
        {
            if (!SupportsFeature(camera, name, IRaypleSdk.EidFeatureType.eidFeatureTypeBool, requireWrite: false)) continue;

            var readValue = value;
            if (camera.eidGetBoolFeatureValue_Net(name, ref readValue) == IRaypleSdk.eidErrorOK)
            {
                value = readValue;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Stops at the first writable name that accepts the value; later names in the list are not
    /// written.
    /// </summary>
    private static bool TrySetBool(IRaypleSdk camera, string[] names, bool value)
    {
        foreach (var name in names)
        {
            if (!SupportsFeature(camera, name, IRaypleSdk.EidFeatureType.eidFeatureTypeBool, requireWrite: true)) continue;
            if (camera.eidSetBoolFeatureValue_Net(name, value) == IRaypleSdk.eidErrorOK) return true;
        }

        return false;
    }

    /// <summary>
    /// A feature qualifies only if it is valid, available, of the expected type, and readable or
    /// writable as requested.
    /// </summary>
    private static bool SupportsFeature(IRaypleSdk camera, string name, IRaypleSdk.EidFeatureType expectedType, bool requireWrite)
    {
        if (!camera.eidIsFeatureValid_Net(name) || !camera.eidIsFeatureAvailable_Net(name)) return false;
        if (camera.eidGetFeatureType_Net(name) != expectedType) return false;

        return requireWrite ? camera.eidIsFeatureWriteable_Net(name) : camera.eidIsFeatureReadable_Net(name);
    }

    /// <summary>
    /// Same checks without the access check, for querying min, max and increment of a feature.
    /// </summary>
    private static bool CanInspectFeature(IRaypleSdk camera, string name, IRaypleSdk.EidFeatureType expectedType)
    {
        if (!camera.eidIsFeatureValid_Net(name) || !camera.eidIsFeatureAvailable_Net(name)) return false;
        return camera.eidGetFeatureType_Net(name) == expectedType;
    }

    /// <summary>
    /// The long value is cast to int without a range check.
    /// </summary>
    private static bool TryGetIntFeature(IRaypleSdk camera, string[] names, ref int value)
    {
        long longValue = value;
        if (!TryGetLongFeature(camera, names, ref longValue)) return false;
        value = (int)longValue;
        return true;
    }

    private static bool TryGetLongFeature(IRaypleSdk camera, string[] names, ref long value)
    {
        foreach (var name in names)
        {
            if (!SupportsFeature(camera, name, IRaypleSdk.EidFeatureType.eidFeatureTypeInt, requireWrite: false)) continue;

            var readValue = value;
            if (camera.eidGetIntFeatureValue_Net(name, ref readValue) == IRaypleSdk.eidErrorOK)
            {
                value = readValue;
                return true;
            }
        }

        return false;
    }

    private static bool TryGetLongFeatureInfo(IRaypleSdk camera, string[] names, bool requireWrite, ref IRaypleSdk.EidIntFeatureInfo info)
    {
        foreach (var name in names)
        {
            if (!CanInspectFeature(camera, name, IRaypleSdk.EidFeatureType.eidFeatureTypeInt)) continue;

            var readInfo = info;
            if (camera.eidGetIntFeatureInfo_Net(name, ref readInfo) == IRaypleSdk.eidErrorOK)
            {
                info = readInfo;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Delegates to TrySetLongFeature, so the same first-writable-name rule applies.
    /// </summary>
    private static bool TrySetInt(IRaypleSdk camera, string[] names, int value)
    {
        return TrySetLongFeature(camera, names, value);
    }

    private static bool TrySetLongFeature(IRaypleSdk camera, string[] names, long value)
    {
        foreach (var name in names)
        {
            if (!SupportsFeature(camera, name, IRaypleSdk.EidFeatureType.eidFeatureTypeInt, requireWrite: true)) continue;
            if (camera.eidSetIntFeatureValue_Net(name, value) == IRaypleSdk.eidErrorOK) return true;
        }

        return false;
    }

    private static bool TryGetFloatFeature(IRaypleSdk camera, string[] names, ref float value)
    {
        foreach (var name in names)
        {
            if (!SupportsFeature(camera, name, IRaypleSdk.EidFeatureType.eidFeatureTypeFloat, requireWrite: false)) continue;

            double doubleValue = value;
            if (camera.eidGetFloatFeatureValue_Net(name, ref doubleValue) == IRaypleSdk.eidErrorOK)
            {
                value = (float)doubleValue;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Truncates toward zero, so a camera value of 12.9 becomes 12.
    /// </summary>
    private static bool TryGetFloatFeatureAsInt(IRaypleSdk camera, string[] names, ref int value)
    {
        float floatValue = value;
        if (!TryGetFloatFeature(camera, names, ref floatValue)) return false;
        value = (int)floatValue;
        return true;
    }

    private static bool TrySetFloat(IRaypleSdk camera, string[] names, float value)
    {
        foreach (var name in names)
        {
            if (!SupportsFeature(camera, name, IRaypleSdk.EidFeatureType.eidFeatureTypeFloat, requireWrite: true)) continue;
            if (camera.eidSetFloatFeatureValue_Net(name, value) == IRaypleSdk.eidErrorOK) return true;
        }

        return false;
    }

    /// <summary>
    /// Writes a raw numeric enum value without any support check; the call fails if the feature is
    /// absent.
    /// </summary>
    private static bool TrySetEnum(IRaypleSdk camera, string name, ulong value)
    {
        return camera.eidSetEnumFeatureValue_Net(name, value) == IRaypleSdk.eidErrorOK;
    }

    private static void ConfigureTriggerType(IRaypleSdk camera, string symbol)
    {
        TrySetEnumSymbol(camera, "TriggerType", symbol);
    }

    /// <summary>
    /// Puts the camera into single-frame triggering from Line0 on the falling edge, writing each
    /// symbol only when the current value differs or cannot be read. changed is true if any of
    /// those writes succeeded; the RunningMode and TriggerMode writes are always made and do not
    /// count.
    /// </summary>
    private static bool ConfigureHardwareTrigger(IRaypleSdk camera)
    {
        var changed = false;
        var current = "";

        if (!TryGetEnumSymbol(camera, "TriggerType", ref current) || current != "SingleFrame")
        {
            changed |= TrySetEnumSymbol(camera, "TriggerType", "SingleFrame");
        }

        current = "";
        if (!TryGetEnumSymbol(camera, "TriggerSource", ref current) || current != "Line0")
        {
            changed |= TrySetEnumSymbol(camera, "TriggerSource", "Line0");
        }

        current = "";
        if (!TryGetEnumSymbol(camera, "TriggerActivation", ref current) || current != "FallingEdge")
        {
            changed |= TrySetEnumSymbol(camera, "TriggerActivation", "FallingEdge");
        }

        TrySetEnum(camera, "RunningMode", 0);
        TrySetEnum(camera, "TriggerMode", 1);
        return changed;
    }

    /// <summary>
    /// Routes GoodRead to output LineOutOk and NGRead to LineOutErr, which must be distinct values
    /// within 0..2. With setOutputParameters it also forces delay 0, pulse width 100 and no
    /// inversion. isChanged reports whether anything was written, and every failure is logged and
    /// returns false.
    /// </summary>
    private bool ConfigureOutputLines(IRaypleSdk camera, out bool isChanged, bool setOutputParameters)
    {
        isChanged = false;
        var successLine = _parameters.mHikRobotInfo.LineOutOk;
        var failLine = _parameters.mHikRobotInfo.LineOutErr;
        if (successLine is < 0 or > 2 || failLine is < 0 or > 2 || successLine == failLine)
        {
            Log($"IRayple invalid output lines: success={successLine}, fail={failLine}");
            return false;
        }

        string selectorName;
        var outputSymbols = new List<string>();
        // The line numbers index outputSymbols: Output0..Output2 when LineOutputSelector exists,
        // otherwise the probed Line names.
        if (SupportsFeature(camera, "LineOutputSelector", IRaypleSdk.EidFeatureType.eidFeatureTypeEnum, requireWrite: true))
        {
            selectorName = "LineOutputSelector";
            outputSymbols.Add("Output0");
            outputSymbols.Add("Output1");
            outputSymbols.Add("Output2");
        }
        else if (SupportsFeature(camera, "LineSelector", IRaypleSdk.EidFeatureType.eidFeatureTypeEnum, requireWrite: true))
        {
            selectorName = "LineSelector";
            // Probes Line0 to Line5 and keeps lines whose LineOutputSource becomes writable once
            // selected. If only Line1 and Line2 qualify, line number 0 maps to Line1 and number 2
            // fails the count check below. Probing leaves the selector on the last line that
            // accepted selection.
            for (var itemIndex = 0; itemIndex <= 5; itemIndex++)
            {
                var symbol = $"Line{itemIndex}";
                if (!TrySetEnumSymbol(camera, selectorName, symbol)) continue;
                if (SupportsFeature(camera, "LineOutputSource", IRaypleSdk.EidFeatureType.eidFeatureTypeEnum, requireWrite: true))
                {
                    outputSymbols.Add(symbol);
                }
            }
        }
        else
        {
            Log("IRayple output selector is unavailable: LineOutputSelector and LineSelector");
            return false;
        }

        // Rejects a configuration whose line numbers point past the outputs found on this device.
        if (successLine >= outputSymbols.Count || failLine >= outputSymbols.Count)
        {
            Log($"IRayple output numbers are unavailable: success={successLine}, fail={failLine}, found={string.Join(",", outputSymbols)}");
            return false;
        }

        Log($"IRayple output selector: {selectorName}, outputs={string.Join(",", outputSymbols)}");

        var outputs = new (int Index, string Source)[]
        {
            (successLine, "GoodRead"),
            (failLine, "NGRead")
        };

        foreach (var output in outputs)
        {
            var current = "";
            var outputSymbol = outputSymbols[output.Index];
            // The selector must point at the line before LineOutputSource and the output
            // parameters are written, since those features apply to the selected line.
            if (!TryGetEnumSymbol(camera, selectorName, ref current) || current != outputSymbol)
            {
                if (!TrySetEnumSymbol(camera, selectorName, outputSymbol))
                {
                    Log($"IRayple {selectorName}={outputSymbol} write error");
                    return false;
                }
            }

            current = "";
            if (!SupportsFeature(camera, "LineOutputSource", IRaypleSdk.EidFeatureType.eidFeatureTypeEnum, requireWrite: true))
            {
                Log($"IRayple output {output.Index} ({outputSymbol}): LineOutputSource is unavailable");
                return false;
            }

            if (!TryGetEnumSymbol(camera, "LineOutputSource", ref current) || current != output.Source)
            {
                var status = camera.eidSetEnumFeatureSymbol_Net("LineOutputSource", output.Source);
                if (status != IRaypleSdk.eidErrorOK)
                {
                    // On a failed write, the allowed source names and values are collected only
                    // for the log message.
                    var entries = default(IRaypleSdk.EidEnumFeatureEntryList);
                    var enumStatus = camera.eidGetEnumFeatureEntryList_Net("LineOutputSource", ref entries);
                    var sourceOptions = new List<string>();
                    if (enumStatus == IRaypleSdk.eidErrorOK && entries.entryList is not null)
                    {
                        for (var itemIndex = 0; itemIndex < entries.num && itemIndex < entries.entryList.Length; itemIndex++)
                        {
                            sourceOptions.Add($"{entries.entryList[itemIndex].name}={entries.entryList[itemIndex].value}");
                        }
                    }

                    Log($"IRayple output {output.Index} ({outputSymbol}): LineOutputSource={output.Source} write error {status}; current={current}; enumError={enumStatus}; available={string.Join(",", sourceOptions)}");
                    return false;
                }
                isChanged = true;
            }

            // During connect only the source assignment is checked; delay, pulse and polarity are
            // set only when saving settings.
            if (!setOutputParameters)
            {
                Log($"IRayple output {output.Index} ({outputSymbol}): {output.Source}");
                continue;
            }

            // The delay feature may be float or integer depending on the device; a read failure or
            // non-zero value triggers a write of 0, and any other type aborts.
            var delayType = camera.eidGetFeatureType_Net("LineOutputTriggerDelay");
            var delayStatus = IRaypleSdk.eidErrorOK;
            var delayChanged = false;
            if (delayType == IRaypleSdk.EidFeatureType.eidFeatureTypeFloat)
            {
                double delayValue = -1;
                if (camera.eidGetFloatFeatureValue_Net("LineOutputTriggerDelay", ref delayValue) != IRaypleSdk.eidErrorOK || delayValue != 0)
                {
                    delayStatus = camera.eidSetFloatFeatureValue_Net("LineOutputTriggerDelay", 0);
                    delayChanged = true;
                }
            }
            else if (delayType == IRaypleSdk.EidFeatureType.eidFeatureTypeInt)
            {
                long delayValue = -1;
                if (camera.eidGetIntFeatureValue_Net("LineOutputTriggerDelay", ref delayValue) != IRaypleSdk.eidErrorOK || delayValue != 0)
                {
                    delayStatus = camera.eidSetIntFeatureValue_Net("LineOutputTriggerDelay", 0);
                    delayChanged = true;
                }
            }
            else
            {
                Log($"IRayple output {output.Index} ({outputSymbol}): LineOutputTriggerDelay has unsupported type {delayType}");
                return false;
            }

            if (delayStatus != IRaypleSdk.eidErrorOK)
            {
                Log($"IRayple output {output.Index} ({outputSymbol}): LineOutputTriggerDelay=0 write error {delayStatus}; type={delayType}");
                return false;
            }
            isChanged |= delayChanged;

            // Pulse width follows the same float or integer handling, with 100 as the target
            // value.
            var pulseType = camera.eidGetFeatureType_Net("LineOutputPulseWidth");
            var pulseStatus = IRaypleSdk.eidErrorOK;
            var pulseChanged = false;
            if (pulseType == IRaypleSdk.EidFeatureType.eidFeatureTypeFloat)
            {
                double pulseValue = -1;
                if (camera.eidGetFloatFeatureValue_Net("LineOutputPulseWidth", ref pulseValue) != IRaypleSdk.eidErrorOK || pulseValue != 100)
                {
                    pulseStatus = camera.eidSetFloatFeatureValue_Net("LineOutputPulseWidth", 100);
                    pulseChanged = true;
                }
            }
            else if (pulseType == IRaypleSdk.EidFeatureType.eidFeatureTypeInt)
            {
                long pulseValue = -1;
                if (camera.eidGetIntFeatureValue_Net("LineOutputPulseWidth", ref pulseValue) != IRaypleSdk.eidErrorOK || pulseValue != 100)
                {
                    pulseStatus = camera.eidSetIntFeatureValue_Net("LineOutputPulseWidth", 100);
                    pulseChanged = true;
                }
            }
            else
            {
                Log($"IRayple output {output.Index} ({outputSymbol}): LineOutputPulseWidth has unsupported type {pulseType}");
                return false;
            }

            if (pulseStatus != IRaypleSdk.eidErrorOK)
            {
                Log($"IRayple output {output.Index} ({outputSymbol}): LineOutputPulseWidth=100 write error {pulseStatus}; type={pulseType}");
                return false;
            }
            isChanged |= pulseChanged;

            // A failed read is treated like an enabled inversion, so false is written to be
            // certain.
            var invert = false;
            if (!TryGetBoolFeature(camera, new[] { "LineOutputInvertEnable" }, ref invert) || invert)
            {
                if (!TrySetBool(camera, new[] { "LineOutputInvertEnable" }, false))
                {
                    Log($"IRayple line {output.Index}: LineOutputInvertEnable=false write error");
                    return false;
                }
                isChanged = true;
            }

            Log($"IRayple output {output.Index} ({outputSymbol}): {output.Source}, delay=0, duration=100, direct polarity");
        }

        return true;
    }

    /// <summary>
    /// Reads the symbol into a 128-byte buffer passed by reference to its first element, decodes it
    /// as ASCII and trims trailing NUL bytes. value is left unchanged on failure.
    /// </summary>
    private static bool TryGetEnumSymbol(IRaypleSdk camera, string name, ref string value)
    {
        var bytes = new byte[128];
        var status = camera.eidGetEnumFeatureSymbol_Net(name, ref bytes[0], (uint)bytes.Length);
        if (status != IRaypleSdk.eidErrorOK) return false;

        value = Encoding.ASCII.GetString(bytes).TrimEnd('\0');
        return true;
    }

    private static bool TrySetEnumSymbol(IRaypleSdk camera, string name, string value)
    {
        return camera.eidSetEnumFeatureSymbol_Net(name, value) == IRaypleSdk.eidErrorOK;
    }

    /// <summary>
    /// Executes a command only when it is offered as a writable command feature; otherwise returns
    /// false without calling the SDK.
    /// </summary>
    private static bool TryExec(IRaypleSdk camera, string name)
    {
        if (!SupportsFeature(camera, name, IRaypleSdk.EidFeatureType.eidFeatureTypeCommand, requireWrite: true)) return false;
        return camera.eidExecCommandFeature_Net(name) == IRaypleSdk.eidErrorOK;
    }

    /// <summary>
    /// Clamps to min..max, then, when inc is above 1, rounds down to min plus a whole multiple of
    /// inc. Example: min 2, max 1000, inc 5, value 14 gives offset 12, 12 / 5 * 5 = 10, so 12;
    /// value 1003 clamps to 1000 and aligns to 997.
    /// </summary>
    private static long ClampToIntFeatureRange(long value, IRaypleSdk.EidIntFeatureInfo info)
    {
        var clamped = Math.Max(info.min, Math.Min(info.max, value));
        if (info.inc <= 1) return clamped;

        var offset = clamped - info.min;
        var withIncrement = info.min + (offset / info.inc) * info.inc;
        return Math.Max(info.min, Math.Min(info.max, withIncrement));
    }

    /// <summary>
    /// Ignores ranges where max is below min; inc is raised to at least 1 so later steps are never
    /// zero.
    /// </summary>
    private static void ApplyIntFeatureLimits(CameraParameters_Class parameters, IRaypleSdk.EidIntFeatureInfo info)
    {
        if (info.max < info.min) return;

        parameters.FocusStepMin = ClampToInt32(info.min);
        parameters.FocusStepMax = ClampToInt32(info.max);
        parameters.FocusStepInc = Math.Max(1, ClampToInt32(info.inc));
        parameters.FocusStepHasLimits = true;
    }

    /// <summary>
    /// Saturates instead of wrapping, so 5,000,000,000 becomes int.MaxValue.
    /// </summary>
    private static int ClampToInt32(long value)
    {
        if (value < int.MinValue) return int.MinValue;
        if (value > int.MaxValue) return int.MaxValue;
        return (int)value;
    }

    /// <summary>
    /// Priority order: the cached step while fallback is active, then a positive camera step, then
    /// the cached step, then the feature increment, then 1.
    /// </summary>
    private long ResolveManualFocusStep(long cameraFocusStep, long increment)
    {
        if (_useLocalFocusStepFallback && _localFocusStep > 0) return _localFocusStep;
        if (cameraFocusStep > 0) return cameraFocusStep;
        if (_localFocusStep > 0) return _localFocusStep;
        if (increment <= 0) return 1;
        return increment;
    }

    /// <summary>
    /// Also marks the unavailability message as logged, so GetCameraCurrentSettings does not report
    /// the same problem again.
    /// </summary>
    private void ApplyLocalFocusStepFallback(int value, string logMessage)
    {
        _localFocusStep = NormalizeFocusStep(value);
        _useLocalFocusStepFallback = true;
        _focusStepReadUnavailableLogged = true;
        SaveLocalFocusStep();
        Log(logMessage);
    }

    /// <summary>
    /// Any missing file, read error, non-number or value of zero or less yields
    /// DefaultLocalFocusStep.
    /// </summary>
    private int LoadLocalFocusStep()
    {
        try
        {
            if (!File.Exists(_localFocusStepPath)) return DefaultLocalFocusStep;
            var text = File.ReadAllText(_localFocusStepPath).Trim();
            return int.TryParse(text, out var value) && value > 0 ? value : DefaultLocalFocusStep;
        }
        catch
        {
            return DefaultLocalFocusStep;
        }
    }

    /// <summary>
    /// Creates the Config directory when needed; write errors are only logged, so the in-memory
    /// value stays in use.
    /// </summary>
    private void SaveLocalFocusStep()
    {
        try
        {
            var dir = Path.GetDirectoryName(_localFocusStepPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(_localFocusStepPath, _localFocusStep.ToString());
        }
        catch (Exception ex)
        {
            Log("IRayple local FocusStep save error: " + ex.Message);
        }
    }

    private static int NormalizeFocusStep(int value)
    {
        return value > 0 ? value : DefaultLocalFocusStep;
    }

    /// <summary>
    /// Tries a direct read first, then retries with grabbing stopped. If grabbing cannot be
    /// stopped, the helper returns (false, 0) and the method reports failure with value unchanged.
    /// </summary>
    private bool TryReadFocusStep(ref int value)
    {
        if (_camera is null) return false;
        if (TryGetIntFeature(_camera, FocusStepFeatureNames, ref value)) return true;

        var currentValue = value;
        var ok = ExecuteWithGrabbingRestart(() =>
        {
            var localValue = currentValue;
            var readed = TryGetIntFeature(_camera, FocusStepFeatureNames, ref localValue);
            return (readed, localValue);
        }, "read FocusStep");

        if (ok.readed) value = ok.localValue;
        return ok.readed;
    }

    /// <summary>
    /// Same two-step approach as TryReadFocusStep, for the range and increment of FocusStep.
    /// </summary>
    private bool TryGetFocusStepInfo(ref IRaypleSdk.EidIntFeatureInfo info)
    {
        if (_camera is null) return false;
        if (TryGetLongFeatureInfo(_camera, FocusStepFeatureNames, requireWrite: false, ref info)) return true;

        var currentInfo = info;
        var ok = ExecuteWithGrabbingRestart(() =>
        {
            var localInfo = currentInfo;
            var readed = TryGetLongFeatureInfo(_camera, FocusStepFeatureNames, requireWrite: false, ref localInfo);
            return (readed, localInfo);
        }, "read FocusStep info");

        if (ok.readed) info = ok.localInfo;
        return ok.readed;
    }

    /// <summary>
    /// Writes directly first, then retries once with grabbing stopped; a failed stop gives false.
    /// </summary>
    private bool TryWriteFocusStep(int value)
    {
        if (_camera is null) return false;
        if (TrySetInt(_camera, FocusStepFeatureNames, value)) return true;

        return ExecuteWithGrabbingRestart(() => TrySetInt(_camera, FocusStepFeatureNames, value), "write FocusStep");
    }

    /// <summary>
    /// Stops grabbing, runs the action, and restarts grabbing in finally even if the action throws.
    /// Returns default(T) when disconnected or when stopping fails, for example false or (false,
    /// 0). A failed restart is only logged, and the action's result is still returned.
    /// </summary>
    private T? ExecuteWithGrabbingRestart<T>(Func<T> action, string operationName)
    {
        if (_camera is null)
        {
            return default;
        }

        var stopStatus = _camera.eidStopGrabbing_Net();
        if (stopStatus != IRaypleSdk.eidErrorOK)
        {
            Log($"IRayple could not stop grabbing to {operationName}: {stopStatus}");
            return default;
        }

        try
        {
            return action();
        }
        finally
        {
            var startStatus = _camera.eidStartGrabbing_Net(0);
            if (startStatus != IRaypleSdk.eidErrorOK)
            {
                Log($"IRayple could not restart grabbing after {operationName}: {startStatus}");
            }
        }
    }

    /// <summary>
    /// Records the message first so _lastLog is set even if logging fails. File logging errors go
    /// to standard error; the logging event is raised afterwards on the caller's thread.
    /// </summary>
    private void Log(string message)
    {
        _lastLog = message;

        try
        {
            Common.Logging.LogFile(_parameters, "IRaipleCam.txt", message, nameof(IRaypleNet_Class));
        }
        catch (Exception logEx)
        {
            Console.Error.WriteLine($"IRayple log error: {logEx}");
        }

        onCameraLogging?.Invoke(message, nameof(IRaypleNet_Class));
    }

    /// <summary>
    /// Each list is tried in order and the first name supported by the connected device is used, so
    /// the order sets precedence between alternative feature names.
    /// </summary>
    private static readonly string[] DirectDmFeatureNames = ["DMEnable", "DMECC000-140Enable", "DotMatrixCodeEnable", "MatrixCodeGS1Enable", "DMCode", "DataMatrix", "CodeDM"];
    private static readonly string[] QrFeatureNames = ["CQREnable", "QREnable", "QRCode", "QR", "CodeQR"];
    private static readonly string[] DirectCode128FeatureNames = ["CODE128Enable", "CODE128", "Code128"];
    private static readonly string[] DirectEan13FeatureNames = ["EAN13Enable", "EAN13", "CodeEAN13"];
    private static readonly string[] UpcaFeatureNames = ["UPCAEnable", "UPCA"];
    private static readonly string[] ExposureTimeFeatureNames = ["ExposureTime"];
    private static readonly string[] GainFeatureNames = ["GainRaw", "Gain"];
    private static readonly string[] FrameRateFeatureNames = ["FrameRate", "FrameRateMax", "AcquisitionFrameRate", "ResultingFrameRate"];
    private static readonly string[] DecodeTimeoutFeatureNames = ["DeCodeTimeOut", "BarCodeDeCodeTimeOut", "WaitingTime", "ReadTimeout", "CamTimeout"];
    private static readonly string[] AutoFocusCommandNames = ["AutoFocus"];
    private static readonly string[] FocusStepFeatureNames = ["FocusStep"];
    private static readonly string[] FocusPositionWriteFeatureNames = ["FocusPosition"];
    /// <summary>
    /// Position is read preferably from NowFocusPosition, while writes go only to FocusPosition.
    /// </summary>
    private static readonly string[] FocusPositionReadFeatureNames = ["NowFocusPosition", "FocusPosition", "CurrentStep"];
    /// <summary>
    /// StoreFocusPosition executes both commands, not just the first supported one.
    /// </summary>
    private static readonly string[] FocusSaveCommandNames = ["FocusPositionSave", "UserSetSave"];
}
