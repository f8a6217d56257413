/*
 * Declares the enums, the callback delegate and the sequential structs that cross into the native
 * connectivity library. Callers fill a CONN_CONNECTION_PARAM or CONN_NOTIFICATION_PARAM, each led
 * by a CONN_PARAM_HEADER, and pass it by ref. The library reports devices as CONN_DEVICE_INFO
 * records and removals through the callback. Enum values and field order must stay as they are,
 * because the native side reads them by number and by offset.
 */
using System;
using System.Runtime.InteropServices;

namespace Quavilor.SecondScreen.Usb
{
    /// <summary>
    /// Types of the native connectivity library, laid out as its C header declares them.
    /// </summary>
    public enum CONN_ERROR
    {
        CONN_ERROR_NO_ERROR = 0,
        CONN_ERROR_FAILURE = 1,
        CONN_ERROR_NOT_READY = 2,
        CONN_ERROR_LIB_NOT_STARTED = 3,
        CONN_ERROR_LIB_ALREADY_STARTED = 4,
    }

    public enum CONN_TYPE
    {
        CONN_LISTEN = 1,
        CONN_CONNECT = 2,
    }

    public enum CONN_PROTO
    {
        CONN_PROTO_TCP = 1,
        CONN_PROTO_UDP = 2,
    }

    public enum CONN_FAMILY
    {
        CONN_FAMILY_IPv4 = 1,
    }

    public enum CONN_NOTI_CATEGORY
    {
        CONN_NOTI_CATEGORY_DEVICE = 1,
    }

    public enum CONN_NOTI_TYPE
    {
        CONN_NOTI_TYPE_DEVICEREMOVE = 2,
    }

    /// <summary>
    /// Header.Type values; the connection parameter block uses type 1.
    /// </summary>
    public static class CONN_PARAM_TYPE
    {
        public const byte CONN_PARAM_TYPE_NOTIFICATION = 2;
    }

    /// <summary>
    /// Cdecl must match the native caller. The delegate placed in NotiCallback has to stay
    /// referenced while it is registered, or the garbage collector can free it under the native
    /// pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CONN_NOTIFICATION_CALLBACK(CONN_NOTI_CATEGORY Category, CONN_NOTI_TYPE Type, IntPtr Param);

    [StructLayout(LayoutKind.Sequential)]
    public struct CONN_PARAM_HEADER
    {
        public byte Type;
        public byte Revision;
        public ushort Size;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CONN_CONNECTION_PARAM
    {
        public CONN_PARAM_HEADER Header;
        public CONN_TYPE Operation;
        public CONN_FAMILY IpFamily;
        public CONN_PROTO Protocol;
        public int Port;
        /// <summary>
        /// A C# bool field marshals as a four-byte Win32 BOOL by default.
        /// </summary>
        public bool DynamicPort;
        public int ClientPort;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CONN_NOTIFICATION_PARAM
    {
        public CONN_PARAM_HEADER Header;
        public byte bRegister;
        public CONN_NOTI_CATEGORY Category;
        public CONN_NOTIFICATION_CALLBACK NotiCallback;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct CONN_DEVICE_INFO
    {
        public int Id;

        /// <summary>
        /// ByValTStr embeds a fixed ANSI char array of SizeConst bytes; a longer string is cut to
        /// leave room for the terminating null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ConnectivityStackConstants.STACK_UNIQUE_ID_LEN)]
        public string Suid;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ConnectivityStackConstants.MAX_DEVICEPATH_LEN)]
        public string DevicePath;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ConnectivityStackConstants.MAX_ISERIALNUMBER_LEN)]
        public string iSerialNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ConnectivityStackConstants.MAX_LOCALNAME_LEN)]
        public string ModelName;
    }
}
