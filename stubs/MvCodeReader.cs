// STAND-IN: replaces the camera vendor's code-reader SDK (MvCodeReader), which cannot be had here.
// Only the members HikNet_Class calls. It enumerates one GigE reader at the address in the
// environment variable WLINE_CAMERA_IP (127.0.0.1 if unset) and, while grabbing, listens on
// 127.0.0.1:WLINE_CAMERA_PORT (2001 if unset): each text line received is one frame, its codes
// separated by '|' (an empty line is a frame with no code). Each frame reaches the registered
// callback as a small JPEG with the codes. Feature values set are kept and read back.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using SkiaSharp;

public class MvCodeReader
{
    public const int MV_CODEREADER_GIGE_DEVICE = 1;
    public const int MV_CODEREADER_MAX_CODES = 8;
    public const int MV_CODEREADER_CODE_LEN = 256;
    public const int MV_CODEREADER_E_NODATA = unchecked((int)0x80000007);
    public const int MV_CODEREADER_E_HANDLE = unchecked((int)0x80000000);

    public delegate void cbOutputEx2delegate(IntPtr pData, IntPtr pstFrameInfoEx2, IntPtr pUser);

    public enum MvGvspPixelType : uint { PixelType_Gvsp_Undefined = 0, PixelType_Gvsp_Jpeg = 0x80180001 }

    [StructLayout(LayoutKind.Sequential)]
    public struct MV_CODEREADER_DEVICE_INFO_LIST
    {
        public uint nDeviceNum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public IntPtr[] pDeviceInfo;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct MV_CODEREADER_SPECIAL_INFO
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 540)]
        public byte[] stGigEInfo;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct MV_CODEREADER_DEVICE_INFO
    {
        public uint nTLayerType;
        public MV_CODEREADER_SPECIAL_INFO SpecialInfo;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct MV_CODEREADER_GIGE_DEVICE_INFO
    {
        public uint nCurrentIp;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string chManufacturerName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string chModelName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string chDeviceVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string chSerialNumber;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct MV_CODEREADER_STRINGVALUE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string chCurValue;
    }
    public struct MV_CODEREADER_ENUMVALUE { public uint nCurValue; }
    public struct MV_CODEREADER_FLOATVALUE { public float fCurValue; }
    public struct MV_CODEREADER_INTVALUE_EX { public long nCurValue; }
    [StructLayout(LayoutKind.Sequential)]
    public struct MV_CODEREADER_POINT_I { public int x; public int y; }
    [StructLayout(LayoutKind.Sequential)]
    public struct MV_CODEREADER_BCR_INFO_EX2
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MV_CODEREADER_CODE_LEN)] public byte[] chCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public MV_CODEREADER_POINT_I[] pt;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct MV_CODEREADER_RESULT_BCR_EX2
    {
        public uint nCodeNum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MV_CODEREADER_MAX_CODES)] public MV_CODEREADER_BCR_INFO_EX2[] stBcrInfoEx2;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct MV_CODEREADER_UNPARSED_BCR_LIST { public IntPtr pstCodeListEx2; }
    [StructLayout(LayoutKind.Sequential)]
    public struct MV_CODEREADER_IMAGE_OUT_INFO_EX2
    {
        public ushort nWidth;
        public ushort nHeight;
        public MvGvspPixelType enPixelType;
        public uint nFrameLen;
        public MV_CODEREADER_UNPARSED_BCR_LIST UnparsedBcrList;
    }

    private static readonly List<IntPtr> devicesInfo = new();
    private readonly ConcurrentDictionary<string, object> features = new();
    private bool isOpen;
    private cbOutputEx2delegate? callback;
    private IntPtr callbackUser;
    private TcpListener? listener;
    private CancellationTokenSource? grabbing;

    public MvCodeReader()
    {
        features["DeviceVersion"] = "V3.1.4";
    }

    /// <summary>
    /// Returns a fixed number in this stub, whereas the vendor SDK reports the version of the
    /// installed library.
    /// </summary>
    public static uint MV_CODEREADER_GetSDKVersion_NET() => 0x01000000;

    private static string CameraIp => Environment.GetEnvironmentVariable("WLINE_CAMERA_IP") ?? "127.0.0.1";
    private static int CameraPort => int.TryParse(Environment.GetEnvironmentVariable("WLINE_CAMERA_PORT"), out int p) ? p : 2001;

    public static int MV_CODEREADER_EnumDevices_NET(ref MV_CODEREADER_DEVICE_INFO_LIST stDevList, int nTLayerType)
    {
        if (!IPAddress.TryParse(CameraIp, out IPAddress? ip)) { stDevList.nDeviceNum = 0; return 0; }
        byte[] b = ip.GetAddressBytes();
        var gige = new MV_CODEREADER_GIGE_DEVICE_INFO
        {
            nCurrentIp = (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]),
            chManufacturerName = "Stand-in", chModelName = "CodeReader", chDeviceVersion = "V3.1.4", chSerialNumber = "0001"
        };
        var info = new MV_CODEREADER_DEVICE_INFO { nTLayerType = MV_CODEREADER_GIGE_DEVICE, SpecialInfo = new MV_CODEREADER_SPECIAL_INFO { stGigEInfo = new byte[540] } };
        IntPtr pg = Marshal.AllocHGlobal(Marshal.SizeOf<MV_CODEREADER_GIGE_DEVICE_INFO>());
        Marshal.StructureToPtr(gige, pg, false);
        Marshal.Copy(pg, info.SpecialInfo.stGigEInfo, 0, Marshal.SizeOf<MV_CODEREADER_GIGE_DEVICE_INFO>());
        Marshal.FreeHGlobal(pg);
        IntPtr pi = Marshal.AllocHGlobal(Marshal.SizeOf<MV_CODEREADER_DEVICE_INFO>());
        Marshal.StructureToPtr(info, pi, false);
        lock (devicesInfo) devicesInfo.Add(pi);
        stDevList.pDeviceInfo = new IntPtr[16];
        stDevList.pDeviceInfo[0] = pi;
        stDevList.nDeviceNum = 1;
        return 0;
    }

    /// <summary>
    /// Only the layer type is checked and no handle is made, whereas the SDK creates a handle bound
    /// to the given device.
    /// </summary>
    public int MV_CODEREADER_CreateHandle_NET(ref MV_CODEREADER_DEVICE_INFO stDevInfo)
        => stDevInfo.nTLayerType == MV_CODEREADER_GIGE_DEVICE ? 0 : MV_CODEREADER_E_HANDLE;
    /// <summary>
    /// Always succeeds without connecting to anything, whereas the SDK fails to open a device it
    /// cannot reach.
    /// </summary>
    public int MV_CODEREADER_OpenDevice_NET() { isOpen = true; return 0; }
    public int MV_CODEREADER_CloseDevice_NET() { MV_CODEREADER_StopGrabbing_NET(); isOpen = false; return 0; }
    public int MV_CODEREADER_DestroyHandle_NET() { isOpen = false; return 0; }

    private int Set(string key, object value) { if (!isOpen) return MV_CODEREADER_E_HANDLE; features[key] = value; return 0; }
    public int MV_CODEREADER_SetEnumValue_NET(string key, uint value) => Set(key, value);
    public int MV_CODEREADER_SetFloatValue_NET(string key, float value) => Set(key, value);
    public int MV_CODEREADER_SetIntValue_NET(string key, long value) => Set(key, value);
    public int MV_CODEREADER_SetBoolValue_NET(string key, bool value) => Set(key, value);
    /// <summary>
    /// The key is ignored and no command runs, whereas the SDK executes the named command on the
    /// device.
    /// </summary>
    public int MV_CODEREADER_SetCommandValue_NET(string key) => isOpen ? 0 : MV_CODEREADER_E_HANDLE;

    private bool Get(string key, out object value)
    {
        value = 0;
        return isOpen && features.TryGetValue(key, out value!);
    }
    public int MV_CODEREADER_GetStringValue_NET(string key, ref MV_CODEREADER_STRINGVALUE v)
    {
        if (!Get(key, out object o)) return MV_CODEREADER_E_NODATA;
        v.chCurValue = o.ToString() ?? ""; return 0;
    }
    public int MV_CODEREADER_GetEnumValue_NET(string key, ref MV_CODEREADER_ENUMVALUE v)
    {
        if (!isOpen) return MV_CODEREADER_E_HANDLE;
        // A key never set reads as 0 with success in this stub, whereas the SDK returns an error
        // for a feature the device does not have.
        v.nCurValue = Get(key, out object o) ? Convert.ToUInt32(o) : 0; return 0;
    }
    public int MV_CODEREADER_GetFloatValue_NET(string key, ref MV_CODEREADER_FLOATVALUE v)
    {
        if (!isOpen) return MV_CODEREADER_E_HANDLE;
        v.fCurValue = Get(key, out object o) ? Convert.ToSingle(o) : 0; return 0;
    }
    public int MV_CODEREADER_GetIntValue_NET(string key, ref MV_CODEREADER_INTVALUE_EX v)
    {
        if (!isOpen) return MV_CODEREADER_E_HANDLE;
        v.nCurValue = Get(key, out object o) ? Convert.ToInt64(o) : 0; return 0;
    }

    public int MV_CODEREADER_RegisterImageCallBackEx2_NET(cbOutputEx2delegate cb, IntPtr pUser)
    {
        callback = cb; callbackUser = pUser; return 0;
    }

    public int MV_CODEREADER_StartGrabbing_NET()
    {
        if (!isOpen) return MV_CODEREADER_E_HANDLE;
        if (grabbing != null) return 0;
        try
        {
            listener = new TcpListener(IPAddress.Loopback, CameraPort);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
        }
        catch (SocketException) { listener = null; return MV_CODEREADER_E_HANDLE; }
        grabbing = new CancellationTokenSource();
        var token = grabbing.Token;
        var lst = listener;
        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await lst.AcceptTcpClientAsync(token); } catch { return; }
                _ = Task.Run(async () =>
                {
                    using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                    string? line;
                    try
                    {
                        while (!token.IsCancellationRequested && (line = await reader.ReadLineAsync(token)) != null)
                            SendFrame(line.Length == 0 ? Array.Empty<string>() : line.Split('|'));
                    }
                    catch { }
                    client.Dispose();
                });
            }
        });
        return 0;
    }

    public int MV_CODEREADER_StopGrabbing_NET()
    {
        grabbing?.Cancel();
        grabbing = null;
        listener?.Stop();
        listener = null;
        return 0;
    }

    private void SendFrame(string[] codes)
    {
        var cb = callback;
        if (cb == null) return;
        byte[] jpeg;
        using (var bmp = new SKBitmap(16, 16))
        {
            // The frame is a blank white 16x16 image with no codes drawn on it and fixed corner
            // points, whereas the SDK delivers the camera's image and where each code lies in it.
            bmp.Erase(SKColors.White);
            using var img = SKImage.FromBitmap(bmp);
            jpeg = img.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
        }
        var list = new MV_CODEREADER_RESULT_BCR_EX2 { nCodeNum = (uint)Math.Min(codes.Length, MV_CODEREADER_MAX_CODES), stBcrInfoEx2 = new MV_CODEREADER_BCR_INFO_EX2[MV_CODEREADER_MAX_CODES] };
        for (int i = 0; i < MV_CODEREADER_MAX_CODES; i++)
        {
            list.stBcrInfoEx2[i] = new MV_CODEREADER_BCR_INFO_EX2 { chCode = new byte[MV_CODEREADER_CODE_LEN], pt = new MV_CODEREADER_POINT_I[4] };
            if (i < list.nCodeNum)
            {
                byte[] b = Encoding.UTF8.GetBytes(codes[i]);
                Array.Copy(b, list.stBcrInfoEx2[i].chCode, Math.Min(b.Length, MV_CODEREADER_CODE_LEN - 1));
                list.stBcrInfoEx2[i].pt = new[] { new MV_CODEREADER_POINT_I { x = 1, y = 1 }, new MV_CODEREADER_POINT_I { x = 14, y = 1 }, new MV_CODEREADER_POINT_I { x = 14, y = 14 }, new MV_CODEREADER_POINT_I { x = 1, y = 14 } };
            }
        }
        IntPtr pList = Marshal.AllocHGlobal(Marshal.SizeOf<MV_CODEREADER_RESULT_BCR_EX2>());
        IntPtr pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<MV_CODEREADER_IMAGE_OUT_INFO_EX2>());
        IntPtr pData = Marshal.AllocHGlobal(jpeg.Length);
        try
        {
            Marshal.StructureToPtr(list, pList, false);
            var info = new MV_CODEREADER_IMAGE_OUT_INFO_EX2 { nWidth = 16, nHeight = 16, enPixelType = MvGvspPixelType.PixelType_Gvsp_Jpeg, nFrameLen = (uint)jpeg.Length, UnparsedBcrList = new MV_CODEREADER_UNPARSED_BCR_LIST { pstCodeListEx2 = pList } };
            Marshal.StructureToPtr(info, pInfo, false);
            Marshal.Copy(jpeg, 0, pData, jpeg.Length);
            cb(pData, pInfo, callbackUser);
        }
        finally
        {
            Marshal.FreeHGlobal(pList); Marshal.FreeHGlobal(pInfo); Marshal.FreeHGlobal(pData);
        }
    }
}
