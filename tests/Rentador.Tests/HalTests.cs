using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using GatewayStandIn;
using Rentador.Core;
using Xunit;

namespace Rentador.Tests
{
    /// <summary>
    /// The panel talks to gateway stand-ins on loopback addresses of their own.
    /// </summary>
    public sealed class HalTests : IDisposable
    {
        private readonly TestPanel test = new TestPanel(blockGateways: false);
        /// <summary>
        /// A gateway added in "Brány" with its bonded nodes and their HWPIDs, as "Načíst navázané
        /// prvky" and "Načíst HWPID prvků" load them.
        /// </summary>
        private (Gateway Gateway, GatewayNetwork Network) LoadNodes(string ip, string specs, GatewayType type = GatewayType.Mixed)
        {
            // The spec is split on spaces into items such as "switch:1,3" or "channel:44", and
            // GatewayNetwork.Parse reads each item.
            var network = GatewayNetwork.Parse(specs.Split(' '));
            test.Serve(ip, network);
            var gateway = new Gateway("GW " + ip, type, 0, IPAddress.Parse(ip));
            test.Panel.AddGateway(gateway);
            // The card's loader ends when the command finishes, by then with the nodes loaded.
            int loadedWhenFinished = -1;
            // Records the node count at the moment GET_BONDED_NODES reports finished. The next
            // assert checks that this count already equals the served count, so the loader must
            // have filled the list before it finished, not after.
            test.Panel.HalCommandFinished += (command, _) => { if (((HAL.HalCommand)command).CommandName == HAL.CommandName.GET_BONDED_NODES) loadedWhenFinished = gateway.Nodes.Count; };
            test.Panel.LoadBondedNodes(gateway);
            Assert.True(TestPanel.WaitFor(() => loadedWhenFinished == network.Nodes.Count));
            test.Panel.LoadHWPID(gateway);
            // Node types come from the HWPID answers; waiting until no node is UNKNOWN or still
            // waiting keeps the tests from racing that load.
            Assert.True(TestPanel.WaitFor(() => gateway.Nodes.All(n => n.Type != NodeType.UNKNOWN && !n.WaitingResponse)));
            return (gateway, network);
        }

        /// <summary>
        /// Single throws if the number is absent or appears twice, so a wrong spec fails loudly.
        /// </summary>
        private static Node Number(Gateway gateway, int number) => gateway.Nodes.Single(n => n.Number == number);

        [Fact]
        public void BondedNodesGetTheirTypesFromHwpid()
        {
            var (gateway, _) = LoadNodes("127.0.0.21", "switch:1,3 dali:10 lux:20 channel:44");

            Assert.Equal(new[] { NodeType.Ralrorex_PowerSwitch, NodeType.Ralrorex_PowerSwitch, NodeType.Microrisc_DaliBridge, NodeType.Ralrorex_Luxmeter },
                gateway.Nodes.OrderBy(n => n.Number).Select(n => n.Type));
            Assert.True(TestPanel.WaitFor(() => gateway.Connected && gateway.Channel == 44));
        }

        [Fact]
        public void SwitchAndDaliBridgeFollowTheCard()
        {
            var (gateway, network) = LoadNodes("127.0.0.22", "switch:1,2 dali:10");
            var light = Number(gateway, 2);
            var dali = Number(gateway, 10);

            light.Power = PowerState.ON;
            test.Panel.SetNodeHAL(light);
            dali.Power = PowerState.ON;
            dali.Value = 50;
            test.Panel.SetNodeHAL(dali);

            // Card value 50 is expected to arrive as DALI level 127 on node 10; switch 1 was never
            // set and must stay off.
            Assert.True(TestPanel.WaitFor(() => network.SwitchesOn.Contains(2) && network.DaliLevels.GetValueOrDefault(10) == 127));
            Assert.DoesNotContain(1, network.SwitchesOn);
            // Power is compared only after both nodes have answered, so the card state checked is
            // the one the gateway confirmed.
            Assert.True(TestPanel.WaitFor(() => light.Connected && !light.WaitingResponse && dali.Connected && !dali.WaitingResponse));
            Assert.Equal((PowerState.ON, PowerState.ON), (light.Power, dali.Power));

            dali.Power = PowerState.OFF;
            test.Panel.SetNodeHAL(dali);
            // Power OFF on a DALI bridge sends level 0 rather than dropping the entry, so key 10
            // is read directly.
            Assert.True(TestPanel.WaitFor(() => network.DaliLevels[10] == 0));
        }

        [Fact]
        public void GroupReachesEveryMembersGateway()
        {
            // The gateways are on separate addresses. The group takes node 1 and DALI 10 from the
            // first and switch 5 from the second, leaving DALI 11 out.
            var (first, firstNetwork) = LoadNodes("127.0.0.23", "switch:1 dali:10,11");
            var (second, secondNetwork) = LoadNodes("127.0.0.24", "switch:5");
            var group = new Group("Hala", "", PowerState.OFF, 80);
            test.Panel.AddGroup(group);
            foreach (var node in new[] { Number(first, 1), Number(first, 10), Number(second, 5) })
                test.Panel.AddToGroup(group, node);

            test.Panel.SetPowerGroup(group, PowerState.ON);
            // Group value 80 reaches DALI 10 as level 203, and DALI 11, outside the group, never
            // gets a level.
            Assert.True(TestPanel.WaitFor(() => firstNetwork.SwitchesOn.Contains(1) && secondNetwork.SwitchesOn.Contains(5) && firstNetwork.DaliLevels.GetValueOrDefault(10) == 203));
            Assert.False(firstNetwork.DaliLevels.ContainsKey(11));
            // As a user waits for the cards to show the answer before switching again.
            Assert.True(TestPanel.WaitFor(() => group.Nodes.All(n => !n.WaitingResponse)));

            test.Panel.SetPowerGroup(group, PowerState.OFF);
            // Switching off empties both gateways' switch sets and sets DALI 10 to 0.
            Assert.True(TestPanel.WaitFor(() => firstNetwork.SwitchesOn.Count == 0 && secondNetwork.SwitchesOn.Count == 0 && firstNetwork.DaliLevels[10] == 0));
        }

        [Fact]
        public void LuxmetersArePolledOnTheRefreshInterval()
        {
            var (gateway, network) = LoadNodes("127.0.0.25", "lux:5,6", GatewayType.Luxmeter);
            network.Lux.Remove(6);

            test.Panel.GetLuxValues(gateway);
            Assert.True(TestPanel.WaitFor(() => Number(gateway, 5).Value == 400));
            Assert.Equal((PowerState.ON, PowerState.OFF), (Number(gateway, 5).Power, Number(gateway, 6).Power));

            lock (network) network.Lux[5] = 800;
            // Setting RefreshTimeout to 1 makes the panel poll again on its own, so the new
            // reading of 800 arrives without another GetLuxValues call; the longer wait allows for
            // that interval.
            gateway.RefreshTimeout = 1;
            Assert.True(TestPanel.WaitFor(() => Number(gateway, 5).Value == 800, 5000));
        }

        [Fact]
        public void AutomaticGroupStepsWithTheLuxmetersUntilPaused()
        {
            var (lights, lightNetwork) = LoadNodes("127.0.0.28", "dali:10");
            var (sensors, luxNetwork) = LoadNodes("127.0.0.29", "lux:20", GatewayType.Luxmeter);
            var lux = Number(sensors, 20);
            lux.RealMin = 0; lux.RealMax = 1000; lux.CalibratedMin = 0; lux.CalibratedMax = 100;
            test.Panel.SaveNode(lux);
            var group = new Group(0, "Auto", "", PowerState.ON, 50, 1, -1, 20, 30);
            test.Panel.AddGroup(group);
            test.Panel.AddToGroup(group, Number(lights, 10));
            test.Panel.AddToGroup(group, lux);
            // A luxmeter that does not answer holds the round open until it leaves the group.
            var absent = new Gateway("Chybí", GatewayType.Luxmeter, 0, IPAddress.Parse("127.0.0.44"));
            absent.Nodes.Add(new Node("Lux", NodeType.Ralrorex_Luxmeter, 21, absent));
            test.Panel.AddGateway(absent);
            test.Panel.AddToGroup(group, absent.Nodes[0]);
            // A new Guid on the luxmeter marks that a reading arrived. The group value stays at 50
            // because the round still waits on the absent luxmeter.
            var first = lux.Guid;
            test.Panel.GetLuxValues(sensors);
            Assert.True(TestPanel.WaitFor(() => lux.Guid != first));
            Assert.Equal(50, group.Value);
            // With the absent luxmeter removed, later rounds complete on node 20 alone.
            test.Panel.RemoveFromGroup(group, absent.Nodes[0]);

            void Round(int value, int level)
            {
                test.Panel.GetLuxValues(sensors);
                Assert.True(TestPanel.WaitFor(() => group.Value == value && lightNetwork.DaliLevels.GetValueOrDefault(10) == level));
                // Each round ends only once every member has answered, so the next poll starts
                // from settled values.
                Assert.True(TestPanel.WaitFor(() => group.Nodes.All(n => !n.WaitingResponse)));
            }

            // 400 lx reads as 40 %, above the band 20–30.
            Round(40, 101);
            // The reading stays at 40, still above the band, so the value steps down another 10 to
            // 30, which is level 76.
            Round(30, 76);
            lock (luxNetwork) luxNetwork.Lux[20] = 100;
            // At 100 lx the reading is 10, below the band, so the value steps back up to 40, which
            // is level 101.
            Round(40, 101);

            test.Panel.Settings.PauseAutoRegulation = true;
            test.Panel.SaveSettings();
            var round = lux.Guid;
            test.Panel.GetLuxValues(sensors);
            Assert.True(TestPanel.WaitFor(() => lux.Guid != round));
            // The reading still arrives, but with regulation paused the group keeps 40.
            Assert.Equal(40, group.Value);
        }

        [Fact]
        public void BackupIsStoredAndRestoredToTheGateway()
        {
            var (gateway, network) = LoadNodes("127.0.0.26", "switch:1 channel:61");
            // This copy is taken before the backup so the restored bytes can be compared with the
            // gateway's own data.
            byte[] original = network.Data.ToArray();
            bool saved = false, restored = false;
            // BackupLoadedFromDevice fires once the panel has read the gateway's data;
            // BackupSavedToDevice fires once the restore has written it back.
            gateway.BackupLoadedFromDevice += (s, e) => saved = true;
            gateway.BackupSavedToDevice += (s, e) => restored = true;

            test.Panel.Backup();
            Assert.True(TestPanel.WaitFor(() => saved));
            lock (network)
            {
                network.Data.AsSpan().Clear();
                network.Channel = 1;
            }

            test.Panel.Restore(gateway);
            Assert.True(TestPanel.WaitFor(() => restored));
            Assert.Equal(original, network.Data);
            Assert.Equal(61, network.Channel);
        }

        [Fact]
        public void GatewayThatDoesNotAnswerIsDisconnected()
        {
            var (gateway, _) = LoadNodes("127.0.0.27", "switch:1");
            Assert.True(TestPanel.WaitFor(() => gateway.Connected));

            test.StandIns.Single().StopAsync().Wait();
            test.Panel.PingGateway(gateway);
            Assert.True(TestPanel.WaitFor(() => !gateway.PingInProgress));
            // A failed ping marks both the gateway and its nodes as not connected.
            Assert.False(gateway.Connected);
            Assert.False(Number(gateway, 1).Connected);
        }

        public void Dispose()
        {
            test.Dispose();
        }
    }
}
