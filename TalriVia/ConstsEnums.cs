/*
 * Declares the shared numeric and string constants and the fixed-layout time structures that other
 * code in the TalriVia namespace uses. Most enums use uint storage so that values with the top bit
 * set, such as 0xffffffff, fit without a cast. Several enums assign single-bit or packed values so
 * they can be tested with bitwise masks.
 */
namespace TalriVia
{
    using System;
    using System.Runtime.InteropServices;

    public enum CAS_PAGE_STYLE : uint
    {
        LETTER = 1,
        A4 = 2,
        LEGAL = 3,
        /// <summary>
        /// 0xffffffff is uint.MaxValue, the largest value this uint-backed enum can hold.
        /// </summary>
        UNLIMITTED = 0xffffffff
    }

    public enum CAS_FILE_TYPE : int
    {
        UNKNOWN = 0,
        ASCII = 1,
        PCX = 2,
        DCX = 3,
        TIFF = 4,
        TIFF1D = 5,
        TIFF2D = 6,
        T6 = 7,
        RAW_RTF = 8,
        TNEF = 9,
        X209 = 10,
        PS = 11,
        HTML = 12,
        PCL = 13,
        RAW_ASCII = 14,
        PDF = 15,
        PDF_1D = 16,
        PDF_2D = 17,
        PDF_T6 = 18,
        EML = 19,
        JBIG = 20,
        EMP = 21,
        XPS = 22,
        JPEG = 23
    }

    public enum CAS_CONTENT_PART : uint
    {
        COVER_GRAPHIC = 1,
        COVER_MESSAGE = 2,
        ATTACHMENT = 3,
        COVER_HEADER = 4,
        DEFAULT_COVER_GRAPHIC = 5,
        DEFAULT_COVER_HEADER = 6,
        FAX_IMAGE = 7,
    }

    public enum CAS_HOW_CONFIGURED : int
    {
        /// <summary>
        /// Each member occupies its own bit (1, 2, 4), so an OR such as INBOUND | OUTBOUND gives 3,
        /// a valid value that has no named member.
        /// </summary>
        INBOUND = 0x0001,
        OUTBOUND = 0x0002,
        DISABLED = 0x0004
    }

    public enum CAS_MESSAGE_STATUS : uint
    {
        PENDING = 0x00000000,
        DIALING = 0x00000001,
        CONNECTING = 0x00000002,
        SENDING_OR_RECEIVING = 0x00000003,
        DISCONNECTING = 0x00000004,
        COMPLETED = 0x00000005,
        ABORTING = 0x00000006,
        GENERATED = 0x00000007,
        PREPROCESSING = 0x00000008,
        SPOOLED = 0x00000009
    }

    public enum CAS_MESSAGE_TYPE : uint
    {
        AUTO_DIAL_SEND = 0x00000000,
        CURRENT_CONNECTION_SEND = 0x00000001,
        POLLED_SEND = 0x00000002,
        /// <summary>
        /// The value 3 is skipped, so casting 3 to this enum gives an unnamed member.
        /// </summary>
        AUTO_ANSWER_RECEIVE = 0x00000004,
        CURRENT_CONNECTION_RECEIVE = 0x00000005
    }

    public enum CAS_USER_TYPES : uint
    {
        SYSTEM_USER = 0x00000001,
        DEFAULT_USER = 0x00000002,
        GATEWAY = 0x00000004,
        EMAIL_GATEWAY = 0x00000008,
        /// <summary>
        /// The low 16 bits of these packed values match OR-ed bits of the first four members; for
        /// example, 0x000B000D has low word 0x000D = 0x8 | 0x4 | 0x1.
        /// </summary>
        USER_POSTMASTER = 0x00010003,
        USER_SUPERVISOR = 0x00020003,
        USER_AUTOPRINT = 0x00030001,
        USER_ASCII = 0x00040001,
        USER_LOGGING = 0x00070001,
        USER_SMTP = 0x000B000D,
        USER_POP3 = 0x000C000D,
        USER_EXPORT = 0x00110001,
        USER_SCANNER_MFP = 0x00130001
    }

    public enum CAS_USER_PRIVILEGES : uint
    {
        USER = 0x00000001,
        ROUTER = 0x00000010,
        REPORT_GENERATOR = 0x00000020,
        /// <summary>
        /// 0x41 includes the USER bit 0x1, so a mask test for USER is also true here.
        /// </summary>
        SYSTEM_USER = 0x00000041,
        /// <summary>
        /// 0xFFFF sets every bit in the low word, so a mask test on any member above this one is
        /// true; SUPERVISOR sets all 32 bits.
        /// </summary>
        ADMINISTRATOR = 0x0000FFFF,
        SUPERVISOR = 0xFFFFFFFF,
    }

    public enum CAS_GROUP_TYPES : uint
    {
        /// <summary>
        /// Every member has low word 0x0001; only the high word, counting 1 to 6, tells them apart.
        /// </summary>
        USERS = 0x00010001,
        ROUTERS = 0x00020001,
        REPORT_GENERATORS = 0x00030001,
        ADMINISTRATORS = 0x00040001,
        SUPERVISORS = 0x00050001,
        SYSTEM_USERS = 0x00060001
    }

    public enum CAS_TRANSFER_TYPE : uint
    {
        FAX = 0x00000000,
        FILE_TRANSFER = 0x00000001,
    }

    public enum CAS_PORT_STATUS : uint
    {
        /// <summary>
        /// These are single-bit values, and no member is 0, so a status with no bits set has no
        /// name.
        /// </summary>
        DOWNLINE_BUSY = 0x00000001,
        DATAMODEM_BUSY = 0x00000002,
        DEFECTIVE = 0x00000004,
        RELOADING_FIRMWARE = 0x00000008,
        RESETTING = 0x00000010,
    }

    internal struct FILE_TIME
    {
        /// <summary>
        /// The two halves form one 64-bit value: ((ulong)dwHighDateTime &lt;&lt; 32) |
        /// dwLowDateTime.
        /// </summary>
        public UInt32 dwLowDateTime;
        public UInt32 dwHighDateTime;
    }

    internal struct SYSTEM_TIME
    {
        public UInt16 wYear;
        public UInt16 wMonth;
        public UInt16 wDayOfWeek;
        public UInt16 wDay;
        public UInt16 wHour;
        public UInt16 wMinute;
        public UInt16 wSecond;
        public UInt16 wMilliseconds;
    }

    /// <summary>
    /// Sequential layout keeps ft (8 bytes) ahead of st (eight 16-bit fields, 16 bytes), so the
    /// fields stay in this order when the struct is marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct TIME_STRUCTS
    {
        public FILE_TIME ft;
        public SYSTEM_TIME st;
    }

    public struct CAS_DATA_TYPE
    {
        /// <summary>
        /// These are Int32 constants in a struct rather than an enum, so they compare against int
        /// values with no cast.
        /// </summary>
        public const Int32 UNKNOWN = 0;
        public const Int32 STRING = 1;
        public const Int32 INT = 2;
        public const Int32 HANDLE = 3;
        public const Int32 PTR = 4;
        public const Int32 SCHEDULE_DATA = 5;
        public const Int32 DATE_TIME = 5;
        public const Int32 TAGID = 6;
        public const Int32 FUNCTION_CALL = 0x1000;
        public const Int32 FUNCTION_RESP = 0x1001;
        public const Int32 INI_KEY = 0x2000;
        public const Int32 DWORD = 0x2001;
        public const Int32 BIG_ENDIAN = 0x2002;
        public const Int32 UNEXPANDED_STRING = 0x2003;
        public const Int32 REG_LINK = 0x2004;
        public const Int32 MULTI_STRING = 0x2005;
        public const Int32 RESOURCE_LIST = 0x2006;
        public const Int32 BYTE_BLOCK = 0x7FFF;
    }

    public struct CAS_Q_ID
    {
        /// <summary>
        /// These string constants are compiled into the code that uses them, so changing one here
        /// takes effect only after that code is rebuilt.
        /// </summary>
        public const string SEND = "Q_ID_SEND";
        public const string SENDING = "Q_ID_SENDING";
        public const string SENT = "Q_ID_SENT";
        public const string RECEIVING = "Q_ID_RECEIVING";
        public const string RECEIVED = "Q_ID_RECEIVED";
        public const string ACTIVE = "Q_ID_ACTIVE";
    }
}
