/*
 * Wraps an IConnectivityStack behind one lazily created shared instance that tracks at most one
 * opened device and a static list of open connections. Setup runs in order: OpenUsb starts the
 * library, opens a stack handle and registers for device notifications; GetDeviceList copies the
 * native device array; OpenDevice opens a device on the stack handle; OpenConnection opens
 * connections on the device handle. Teardown runs in reverse, because CloseUsb calls CloseDevice,
 * which calls CloseConnections before any native handle is released. Device-removal notifications
 * come in through a static callback that forwards to the shared instance, which closes the device,
 * and possibly the whole stack, on a short timer under a lock.
 */
using Quavilor.SecondScreen.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.System.Threading;

namespace Quavilor.SecondScreen.Usb
{
    /// <summary>
    /// ConnectivityWrapper
    /// </summary>
    /// <remarks>
    /// Singleton Pattern Class
    /// </remarks>    
    internal class ConnectivityWrapper
    {
        #region Singleton
        /// <summary>
        /// Lazy&lt;T&gt; created this way defaults to thread-safe execution-and-publication, so the
        /// private constructor runs at most once even if Current is first read from several
        /// threads.
        /// </summary>
        static private readonly Lazy<ConnectivityWrapper> current = new Lazy<ConnectivityWrapper>(() => { return new ConnectivityWrapper(); });
        #endregion

        #region Constructor
        private ConnectivityWrapper()
        {
            // The stack object holds both the stack handle and the device handle, so every method
            // here reads and resets handles through it.
            this.stack = new ConnectivityStack();
        }
        #endregion

        #region IConnectivityStack
        private IConnectivityStack stack;
        #endregion

        #region Notification Callback
        /// <summary>
        /// Registration passes this struct by ref, and CloseUsb later reuses the same struct with
        /// bRegister cleared to unregister. Being static, it also keeps the callback delegate
        /// stored in it reachable while it is held.
        /// </summary>
        private static CONN_NOTIFICATION_PARAM notificationParam;
        #endregion

        #region Interfaces

        public bool IsDeviceOpened
        {
            // Becomes true only after a successful DeviceOpen sets the Suid, and false again once
            // CloseDevice clears it; it starts null and so reads false.
            get { return !string.IsNullOrEmpty( this.OpenedDeviceSuid); }
        }

        public string OpenedDeviceSuid { get; private set; }

        public string OpenedDeviceUsbPath { get; private set; }
        #endregion

        #region Singleton

        public static ConnectivityWrapper Current { get { return current.Value; } }

        #endregion

        #region Private Methods
        /// <summary>
        /// Fills the header fields and the registration fields of the out struct, so the caller
        /// gets a fully initialised value to hand to StackRegisterNotification.
        /// </summary>
        private void SetNotificationParam(out CONN_NOTIFICATION_PARAM notificationParam, CONN_NOTIFICATION_CALLBACK callback)
        {
            notificationParam.Header.Type = CONN_PARAM_TYPE.CONN_PARAM_TYPE_NOTIFICATION;
            notificationParam.Header.Revision = ConnectivityStackConstants.CONN_NOTIFICATION_PARAM_REVISION_1;
            // The size is the struct's unmanaged marshaled size, narrowed to UInt16.
            notificationParam.Header.Size = (UInt16)Marshal.SizeOf(typeof(CONN_NOTIFICATION_PARAM));

            // 1 asks the stack to register; CloseUsb sets the same field to 0 to unregister.
            notificationParam.bRegister = 1; // register
            notificationParam.Category = CONN_NOTI_CATEGORY.CONN_NOTI_CATEGORY_DEVICE;
            notificationParam.NotiCallback = callback;
        }

        /// <summary>
        /// Applies the same non-empty Suid test as IsDeviceOpened, but also writes the result to
        /// the log.
        /// </summary>
        private bool HasOpenedDevice()
        {
            bool hasDevice = false;
            if (!string.IsNullOrEmpty(this.OpenedDeviceSuid))
            {
                hasDevice = true;
            }

            Log.Write("hasOpenedDevice : " + hasDevice);
            return hasDevice;
        }
        #endregion

        #region USB
        public bool OpenUsb()
        {
            Log.Write("(+)");            
            // Tearing down first releases any earlier device, connections and stack handle, so
            // calling OpenUsb twice starts again from a clean state.
            this.CloseUsb();

            var result = this.stack.Startup();
            Log.Write($"Startup result = {result}");           

            // Stack Open
            switch (result)
            {
                // A library that is already started is treated like a fresh start, so the stack is
                // still opened.
                case CONN_ERROR.CONN_ERROR_LIB_ALREADY_STARTED:
                case CONN_ERROR.CONN_ERROR_NO_ERROR:
                    result = this.stack.StackOpen(out IntPtr tempHandle);
                    Log.Write("StackOpen result = " + result);
                    // The handle is stored before the result is checked, so the CloseUsb call on
                    // failure can close it when it is non-zero.
                    this.stack.StackHandle = tempHandle;
                    if (result != CONN_ERROR.CONN_ERROR_NO_ERROR)
                    {
                        this.CloseUsb();
                        return false;
                    }
                    else
                    {                        
                        // Fills the static field rather than a local, so the later unregistration
                        // in CloseUsb uses the same struct and callback.
                        SetNotificationParam(out notificationParam, DeviceNotificationCallback);
                        result = this.stack.StackRegisterNotification(tempHandle, ref notificationParam);
                        Log.Write("StackRegisterNotification result = " + result);

                        if (result != CONN_ERROR.CONN_ERROR_NO_ERROR)
                        {
                            this.CloseUsb();
                            return false;
                        }
                    }
                    return true;
            }

            // Any other startup error ends here: full cleanup, then false.
            this.CloseUsb();          
            return false;
        }

        public void CloseUsb()
        {
            Log.Write("(+)");            

            this.CloseDevice();

            // Unregistration and StackClose happen only when a stack handle exists, but Cleanup
            // runs either way.
            if (this.stack.StackHandle != IntPtr.Zero)
            {
                notificationParam.bRegister = 0;
                this.stack.StackRegisterNotification(this.stack.StackHandle, ref notificationParam);                
                this.stack.StackClose(this.stack.StackHandle);
                Log.Write("StackClose Complete");
                this.stack.StackHandle = IntPtr.Zero;
            }
            this.stack.Cleanup();

            Log.Write("(-)");
        }

        /// <summary>
        /// Asks the stack up to three times, waiting 500 ms between tries, until the result is not
        /// NOT_READY and the pointer is non-null. For example, two NOT_READY replies followed by
        /// success cost about one second.
        /// </summary>
        public List<CONN_DEVICE_INFO> GetDeviceList()
        {
            var list = new List<CONN_DEVICE_INFO>();

            var result = CONN_ERROR.CONN_ERROR_FAILURE;
            int deviceCount = 0;

            IntPtr deviceInfoPointer = IntPtr.Zero;

            const int RETRY_MAX = 3;
            for (int retry = 0; retry < RETRY_MAX; retry++)
            {
                result = this.stack.GetDeviceList(out deviceInfoPointer, out deviceCount);
                Log.Write("GetDeviceList result = " + result.ToString());
                if (result != CONN_ERROR.CONN_ERROR_NOT_READY && deviceInfoPointer != IntPtr.Zero)
                {
                    break;
                }

                Log.Write("GetDeviceList Retry");

                // Blocks the calling thread. The wait also runs after the third failed try, so a
                // call that fails completely takes about 1.5 seconds.
                Task.Delay(500).Wait();
            }

            // Any remaining error shuts down the whole USB stack, not only the listing, and
            // returns an empty list.
            if (result != CONN_ERROR.CONN_ERROR_NO_ERROR)
            {
                this.CloseUsb();
                return list;
            }

            if (deviceInfoPointer == IntPtr.Zero)
            {
                Log.Write("deviceInfoPointer Zero");
                this.CloseUsb();
                return list;
            }

            IntPtr currentInfoPtr = deviceInfoPointer;
            // The native buffer is read as contiguous structs. With a marshaled size S, element i
            // is read at base + i*S, because the pointer moves S bytes each pass.
            for (int index = 0; index < deviceCount; index++)
            {
                var info = Marshal.PtrToStructure<CONN_DEVICE_INFO>(currentInfoPtr);
                Log.Write($"====[ID : {info.Id}]====");
                Log.Write("Suid : " + info.Suid);
                Log.Write("Device Path : " + info.DevicePath);
                // The serial number is masked before logging, while the other fields are logged as
                // they are.
                Log.Write("iSerialNumber : " + Log.MaskString(info.iSerialNumber));
                Log.Write("ModelName : " + info.ModelName);
                list.Add(info);

                currentInfoPtr = new IntPtr(currentInfoPtr.ToInt64() + Marshal.SizeOf<CONN_DEVICE_INFO>());
            }

            // The buffer is freed only after every element has been copied into managed structs;
            // the free result is only logged.
            result = this.stack.GetDeviceListFree(deviceInfoPointer);
            Log.Write("GetDeviceListFree result = " + result.ToString());
            Log.Write("deviceInfos Count : " + list.Count);

            return list;
        }

        /// <summary>
        /// Shared across calls. OpenConnection adds entries and CloseConnection removes them.
        /// </summary>
        private static List<ConnectivityInfo> Connections = new List<ConnectivityInfo>();

        /// <summary>
        /// Opens a connection to the USB device.
        /// </summary>
        /// <param name="connectivityInfo">The information about the USB device connection.</param>
        /// <returns>True if the connection is successfully opened; otherwise, false.</returns>
        public bool OpenConnection(ref ConnectivityInfo connectivityInfo)
        {
            Log.Write("(+)");
            // Opens on the current device handle. Param is passed by ref, and the port logged
            // below as actualPort is read from it afterwards.
            var result = this.stack.ConnectionOpen(this.stack.DeviceHandle, ref connectivityInfo.Param, out var tempHandle);
            Log.Write("ConnectionOpen result = " + result);

            if (result != CONN_ERROR.CONN_ERROR_NO_ERROR)
            {
                return false;
            }

            // The handle is written into the caller's object before it is added to the list, so
            // both see the same handle.
            connectivityInfo.Handle = tempHandle;
            Connections.Add(connectivityInfo);

            Log.Write("actualPort : " + connectivityInfo.Param.Port);
            return true;
        }

        /// <summary>
        /// Closes all connections to the USB device.
        /// </summary>
        public void CloseConnections()
        {
            Log.Write("(+)");
            if (Connections.Any() == false)
            {
                return;
            }

            // Iterates backwards because CloseConnection removes each entry from Connections while
            // the loop runs.
            for (int index = Connections.Count - 1; index >= 0; index--)
            {
                this.CloseConnection(Connections[index]);
            }

            Connections.Clear();
        }

        /// <summary>
        /// Closes the connection to the USB device.
        /// </summary>
        /// <param name="port">The port number of the connection to close.</param>
        public void CloseConnection(int port)
        {
            // Matches by port; if several connections share a port, only the first one is closed.
            var connection = Connections.FirstOrDefault(x => x.Param.Port == port);
            if (connection == null)
            {
                return;
            }

            this.CloseConnection(connection);
        }

        private void CloseConnection(ConnectivityInfo connection)
        {
            if (connection == null)
            {
                return;
            }

            Log.Write("Port : " + connection.Param.Port);

            // An entry with a zero handle skips the native close but is still removed from the
            // list.
            if (connection.Handle != IntPtr.Zero)
            {
                this.stack.ConnectionClose(connection.Handle);
                Log.Write(connection.Param.Port + " is closed.");
            }

            Connections.Remove(connection);
        }

        public void OpenDevice()
        {
            Log.Write("(+)");           

            List<CONN_DEVICE_INFO> infos = this.GetDeviceList();
            // Only the first listed device is opened.
            if (infos?.Count > 0)
            {
                this.OpenDevice(infos.FirstOrDefault());
            }
        }

        public void OpenDevice(string deviceInstancePath)
        {
            Log.Write("(+) deviceInstancePath = " + deviceInstancePath);            
            // Backslashes become '#' and the text is upper-cased, so "usb\a\1" becomes "USB#A#1",
            // which is then matched as a case-sensitive substring of DevicePath.
            deviceInstancePath = deviceInstancePath.Replace(@"\", "#").ToUpper();

            var info = this.GetDeviceList().FirstOrDefault(x => x.DevicePath.Contains(deviceInstancePath));
            // When nothing matches, FirstOrDefault returns a default struct whose Suid is null,
            // which ends the call here.
            if (string.IsNullOrEmpty(info.Suid))
            {
                return;
            }

            this.OpenDevice(info);
        }

        public void OpenDevice(CONN_DEVICE_INFO deviceInfo)
        {
            Log.Write("(+)");            
            if (string.IsNullOrEmpty(deviceInfo.Suid))
            {
                return;
            }

            // 이미 Open 되어 있으면 Close
            this.CloseDevice();

            Log.Write("Suid : " + deviceInfo.Suid);
            Log.Write("Device Path : " + deviceInfo.DevicePath);
            // Uses the stack handle, which is non-zero only after OpenUsb has succeeded.
            var result = this.stack.DeviceOpen(this.stack.StackHandle, deviceInfo.Suid, out var tempHandle);
            Log.Write("DeviceOpen result = " + result);
            // The earlier device was already closed above, so on failure no device stays open.
            if (result != CONN_ERROR.CONN_ERROR_NO_ERROR)
            {
                return;
            }

            this.stack.DeviceHandle = tempHandle;
            this.OpenedDeviceSuid = deviceInfo.Suid;
            this.OpenedDeviceUsbPath = deviceInfo.DevicePath;

            Log.Write("(-)");
        }

        /// <summary>
        /// Connections are closed even when no device handle is held.
        /// </summary>
        private void CloseDevice()
        {
            Log.Write("(+)");            
            this.CloseConnections();

            if (this.stack.DeviceHandle == IntPtr.Zero)
            {
                return;
            }

            this.stack.DeviceClose(this.stack.DeviceHandle);
            this.stack.DeviceHandle = IntPtr.Zero;
            // Clearing the Suid makes IsDeviceOpened report false.
            this.OpenedDeviceSuid = string.Empty;
            this.OpenedDeviceUsbPath = string.Empty;

            Log.Write("(-)");
        }
        #endregion

        #region Notification Callback

        /// <summary>
        /// The native side calls a static method, so the call is routed to the shared instance.
        /// </summary>
        private static void DeviceNotificationCallback(CONN_NOTI_CATEGORY Category, CONN_NOTI_TYPE Type, IntPtr Param)
        {
            Log.Write("Category = " + Category + ", Type = " + Type);
            ConnectivityWrapper.Current.DeviceNotificationCallback(Type, Param);
        }

        public void DeviceNotificationCallback(CONN_NOTI_TYPE type, IntPtr param)
        {
            // Only device removal is acted on; other notification types are just logged by the
            // static handler.
            if (type == CONN_NOTI_TYPE.CONN_NOTI_TYPE_DEVICEREMOVE)
            {
                HandleDeviceRemove(param);
            }
        }

        private void HandleDeviceRemove(IntPtr param)
        {
            Log.Write("(+)");

            if (param == IntPtr.Zero)
            {
                return;
            }

            // The struct is copied on the callback thread, so the delayed work below uses this
            // managed copy rather than param.
            var deviceInfo = Marshal.PtrToStructure<CONN_DEVICE_INFO>(param);

            // The closing work runs on a thread-pool timer after 50 ms instead of inside the
            // notification callback.
            ThreadPoolTimer.CreateTimer((timer) =>
            {
                // Locks on the instance so that two removal timers cannot run this block at the
                // same time.
                lock (this)
                {
                    // A removal with an empty Suid closes the current device regardless of which
                    // device it names.
                    if (string.IsNullOrEmpty(deviceInfo.Suid))
                    {
                        this.CloseDevice(); // to reset stack handle
                        return;
                    }

                    Log.Write("Opened Device SUID : " + this.OpenedDeviceSuid);
                    Log.Write("Remove Device SUID : " + deviceInfo.Suid);

                    if (deviceInfo.Suid == this.OpenedDeviceSuid)
                    {
                        this.CloseDevice(); // to reset stack handle
                    }

                    // The list is fetched only for its count; its result is ignored and the buffer
                    // is freed at once.
                    this.stack.GetDeviceList(out IntPtr deviceInfoPointer, out int deviceCount);
                    if (deviceInfoPointer != IntPtr.Zero)
                    {
                        this.stack.GetDeviceListFree(deviceInfoPointer);
                    }

                    // With no devices left, the whole stack is shut down, and OpenUsb must run
                    // again before further use.
                    if (deviceCount == 0) // 모든 디바이스가 제거됨
                    {
                        this.CloseUsb();
                        return;
                    }
                }

            }, TimeSpan.FromMilliseconds(50));
        }

        #endregion
    }
}
