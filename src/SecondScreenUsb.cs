using System;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;

#if WIN_RT
namespace Quavilor.SecondScreen.Usb
#else
using Quavilor.SecondScreen.Diagnostics;
namespace Quavilor.SecondScreen.Usb
#endif
{
    /// <summary> 
    /// This class manages USB device.
    /// </summary>
    public class SecondScreenUsb
    {
        private const int CustomPort = 7260;
        private const int SourceReadyPort = 7250;
        private const int RtspPort = 7236;
        private const int UibcPort = 50000;
        private const int HardwareCursorPort = 50001;
        private const int HardwareCursorPort2 = 50002;
        private const int RtpPort = 19000;
        private const int RtcpPort = 19001;
        private const int HdcpPort = 25030;
        private const string Vid = "04E8";
        private const string Pid = "6860";
        private static readonly string ConnectedUsbInterfaceAqsFilter = "System.Devices.DeviceInstanceId:~<\"USB\\VID_04E8&PID_6860\\\" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";
        private const string DeviceInstanceIdKey = "System.Devices.DeviceInstanceId";

        /// <summary>
        /// Gets or sets the device name that has been opened.
        /// </summary>
        public static string OpenedDeviceName { get; private set; }

        /// <summary>
        /// Opens the USB until connection between the TV and the mobile device is created.
        /// </summary>
        /// <param name="deviceName">The name of another device to open USB.</param>
        public static async Task OpenUsb(string deviceName, string spareDeviceName)
        {
            Log.Write("(+) deviceName = " + Log.MaskString(deviceName) + ", spareDeviceName = " + Log.MaskString(spareDeviceName));

            if (ConnectivityWrapper.Current.IsDeviceOpened)
            {
                if (OpenedDeviceName == deviceName || OpenedDeviceName == spareDeviceName)
                {
                    return;
                }
            }

            KillDeX();

            var isOpened = ConnectivityWrapper.Current.OpenUsb();
            if (!isOpened)
            {
                return;
            }

            var deviceInfo = await GetDevice(deviceName, spareDeviceName);

            if (string.IsNullOrEmpty(deviceInfo.Suid))
            {
                CloseUsb();
                return;
            }

            ConnectivityWrapper.Current.OpenDevice(deviceInfo);
            if (ConnectivityWrapper.Current.IsDeviceOpened == false)
            {
                CloseUsb();
                return;
            }

            OpenConnections();
            OpenedDeviceName = deviceName;
            Log.Write("(-)");
        }

        /// <summary>
        /// Closes the USB.
        /// </summary>
        public static void CloseUsb()
        {
            Log.Write("(+)");
            ConnectivityWrapper.Current.CloseUsb();
            Log.Write("(-)");
        }

        private static async Task<CONN_DEVICE_INFO> GetDevice(string deviceName, string spareDeviceName)
        {
            var deviceInfo = new CONN_DEVICE_INFO();
            var device = UsbMtp.CurrentMtpDevices.FirstOrDefault(x => x.Name == deviceName || x.Name == spareDeviceName);
            var partialId = GetPartialId(device?.Id);

            var serialNumber = string.Empty;
            if (string.IsNullOrEmpty(partialId))
            {
                Log.Write("There is no matched MTP devices.");
                serialNumber = await GetSerialNumberFromDeviceName(deviceName, spareDeviceName);
                if (string.IsNullOrEmpty(serialNumber))
                {
                    Log.Write("There is no serial matched devices.");
                    return new CONN_DEVICE_INFO();
                }
            }

            var deviceInfos = ConnectivityWrapper.Current.GetDeviceList();
            if (deviceInfos.Count == 0)
            {
                Log.Write("There is no gadget devices.");
                return new CONN_DEVICE_INFO();
            }

            if (string.IsNullOrEmpty(partialId))
            {
                if (!string.IsNullOrEmpty(serialNumber))
                {
                    deviceInfo = deviceInfos.FirstOrDefault(x => x.iSerialNumber == serialNumber);
                }
            }
            else
            {
                deviceInfo = deviceInfos.FirstOrDefault(x => x.DevicePath.Contains(partialId));
            }

            return deviceInfo;
        }

        internal static string GetPartialId(string deviceId)
        {
            Log.Write("deviceId = " + deviceId);

            if (string.IsNullOrEmpty(deviceId))
            {
                return string.Empty;
            }

            var allSplitString = deviceId.Split('#');
            if (allSplitString == null)
            {
                return string.Empty;
            }

            if (allSplitString.Length < 4)
            {
                return string.Empty;
            }

            var firstSplitString = allSplitString[2].Split('&');
            if (firstSplitString == null)
            {
                return string.Empty;
            }

            if (firstSplitString.Length < 2)
            {
                return string.Empty;
            }

            var partialId = firstSplitString[1].ToUpper();
            Log.Write("partialId = " + partialId);

            return partialId;
        }

        internal static async Task<string> GetSerialNumberFromDeviceName(string deviceName, string spareDeviceName)
        {
            Log.Write("(+)");
            var serialNumber = string.Empty;

            try
            {
                var devices = await DeviceInformation.FindAllAsync(ConnectedUsbInterfaceAqsFilter, null, DeviceInformationKind.DeviceInterface);
                foreach (var device in devices)
                {
                    Log.Write("Name = " + Log.MaskString(device.Name));
                }
                var targetDevice = devices.FirstOrDefault(x => x.Name == deviceName || x.Name == spareDeviceName);
                if (targetDevice?.Properties == null)
                {
                    return string.Empty;
                }

                targetDevice.Properties.TryGetValue(DeviceInstanceIdKey, out var objectInstanceId);
                var instanceId = objectInstanceId as string;
                Log.Write("instanceId = " + instanceId);
                if (instanceId == null)
                {
                    return string.Empty;
                }

                var lastIndex = instanceId.LastIndexOf('\\');
                serialNumber = instanceId.Substring(lastIndex + 1, instanceId.Length - lastIndex - 1);
            }
            catch (Exception e)
            {
                Log.Write("Exception : " + e.Message);
            }

            Log.Write("serialNumber = " + Log.MaskString(serialNumber));
            return serialNumber;
        }

        internal static void OpenConnections()
        {
            if (!OpenTcpServer(CustomPort))
            {
                CloseUsb();
                return;
            }

            if (!OpenTcpClient(SourceReadyPort))
            {
                CloseUsb();
                return;
            }

            if (!OpenTcpServer(RtspPort))
            {
                CloseUsb();
                return;
            }

            if (!OpenUdpClient(RtpPort))
            {
                CloseUsb();
                return;
            }

            if (!OpenUdpClient(RtcpPort))
            {
                CloseUsb();
                return;
            }

            OpenTcpServer(UibcPort);
            OpenUdpClient(HardwareCursorPort);
            OpenUdpClient(HardwareCursorPort2);
            OpenTcpClient(HdcpPort);
        }

        private static bool OpenTcpClient(int port)
        {
            var info = new ConnectivityInfo(CONN_TYPE.CONN_CONNECT, CONN_PROTO.CONN_PROTO_TCP, port);
            return ConnectivityWrapper.Current.OpenConnection(ref info);
        }

        private static bool OpenTcpServer(int port)
        {
            var info = new ConnectivityInfo(CONN_TYPE.CONN_LISTEN, CONN_PROTO.CONN_PROTO_TCP, port);
            return ConnectivityWrapper.Current.OpenConnection(ref info);
        }

        private static bool OpenUdpClient(int port)
        {
            var info = new ConnectivityInfo(CONN_TYPE.CONN_CONNECT, CONN_PROTO.CONN_PROTO_UDP, port);
            return ConnectivityWrapper.Current.OpenConnection(ref info);
        }

        private static void KillDeX()
        {
            Log.Write("(+)");
            var processes = Process.GetProcessesByName("QuavilorDeX");
            if (processes == null)
            {
                return;
            }

            if (!processes.Any())
            {
                return;
            }

            processes.FirstOrDefault()?.Kill();
            foreach (var process in processes)
            {
                process.Dispose();
            }
            Log.Write("Killed");
        }
    }
}
