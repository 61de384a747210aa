using System.IO;

namespace JBlazor
{
    /// <summary>
    /// The folders of one installation under its root: config and database, created when missing.
    /// </summary>
    public class PathConfig
    {
        public string ConfigFolder { get; }
        public string DatabaseFolder { get; }

        public PathConfig(string root)
        {
            ConfigFolder = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
            DatabaseFolder = Directory.CreateDirectory(Path.Combine(root, "database")).FullName;
        }
    }
}
