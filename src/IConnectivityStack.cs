/*
 * Declares the native connectivity calls as an interface. Each call returns a CONN_ERROR code
 * instead of throwing, and hands out stacks, devices, connections and the device list as nint
 * handles through out parameters. The two properties hold the stack handle and device handle that
 * the caller is working with.
 */
namespace Quavilor.SecondScreen.Usb
{
    /// <summary>
    /// The calls of the native connectivity library that ConnectivityWrapper makes.
    /// </summary>
    internal interface IConnectivityStack
    {
        nint DeviceHandle { get; set; }

        nint StackHandle { get; set; }

        CONN_ERROR Startup();

        CONN_ERROR Cleanup();

        CONN_ERROR GetDeviceList(out nint deviceInfo, out int count);

        CONN_ERROR GetDeviceListFree(nint deviceInfo);

        CONN_ERROR StackOpen(out nint stack);

        CONN_ERROR StackClose(nint stack);

        CONN_ERROR StackRegisterNotification(nint stack, ref CONN_NOTIFICATION_PARAM param);

        CONN_ERROR DeviceOpen(nint stack, string suid, out nint device);

        CONN_ERROR DeviceClose(nint device);

        CONN_ERROR ConnectionOpen(nint device, ref CONN_CONNECTION_PARAM param, out nint connection);

        CONN_ERROR ConnectionClose(nint connection);
    }
}
