/*
 * Wraps the native connectivity library with one managed method per imported function, each
 * logging its entry and returning the library's CONN_ERROR as is. Handles pass from call to call:
 * StackOpen yields a stack handle for DeviceOpen and StackRegisterNotification, DeviceOpen yields
 * a device handle for ConnectionOpen, and that connection handle feeds the address, port and close
 * calls. When a call throws a managed exception, such as when the library or an entry point cannot
 * be loaded, the wrapper logs it, zeroes any out values and returns CONN_ERROR_LIB_NOT_STARTED.
 * That code can therefore also stand for failures that did not come from the library.
 */
using Quavilor.SecondScreen.Diagnostics;
using System;
using System.Runtime.InteropServices;

namespace Quavilor.SecondScreen.Usb
{
    internal sealed class ConnectivityStack : IConnectivityStack
    {
        /// <summary>
        /// The runtime loads this file on the first wrapper call; if it cannot be found, the
        /// resulting exception is caught in that wrapper.
        /// </summary>
        private const string ConnectivityLibrary = "ss_conn_lib2.dll";

        /// <summary>
        /// Set to 2 by the constructor; nothing in this class reads it.
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// DeviceHandle and StackHandle are storage for callers only; the wrappers take handles as
        /// arguments and never read or write these properties.
        /// </summary>
        public nint DeviceHandle { get; set; }

        public nint StackHandle { get; set; }

        public ConnectivityStack()
        {
            this.Version = 2;
        }

        [DllImport(ConnectivityLibrary, CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibStartup();
        public CONN_ERROR Startup()
        {
            Log.Write($"(+)");
            try
            {
                return ConnlibStartup();
            }
            catch (Exception e)
            {
                Log.Write($"Exception : {e.Message}");
            }
            return CONN_ERROR.CONN_ERROR_LIB_NOT_STARTED;
        }

        [DllImport(ConnectivityLibrary, CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibCleanup();
        public CONN_ERROR Cleanup()
        {
            Log.Write($"(+)");
            try
            {
                return ConnlibCleanup();
            }
            catch (Exception e)
            {
                Log.Write($"Exception : {e.Message}");
            }
            return CONN_ERROR.CONN_ERROR_LIB_NOT_STARTED;
        }

        [DllImport(ConnectivityLibrary, CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibGetDeviceList(out nint DeviceInfo, out int Count);
        /// <summary>
        /// deviceInfo comes back as a raw native pointer with count giving its entry count; the
        /// same pointer is what GetDeviceListFree takes to release it.
        /// </summary>
        public CONN_ERROR GetDeviceList(out nint deviceInfo, out int count )
        {
            Log.Write($"(+)");
            try
            {
                return ConnlibGetDeviceList(out deviceInfo, out count);
            }
            catch (Exception e)
            {
                Log.Write($"Exception : {e.Message}");
            }
            // Out parameters must be assigned on every path, so the fallback hands back a null
            // pointer and zero count, which a caller looping over count reads as an empty list.
            deviceInfo = IntPtr.Zero;
            count = 0;
            return CONN_ERROR.CONN_ERROR_LIB_NOT_STARTED;
        }

        [DllImport(ConnectivityLibrary, CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibGetDeviceListFree(nint DeviceInfo);
        /// <summary>
        /// Takes the pointer GetDeviceList returned; the wrapper forwards it without checking it.
        /// </summary>
        public CONN_ERROR GetDeviceListFree(nint deviceInfo)
        {
            Log.Write($"(+)");
            try
            {
                return ConnlibGetDeviceListFree(deviceInfo);
            }
            catch (Exception e)
            {
                Log.Write($"Exception : {e.Message}");
            }
            return CONN_ERROR.CONN_ERROR_LIB_NOT_STARTED;
        }

  
        [DllImport(ConnectivityLibrary, CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibStackOpen(out nint hStack);
        public CONN_ERROR StackOpen(out nint stack)
        {
            Log.Write($"(+)");
            try
            {
                return ConnlibStackOpen(out stack);
            }
            catch (Exception e)
            {
                Log.Write($"Exception : {e.Message}");
            }
            stack = IntPtr.Zero;
            return CONN_ERROR.CONN_ERROR_LIB_NOT_STARTED;
        }

        [DllImport(ConnectivityLibrary, CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibStackClose(nint hStack);
        public CONN_ERROR StackClose(nint stack)
        {
            Log.Write($"(+)");
            try
            {
                return ConnlibStackClose(stack);
            }
            catch (Exception e)
            {
                Log.Write($"Exception : {e.Message}");
            }
            return CONN_ERROR.CONN_ERROR_LIB_NOT_STARTED;
        }

        [DllImport(ConnectivityLibrary, CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibStackRegisterNotification(nint hStack, ref CONN_NOTIFICATION_PARAM Param);
        /// <summary>
        /// param is passed by ref both here and to the native function, so any field the library
        /// writes back is visible in the caller's struct after the call.
        /// </summary>
        public CONN_ERROR StackRegisterNotification(nint stack, ref CONN_NOTIFICATION_PARAM param)
        {
            Log.Write($"(+)");
            try
            {
                return ConnlibStackRegisterNotification(stack, ref param);
            }
            catch (Exception e)
            {
                Log.Write($"Exception : {e.Message}");
            }
            return CONN_ERROR.CONN_ERROR_LIB_NOT_STARTED;
        }

        /// <summary>
        /// CharSet.Ansi marshals suid as a zero-terminated single-byte string, so characters
        /// outside the system code page may not arrive unchanged.
        /// </summary>
        [DllImport(ConnectivityLibrary, CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibDeviceOpen(nint hStack, string Suid, out nint hDevice);
        public CONN_ERROR DeviceOpen(nint stack, string suid, out nint device)
        {
            Log.Write($"(+)");
            try
            {
                return ConnlibDeviceOpen(stack, suid, out device);
            }
            catch (Exception e)
            {
                Log.Write($"Exception : {e.Message}");
            }
            device = IntPtr.Zero;
            return CONN_ERROR.CONN_ERROR_LIB_NOT_STARTED;
        }

        [DllImport(ConnectivityLibrary, CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibDeviceClose(nint hDevice);
        public CONN_ERROR DeviceClose(nint device)
        {
            Log.Write($"(+)");
            try
            {
                return ConnlibDeviceClose(device);
            }
            catch (Exception e)
            {
                Log.Write($"Exception : {e.Message}");
            }
            return CONN_ERROR.CONN_ERROR_LIB_NOT_STARTED;
        }

        [DllImport(ConnectivityLibrary, CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibConnectionOpen(nint hDevice, ref CONN_CONNECTION_PARAM Param, out nint hConnection);
        /// <summary>
        /// The Param field of a ConnectivityInfo fits here; it goes by ref, so any field the
        /// library writes back reaches the caller's copy.
        /// </summary>
        public CONN_ERROR ConnectionOpen(nint device, ref CONN_CONNECTION_PARAM param, out nint connection)
        {
            Log.Write($"(+)");
            try
            {
                return ConnlibConnectionOpen(device, ref param, out connection);
            }
            catch (Exception e)
            {
                Log.Write($"Exception : {e.Message}");
            }
            connection = IntPtr.Zero;
            return CONN_ERROR.CONN_ERROR_LIB_NOT_STARTED;
        }

        [DllImport(ConnectivityLibrary, CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibConnectionClose(nint hConnection);
        public CONN_ERROR ConnectionClose(nint connection)
        {
            Log.Write($"(+)");
            try
            {
                return ConnlibConnectionClose(connection);
            }
            catch (Exception e)
            {
                Log.Write($"Exception : {e.Message}");
            }
            return CONN_ERROR.CONN_ERROR_LIB_NOT_STARTED;
        }

        [DllImport(ConnectivityLibrary, CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibConnectionGetIpAddr(nint hConnection, nint IpAddr);
        /// <summary>
        /// ipAddress is a buffer the caller allocates and frees; the wrapper passes the pointer
        /// through without knowing its size, so it must be large enough for what the library
        /// writes.
        /// </summary>
        public CONN_ERROR ConnectionGetIpAddress(nint connection, nint ipAddress)
        {
            Log.Write($"(+)");
            try
            {
                return ConnlibConnectionGetIpAddr(connection, ipAddress);
            }
            catch (Exception e)
            {
                Log.Write($"Exception : {e.Message}");
            }
            return CONN_ERROR.CONN_ERROR_LIB_NOT_STARTED;
        }

        [DllImport(ConnectivityLibrary, CharSet = CharSet.Ansi)]
        static extern CONN_ERROR ConnlibConnectionGetPort(nint hConnection, out int Port);
        public CONN_ERROR ConnectionGetPort(nint connection, out int port)
        {
            Log.Write($"(+)");
            try
            {
                return ConnlibConnectionGetPort(connection, out port);
            }
            catch (Exception e)
            {
                Log.Write($"Exception : {e.Message}");
            }
            // Zero here only signals the exception path; on a normal return port holds whatever
            // the library wrote.
            port = 0;
            return CONN_ERROR.CONN_ERROR_LIB_NOT_STARTED;
        }
    }
}
