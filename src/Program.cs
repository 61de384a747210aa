/*
 * Entry point that sets up NLog, then the core configuration, and then builds and runs the web
 * host with Startup. Both settings files live in PathConfig's config folder. If a file is missing,
 * it is written with defaults and then used. If either step fails, Main returns without starting
 * the host. Logging comes first so that a failure while loading the core config can still be
 * logged through NLog.
 */
using System;
using System.Diagnostics;
using System.IO;
using JBlazor;
using Microsoft.Extensions.Hosting;

namespace Rentador
{
    public class Program
    {
        public static void Main(string[] args)
        {
            NLog.Logger logger = SetLogging();
            if (logger is null)
                return;

            CoreConfig coreConfig = SetCoreConfig();
            if (coreConfig is null)
                return;

            try
            {
                // Run blocks until the host shuts down. Exceptions thrown while building or
                // starting it, including those from Startup, are caught below and printed to the
                // console.
                coreConfig.CreateHostBuilder<Startup>().Build().Run();
            }
            catch (Exception ex)
            {
                logger.Fatal("Aplikaci nelze spustit: " + ex.Message);
                Console.WriteLine("Application cannot start ...");
                Console.WriteLine("Error:");
                Console.WriteLine(ex.Message);
                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine();
            }
        }

        private static NLog.Logger SetLogging()
        {
            // Two GetParent calls turn the executable's path into its folder's parent. For
            // example, /opt/app/bin/Rentador becomes /opt/app/bin and then /opt/app, which becomes
            // PathConfig's root.
            var pathConfig = new PathConfig(Directory.GetParent(Directory.GetParent(Process.GetCurrentProcess().MainModule.FileName).FullName).FullName);
            NLog.Logger logger = null;
            string configFile = Path.Combine(pathConfig.ConfigFolder, "NlogConfig.cfg");

            try
            {
                // On the first run the defaults are written to disk, so later runs read the file,
                // which may by then have been edited. Any exception leaves logger null, and Main
                // stops.
                if (File.Exists(configFile))
                {
                    logger = NlogConfig.FromFile(configFile).ConfigureNLog();
                }
                else
                {
                    var nlogConfig = new NlogConfig();
                    nlogConfig.ToFile(configFile);
                    logger = nlogConfig.ConfigureNLog();
                    Console.WriteLine("Default NlogConfig.cfg file created...");
                    Console.WriteLine("Path=" + configFile);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Cannot perform logging...");
                Console.WriteLine("Error:");
                Console.WriteLine(ex.Message);
            }

            return logger;
        }

        private static CoreConfig SetCoreConfig()
        {
            var pathConfig = new PathConfig(Directory.GetParent(Directory.GetParent(Process.GetCurrentProcess().MainModule.FileName).FullName).FullName);
            CoreConfig coreConfig = null;
            string configFile = Path.Combine(pathConfig.ConfigFolder, "CoreConfig.cfg");

            try
            {
                if (File.Exists(configFile))
                {
                    // A null result from this method, caused by any exception below, makes Main
                    // return before the host is built.
                    coreConfig = CoreConfig.FromFile(configFile);
                }
                else
                {
                    coreConfig = new CoreConfig();
                    coreConfig.ToFile(configFile);
                    Console.WriteLine("Default CoreConfig.cfg file created...");
                    Console.WriteLine("Path=" + configFile);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading CoreConfig ...");
                Console.WriteLine("Error:");
                Console.WriteLine(ex.Message);
                // NLog was configured earlier in Main, so this fatal entry goes to the configured
                // targets.
                NLog.LogManager.GetCurrentClassLogger().Fatal("Cannot load CoreConfig.cfg -> " + ex.Message);
            }

            return coreConfig;
        }
    }
}
