using System.IO;
using System.Text.Json;

namespace JBlazor
{
    /// <summary>
    /// A settings class kept as a plain JSON file: FromFile reads it, ToFile writes it.
    /// </summary>
    public abstract class ConfigFile<T> where T : ConfigFile<T>
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true };

        public static T FromFile(string path)
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), options);
        }

        public void ToFile(string path)
        {
            File.WriteAllText(path, JsonSerializer.Serialize((T)this, options));
        }
    }
}
