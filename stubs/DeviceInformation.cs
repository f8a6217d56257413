// Stand-in for Windows.Devices.Enumeration.DeviceInformation (Windows only): lists the device
// interfaces attached to it whose instance id starts with the filter's "~<" prefix.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        DeviceInterface
    }

    public sealed class DeviceInformation
    {
        private const string InstanceIdKey = "System.Devices.DeviceInstanceId";
        private static readonly List<DeviceInformation> Attached = new List<DeviceInformation>();

        public string Name { get; }

        public IReadOnlyDictionary<string, object> Properties { get; }

        private DeviceInformation(string name, string instanceId)
        {
            Name = name;
            Properties = new Dictionary<string, object> { [InstanceIdKey] = instanceId };
        }

        private string InstanceId => (string)Properties[InstanceIdKey];

        public static void Attach(string name, string instanceId)
        {
            lock (Attached) Attached.Add(new DeviceInformation(name, instanceId));
        }

        public static void Detach(string instanceId)
        {
            lock (Attached) Attached.RemoveAll(x => x.InstanceId == instanceId);
        }

        /// <summary>
        /// Unlike Windows, which evaluates the whole AQS filter and honours additionalProperties
        /// and kind, this stub ignores both and keeps the ids that start with the ~&lt; value, or
        /// all ids when there is none.
        /// </summary>
        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            var prefix = Regex.Match(aqsFilter, "~<\"([^\"]*)\"").Groups[1].Value;
            lock (Attached)
            {
                return Task.FromResult<IReadOnlyList<DeviceInformation>>(
                    Attached.Where(x => x.InstanceId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList());
            }
        }
    }
}
