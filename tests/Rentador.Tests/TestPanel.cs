using System;
using System.Collections.Generic;
using System.IO;
using GatewayStandIn;
using Microsoft.AspNetCore.Builder;
using Rentador.Core;
using Rentador.Data;
using Rentador.HAL;

namespace Rentador.Tests
{
    /// <summary>
    /// A control panel over a new database file in a temporary folder, as Startup builds it.
    /// </summary>
    public sealed class TestPanel : IDisposable
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("rentador").FullName;
        public string DbFile => Path.Combine(Folder, "test.db");
        public string WebRoot => Path.Combine(Folder, "wwwroot");
        public DbManager Db { get; }
        public HalManager Hal { get; private set; }
        public ControlPanel Panel { get; private set; }
        public List<WebApplication> StandIns { get; } = new();

        /// <summary>
        /// With blockGateways the settings block all gateway traffic before the panel starts.
        /// </summary>
        public TestPanel(bool blockGateways = true, Action<Settings> settings = null)
        {
            Directory.CreateDirectory(Path.Combine(WebRoot, "data/plans"));
            Db = new DbManager(DbFile);
            var stored = Db.LoadSettings();
            stored.BlockGatewaysCommunication = blockGateways;
            settings?.Invoke(stored);
            Db.SaveSettings(stored);
            Restart();
        }

        /// <summary>
        /// Builds a new panel on the same database, as a restart of the program does.
        /// </summary>
        public ControlPanel Restart()
        {
            Panel?.Dispose();
            Hal = new HalManager();
            Panel = new ControlPanel(Hal, Db, WebRoot);
            return Panel;
        }

        /// <summary>
        /// Serves the network from a gateway stand-in on ip:1338 until Dispose.
        /// </summary>
        public GatewayNetwork Serve(string ip, GatewayNetwork network)
        {
            StandIns.Add(GatewayStandIn.Program.Start(ip, network));
            return network;
        }

        /// <summary>
        /// Polls until the condition holds; false after the timeout.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int ms = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                if (condition()) return true;
                System.Threading.Thread.Sleep(50);
            }
            return condition();
        }

        public void Dispose()
        {
            Panel?.Dispose();
            foreach (var app in StandIns)
                app.StopAsync().Wait();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
