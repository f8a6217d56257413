#if WIN_RT
using Windows.Storage;
using Windows.Data.Json;
#else
using Quavilor.SecondScreen.Diagnostics;
#endif
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Quavilor.SecondScreen.Data;

#if WIN_RT
namespace Quavilor.SecondScreen.Usb
#else
namespace Quavilor.SecondScreen.Usb
#endif
{
    /// <summary>
    /// This is the configuration used to set the USB connection.
    /// </summary>
    [DataContract]
    public class UsbConfiguration
    {
        /// <summary>
        /// 0 : USB Off
        /// 1 : USB On
        /// This value is ignored on deinit.
        /// </summary>
        [DataMember(Name = "USB")]
        public int Usb { get; set; }

        /// <summary>
        /// Sets the USB attribute.
        /// </summary>
        /// <param name="isUsbEnabled"></param>
        public UsbConfiguration(bool isUsbEnabled)
        {
            Usb = isUsbEnabled ? 1 : 0;
        }

        /// <summary>
        /// Converts the UsbConfiguration to a JSON string representation.
        /// </summary>
        /// <returns>
        /// Returns a JSON string representation.
        /// </returns>
        public override string ToString()
        {
            return JsonDataSerializer.Serialize(this);
        }
    }
}
