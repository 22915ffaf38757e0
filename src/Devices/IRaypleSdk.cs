/*
 * Binds the native libEasyID shared library and wraps its entry points in a class that holds one
 * device handle. The structs and enums mirror native memory layouts so that call results can be
 * marshaled into them. The private extern declarations expose the native functions, and each
 * public *_Net method forwards to one of them, adding the stored handle where needed.
 * eidCreateDevice_Net fills the handle, the instance wrappers pass it to open the device, read or
 * write features, grab frames and register callbacks, and eidReleaseHandle_Net frees it. Most
 * wrappers return the native int status unchanged, to be compared against the eidError* codes.
 */
using System;
using System.Runtime.InteropServices;

namespace Devices
{
    public class IRaypleSdk
    {
        /// <summary>
        /// Resolved by the runtime's native library loader on the first call to any import below.
        /// If it cannot be loaded, that first call throws DllNotFoundException rather than
        /// returning an error code.
        /// </summary>
        private const string EasyIdNativeLibrary = "libEasyID.so";

        // Error code
        public static int eidErrorOK = 0;              // success, no error
        /// <summary>
        /// The wrappers return these codes from the native side unchanged. eidCreateDevice_Net is
        /// the only wrapper that picks one itself: eidErrorOK when a handle was created, or
        /// eidErrorNullPtr when it was not.
        /// </summary>
        public static int eidErrorUnknown = 1;
        public static int eidErrorInternalError = 2;
        public static int eidErrorInvalidParameter = 3;
        public static int eidErrorNotConnected = 4;
        public static int eidErrorNotFound = 5;
        public static int eidErrorTimeout = 6;
        public static int eidErrorNotImplemented = 7;
        public static int eidErrorRepeatOperation = 8;
        public static int eidErrorNullPtr = 9;
        public static int eidErrorReadDataFail = 10;
        public static int eidErrorWriteDataFail = 11;
        public static int eidErrorDataCheckFail = 12;
        public static int eidErrorImageSizeError = 13;
        public static int eidErrorImageTypeError = 14;
        public static int eidErrorImageDataTypeError = 15;
        public static int eidErrorSerializeFail = 16;
        public static int eidErrorDeserializeFail = 17;
        public static int eidErrorOpenFileFail = 18;
        public static int eidErrorWriteFileFail = 19;
        public static int eidErrorInvalidHandle = 20;
        public static int eidErrorInsufficientBuffer = 21;

        // Pixel format
        private const Int32 EID_GVSP_PIX_MONO = 0x01000000;
        /// <summary>
        /// The top byte of an EidPixelFormat value holds the colour class. For example,
        /// eidPixelRGB8 = 0x02180014 carries 0x02000000, the colour bit, and eidPixelMono8 =
        /// 0x01080001 carries 0x01000000, the mono bit.
        /// </summary>
        private const Int32 EID_GVSP_PIX_COLOR = 0x02000000;
        /// <summary>
        /// 0x80000000 exceeds Int32.MaxValue, so the cast must be unchecked to compile. The stored
        /// value is -2147483648.
        /// </summary>
        private const Int32 EID_GVSP_PIX_CUSTOM = unchecked((Int32)0x80000000);
        /// <summary>
        /// ANDing a pixel format with this mask keeps only the colour-class byte. For example,
        /// 0x02180014 &amp; 0xFF000000 = 0x02000000.
        /// </summary>
        private const Int32 EID_GVSP_PIX_COLOR_MASK = unchecked((Int32)0xFF000000);

        /// <summary>
        /// Equals the SizeConst of most fixed-length string fields below, such as the 64-character
        /// names in EidDeviceInfo.
        /// </summary>
        private const Int32 EID_INFO_STR_LEN = 64;

        // Data length of single pixel
        private const Int32 EID_PIX_OCCUPY1BIT = 0x00010000;
        /// <summary>
        /// These values sit in bits 16–23 of a pixel format and give the bits per pixel. For
        /// example, eidPixelRGB8 = 0x02180014 contains 0x00180000, which is EID_PIX_OCCUPY24BIT,
        /// and eidPixelMono12Packed = 0x010C0006 contains 0x000C0000, which is 12 bits.
        /// </summary>
        private const Int32 EID_PIX_OCCUPY2BIT = 0x00020000;
        private const Int32 EID_PIX_OCCUPY4BIT = 0x00040000;
        private const Int32 EID_PIX_OCCUPY8BIT = 0x00080000;
        private const Int32 EID_PIX_OCCUPY12BIT = 0x000C0000;
        private const Int32 EID_PIX_OCCUPY16BIT = 0x00100000;
        private const Int32 EID_PIX_OCCUPY24BIT = 0x00180000;
        private const Int32 EID_PIX_OCCUPY32BIT = 0x00200000;
        private const Int32 EID_PIX_OCCUPY36BIT = 0x00240000;
        private const Int32 EID_PIX_OCCUPY48BIT = 0x00300000;

        /// <summary>
        /// Two 32-bit ints laid out in order. EidCodeInfo.position embeds a fixed array of four of
        /// these.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EidPoint
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// No CharSet is given, so the marshaler's default Ansi applies. Each char field therefore
        /// occupies one byte in native memory, not two.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EidQuality
        {
            public Int32 n1DEval;
            public char ch1DGrade;
            /// <summary>
            /// ByValTStr reserves exactly SizeConst characters inline, including the terminator.
            /// With SizeConst = 3, at most two visible characters come back.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public String ch1DJudgment;
            /// <summary>
            /// The reserved byte arrays only pad the struct to the native size. They must keep
            /// their exact SizeConst, or every later field is read at the wrong offset.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] reserved0;

            public Int32 n2DEvalISO;
            public Char ch2DGradeISO;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public String ch2DJudgmentISO;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
            public byte[] reserved1;

            public Int32 n2DEvalDPM;
            public Char ch2DGradeDPM;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public String ch2DJudgmentDPM;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
            public byte[] reserved;
        }

        /// <summary>
        /// Values are marshaled as 32-bit ints. eidCodeTypeUnknown is -1, so the type must stay
        /// signed.
        /// </summary>
        public enum EidBarcodeType
        {
            eidCodeTypeUnknown = -1,
            eidCodeTypeEAN8 = 0,        // EAN-8
            eidCodeTypeEAN13 = 1,       // EAN-13
            eidCodeTypeCode39 = 2,      // CODE-39
            eidCodeTypeCode93 = 3,      // CODE-93
            eidCodeTypeCode128 = 4,     // CODE-128
            eidCodeTypeUPCA = 5,        // UPC-A
            eidCodeTypeUPCE = 6,        // UPC-E
            eidCodeTypeITF25 = 7,       // ITF-25
            eidCodeTypeCODABAR = 8,     // CODABAR
            eidCodeTypeCODE128A = 9,     // CODE-128A
            eidCodeTypeCODE128B = 10,     // CODE-128B
            eidCodeTypeCODE128C = 11,     // CODE-128C

            /// <summary>
            /// Two-dimensional symbologies are numbered from 100, apart from the linear codes
            /// numbered from 0. A value &gt;= 100 therefore separates the two groups in this enum.
            /// </summary>
            eidCodeTypeQR = 100,        // QR
            eidCodeTypeDM = 101,        // DM
            eidCodeTypePDF417 = 102,        // PDF417
            eidCodeTypeVERICODE = 103,        //VERICODE
        }

        /// <summary>
        /// Describes one decoded code. EidFrameInfo.codeList points at native memory for codeNum of
        /// these, and this file does not marshal that list itself.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EidCodeInfo
        {
            public EidBarcodeType type;           // code type
            public float ppm;                          // pixels per module
            /// <summary>
            /// Exactly four points are copied inline. Changing SizeConst shifts data, typeName and
            /// every later field.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public EidPoint[] position;              // code location in image
            /// <summary>
            /// data and typeName are raw native pointers, not marshaled strings. A caller has to
            /// convert them, for example with Marshal.PtrToStringAnsi.
            /// </summary>
            public IntPtr data;                           // code string data
            public IntPtr typeName;                       // code type name
            public EidQuality codeQuality;                // code quality
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 72)]
            public byte[] reserved;                       // Reserved fields
        }

        /// <summary>
        /// The native side passes the connection info by reference on each callback, and userData
        /// is the pointer given at registration.
        /// </summary>
        public delegate void EidConnectionCallback(ref EidConnectionInfo frameInfo, IntPtr userData);

        [StructLayout(LayoutKind.Sequential)]
        public struct EidConnectionInfo
        {
            public EidConnectionState state;       // connection state
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] reserved;             // Reserved fields
        }

        public enum EidConnectionState
        {
            eidConnStateOffline = 0,
            eidConnStateOnline = 1,
        }

        /// <summary>
        /// Tells eidCreateDevice which kind of identifier its string argument holds: ID, serial
        /// number, IP or MAC.
        /// </summary>
        public enum EidDeviceDataType
        {
            eidDeviceDataTypeID = 0,
            eidDeviceDataTypeSN = 1,
            eidDeviceDataTypeIP = 2,
            eidDeviceDataTypeMAC = 3,
        }

        /// <summary>
        /// CharSet.Ansi makes every ByValTStr field a fixed run of single-byte characters. Each
        /// 64-character field takes 64 bytes, and strings come back cut at the first terminator.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct EidDeviceInfo
        {
            public EidDeviceType deviceType;          // device type
            public EidInterfaceType interfaceType;     // interface type
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String deviceID;               // device ID
            /// <summary>
            /// cameraName and interfaceName are raw byte arrays, not strings, so the caller must
            /// decode and trim them.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] cameraName;             // camera name
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String serialNumber;           // device SN
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String vendorName;             // vendor name
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String modelName;              // model name
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String manufactureInfo;        // manufacturer information
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String deviceVersion;          // device version
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] interfaceName;          // interface name
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 440)]
            public byte[] reserved;               // Reserved  field
            /// <summary>
            /// The union holds 1024 bytes. EidGigeDeviceInfo is 4×64 + 1 + 767 = 1024 bytes, so for
            /// a GigE device these bytes can be reinterpreted as that struct.
            /// </summary>
            public SPECIAL_INFO stSpecialInfo;            // device special information

            /// <summary>
            /// The explicit layout with Size = 1024 fixes the union's native size regardless of the
            /// managed array field. The only member starts at offset 0.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 1024)]
            public struct SPECIAL_INFO
            {
                [FieldOffset(0)]
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024, ArraySubType = UnmanagedType.I1)]
                public byte[] gigeDeviceInfo;      // GIGE  special device information

            }
        }

        /// <summary>
        /// eidEnumDevices fills this struct. infos is a raw pointer that this file never marshals
        /// into EidDeviceInfo values, so reading the entries is left to the caller.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EidDeviceList
        {
            public UInt32 num;                            // device number
            public IntPtr infos;                          // device information list
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] reserved;                       // Reserved fields
        }

        public enum EidDeviceType
        {
            eidDeviceTypeUnknown = 0,     // unknown
            eidDeviceTypeGige = 1,        // GigE device
            eidDeviceTypeUSB = 2,         // USB device
        }

        /// <summary>
        /// The native enumeration invokes this once per child feature name. The string is marshaled
        /// from native memory for each call.
        /// </summary>
        public delegate void EidEnumFeatureChildrenCallback(string name, IntPtr userData);

        [StructLayout(LayoutKind.Sequential)]
        public struct EidEnumFeatureEntry
        {
            public UInt64 value;                          // value
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String name;                   // name
        }

        /// <summary>
        /// Always carries 64 inline entries of 72 bytes each (8-byte value plus 64 characters).
        /// Only the first num entries are meaningful, and num must be checked before indexing.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EidEnumFeatureEntryList
        {
            public int num;                               // value count
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public EidEnumFeatureEntry[] entryList;       // value list
        }

        /// <summary>
        /// eidLoadDeviceConfig fills this struct. names is a raw pointer that stays unmarshaled
        /// here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EidErrorList
        {
            public UInt32 num;                            // error number
            public IntPtr names;                          // error name list
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] reserved;                       // Reserved fields
        }

        public enum EidFeatureType
        {
            eidFeatureTypeUnknown = 0,
            eidFeatureTypeInt = 1,
            eidFeatureTypeFloat = 2,
            eidFeatureTypeEnum = 3,
            eidFeatureTypeBool = 4,
            eidFeatureTypeString = 5,
            eidFeatureTypeCommand = 6,
            eidFeatureTypeGroup = 7,
        }

        /// <summary>
        /// Receives the name of a feature that changed, together with the userData pointer given at
        /// registration.
        /// </summary>
        public delegate void EidFeatureUpdateCallback(String name, IntPtr userData);

        [StructLayout(LayoutKind.Sequential)]
        public struct EidFloatFeatureInfo
        {
            public double current;                    // current value
            public double min;                        // min value
            public double max;                        // max value
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public String unit;                       // unit
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 72)]
            public byte[] reserved;                       // Reserved fields
        }

        /// <summary>
        /// Receives the frame info by reference for each delivered frame. imageData and codeList
        /// inside it are raw native pointers.
        /// </summary>
        public delegate void EidFrameCallback(ref EidFrameInfo frameInfo, IntPtr userData);

        /// <summary>
        /// imageData holds imageDataLen bytes and codeList holds codeNum EidCodeInfo entries. Their
        /// content depends on format, readState and isJpeg.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EidFrameInfo
        {
            public UInt64 id;                             // Frame ID, Less than the device
            public UInt64 timestamp;                      // Time stamp
            public UInt32 width;                          // Image width
            public UInt32 height;                         // Image height
            public EidPixelFormat format;              // Pixel data format, refer to EidPixelFormat
            public EidReadState readState;             // Authentication status, refer to EidReadState
            public UInt32 codeNum;                        // Number of high-speed identification codes
            public UInt32 imageDataLen;                   // imageData length
            public IntPtr imageData;                      // Image data buffer
            public IntPtr codeList;                       // High-speed identification code list buffer
            /// <summary>
            /// I1 marshals the bool as a single byte. The next byte and the UInt16 algoCost
            /// complete a 4-byte group, and widening the bool would shift algoCost and the reserved
            /// tail.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool isJpeg;                       // JPEG compressed data, How to read data: eidIsFrameValid, eidGetFrameInfo.JpeguSize_,eidGetImageData(JPEG data).
            public byte reserved1;                        // Reserved fields
            public UInt16 algoCost;                       // Algorithm time-consuming
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 252)]
            public byte[] reserved;                       // Reserved fields
        }

        /// <summary>
        /// The total layout is 1024 bytes: four 64-character strings, one 1-byte bool and 767
        /// reserved bytes. This matches SPECIAL_INFO, so the union bytes map onto this struct
        /// directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EidGigeDeviceInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String macAddress;             // MAC address
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String ipAddress;              // IP address
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String subnetMask;             // Subnet mask
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String defaultGateWay;         // Default gateway
            [MarshalAs(UnmanagedType.I1)]
            public bool isIpValid;                        // Is the current IP effective?
            /// <summary>
            /// 767 is what brings the struct to exactly 1024 bytes after 256 string bytes and the
            /// 1-byte bool.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 767)]
            public byte[] chReserved;                     // Reserved fields
        }

        /// <summary>
        /// All four fields are 64-bit. The value to set must lie within min and max, and presumably
        /// on an inc step from min, but the native side decides.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EidIntFeatureInfo
        {
            public long current;                      // current value
            public long min;                          // mini value
            public long max;                          // max value
            public long inc;                          // Incremental step
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] reserved;                       // Reserved fields
        }

        public enum EidInterfaceType
        {
            /// <summary>
            /// eidEnumDevices takes its type as UInt32. Passing eidInterfaceTypeAll needs an
            /// unchecked cast, which turns -1 into 0xFFFFFFFF.
            /// </summary>
            eidInterfaceTypeAll = -1,     // Select all interface types
            eidInterfaceTypeUnknown = 0,  // The interface type is unknown
            eidInterfaceTypeGige = 1,     // Select GigE interface
            eidInterfaceTypeUsb = 2,      // Select USB interface
        }

        /// <summary>
        /// Every value follows the colour | bit-length | index pattern defined by the private
        /// constants above. For example, eidPixelMono16 = 0x01100007 is mono, 0x00100000 (16 bits),
        /// index 7.
        /// </summary>
        public enum EidPixelFormat
        {
            /// <summary>
            /// -1 lies outside every class mask, so masking it with EID_GVSP_PIX_COLOR_MASK gives
            /// 0xFF000000, which matches neither class.
            /// </summary>
            eidPixelUnknwon = -1,

            eidPixelMono1p = 0x01010007,
            eidPixelMono2p = 0x01020008,
            eidPixelMono4p = 0x01040009,
            eidPixelMono8 = 0x01080001,
            eidPixelMono8S = 0x01080002,
            eidPixelBayGR8 = 0x01080008,
            eidPixelBayRG8 = 0x01080009,
            eidPixelBayGB8 = 0x0108000A,
            eidPixelBayBG8 = 0x0108000B,
            eidPixelMono10Packed = 0x010C0004,
            eidPixelMono12Packed = 0x010C0006,
            eidPixelBayGR10Packed = 0x010C0026,
            eidPixelBayRG10Packed = 0x010C0027,
            eidPixelBayGB10Packed = 0x010C0028,
            eidPixelBayBG10Packed = 0x010C0029,
            eidPixelBayGR12Packed = 0x010C002A,
            eidPixelBayRG12Packed = 0x010C002B,
            eidPixelBayGB12Packed = 0x010C002C,
            eidPixelBayBG12Packed = 0x010C002D,
            eidPixelMono10 = 0x01100003,
            eidPixelMono12 = 0x01100005,
            eidPixelMono16 = 0x01100007,
            eidPixelBayGR10 = 0x0110000C,
            eidPixelBayRG10 = 0x0110000D,
            eidPixelBayGB10 = 0x0110000E,
            eidPixelBayBG10 = 0x0110000F,
            eidPixelBayGR12 = 0x01100010,
            eidPixelBayRG12 = 0x01100011,
            eidPixelBayGB12 = 0x01100012,
            eidPixelBayBG12 = 0x01100013,
            eidPixelMono14 = 0x01100025,
            eidPixelBayGR16 = 0x0110002E,
            eidPixelBayRG16 = 0x0110002F,
            eidPixelBayGB16 = 0x01100030,
            eidPixelBayBG16 = 0x01100031,
            eidPixelYUV411_8_UYYVYY = 0x020C001E,
            eidPixelYCbCr411_8_CbYYCrYY = 0x020C003c,
            eidPixelYCbCr601_411_8_CbYYCrYY = 0x020C003f,
            eidPixelYCbCr709_411_8_CbYYCrYY = 0x020C0042,
            eidPixelYUV422_8_UYVY = 0x0210001F,
            eidPixelYUV422_8 = 0x02100032,
            eidPixelRGB565P = 0x02100035,
            eidPixelBGR565P = 0x02100036,
            eidPixelYCbCr422_8 = 0x0210003B,
            eidPixelYCbCr601_422_8 = 0x0210003E,
            eidPixelYCbCr709_422_8 = 0x02100041,
            eidPixelYCbCr422_8_CbYCrY = 0x02100043,
            eidPixelYCbCr601_422_8_CbYCrY = 0x02100044,
            eidPixelYCbCr709_422_8_CbYCrY = 0x02100045,
            eidPixelRGB8 = 0x02180014,
            eidPixelBGR8 = 0x02180015,
            eidPixelYUV8_UYV = 0x02180020,
            eidPixelRGB8Planar = 0x02180021,
            eidPixelYCbCr8CbYCr = 0x0218003A,
            eidPixelYCbCr601_8_CbYCr = 0x0218003D,
            eidPixelYCbCr709_8_CbYCr = 0x02180040,
            eidPixelRGBA8 = 0x02200016,
            eidPixelBGRA8 = 0x02200017,
            eidPixelRGB10V1Packed = 0x0220001C,
            eidPixelRGB10P32 = 0x0220001D,
            eidPixelRGB12V1Packed = 0x02240034,
            eidPixelRGB10 = 0x02300018,
            eidPixelBGR10 = 0x02300019,
            eidPixelRGB12 = 0x0230001A,
            eidPixelBGR12 = 0x0230001B,
            eidPixelRGB10Planar = 0x02300022,
            eidPixelRGB12Planar = 0x02300023,
            eidPixelRGB16Planar = 0x02300024,
            eidPixelRGB16 = 0x02300033,
        }

        /// <summary>
        /// The state describes the recognition result carried in EidFrameInfo.readState. Values
        /// 6–10 concern a second OCR pass.
        /// </summary>
        public enum EidReadState
        {
            eidReadStateUnknown = 0,      // Unknown status
            eidReadStateNA = 1,           // 不涉及OCR，条码BarCode,二维码QR,DataMatrix模块
            eidReadStateComplete = 2,     // OCR模块——识读完成 条码BarCode,二维码QR,DataMatrix模块——检测到条码
            eidReadStateNoRead = 3,       // OCR模块——未识读标准码 条码BarCode,二维码QR,DataMatrix模块——未检测到条码
            eidReadStatePartial = 4,      // OCR模块——部分识读标准码 条码BarCode,二维码QR,DataMatrix模块——检测到条码出现污损
            eidReadStateFail = 5,         // OCR模块——不合格字符  条码BarCode,二维码QR,DataMatrix模块-- 未使用
            eidReadStatePhaseNA = 6,           // OCR不涉及二次识别
            eidReadStatePhaseComplete = 7,     // OCR二次识别——二次识读完成
            eidReadStatePhaseNoRead = 8,       // OCR二次识别——未识读标准码
            eidReadStatePhasePartial = 9,      // OCR二次识别——部分识读标准码
            eidReadStatePhaseFail = 10,        // OCR二次识别——不合格字符
        }

        /// <summary>
        /// value is a fixed 256-byte buffer. The content is raw bytes that the caller decodes, and
        /// maxLen comes from the device.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EidStringFeatureInfo
        {
            public UInt32 maxLen;                     // Maximum length
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] value;                      // value
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] reserved;                       // Reserved fields
        }




        // Primitive Method Definition
        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidGetVersion")]
        static private extern IntPtr eidGetVersion();

        /// <summary>
        /// eidEnumDevices needs no device handle, which is why its wrapper is static.
        /// </summary>
        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidEnumDevices")]
        static private extern int eidEnumDevices(ref EidDeviceList deviceList, UInt32 type);

        /// <summary>
        /// Returns a native handle, or zero on failure. The string argument is interpreted
        /// according to type.
        /// </summary>
        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidCreateDevice")]
        static private extern IntPtr eidCreateDevice(String data, EidDeviceDataType type);

        /// <summary>
        /// Used here for both device handles and frame handles.
        /// </summary>
        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidReleaseHandle")]
        static private extern void eidReleaseHandle(IntPtr handle);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidGetDeviceInfo")]
        static private extern int eidGetDeviceInfo(IntPtr camera, ref EidDeviceInfo info);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidOpenDevice")]
        static private extern int eidOpenDevice(IntPtr camera);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidCloseDevice")]
        static private extern int eidCloseDevice(IntPtr camera);

        /// <summary>
        /// The native function returns a one-byte bool. Without I1 on the return, the marshaler
        /// would read a 4-byte value.
        /// </summary>
        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidIsDeviceOpen")]
        [return: MarshalAs(UnmanagedType.I1)]
        static private extern bool eidIsDeviceOpen(IntPtr camera);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidForceIpAddress")]
        static private extern int eidForceIpAddress(IntPtr camera, String ipAddr, String subnetMask, String gateway);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidDownloadGenICamXML")]
        static private extern int eidDownloadGenICamXML(IntPtr camera, String path);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidSaveDeviceConfig")]
        static private extern int eidSaveDeviceConfig(IntPtr camera, String path);

        /// <summary>
        /// errorList is written by the native side. Its names pointer is not converted to strings
        /// here.
        /// </summary>
        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidLoadDeviceConfig")]
        static private extern int eidLoadDeviceConfig(IntPtr camera, String path, ref EidErrorList errorList);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidGetFeatureType")]
        static private extern EidFeatureType eidGetFeatureType(IntPtr camera, String name);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidIsFeatureValid")]
        [return: MarshalAs(UnmanagedType.I1)]
        static private extern bool eidIsFeatureValid(IntPtr camera, String name);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidIsFeatureAvailable")]
        [return: MarshalAs(UnmanagedType.I1)]
        static private extern bool eidIsFeatureAvailable(IntPtr camera, String name);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidIsFeatureReadable")]
        [return: MarshalAs(UnmanagedType.I1)]
        static private extern bool eidIsFeatureReadable(IntPtr camera, String name);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidIsFeatureWriteable")]
        [return: MarshalAs(UnmanagedType.I1)]
        static private extern bool eidIsFeatureWriteable(IntPtr camera, String name);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidGetIntFeatureValue")]
        static private extern int eidGetIntFeatureValue(IntPtr camera, String name, ref Int64 value);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidSetIntFeatureValue")]
        static private extern int eidSetIntFeatureValue(IntPtr camera, String name, Int64 value);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidGetIntFeatureInfo")]
        static private extern int eidGetIntFeatureInfo(IntPtr camera, String name, ref EidIntFeatureInfo info);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidGetFloatFeatureValue")]
        static private extern int eidGetFloatFeatureValue(IntPtr camera, String name, ref double value);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidSetFloatFeatureValue")]
        static private extern int eidSetFloatFeatureValue(IntPtr camera, String name, double value);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidGetFloatFeatureInfo")]
        static private extern int eidGetFloatFeatureInfo(IntPtr camera, String name, ref EidFloatFeatureInfo info);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidGetBoolFeatureValue")]
        static private extern int eidGetBoolFeatureValue(IntPtr camera, String name, [MarshalAs(UnmanagedType.I1)] ref bool value);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidSetBoolFeatureValue")]
        static private extern int eidSetBoolFeatureValue(IntPtr camera, String name, [MarshalAs(UnmanagedType.I1)] bool value);

        /// <summary>
        /// value is passed as a reference to a single byte, so callers pass the first element of a
        /// byte array, as in ref buffer[0]. size is by ref and may be updated by the native call.
        /// </summary>
        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidGetStringFeatureValue")]
        static private extern int eidGetStringFeatureValue(IntPtr camera, String name, ref byte value, ref UInt32 size);

        /// <summary>
        /// Only the address of the first byte is passed, with no length. Whatever bytes the caller
        /// provides must carry their own end marker for the native side.
        /// </summary>
        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidSetStringFeatureValue")]
        static private extern int eidSetStringFeatureValue(IntPtr camera, String name, ref byte value);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidGetStringFeatureInfo")]
        static private extern int eidGetStringFeatureInfo(IntPtr camera, String name, ref EidStringFeatureInfo info);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidGetEnumFeatureValue")]
        static private extern int eidGetEnumFeatureValue(IntPtr camera, String name, ref ulong value);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidSetEnumFeatureValue")]
        static private extern int eidSetEnumFeatureValue(IntPtr camera, String name, ulong value);

        /// <summary>
        /// Here size is passed by value, so unlike eidGetStringFeatureValue it cannot report back a
        /// length.
        /// </summary>
        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidGetEnumFeatureSymbol")]
        static private extern int eidGetEnumFeatureSymbol(IntPtr camera, String name, ref byte value, UInt32 size);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidSetEnumFeatureSymbol")]
        static private extern int eidSetEnumFeatureSymbol(IntPtr camera, String name, String value);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidGetEnumFeatureEntryList")]
        static private extern int eidGetEnumFeatureEntryList(IntPtr camera, String name, ref EidEnumFeatureEntryList entryList);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidExecCommandFeature")]
        static private extern int eidExecCommandFeature(IntPtr camera, String name);

        /// <summary>
        /// The delegate is marshaled to a native function pointer only for the duration of this
        /// call.
        /// </summary>
        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidEnumFeatureChildren")]
        static private extern int eidEnumFeatureChildren(IntPtr camera, String name, EidEnumFeatureChildrenCallback fn, IntPtr userData);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidStartGrabbing")]
        static private extern int eidStartGrabbing(IntPtr camera, int bufferCount);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidStopGrabbing")]
        static private extern int eidStopGrabbing(IntPtr camera);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidIsGrabbing")]
        [return: MarshalAs(UnmanagedType.I1)]
        static private extern bool eidIsGrabbing(IntPtr camera);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidClearFrameBuffer")]
        static private extern int eidClearFrameBuffer(IntPtr camera);

        /// <summary>
        /// Returns a frame handle, or zero when none arrives within timeout. The unit of timeout is
        /// set by the native library.
        /// </summary>
        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidGetFrame")]
        static private extern IntPtr eidGetFrame(IntPtr camera, UInt32 timeout);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidIsFrameValid")]
        [return: MarshalAs(UnmanagedType.I1)]
        static private extern bool eidIsFrameValid(IntPtr frame);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidGetFrameInfo")]
        static private extern int eidGetFrameInfo(IntPtr frame, ref EidFrameInfo info);

        /// <summary>
        /// Registers a delegate that native code keeps and calls later. The marshaled pointer stays
        /// valid only while the delegate object is reachable from managed code.
        /// </summary>
        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidRegisterFrameCallback")]
        static private extern int eidRegisterFrameCallback(IntPtr camera, EidFrameCallback cb, IntPtr userData);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidRegisterConnectionCallback")]
        static private extern int eidRegisterConnectionCallback(IntPtr camera, EidConnectionCallback cb, IntPtr userData);

        [DllImport(EasyIdNativeLibrary, EntryPoint = "eidRegisterFeatureUpdateCallback")]
        static private extern int eidRegisterFeatureUpdateCallback(IntPtr camera, EidFeatureUpdateCallback cb, IntPtr userData);


        // Wrap methods
        private IntPtr cameraPtr;

        public IRaypleSdk()
        {
            cameraPtr = IntPtr.Zero;
        }

        static public string eidGetVersion_Net()
        {
            // PtrToStringAnsi copies the native string into a managed one and returns null if the
            // pointer is zero.
            return Marshal.PtrToStringAnsi(eidGetVersion());
        }

        static public int eidEnumDevices_Net(ref EidDeviceList deviceList, UInt32 type)
        {
            // Static, so it works before any instance has a handle. EidInterfaceType values must
            // be cast to UInt32 by the caller.
            return eidEnumDevices(ref deviceList, type);
        }

        public int eidCreateDevice_Net(String data, EidDeviceDataType type)
        {
            // Overwrites cameraPtr with the new result. A handle already stored in this instance
            // is not released first.
            cameraPtr = eidCreateDevice(data, type);

            // The native call reports failure only through a zero handle. This turns that into an
            // int status matching the other wrappers.
            if (cameraPtr != IntPtr.Zero)
            {
                return eidErrorOK;
            }

            return eidErrorNullPtr;
        }

        public void eidReleaseHandle_Net()
        {
            // Returning early on zero makes repeated release calls harmless and skips the native
            // call for an instance that never got a handle.
            if (cameraPtr == IntPtr.Zero)
            {
                return;
            }

            eidReleaseHandle(cameraPtr);
            // Clearing the field after release keeps later wrappers from passing a freed handle,
            // and they pass zero instead.
            cameraPtr = IntPtr.Zero;
        }

        /// <summary>
        /// info is filled in place. Its byte-array name fields and the 1024-byte special info need
        /// decoding by the caller.
        /// </summary>
        public int eidGetDeviceInfo_Net(ref EidDeviceInfo info)
        {
            return eidGetDeviceInfo(cameraPtr, ref info);
        }

        public int eidOpenDevice_Net()
        {
            return eidOpenDevice(cameraPtr);
        }

        public int eidCloseDevice_Net()
        {
            return eidCloseDevice(cameraPtr);
        }

        public bool eidIsDeviceOpen_Net()
        {
            return eidIsDeviceOpen(cameraPtr);
        }

        /// <summary>
        /// Strings are marshaled with the DllImport default character set. The result is the native
        /// status code.
        /// </summary>
        public int eidForceIpAddress_Net(String ipAddr, String subnetMask, String gateway)
        {
            return eidForceIpAddress(cameraPtr, ipAddr, subnetMask, gateway);
        }

        public int eidDownloadGenICamXML_Net(String path)
        {
            return eidDownloadGenICamXML(cameraPtr, path);
        }

        public int eidSaveDeviceConfig_Net(String path)
        {
            return eidSaveDeviceConfig(cameraPtr, path);
        }

        /// <summary>
        /// On return, errorList.num and errorList.names describe what the native load reported. The
        /// names are left as a raw pointer.
        /// </summary>
        public int eidLoadDeviceConfig_Net(String path, ref EidErrorList errorList)
        {
            return eidLoadDeviceConfig(cameraPtr, path, ref errorList);
        }

        public EidFeatureType eidGetFeatureType_Net(String name)
        {
            return eidGetFeatureType(cameraPtr, name);
        }

        public bool eidIsFeatureValid_Net(String name)
        {
            return eidIsFeatureValid(cameraPtr, name);
        }

        public bool eidIsFeatureAvailable_Net(String name)
        {
            return eidIsFeatureAvailable(cameraPtr, name);
        }

        public bool eidIsFeatureReadable_Net(String name)
        {
            return eidIsFeatureReadable(cameraPtr, name);
        }

        public bool eidIsFeatureWriteable_Net(String name)
        {
            return eidIsFeatureWriteable(cameraPtr, name);
        }

        /// <summary>
        /// value keeps whatever the caller passed unless the native side writes to it. Check the
        /// returned code before using it.
        /// </summary>
        public int eidGetIntFeatureValue_Net(String name, ref Int64 value)
        {
            return eidGetIntFeatureValue(cameraPtr, name, ref value);
        }

        public int eidSetIntFeatureValue_Net(String name, Int64 value)
        {
            return eidSetIntFeatureValue(cameraPtr, name, value);
        }

        public int eidGetIntFeatureInfo_Net(String name, ref EidIntFeatureInfo info)
        {
            return eidGetIntFeatureInfo(cameraPtr, name, ref info);
        }

        public int eidGetFloatFeatureValue_Net(String name, ref double value)
        {
            return eidGetFloatFeatureValue(cameraPtr, name, ref value);
        }

        public int eidSetFloatFeatureValue_Net(String name, double value)
        {
            return eidSetFloatFeatureValue(cameraPtr, name, value);
        }

        public int eidGetFloatFeatureInfo_Net(String name, ref EidFloatFeatureInfo info)
        {
            return eidGetFloatFeatureInfo(cameraPtr, name, ref info);
        }

        /// <summary>
        /// The I1 attribute on a managed wrapper parameter has no marshaling effect. The extern
        /// declaration's own I1 is what governs the native call.
        /// </summary>
        public int eidGetBoolFeatureValue_Net(String name, [MarshalAs(UnmanagedType.I1)] ref bool value)
        {
            return eidGetBoolFeatureValue(cameraPtr, name, ref value);
        }

        public int eidSetBoolFeatureValue_Net(String name, [MarshalAs(UnmanagedType.I1)] bool value)
        {
            return eidSetBoolFeatureValue(cameraPtr, name, value);
        }

        /// <summary>
        /// Pass ref buffer[0] of a buffer at least size bytes long. Passing a lone byte variable
        /// gives the native side room for only one byte.
        /// </summary>
        public int eidGetStringFeatureValue_Net(String name, ref byte value, ref UInt32 size)
        {
            return eidGetStringFeatureValue(cameraPtr, name, ref value, ref size);
        }

        /// <summary>
        /// value must be the first byte of a byte array holding the encoded string with its
        /// terminator. The wrapper passes nothing else about its length.
        /// </summary>
        public int eidSetStringFeatureValue_Net(String name, ref byte value)
        {
            return eidSetStringFeatureValue(cameraPtr, name, ref value);
        }

        public int eidGetStringFeatureInfo_Net(String name, ref EidStringFeatureInfo info)
        {
            return eidGetStringFeatureInfo(cameraPtr, name, ref info);
        }

        public int eidGetEnumFeatureValue_Net(String name, ref ulong value)
        {
            return eidGetEnumFeatureValue(cameraPtr, name, ref value);
        }

        public int eidSetEnumFeatureValue_Net(String name, ulong value)
        {
            return eidSetEnumFeatureValue(cameraPtr, name, value);
        }

        /// <summary>
        /// size tells the native side how many bytes follow ref value, and the buffer must really
        /// be that large.
        /// </summary>
        public int eidGetEnumFeatureSymbol_Net(String name, ref byte value, UInt32 size)
        {
            return eidGetEnumFeatureSymbol(cameraPtr, name, ref value, size);
        }

        /// <summary>
        /// The symbol is passed as a managed string and marshaled for the call, unlike the
        /// string-feature setter, which takes raw bytes.
        /// </summary>
        public int eidSetEnumFeatureSymbol_Net(String name, String value)
        {
            return eidSetEnumFeatureSymbol(cameraPtr, name, value);
        }

        /// <summary>
        /// The struct carries a fixed 64-entry inline array. Entries at index num or above are not
        /// meaningful.
        /// </summary>
        public int eidGetEnumFeatureEntryList_Net(String name, ref EidEnumFeatureEntryList entryList)
        {
            return eidGetEnumFeatureEntryList(cameraPtr, name, ref entryList);
        }

        public int eidExecCommandFeature_Net(String name)
        {
            return eidExecCommandFeature(cameraPtr, name);
        }

        /// <summary>
        /// fn is only needed during this synchronous call. userData is handed back unchanged to
        /// each invocation.
        /// </summary>
        public int eidEnumFeatureChildren_Net(String name, EidEnumFeatureChildrenCallback fn, IntPtr userData)
        {
            return eidEnumFeatureChildren(cameraPtr, name, fn, userData);
        }

        /// <summary>
        /// bufferCount is passed through unchecked. Zero or negative values are left to the native
        /// side.
        /// </summary>
        public int eidStartGrabbing_Net(int bufferCount)
        {
            return eidStartGrabbing(cameraPtr, bufferCount);
        }

        public int eidStopGrabbing_Net()
        {
            return eidStopGrabbing(cameraPtr);
        }

        public bool eidIsGrabbing_Net()
        {
            return eidIsGrabbing(cameraPtr);
        }

        public int eidClearFrameBuffer_Net()
        {
            return eidClearFrameBuffer(cameraPtr);
        }

        /// <summary>
        /// A non-zero result should go through eidIsFrameValid_Net and eidGetFrameInfo_Net, and
        /// then be freed with eidReleaseFrame_Net.
        /// </summary>
        public IntPtr eidGetFrame_Net(UInt32 timeout)
        {
            return eidGetFrame(cameraPtr, timeout);
        }

        /// <summary>
        /// Takes the handle by ref so it can clear the caller's copy. A second call on the same
        /// variable then does nothing.
        /// </summary>
        public void eidReleaseFrame_Net(ref IntPtr frame)
        {
            if (frame == IntPtr.Zero)
            {
                return;
            }

            // Frames are freed with the same native release function used for device handles.
            eidReleaseHandle(frame);
            frame = IntPtr.Zero;
        }

        public bool eidIsFrameValid_Net(IntPtr frame)
        {
            return eidIsFrameValid(frame);
        }

        /// <summary>
        /// After this, info.imageData and info.codeList are raw pointers into memory tied to the
        /// frame handle. Read them before releasing the frame.
        /// </summary>
        public int eidGetFrameInfo_Net(IntPtr frame, ref EidFrameInfo info)
        {
            return eidGetFrameInfo(frame, ref info);
        }

        /// <summary>
        /// The wrapper stores no reference to cb. The caller must keep the delegate alive, for
        /// example in a field, for as long as frames can arrive, or the native side may call a
        /// collected delegate.
        /// </summary>
        public int eidRegisterFrameCallback_Net(EidFrameCallback cb, IntPtr userData)
        {
            return eidRegisterFrameCallback(cameraPtr, cb, userData);
        }

        /// <summary>
        /// Same lifetime rule as the frame callback: the caller keeps cb reachable while connection
        /// changes can still be reported.
        /// </summary>
        public int eidRegisterConnectionCallback_Net(EidConnectionCallback cb, IntPtr userData)
        {
            return eidRegisterConnectionCallback(cameraPtr, cb, userData);
        }

        /// <summary>
        /// Same lifetime rule: cb must stay reachable while the device can report feature updates.
        /// </summary>
        public int eidRegisterFeatureUpdateCallback_Net(EidFeatureUpdateCallback cb, IntPtr userData)
        {
            return eidRegisterFeatureUpdateCallback(cameraPtr, cb, userData);
        }
    }

}
