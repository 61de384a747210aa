using System.Net;
using System.Net.Sockets;
using Rentador.Core;
using ScadaStandIn;
using Xunit;

namespace Rentador.Tests
{
    public class ScadaTests
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which is read and then released; it is only likely,
        /// not certain, to stay free until the server binds it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void GroupFollowsScadaRegistersAndReconnects()
        {
            int port = FreePort();
            var scada = new ModbusServer("127.0.0.1", port);
            scada.Start();
            using var test = new TestPanel(settings: s =>
            {
                s.ScadaON = true;
                s.ScadaIP = "127.0.0.1:" + port;
                s.ScadaUnit = "1";
                s.ScadaTimeout = "1";
                s.ScadaHeartbeatAddress = 100;
            });
            var gateway = new Gateway("GW", GatewayType.Mixed, 0, IPAddress.Parse("127.0.0.31"));
            gateway.Nodes.Add(new Node(0, "0F.6E", NodeType.UNKNOWN, "Světlo", 1, gateway, "", 20, Device.LIGHT, 100));
            test.Panel.AddGateway(gateway);
            var group = new Group("Hala", "", PowerState.OFF, 70) { ScadaAddress = 10 };
            test.Panel.AddGroup(group);
            test.Panel.AddToGroup(group, gateway.Nodes[0]);

            // A restarted panel reads the SCADA settings, the gateway and the group back from the
            // database, and its own copy of the group is used from here on.
            var panel = test.Restart();
            group = panel.Groups[0];

            // On connecting, the group's value, average lux and not-connected flag land in N+2..N+4.
            Assert.True(TestPanel.WaitFor(() => scada.Registers[12] == 70 && scada.Registers[14] == 1));
            // The heartbeat register is seen at 1 and then back at 0, so it keeps changing while
            // the link is up.
            Assert.True(TestPanel.WaitFor(() => scada.Registers[100] == 1));
            Assert.True(TestPanel.WaitFor(() => scada.Registers[100] == 0));

            lock (scada.Registers)
            {
                // Register 10, which is N, set to 1 makes the group automatic and on; register 11,
                // which is N+1, becomes the group's lower hysteresis bound.
                scada.Registers[10] = 1;
                scada.Registers[11] = 350;
            }
            Assert.True(TestPanel.WaitFor(() => group.Auto == 1 && group.Power == PowerState.ON && group.HysteresisMin == 350));
            // The value register, N+2, then reads 50.
            Assert.True(TestPanel.WaitFor(() => scada.Registers[12] == 50));

            lock (scada.Registers) scada.Registers[10] = 0;
            Assert.True(TestPanel.WaitFor(() => group.Auto == 0 && group.Power == PowerState.OFF));

            scada.Stop();
            var restarted = new ModbusServer("127.0.0.1", port);
            restarted.Start();
            // The panel must reconnect to a new server on the same port and publish the value and
            // heartbeat again; the longer wait allows for the reconnect.
            Assert.True(TestPanel.WaitFor(() => restarted.Registers[12] == 50 && restarted.Registers[100] == 1, 15000));
            restarted.Stop();
        }

        [Fact]
        public void ScadaThatIsNotThereGetsNoHeartbeatAndIsLeftOnDispose()
        {
            // Nothing listens on the freed port.
            var manager = new Rentador.SCADA.ScadaManager(new IPEndPoint(IPAddress.Loopback, FreePort()), "1");
            manager.DoHeartbeat(100);
            ((System.IDisposable)manager).Dispose();
            Assert.False(manager.Connected);
        }
    }
}
