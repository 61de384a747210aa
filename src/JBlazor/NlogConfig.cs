using NLog;
using NLog.Config;
using NLog.Targets;

namespace JBlazor
{
    /// <summary>
    /// Logging settings kept in NlogConfig.cfg: the lowest level logged and the log file.
    /// </summary>
    public class NlogConfig : ConfigFile<NlogConfig>
    {
        public string MinLevel { get; set; } = "Info";
        public string LogFile { get; set; } = "${basedir}/../logs/rentador.log";

        /// <summary>
        /// Logs to the console and to LogFile from MinLevel up.
        /// </summary>
        public Logger ConfigureNLog()
        {
            var config = new LoggingConfiguration();
            LogLevel level = LogLevel.FromString(MinLevel);
            config.AddRule(level, LogLevel.Fatal, new ConsoleTarget("console"));
            config.AddRule(level, LogLevel.Fatal, new FileTarget("file") { FileName = LogFile });
            LogManager.Configuration = config;
            return LogManager.GetCurrentClassLogger();
        }
    }
}
