using System;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace JBlazor
{
    /// <summary>
    /// Web host settings kept in CoreConfig.cfg.
    /// </summary>
    public class CoreConfig : ConfigFile<CoreConfig>
    {
        /// <summary>
        /// The URL(s) the server listens on, separated by ';'.
        /// </summary>
        public string Urls { get; set; } = "http://127.0.0.1:5000";

        /// <summary>
        /// The generic host with the web host on TStartup. The content root is the nearest folder,
        /// from the executable's folder upwards, that holds wwwroot.
        /// </summary>
        public IHostBuilder CreateHostBuilder<TStartup>() where TStartup : class
        {
            string contentRoot = AppContext.BaseDirectory;
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (Directory.Exists(Path.Combine(dir.FullName, "wwwroot")))
                {
                    contentRoot = dir.FullName;
                    break;
                }
            }

            return Host.CreateDefaultBuilder()
                .UseContentRoot(contentRoot)
                .ConfigureWebHostDefaults(web => web.UseStartup<TStartup>().UseUrls(Urls));
        }
    }
}
