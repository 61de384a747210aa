/*
 * Two xUnit tests of persistence. The first builds a gateway with a light and a luxmeter, a group,
 * a floorplan, settings and two successive backups through a TestPanel's panel and database,
 * restarts it, and checks every value on the objects the new panel loads. The second turns a
 * gateway with two nodes into JSON and reads its name, channel, address and node list back.
 */
using System.Drawing;
using System.Linq;
using System.Net;
using Rentador.Core;
using Xunit;

namespace Rentador.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void WhatWasSavedComesBackAfterRestart()
        {
            using var test = new TestPanel();
            var panel = test.Panel;

            var gateway = new Gateway("GW", GatewayType.Mixed, 20, IPAddress.Parse("127.0.0.9")) { RefreshTimeout = 42, ConnectionTimeout = 7 };
            // Both nodes start as NodeType.UNKNOWN; the light is expected back as
            // Ralrorex_PowerSwitch after the restart, so its type has to follow from "0F.6E" and
            // not from this argument.
            var light = new Node(0, "0F.6E", NodeType.UNKNOWN, "Světlo", 3, gateway, "", 20, Device.PLUG, 100);
            var lux = new Node(0, "1F.6E", NodeType.UNKNOWN, "Lux", 18, gateway, "", 20, Device.UNKNOWN, 100);
            gateway.Nodes.Add(light);
            gateway.Nodes.Add(lux);
            panel.AddGateway(gateway);
            // The calibration is set after AddGateway, so only the SaveNode call that follows
            // stores these four values for the later check.
            lux.RealMin = 0; lux.RealMax = 1000; lux.CalibratedMin = 10; lux.CalibratedMax = 500;
            panel.SaveNode(lux);

            // The fourth constructor argument, 60, is what the assertion after the restart reads
            // back as Value.
            var group = new Group("Hala", "popis", PowerState.OFF, 60) { HysteresisMin = 300, HysteresisMax = 400, ScadaAddress = 10 };
            panel.AddGroup(group);
            panel.AddToGroup(group, light);

            var floorplan = new Floorplan("Přízemí", "", "");
            panel.AddFloorplan(floorplan);
            panel.AddToFloorplan(floorplan, new NodeLocation(light, new PointF(10, 20)));
            panel.AddToFloorplan(floorplan, new GroupLocation(group, new PointF(30, 40)));

            panel.Settings.StartupPage = "Buttons";
            panel.Settings.ScadaHeartbeatAddress = 7;
            panel.SaveSettings();

            gateway.DataBackup = new byte[] { 1, 2, 3 };
            gateway.TrModuleBackup = new byte[] { 4, 5 };
            test.Db.SaveGatewayBackup(gateway);
            // The second save changes only DataBackup, so the restore at the end expects { 9 } for
            // the data but the unchanged { 4, 5 } for the TR module: the newest backup wins.
            gateway.DataBackup = new byte[] { 9 };
            test.Db.SaveGatewayBackup(gateway);

            // Restart hands back a new panel, so every later check goes through it and not through
            // the objects created above.
            panel = test.Restart();

            var g = Assert.Single(panel.Gateways);
            // ErrorTimeout is never set here, so 300 is the value expected without it.
            Assert.Equal((42, 7, 300), (g.RefreshTimeout, g.ConnectionTimeout, g.ErrorTimeout));
            var l = g.Nodes.Single(n => n.Name == "Světlo");
            Assert.Equal((NodeType.Ralrorex_PowerSwitch, 3, Device.PLUG), (l.Type, l.Number, l.ConnectedDevice));
            var x = g.Nodes.Single(n => n.Name == "Lux");
            Assert.Equal((0, 1000, 10, 500), (x.RealMin, x.RealMax, x.CalibratedMin, x.CalibratedMax));

            var gr = Assert.Single(panel.Groups);
            Assert.Equal((300, 400, 10, 60), (gr.HysteresisMin, gr.HysteresisMax, gr.ScadaAddress, gr.Value));
            Assert.Equal(l.Id, Assert.Single(gr.Nodes).Id);

            var f = Assert.Single(panel.Floorplans);
            Assert.Equal(new PointF(10, 20), Assert.Single(f.Nodes).Location);
            Assert.Equal(new PointF(30, 40), Assert.Single(f.Groups).Location);

            // BlockGatewaysCommunication is never set in this test, yet it is expected to be true
            // after the restart.
            Assert.Equal(("Buttons", 7, true), (panel.Settings.StartupPage, panel.Settings.ScadaHeartbeatAddress, panel.Settings.BlockGatewaysCommunication));

            panel.Restore(g);
            Assert.Equal(new byte[] { 9 }, g.DataBackup);
            Assert.Equal(new byte[] { 4, 5 }, g.TrModuleBackup);
        }

        [Fact]
        public void GatewayJsonHoldsTheGatewayAndItsNodes()
        {
            var gateway = new Gateway("Hala", GatewayType.Mixed, 52, IPAddress.Parse("127.0.0.9"));
            gateway.Nodes.Add(new Node("PS1", NodeType.Ralrorex_PowerSwitch, 1, gateway));
            gateway.Nodes.Add(new Node("LUX1", NodeType.Ralrorex_Luxmeter, 18, gateway));

            var json = System.Text.Json.Nodes.JsonNode.Parse(gateway.ToJson(0));
            Assert.Equal(("Hala", 52, "127.0.0.9"), ((string)json["Name"], (int)json["Channel"], (string)json["IPAddress"]));
            Assert.Equal(new[] { "PS1:1", "LUX1:18" }, json["Nodes"].AsArray().Select(n => $"{n["Name"]}:{n["Number"]}"));
        }
    }
}
