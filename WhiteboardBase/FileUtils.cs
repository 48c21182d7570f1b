using System;
using System.IO;
using Newtonsoft.Json;

namespace WhiteboardBase
{
    public static class FileUtils
    {
        /// <summary>
        /// Expands the placeholders {Temp} (the user's temporary folder) and {AppFolder} (the
        /// folder of the program) and returns the full path.
        /// </summary>
        public static string GetAbsolutePath(string path)
        {
            path = path.Replace("{Temp}", Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar) + "/")
                .Replace("{AppFolder}", AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + "/")
                .Replace('/', Path.DirectorySeparatorChar);
            return Path.GetFullPath(path);
        }

        public static byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

        public static string ReadAllText(string path) => File.ReadAllText(path);

        public static void WriteAllBytes(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllBytes(path, data);
        }

        /// <summary>Reads a JSON file as <typeparamref name="T"/>.</summary>
        public static T ReadFrom<T>(string path)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }

        /// <summary>Writes <paramref name="value"/> as JSON, creating the folder when needed.</summary>
        public static void WriteTo(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }
    }
}
