#if WIN_RT
#else
using Quavilor.SecondScreen.Diagnostics;
#endif
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

#if WIN_RT
namespace Quavilor.SecondScreen.Usb
#else
namespace Quavilor.SecondScreen.Usb
#endif
{
    /// <summary>
    /// This is the object used to describe a USB device.
    /// </summary>
    [DataContract]
    public class UsbDevice
    {
        /// <summary>
        /// The name of the USB device.
        /// </summary>
        [DataMember]
        public string Name { get; private set; }

        /// <summary>
        /// The model number of the USB device.
        /// </summary>
        [DataMember]
        public string Model { get; private set; }

        /// <summary>
        /// The id of the USB device.
        /// </summary>
        [DataMember]
        public string Id { get; private set; }

        /// <summary>
        /// The status of connection.
        /// </summary>
        [DataMember]
        public int Status { get; private set; }

        /// <summary>
        /// Sets each attribute.
        /// </summary>
        public UsbDevice(string name, string model, string id, int status)
        {
            Name = name;
            Model = model;
            Id = id;
            Status = status;
        }
    }
}
