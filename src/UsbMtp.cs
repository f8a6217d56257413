using System.Collections.Generic;

namespace Quavilor.SecondScreen.Usb
{
    /// <summary>
    /// The MTP devices connected now; the calling app fills the list from its own device watching.
    /// </summary>
    public static class UsbMtp
    {
        public static List<UsbDevice> CurrentMtpDevices { get; } = new List<UsbDevice>();
    }
}
