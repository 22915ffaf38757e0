/*
 * Extra operations on the Hikrobot code-reader wrapper, mostly through the MvCodeReader SDK object
 * m_cMyDevice, whose calls return 0 on success. Reads use the GetFloat, GetInt and GetFlag
 * helpers, which fall back to a default on any nonzero result, while SetInitSettings collects
 * result codes and saves the user set only when all writes succeed. ApplyTimingSettings mirrors
 * accepted values into hikInfo, exposed explicitly for ICameraDevice; SDK exceptions are logged
 * through Logging.LogHikCatch and become false, -1 or null.
 */
using Common;

namespace Devices
{
    /// <summary>
    /// Члены ICameraDevice, которых не было у HikNet_Class под этими именами.
    /// </summary>
    partial class HikNet_Class
    {
        HikRobotInfo ICameraDevice.hikInfo => hikInfo;

        public bool HikRobotClose(bool isReturnToNormalMode)
        {
            // Normal mode is restored only when requested and not already active; a failure there
            // is logged and the close still goes ahead through the parameterless overload.
            if (isReturnToNormalMode && !isModeNormal)
            {
                try { setModeNormal(isGrabbing, false); }
                catch (Exception ex) { Logging.LogHikCatch(mParam, ex, "HikRobotClose"); }
            }
            return HikRobotClose();
        }

        public int GetSelectedPosition()
        {
            try
            {
                MvCodeReader.MV_CODEREADER_ENUMVALUE stEnumValue = new MvCodeReader.MV_CODEREADER_ENUMVALUE();
                // A nonzero SDK result and an exception both give -1, so -1 means the position
                // could not be read.
                if (m_cMyDevice.MV_CODEREADER_GetEnumValue_NET("FocusPosition", ref stEnumValue) != 0) return -1;
                return (int)stEnumValue.nCurValue;
            }
            catch (Exception ex)
            {
                Logging.LogHikCatch(mParam, ex, "GetSelectedPosition");
                return -1;
            }
        }

        public bool ApplyTimingSettings(TalriRix.WLineCommon.TimingSettings timing, bool rejectFromCamera)
        {
            if (timing == null) return false;
            // The trigger delay is always attempted; if it fails the result is false, but the
            // reject-line settings below are still tried.
            bool ok = SetTriggerDelay(timing.CamTriggerDelay);
            // hikInfo changes only after a successful write, so a rejected value leaves the
            // previous one there.
            if (ok) hikInfo.TriggerOffset = timing.CamTriggerDelay;
            // Линия отбраковки камеры задаётся, только когда отбраковывает камера
            if (rejectFromCamera)
            {
                if (SetLineOutDelay(timing.PlkRejectDelay)) hikInfo.LineOutDelay = timing.PlkRejectDelay; else ok = false;
                if (SetLineOutDuration(timing.PlkRejectDuration)) hikInfo.LineOutDuration = timing.PlkRejectDuration; else ok = false;
            }
            return ok;
        }

        public async Task<bool> SetAutoFocus(TimeSpan timeout)
        {
            // After the timeout WaitAsync returns control and false is returned, but the autofocus
            // task is not cancelled and keeps running; exceptions other than the timeout reach the
            // caller.
            try { return await Task.Run(() => SetAutoFocus()).WaitAsync(timeout); }
            catch (TimeoutException) { return false; }
        }

        private float GetFloat(string key, float def)
        {
            MvCodeReader.MV_CODEREADER_FLOATVALUE v = new MvCodeReader.MV_CODEREADER_FLOATVALUE();
            // Any nonzero SDK result keeps def, so keys the reader can't answer show the class
            // defaults.
            return m_cMyDevice.MV_CODEREADER_GetFloatValue_NET(key, ref v) == 0 ? v.fCurValue : def;
        }
        private int GetInt(string key, int def)
        {
            MvCodeReader.MV_CODEREADER_INTVALUE_EX v = new MvCodeReader.MV_CODEREADER_INTVALUE_EX();
            return m_cMyDevice.MV_CODEREADER_GetIntValue_NET(key, ref v) == 0 ? (int)v.nCurValue : def;
        }
        private bool GetFlag(string key, bool def)
        {
            MvCodeReader.MV_CODEREADER_ENUMVALUE v = new MvCodeReader.MV_CODEREADER_ENUMVALUE();
            // An enum value counts as enabled when it is nonzero.
            return m_cMyDevice.MV_CODEREADER_GetEnumValue_NET(key, ref v) == 0 ? v.nCurValue != 0 : def;
        }

        public CameraParameters_Class GetInitSettings()
        {
            try
            {
                // A reader that does not answer has no settings to show
                if (!TestCamera()) return null;
                // A default-constructed instance supplies the fallback for each key the reader
                // does not answer.
                CameraParameters_Class d = new CameraParameters_Class();
                // Frame rate and exposure are floats on the device and are truncated here, e.g.
                // 29.97 becomes 29.
                return new CameraParameters_Class
                {
                    MaxFrequency = (int)GetFloat("AcquisitionFrameRate", d.MaxFrequency),
                    ExposureTime = (int)GetFloat("ExposureTime", d.ExposureTime),
                    Gain = GetFloat("Gain", d.Gain),
                    CamTimeout = GetInt("AlgorithmRunTimeLimit", d.CamTimeout),
                    FocusStep = GetInt("FocusStep", d.FocusStep),
                    isDMatrix = GetFlag("DataMatrixEnable", d.isDMatrix),
                    isQRCode = GetFlag("QRCodeEnable", d.isQRCode),
                    isEAN128 = GetFlag("Code128Enable", d.isEAN128),
                    isEAN13 = GetFlag("EAN13Enable", d.isEAN13)
                };
            }
            catch (Exception ex)
            {
                Logging.LogHikCatch(mParam, ex, "GetInitSettings");
                return null;
            }
        }

        public bool SetInitSettings(CameraParameters_Class CamParameters)
        {
            if (CamParameters == null) return false;
            try
            {
                // Every setter runs even after one fails; OR-ing the results is nonzero when any
                // write failed, though the combined value need not equal one SDK error code.
                int nRet = m_cMyDevice.MV_CODEREADER_SetFloatValue_NET("AcquisitionFrameRate", CamParameters.MaxFrequency);
                nRet |= m_cMyDevice.MV_CODEREADER_SetFloatValue_NET("ExposureTime", CamParameters.ExposureTime);
                nRet |= m_cMyDevice.MV_CODEREADER_SetFloatValue_NET("Gain", CamParameters.Gain);
                nRet |= m_cMyDevice.MV_CODEREADER_SetIntValue_NET("AlgorithmRunTimeLimit", CamParameters.CamTimeout);
                nRet |= m_cMyDevice.MV_CODEREADER_SetIntValue_NET("FocusStep", CamParameters.FocusStep);
                nRet |= m_cMyDevice.MV_CODEREADER_SetEnumValue_NET("DataMatrixEnable", CamParameters.isDMatrix ? 1u : 0u);
                nRet |= m_cMyDevice.MV_CODEREADER_SetEnumValue_NET("QRCodeEnable", CamParameters.isQRCode ? 1u : 0u);
                nRet |= m_cMyDevice.MV_CODEREADER_SetEnumValue_NET("Code128Enable", CamParameters.isEAN128 ? 1u : 0u);
                nRet |= m_cMyDevice.MV_CODEREADER_SetEnumValue_NET("EAN13Enable", CamParameters.isEAN13 ? 1u : 0u);
                if (nRet != 0)
                {
                    Logging.LogHikCatch(mParam, $"Ошибка записи параметров камеры ({nRet:X})", "SetInitSettings");
                    return false;
                }
                // The user set is saved only after every write succeeded; after a failure nothing
                // is saved.
                return m_cMyDevice.MV_CODEREADER_SetCommandValue_NET("UserSetSave") == 0;
            }
            catch (Exception ex)
            {
                Logging.LogHikCatch(mParam, ex, "SetInitSettings");
                return false;
            }
        }

        /// <summary>
        /// Ручной шаг фокуса: direction &gt; 0 - ближе, &lt; 0 - дальше, на FocusStep.
        /// </summary>
        public bool ManualStep(int direction)
        {
            // A zero direction does nothing and returns false; a positive one sets FocusDirection
            // to 1, a negative one to 0.
            if (direction == 0) return false;
            try
            {
                int nRet = m_cMyDevice.MV_CODEREADER_SetEnumValue_NET("FocusDirection", direction > 0 ? 1u : 0u);
                // The step move is sent only after the direction was accepted.
                if (nRet == 0) nRet = m_cMyDevice.MV_CODEREADER_SetCommandValue_NET("FocusStepMove");
                return nRet == 0;
            }
            catch (Exception ex)
            {
                Logging.LogHikCatch(mParam, ex, "ManualStep");
                return false;
            }
        }

        public bool StoreFocusPosition()
        {
            // Sends the same UserSetSave command that SetInitSettings ends with.
            try { return m_cMyDevice.MV_CODEREADER_SetCommandValue_NET("UserSetSave") == 0; }
            catch (Exception ex)
            {
                Logging.LogHikCatch(mParam, ex, "StoreFocusPosition");
                return false;
            }
        }
    }
}
