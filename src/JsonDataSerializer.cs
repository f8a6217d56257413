/*
 * Writes the object into memory with a DataContractJsonSerializer built for the static type T, not
 * the runtime type, and returns those bytes decoded as UTF-8.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Quavilor.SecondScreen.Data
{
    /// <summary>
    /// Serializes [DataContract] objects to JSON.
    /// </summary>
    public static class JsonDataSerializer
    {
        public static string Serialize<T>(T data)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, data);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
