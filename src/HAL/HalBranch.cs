/*
 * Runs the HAL commands for a single gateway one at a time on a background worker. AddCommand
 * drops a command equal to one already waiting and enqueues the rest. When the worker is idle, it
 * moves the head of the queue into commandInProcess and starts the worker. DoWork reads that
 * shared field, blocks until the awaited web-socket requests finish, and updates the gateway,
 * group or node from the answers. RunWorkerCompleted then raises CommandFinished and, while the
 * queue is not empty, dequeues the next command and restarts the worker, so the queue drains as a
 * chain of worker runs. Every event carries the HalCommand as its sender.
 */
using Rentador.Core;
using NLog;
using System.ComponentModel;
using System.Linq;

/// <summary>
/// Branch for each gateway which serves queued Halcommands in background threat.
/// </summary>
namespace Rentador.HAL
{
    /// <summary>
    /// Represents one branch of HAL manager for one gateway
    /// </summary>
    public class HalBranch
    {
        /// <summary>
        /// Port passed on every halWebSocket request this branch makes.
        /// </summary>
        private const int Port = 1338;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private HalWebSocket halWebSocket;
        /// <summary>
        /// Pending commands in arrival order. The command being run is not in it, because it sits
        /// in commandInProcess. RunWorkerCompleted may replace this field with a filtered copy.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentQueue<HalCommand> commandsQueue;
        private BackgroundWorker backgroundWorker;
        /// <summary>
        /// Set before each RunWorkerAsync and read by DoWork. After the queue empties it still
        /// holds the last finished command until AddCommand overwrites it.
        /// </summary>
        private HalCommand commandInProcess;

        /// <summary>
        /// Gateway this branch was created for. Group-scope commands send their requests to it,
        /// while gateway-scope and node-scope commands use the gateway found in their own Object.
        /// </summary>
        public Gateway Gateway { get; set; }
        public event System.EventHandler CommandAdded;
        public event System.EventHandler CommandStarted;
        public event System.EventHandler CommandFinished;

        public HalBranch(Gateway gateway)
        {
            Gateway = gateway;
            halWebSocket = new HalWebSocket();
            commandsQueue = new System.Collections.Concurrent.ConcurrentQueue<HalCommand>();
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;

            // Blocking on the task here keeps commands sequential. A handler that returned at its
            // first await would let the worker report completion early and chain the next command
            // while this one is still talking to the gateway.
            backgroundWorker.DoWork += (sender, e) => BackgroundWorker_DoWork(sender, e).Wait();
            backgroundWorker.ProgressChanged += BackgroundWorker_ProgressChanged;
            backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
        }

        /// <summary>
        /// Chains the queue: it reports the finished command and then starts the next one on the
        /// same worker. By the time this handler runs the worker is no longer busy, so
        /// RunWorkerAsync can be called again from here.
        /// </summary>
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (commandInProcess != null)
            {
                CommandFinished?.Invoke(commandInProcess, new System.EventArgs());
            }
            BackgroundWorker worker = (BackgroundWorker)sender;
            // The next command is started only while the current process has not exited.
            if (!System.Diagnostics.Process.GetCurrentProcess().HasExited)
            {
                if (commandsQueue.Count > 0)
                {
                    // The next command must be stored in commandInProcess before the restart,
                    // because DoWork takes it from the field and not from an argument. Unlike
                    // AddCommand, this path raises no CommandStarted event.
                    commandsQueue.TryDequeue(out commandInProcess);

                    // Contains uses HalCommand.Equals, so a gateway-scope entry with the same
                    // command name and gateway Id counts as a copy. Any copy left behind is
                    // removed by rebuilding the queue from the other entries in their original
                    // order.
                    if (commandsQueue.Contains(commandInProcess))
                    {
                        commandsQueue = new System.Collections.Concurrent.ConcurrentQueue<HalCommand>(
                            commandsQueue.Where(c => !c.Equals(commandInProcess)));
                    }
                    worker.RunWorkerAsync();
                }
            }
        }

        private void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            logger.Debug(e.UserState.ToString());
        }

        /// <summary>
        /// Timeout grows with the node count of this branch's Gateway, even for node commands: 120
        /// per node on top of 5000. A gateway with 10 nodes gets 10 * 120 + 5000 = 6200, and one
        /// with no nodes gets 5000.
        /// </summary>
        private int GetTimeout()
        {
            return Gateway.Nodes.Count * 120 + 5000;
        }

        /// <summary>
        /// The worker waits for the returned task, so RunWorkerCompleted fires, and the next
        /// command starts, only when this one has its answer. Dispatch is by scope, then by the
        /// runtime type name of Object, then by command name.
        /// </summary>
        private async System.Threading.Tasks.Task BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            switch (commandInProcess.Scope)
            {
                case HalCommandScope.Gateway:
                    // Compares the exact runtime type name, so an Object of any other type, a
                    // derived type included, skips the whole gateway case without a log entry.
                    if (commandInProcess.Object.GetType().Name == nameof(Gateway))
                    {
                        Gateway gateway = (Gateway)commandInProcess.Object;

                        logger.Debug($"Processing {commandInProcess.CommandName} on gateway {gateway.Name} ({gateway.IPAddress})");
                        if (commandInProcess.CommandName == CommandName.BACKUP_GATEWAY)
                        {
                            try
                            {
                                // Both backups are requested one after the other, each with its
                                // own timeout. The loaded and succeeded events fire only when both
                                // results are non-null. A null result ends the command with no
                                // event and no error log.
                                gateway.DataBackup = await halWebSocket.ReqBackupGatewayData(gateway, Port, 60000);
                                gateway.TrModuleBackup = await halWebSocket.ReqBackupGatewayTrModule(gateway, Port, 10000);

                                if (gateway.DataBackup != null && gateway.TrModuleBackup != null)
                                {
                                    gateway.OnBackupLoadedFromDevice();
                                    gateway.OnGetValuesFromHALSucceeded();
                                }
                            }
                            catch (System.Exception ex)
                            {
                                logger.Error(ex, $"HalManager.BackgroundWorker_DoWork() -> BACKUP_GATEWAY: {ex.Message}");
                            }
                        }
                        else if (commandInProcess.CommandName == CommandName.RESTORE_GATEWAY)
                        {
                            try
                            {
                                // The four restore steps run in this order and each false result
                                // throws. The first failure therefore skips the remaining steps
                                // and lands in the catch, which raises OnRestoreFailed.
                                // OnBackupSavedToDevice fires only after all four steps return
                                // true.
                                bool succeeded = await halWebSocket.ReqRestoreGatewayTrModule(gateway, Port, 10000);
                                if (!succeeded) { throw new System.Exception("Restore of TrModule failed"); }
                                succeeded = await halWebSocket.ReqRestoreGatewayData(gateway, Port, 60000);
                                if (!succeeded) { throw new System.Exception("Restore of Data failed"); }
                                succeeded = await halWebSocket.ReqSetPasswordTrModule(gateway, Port, 10000);
                                if (!succeeded) { throw new System.Exception("Set TrModule password failed"); }
                                succeeded = await halWebSocket.ReqRestartGateway(gateway, Port, 30000);
                                if (!succeeded) { throw new System.Exception("Restart gateway failed"); }

                                gateway.OnBackupSavedToDevice();
                            }
                            catch (System.Exception ex)
                            {
                                gateway.OnRestoreFailed();
                                logger.Error(ex, $"HalManager.BackgroundWorker_DoWork() -> RESTORE_GATEWAY: {ex.Message}");
                            }
                        }
                        else if (commandInProcess.CommandName == CommandName.GET_BONDED_NODES)
                        {
                            try
                            {
                                // OnBondedNodesLoaded is raised on success and on failure alike,
                                // so listeners always hear back. Only the failure path marks the
                                // gateway as disconnected.
                                byte[] bondedNodes = await halWebSocket.ReqLoadBondedNodes(gateway, Port, 5000);
                                gateway.LoadBondedNodes(bondedNodes);
                                gateway.OnBondedNodesLoaded();
                                gateway.OnGetValuesFromHALSucceeded();
                            }
                            catch (System.Exception ex)
                            {
                                gateway.Connected = false;
                                gateway.OnBondedNodesLoaded();
                                logger.Error(ex, $"HalManager.BackgroundWorker_DoWork() -> GET_BONDED_NODES: {ex.Message}");
                            }
                        }
                        else if (commandInProcess.CommandName == CommandName.GET_GATEWAY_CHANNEL)
                        {
                            // Start tick for the duration logged below, which also covers attempts
                            // that failed or threw.
                            int msStart = System.Environment.TickCount;

                            try
                            {
                                // The channel comes from the TrModule backup, taken from the byte
                                // at index 17. A null backup marks the gateway disconnected. A
                                // backup shorter than 18 bytes throws on the index and ends as
                                // disconnected through the catch.
                                gateway.TrModuleBackup = await halWebSocket.ReqBackupGatewayTrModule(gateway, Port, 10000);
                                if (gateway.TrModuleBackup != null)
                                {
                                    gateway.Channel = gateway.TrModuleBackup[17];
                                    gateway.Connected = true;
                                    gateway.OnGetValuesFromHALSucceeded();
                                }
                                else
                                {
                                    gateway.Connected = false;
                                }
                            }
                            catch (System.Exception ex)
                            {
                                gateway.Connected = false;
                                logger.Error(ex, $"HalManager.BackgroundWorker_DoWork() -> GET_GATEWAY_CHANNEL");
                            }

                            logger.Debug($"GET_GATEWAY_CHANNEL -> {System.Environment.TickCount - msStart}ms");
                            // Cleared whether the query succeeded, returned null or threw.
                            gateway.PingInProgress = false;
                        }
                        else if (gateway.Type == GatewayType.Luxmeter)
                        {
                            if (commandInProcess.CommandName == CommandName.GET_LUXMETERS_VALUES)
                            {
                                try
                                {
                                    // Every node is marked waiting before the request. A null
                                    // response still raises OnGetValuesFromHALSucceeded, just
                                    // without reading values. Only a GatewayConnectionException
                                    // marks the gateway disconnected; other errors are only
                                    // logged.
                                    gateway.SetWaitingAll();
                                    MyIqrfRawResponse response = await halWebSocket.ReqLuxmeter(gateway, Port, GetTimeout());
                                    if (response != null)
                                    {
                                        gateway.ReadLuxmeterValues(response.PDATA);
                                    }

                                    gateway.OnGetValuesFromHALSucceeded();
                                }
                                catch (GatewayConnectionException ex)
                                {
                                    logger.Error(ex, $"HalManager.BackgroundWorker_DoWork() -> GET_LUXMETER_VALUS");
                                    gateway.Connected = false;
                                }
                                catch (System.Exception ex)
                                {
                                    logger.Error(ex, $"HalManager.BackgroundWorker_DoWork() -> GET_LUXMETER_VALUS");
                                }
                            }
                            else
                            {
                                logger.Warn($"Tried put non-luxmeter command on luxmeter gateway ({gateway.Name})");
                            }
                            // Reset both after the luxmeter command and after a rejected command.
                            gateway.PingInProgress = false;
                        }
                        else if (gateway.Type == GatewayType.Mixed)
                        {
                            // On a mixed gateway only the two power-switch commands do work. A
                            // luxmeter command is logged as a warning, and any other command name
                            // passes through with nothing done.
                            if (commandInProcess.CommandName == CommandName.SET_POWERSWITCH_STATE)
                            {
                                try
                                {
                                    gateway.SetWaitingAll(NodeType.Ralrorex_PowerSwitch);
                                    // Sends the bitmap the gateway builds from its own power
                                    // switches, then reads the states from the answer back into
                                    // the nodes.
                                    MyIqrfRawResponse response = await halWebSocket.ReqPowerSwitchesSetState(gateway, Port, GetTimeout(), gateway.GetPowerSwitchBitmap());
                                    if (response != null)
                                    {
                                        gateway.ReadPowerSwitchValues(response.PDATA);
                                    }

                                    gateway.OnGetValuesFromHALSucceeded();
                                }
                                catch (System.Exception ex)
                                {
                                    logger.Error(ex, $"HalManager.BackgroundWorker_DoWork() -> SET_POWERSWITCH_STATE");
                                }
                            }
                            else if (commandInProcess.CommandName == CommandName.GET_POWERSWITCH_STATE)
                            {
                                try
                                {
                                    gateway.SetWaitingAll(NodeType.Ralrorex_PowerSwitch);
                                    MyIqrfRawResponse response = await halWebSocket.ReqPowerSwitchesGetState(gateway, Port, GetTimeout());
                                    if (response != null)
                                    {
                                        gateway.ReadPowerSwitchValues(response.PDATA);
                                    }

                                    gateway.OnGetValuesFromHALSucceeded();
                                }
                                catch (GatewayConnectionException ex)
                                {
                                    logger.Error(ex, $"HalManager.BackgroundWorker_DoWork() -> GET_POWERSWITCH_STATE");
                                    gateway.Connected = false;
                                }
                                catch (System.Exception ex)
                                {
                                    logger.Error(ex, $"HalManager.BackgroundWorker_DoWork() -> GET_POWERSWITCH_STATE");
                                }
                                // Only the get path clears PingInProgress; SET_POWERSWITCH_STATE
                                // leaves it as it is.
                                gateway.PingInProgress = false;
                            }
                            else if (commandInProcess.CommandName == CommandName.GET_LUXMETERS_VALUES)
                            {
                                logger.Warn($"Tried put luxmeter command on mixed gateway ({gateway.Name})");
                            }
                        }
                        else
                        {
                            logger.Error($"HalManager.BackgroundWorker_DoWork() -> tried to process unknown type of gateway ({gateway.Name} - {gateway.IPAddress})");
                        }
                    }
                    break;
                case HalCommandScope.Group:
                    // Group requests go to this branch's Gateway and not to a gateway taken from
                    // the group. HalManager queues the same group command on every gateway that
                    // holds Microrisc_DaliBridge nodes of the group.
                    if (commandInProcess.Object.GetType().Name == nameof(Group))
                    {
                        Group group = (Group)commandInProcess.Object;
                        logger.Debug($"Processing {commandInProcess.CommandName} on group {group.Name}");
                        if (commandInProcess.CommandName == CommandName.SET_GROUP_STATE_ON)
                        {
                            try
                            {
                                MyIqrfRawResponse response = await halWebSocket.ReqDaliBridgeSetON(Gateway, Port, GetTimeout(), group);
                                if (response != null)
                                {
                                    Gateway.OnGetValuesFromHALSucceeded();
                                    // Only the group's Microrisc_DaliBridge nodes on this branch's
                                    // gateway raise RaisePowerLoaded. Nodes on other gateways are
                                    // handled by their own branch, and a null response raises
                                    // nothing.
                                    foreach (Node node in group.Nodes.FindAll(n => n.Gateway.Id == Gateway.Id && n.Type == NodeType.Microrisc_DaliBridge))
                                    {
                                        node.RaisePowerLoaded();
                                    }
                                }
                                // Leaves the switch directly from inside the try, so the break
                                // further down is not reached on this path.
                                break;
                            }
                            catch (System.Exception ex)
                            {
                                logger.Error(ex, $"HalManager.BackgroundWorker_DoWork() -> SET_DALIBRIDGE_STATE_ON");
                            }
                        }
                        else if (commandInProcess.CommandName == CommandName.SET_GROUP_STATE_OFF)
                        {
                            try
                            {
                                MyIqrfRawResponse response = await halWebSocket.ReqDaliBridgeSetOFF(Gateway, Port, GetTimeout(), group);
                                if (response != null)
                                {
                                    Gateway.OnGetValuesFromHALSucceeded();
                                    foreach (Node node in group.Nodes.FindAll(n => n.Gateway.Id == Gateway.Id && n.Type == NodeType.Microrisc_DaliBridge))
                                    {
                                        node.RaisePowerLoaded();
                                    }
                                }
                                break;
                            }
                            catch (System.Exception ex)
                            {
                                logger.Error(ex, $"HalManager.BackgroundWorker_DoWork() -> SET_DALIBRIDGE_STATE_ON");
                            }
                        }
                        else
                        {
                            logger.Warn($"Tried put non-group command on group ({group.Name})");
                        }
                    }
                    break;
                case HalCommandScope.Node:
                    // Uses the same exact type-name check as the other scopes, but a mismatch here
                    // is logged as an error.
                    if (commandInProcess.Object.GetType().Name == nameof(Node))
                    {
                        Node node = (Node)commandInProcess.Object;

                        logger.Debug($"Processing {commandInProcess.CommandName} on node {node.Name} on gateway {node.Gateway.Name} ({node.Gateway.IPAddress})");
                        if (commandInProcess.CommandName == CommandName.GET_HWPID)
                        {
                            try
                            {
                                // WaitingResponse is set before the request, and the LoadFromHAL
                                // calls that follow receive the answer.
                                node.WaitingResponse = true;
                                byte[] hwpid = await halWebSocket.ReqNodeHWPID(node.Gateway, Port, GetTimeout(), node.Number);
                                if (hwpid != null)
                                {
                                    node.LoadFromHAL(hwpid);
                                    node.Gateway.OnGetValuesFromHALSucceeded();
                                }
                            }
                            catch (System.Exception ex)
                            {
                                logger.Error(ex, $"HalManager.BackgroundWorker_DoWork() -> GET_HWPID");
                            }
                        }
                        else if (commandInProcess.CommandName == CommandName.SET_DALIBRIDGE_STATE_ON)
                        {
                            try
                            {
                                node.WaitingResponse = true;
                                MyIqrfRawResponse response = await halWebSocket.ReqDaliBridgeSetON(node.Gateway, Port, GetTimeout(), node);
                                if (response != null)
                                {
                                    // The first PDATA byte decides the update. Zero passes false
                                    // with the node's current Power and Value, so a node that was
                                    // OFF stays OFF. Any other value passes true with
                                    // PowerState.ON and the current Value.
                                    if (response.PDATA[0] == 0)
                                    {
                                        node.LoadFromHAL(false, node.Power, node.Value);
                                    }
                                    else
                                    {
                                        node.LoadFromHAL(true, PowerState.ON, node.Value);
                                    }
                                    node.Gateway.OnGetValuesFromHALSucceeded();
                                }
                            }
                            catch (System.Exception ex)
                            {
                                logger.Error(ex, $"HalManager.BackgroundWorker_DoWork() -> SET_DALIBRIDGE_STATE_ON");
                            }
                        }
                        else if (commandInProcess.CommandName == CommandName.SET_DALIBRIDGE_STATE_OFF)
                        {
                            try
                            {
                                node.WaitingResponse = true;
                                MyIqrfRawResponse response = await halWebSocket.ReqDaliBridgeSetOFF(node.Gateway, Port, GetTimeout(), node);
                                if (response != null)
                                {
                                    if (response.PDATA[0] == 0)
                                    {
                                        node.LoadFromHAL(false, node.Power, node.Value);
                                    }
                                    else
                                    {
                                        node.LoadFromHAL(true, PowerState.OFF, node.Value);
                                    }
                                    node.Gateway.OnGetValuesFromHALSucceeded();
                                }
                            }
                            catch (System.Exception ex)
                            {
                                logger.Error(ex, $"HalManager.BackgroundWorker_DoWork() -> SET_DALIBRIDGE_STATE_OFF");
                            }
                        }
                    }
                    else
                    {
                        logger.Error($"HalManager.BackgroundWorker_DoWork() -> tried to process unpropriate type of object -> expected Node - got {commandInProcess.GetType().Name}");
                    }
                    break;
            }
        }

        /// <summary>
        /// Add command to the branch queue.
        /// </summary>
        /// <param name="halCommand"></param>
        public void AddCommand(HalCommand halCommand)
        {
            // Contains uses HalCommand.Equals, so a command equal to one still waiting is dropped
            // and raises no event. The running command is not in the queue, so an equal command
            // can still be queued behind it.
            if (!commandsQueue.Contains(halCommand))
            {
                // CommandAdded fires before the command is actually enqueued.
                CommandAdded?.Invoke(halCommand, new System.EventArgs());
                commandsQueue.Enqueue(halCommand);

                // If the worker is idle, the head of the queue is taken and started at once; when
                // the queue was empty, that head is this command. Otherwise the command waits
                // until RunWorkerCompleted chains to it.
                if (!backgroundWorker.IsBusy && commandsQueue.Count > 0)
                {
                    commandsQueue.TryDequeue(out commandInProcess);
                    CommandStarted?.Invoke(commandInProcess, new System.EventArgs());
                    backgroundWorker.RunWorkerAsync();
                }
            }
        }
    }
}
