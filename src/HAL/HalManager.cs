/*
 * Routes HAL commands to one HalBranch per gateway Id, creates each branch on first use and
 * forwards its added, started and finished events with the command as sender. Gateway-scope
 * commands go to the branch of their gateway, and node-scope commands go to the branch of the
 * node's gateway. Group-scope commands are split by node type. Each gateway with
 * Ralrorex_PowerSwitch nodes in the group gets a gateway-scope SET_POWERSWITCH_STATE. Each gateway
 * with Microrisc_DaliBridge nodes gets the group command itself. InitializeGateways queues a
 * starting set of commands for each gateway, and BlockCommunication makes both entry points return
 * without queuing anything.
 */
using Rentador.Core;
using NLog;
using System.Collections.Generic;

/// <summary>
/// Manages the HAL encapsulations. Decide where to put the commands.
/// </summary>
namespace Rentador.HAL
{
    /// <summary>
    /// Managers the HAL encapsulations. Decides where to put the commands
    /// </summary>
    public class HalManager : System.IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Branches keyed by Gateway.Id. Each branch keeps the Gateway instance it was first
        /// created with.
        /// </summary>
        private Dictionary<int, HalBranch> branches;
        /// <summary>
        /// While true, AddCommand and InitializeGateways return at once. Commands already queued in
        /// branches are not affected.
        /// </summary>
        public bool BlockCommunication { get; set; }

        public event System.EventHandler CommandAdded;
        public event System.EventHandler CommandStarted;
        public event System.EventHandler CommandFinished;

        public HalManager()
        {
            branches = new Dictionary<int, HalBranch>();
        }

        /// <summary>
        /// Add command to the specific branch for gateway
        /// </summary>
        /// <param name="halCommand"></param>
        public void AddCommand(HalCommand halCommand)
        {
            if (BlockCommunication)
            {
                return;
            }
            else
            {
                if (halCommand.Scope == HalCommandScope.Gateway)
                {
                    Gateway gateway = (Gateway)halCommand.Object;
                    CheckBranch(gateway);
                    branches[gateway.Id].AddCommand(halCommand);
                }
                else if(halCommand.Scope == HalCommandScope.Group)
                {
                    // Exact type-name check: a group-scope command whose Object is not a Group is
                    // dropped without a log entry.
                    if (halCommand.Object.GetType().Name == nameof(Group))
                    {
                        Group group = (Group)halCommand.Object;
                        logger.Debug($"Processing {halCommand.CommandName} on group {group.Name}");
                        // Gateways are collected once each by Id. Example: a group with three
                        // power switches on gateway 1 and bridges on gateways 1 and 2 yields
                        // saveeGWs = [1] and mricGWs = [1, 2]. Gateway 1 then gets both
                        // SET_POWERSWITCH_STATE and the group command, and gateway 2 gets only the
                        // group command.
                        List<Gateway> saveeGWs = new List<Gateway>();
                        List<Gateway> mricGWs = new List<Gateway>();
                        foreach (Node node in group.Nodes)
                        {
                            if (node.Type == NodeType.Ralrorex_PowerSwitch)
                            {
                                if (saveeGWs.FindIndex(g => g.Id == node.Gateway.Id) < 0)
                                {
                                    saveeGWs.Add(node.Gateway);
                                }
                            }
                            else if (node.Type == NodeType.Microrisc_DaliBridge)
                            {
                                if (mricGWs.FindIndex(g => g.Id == node.Gateway.Id) < 0)
                                {
                                    mricGWs.Add(node.Gateway);
                                }
                            }
                        }
                        foreach (Gateway gateway in saveeGWs)
                        {
                            CheckBranch(gateway);
                            // The group's ON or OFF request itself is not passed on here. The
                            // gateway command sends the bitmap the gateway builds from its own
                            // switches. Any other group command name only logs a warning.
                            if (halCommand.CommandName == CommandName.SET_GROUP_STATE_ON || halCommand.CommandName == CommandName.SET_GROUP_STATE_OFF)
                            {
                                branches[gateway.Id].AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.SET_POWERSWITCH_STATE, gateway));
                            }
                            else
                            {
                                logger.Warn("HalManager.AddCommand: not implemented part.");
                            }
                        }
                        foreach (Gateway gateway in mricGWs)
                        {
                            CheckBranch(gateway);
                            // The same HalCommand instance is queued on every such branch. Each
                            // branch's DoWork acts only on the group's nodes that sit on its own
                            // gateway.
                            branches[gateway.Id].AddCommand(halCommand);
                        }
                    }
                }
                else
                {
                    // Any scope other than Gateway or Group is treated as node scope, so Object
                    // must be a Node here.
                    Node node = (Node)halCommand.Object;
                    CheckBranch(node.Gateway);
                    branches[node.Gateway.Id].AddCommand(halCommand);
                }
            }
        }

        /// <summary>
        /// Creates a branch the first time a gateway Id is seen and subscribes the forwarding
        /// handlers exactly once. Later calls with the same Id reuse that branch, even when they
        /// pass a different Gateway instance.
        /// </summary>
        private void CheckBranch(Gateway gateway)
        {
            if (!branches.ContainsKey(gateway.Id))
            {
                HalBranch branch = new HalBranch(gateway);
                branches.Add(gateway.Id, branch);

                branch.CommandAdded += HalBranch_CommandAdded;
                branch.CommandStarted += HalBranch_CommandStarted;
                branch.CommandFinished += HalBranch_CommandFinished;
            }
        }

        private void HalBranch_CommandFinished(object sender, System.EventArgs e)
        {
            CommandFinished?.Invoke(sender, e);
        }

        private void HalBranch_CommandStarted(object sender, System.EventArgs e)
        {
            CommandStarted?.Invoke(sender, e);
        }

        private void HalBranch_CommandAdded(object sender, System.EventArgs e)
        {
            CommandAdded?.Invoke(sender, e);
        }

        /// <summary>
        /// Inicialize all gateways with defolt state on it.
        /// </summary>
        /// <param name="controlPanel"></param>
        public void InitializeGateways(ControlPanel controlPanel)
        {
            if (BlockCommunication)
            {
                return;
            }
            else
            {
                // A luxmeter gateway gets GET_LUXMETERS_VALUES. Any other gateway gets
                // SET_POWERSWITCH_STATE when it has at least one Ralrorex_PowerSwitch node. It
                // also gets one node command per Microrisc_DaliBridge node that resends the node's
                // current Power, where any state other than ON becomes SET_DALIBRIDGE_STATE_OFF.
                foreach (Gateway gateway in controlPanel.Gateways)
                {
                    if (gateway.Type == GatewayType.Luxmeter)
                    {
                        AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_LUXMETERS_VALUES, gateway));
                    }
                    else
                    {
                        if (gateway.Nodes.FindAll(n => n.Type == NodeType.Ralrorex_PowerSwitch).Count > 0)
                        {
                            AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.SET_POWERSWITCH_STATE, gateway));
                        }

                        List<Node> daliBridgeNode = gateway.Nodes.FindAll(n => n.Type == NodeType.Microrisc_DaliBridge);
                        foreach (Node node in daliBridgeNode)
                        {
                            if (node.Power == PowerState.ON)
                            {
                                AddCommand(new HalCommand(HalCommandScope.Node, CommandName.SET_DALIBRIDGE_STATE_ON, node));
                            }
                            else
                            {
                                AddCommand(new HalCommand(HalCommandScope.Node, CommandName.SET_DALIBRIDGE_STATE_OFF, node));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Detaches the forwarding handlers from every branch and forgets the branches, so a later
        /// AddCommand creates fresh ones.
        /// </summary>
        public void Dispose()
        {
            foreach (KeyValuePair<int, HalBranch> branch in branches)
            {
                branch.Value.CommandAdded -= HalBranch_CommandAdded;
                branch.Value.CommandStarted -= HalBranch_CommandStarted;
                branch.Value.CommandFinished -= HalBranch_CommandFinished;
            }
            branches.Clear();
        }
    }
}
