/*
 * Wraps Newtonsoft.Json with one shared set of settings, used to load and save a single file and
 * to make deep copies by a serialize and deserialize round trip.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace CysaVik
{
    /// <summary>
    /// Reads and writes one settings or data file as JSON. A missing or unreadable file loads as
    /// false with the default value, so callers start from their defaults.
    /// </summary>
    public class Serializer
    {
        /// <summary>
        /// Replace makes lists read from a file replace the ones a constructor created instead of
        /// adding to them; Auto writes type names where the runtime type differs from the declared
        /// one.
        /// </summary>
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            TypeNameHandling = TypeNameHandling.Auto,
            Formatting = Formatting.Indented
        };

        private readonly string _path;

        public Serializer(string path)
        {
            _path = path;
        }

        public bool Load<T>(out T result)
        {
            result = default(T);
            if (!File.Exists(_path))
                return false;
            try
            {
                result = JsonConvert.DeserializeObject<T>(File.ReadAllText(_path), _settings);
                // A file that holds only null counts as not loaded.
                return result != null;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.Add(new ErrorLogItem(ex, _path));
                result = default(T);
                return false;
            }
        }

        public void Save<T>(T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            string tempPath = _path + ".tmp";
            // Writing to a .tmp file first leaves the old file untouched if serializing or writing
            // fails.
            File.WriteAllText(tempPath, JsonConvert.SerializeObject(value, typeof(T), _settings));
            if (File.Exists(_path))
                File.Delete(_path);
            File.Move(tempPath, _path);
        }

        public static T GetObjectCopy<T>(T value)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, typeof(T), _settings), _settings);
        }
    }
}
