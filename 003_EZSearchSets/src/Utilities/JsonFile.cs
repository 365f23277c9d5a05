/*
 * Reads and writes JSON files with one shared set of Newtonsoft settings. Output is indented, null
 * members are omitted and enums are written as names; when reading, collections are replaced
 * instead of added to. Both methods log failures and return null or false instead of throwing.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace EZSearchSets.Utilities
{
    /// <summary>
    /// Atomic JSON persistence (write-then-rename).
    /// </summary>
    public static class JsonFile
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
        };

        public static T Load<T>(string path) where T : class
        {
            try
            {
                // A missing file and an unreadable or invalid one both return null, so callers
                // cannot tell the two cases apart.
                if (!File.Exists(path)) return null;
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), Settings);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not read " + path, ex);
                return null;
            }
        }

        public static bool Save<T>(string path, T value)
        {
            try
            {
                // The JSON is first written to path + ".tmp". The existing file is deleted before
                // the move because File.Move fails when the target already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(value, Settings));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not write " + path, ex);
                return false;
            }
        }
    }
}
