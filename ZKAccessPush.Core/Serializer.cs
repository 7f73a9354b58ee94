/*
 * Turns any reference type into indented JSON and back with Json.NET, in memory or in files. The
 * save methods create the target folder first and replace any existing file. They differ only in
 * whether a UTF-8 byte order mark is written.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace ZKAccessPush.Core
{
    public static class Serializer<T> where T : class
    {
        public static string Serialize(T item)
        {
            return JsonConvert.SerializeObject(item, Newtonsoft.Json.Formatting.Indented);
        }

        public static T Deserialize(string data)
        {
            // Empty or null text gives null instead of a Json.NET error, so callers must expect
            // null from an empty file.
            if (string.IsNullOrEmpty(data)) return null;

            return JsonConvert.DeserializeObject<T>(data);
        }

        public static void SaveToFile(string path, T item)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(path, Serialize(item), Encoding.UTF8);
        }

        public static void SaveToFileWithoutBOM(string path, T item)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            UTF8Encoding utfCoding = new System.Text.UTF8Encoding(false); // False here to disable use of BOM.
            File.WriteAllText(path, Serialize(item), utfCoding);
        }

        public static T LoadFromFile(string path)
        {
            // Reading as UTF-8 accepts files written with or without the byte order mark.
            return Deserialize(File.ReadAllText(path, Encoding.UTF8));
        }
    }
}
