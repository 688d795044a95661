/*
 * Wraps DataContractJsonSerializer to read and write DataContract types as bytes, text or files.
 * It always uses the simple dictionary format, so a Dictionary<string, string> is read and written
 * as a plain JSON object rather than an array of key/value pairs. Files are written indented;
 * bytes and text are compact unless asked otherwise.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Ralmetra.Launcher.Core
{
    /// <summary>
    /// DataContract JSON with dictionaries as plain objects, so launcher.json "links" reads as
    /// {"site": "https://..."}.
    /// </summary>
    public static class Json
    {
        private static readonly DataContractJsonSerializerSettings Settings =
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };

        public static T Parse<T>(byte[] data)
        {
            using (var stream = new MemoryStream(data))
                return (T)new DataContractJsonSerializer(typeof(T), Settings).ReadObject(stream);
        }

        public static T ReadFile<T>(string path) { return Parse<T>(File.ReadAllBytes(path)); }

        public static byte[] ToBytes<T>(T value, bool indented = false)
        {
            using (var stream = new MemoryStream())
            {
                // The writer emits UTF-8 without a byte order mark. It is disposed before ToArray,
                // so all of its output has been flushed into the stream.
                using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, new UTF8Encoding(false), false, indented))
                    new DataContractJsonSerializer(typeof(T), Settings).WriteObject(writer, value);
                return stream.ToArray();
            }
        }

        public static string ToText<T>(T value) { return Encoding.UTF8.GetString(ToBytes(value)); }

        /// <summary>
        /// Creates the parent folder first, then replaces the whole file with indented JSON.
        /// </summary>
        public static void WriteFile<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllBytes(path, ToBytes(value, true));
        }
    }
}
