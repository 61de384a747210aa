/*
 * Central coordinator that loads gateways, nodes, groups, floorplans and settings from the
 * database, keeps them in memory, and turns UI calls and model events into queued hardware
 * commands and database writes. The constructor loads everything in a fixed order because each
 * step looks up what the one before it built. A one-second timer counts down per-gateway poll
 * intervals and, when a SCADA manager exists, reads group registers and sends heartbeats. Handlers
 * attached to gateways, nodes, groups and the command manager route changes back here, and Dispose
 * detaches them all.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Timers;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

using NLog;


using Rentador.Data;
using Rentador.HAL;
using Rentador.SCADA;
using System.Drawing;

namespace Rentador.Core
{
	public class ControlPanel : IDisposable
	{
		#region fields


		/// <summary>
		/// Shared by every method for error, warning and debug output; failures here are logged and
		/// not rethrown.
		/// </summary>
		private Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// The current process, kept so that the Exited handler can be detached from the same
		/// instance in ControlPanel_Exited.
		/// </summary>
		private Process process;

		#endregion fields

		#region properties

		/// <summary>
		/// Loaded once in the constructor and written back by SaveSettings; the timer and the SCADA
		/// handlers read ScadaON and ScadaTimeout from it on every call.
		/// </summary>
		public Settings Settings { get; set; }

		public List<Gateway> Gateways { get; set; }

		public List<Group> Groups { get; set; }

		public List<Floorplan> Floorplans { get; set; }

		#endregion properties

		#region fields

		/// <summary>
		/// Root of the web content; floorplan files are copied into its data/plans subfolder.
		/// </summary>
		private string WebRoot;

		private DbManager dbManager;

		/// <summary>
		/// Stays null until a group with a SCADA address exists and a manager is built in
		/// InitializeGroups, SaveSettings or SaveGroup; every use checks for null first.
		/// </summary>
		private ScadaManager scadaManager;

		/// <summary>
		/// Seconds left until the next SCADA register read. The timer decrements it and reads when
		/// it reaches zero or below.
		/// </summary>
		private int scadaTimeoutCounter;
		
		#endregion fields

		#region constructors

		/// <summary>
		/// Settings must load first, because InitializeGroups and the command manager read them.
		/// Gateways must come before groups and floorplans, because both search the gateway nodes
		/// by id. Groups must come before floorplans, because floorplans look groups up by id.
		/// Files must come last, because they copy the plan image of each loaded floorplan.
		/// </summary>
		public ControlPanel(HalManager halManager, DbManager dbManager, string fullWebRoot)
		{
			this.WebRoot = fullWebRoot;
			// The folder that holds the running executable; its parent folder holds data/files,
			// the permanent store for floorplan images.
			this.pathApp = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
			this.folderFiles = Path.Combine(Directory.GetParent(pathApp).FullName, "data/files");
			this.folderWebPlans = Path.Combine(this.WebRoot, "data/plans");

			this.halManager = halManager;
			// Command events are re-raised under the panel's own HalCommand* events with the
			// original sender, so subscribers only need to know this class.
			this.halManager.CommandAdded += new EventHandler(this.HalManager_CommandAdded);
			this.halManager.CommandStarted += new EventHandler(this.HalManager_CommandStarted);
			this.halManager.CommandFinished += new EventHandler(this.HalManager_CommandFinished);

			this.dbManager = dbManager;

			// The timer is started only after refreshTimeouts and the lists are filled, because
			// Elapsed runs on a thread-pool thread and reads them.
			timer = new System.Timers.Timer(1000);
			// AutoReset keeps Elapsed firing every 1000 ms until Dispose stops it.
			timer.AutoReset = true;
			timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);

			this.refreshTimeouts = new Dictionary<int, int>();

			this.InitializeSettings();
			this.InitializeGateways();
			this.InitializeGroups();
			this.InitializeFloorplans();
			this.InitializeFiles();
			timer.Start();

			// Dispose runs either when the owner calls it or from ControlPanel_Exited when the
			// process exits.
			process = Process.GetCurrentProcess();
			process.Exited += new EventHandler(ControlPanel_Exited);
		}


		#endregion constructors

		#region events

		/// <summary>
		/// Add and remove events are raised with the affected gateway, group or floorplan as sender
		/// and empty EventArgs.
		/// </summary>
		public event EventHandler GatewayAdded;
		public event EventHandler GatewayRemoved;

		public event EventHandler GroupAdded;
		public event EventHandler GroupRemoved;

		public event EventHandler FloorplanAdded;
		public event EventHandler FloorplanRemoved;

		public event EventHandler HalCommandAdded;
		public event EventHandler HalCommandStarted;
		public event EventHandler HalCommandFinished;

		public event EventHandler SettingsSaved;

		public event EventHandler GatewayBackupStarted;

		#endregion events

		#region methods

		#region ExitMethods

		private void HalManager_CommandFinished(object sender, EventArgs e)
		{
			this.HalCommandFinished?.Invoke(sender, e);
		}

		private void HalManager_CommandStarted(object sender, EventArgs e)
		{
			this.HalCommandStarted?.Invoke(sender, e);
		}

		private void HalManager_CommandAdded(object sender, EventArgs e)
		{
			this.HalCommandAdded?.Invoke(sender, e);
		}

		private void ControlPanel_Exited(object sender, EventArgs e)
		{
			// The handler is detached before Dispose so it cannot run Dispose a second time.
			this.process.Exited -= new EventHandler(this.ControlPanel_Exited);

			this.Dispose();
		}

		#endregion ExitMethods

		#region DatabaseMethods

		/// <summary>
		/// Passes the query text straight to the database manager with no checking here.
		/// </summary>
		public void UpdateDatabase(string query)
		{
			this.dbManager.UpdateDatabase(query);
		}

		#endregion DatabaseMethods

		#region Settings

		private void InitializeSettings()
		{
			this.Settings = this.dbManager.LoadSettings();

			// The command manager gets the saved blocking flag at startup; SaveSettings sets it
			// again after every save.
			this.halManager.BlockCommunication = this.Settings.BlockGatewaysCommunication;
		}

		/// <summary>
		/// Pushes PauseAutoRegulation into each group, rebuilds the SCADA manager when SCADA is on
		/// and some group has an address, then saves. A failed SCADA rebuild or database save is
		/// only logged, so BlockCommunication is still applied and SettingsSaved still fires.
		/// </summary>
		public void SaveSettings()
		{
			bool scadaAddressPresent = false;

			foreach (Group group in this.Groups)
			{
				group.BlockRegulation = this.Settings.PauseAutoRegulation;
				// A group counts as SCADA-mapped when its ScadaAddress is zero or above; a
				// negative value means no mapping.
				scadaAddressPresent = scadaAddressPresent || group.ScadaAddress >= 0;
			}

			// When this is false, any existing manager is left in place; the timer and handlers
			// then skip it because they also test ScadaON.
			if (scadaAddressPresent && this.Settings.ScadaON)
			{
				try
				{
					// Handlers are taken off the old manager before it is replaced, so its read
					// and connection events no longer reach this panel, and its connecting stops.
					this.UnregisterScadaEvents();
					(this.scadaManager as IDisposable)?.Dispose();

					// The manager is rebuilt on each qualifying save, even if the SCADA settings
					// did not change. If IPEndPoint.Parse throws, scadaManager still refers to the
					// old manager that was just disposed.
					this.scadaManager = new ScadaManager(IPEndPoint.Parse(Settings.ScadaIP), Settings.ScadaUnit);

					this.RegisterScadaEvents();

					// ScadaTimeout is stored as text; if it fails to parse, the new manager is
					// already registered and the counter keeps its previous value.
					this.scadaTimeoutCounter = int.Parse(Settings.ScadaTimeout);
				}
				catch (Exception ex)
				{
					this.logger.Error("ControlPanel.SaveSettings(): " + ex.Message);
				}
			}

			try
			{
				this.dbManager.SaveSettings(this.Settings);
			}
			catch (Exception ex)
			{
				this.logger.Error("ControlPanel.SaveSettings(): " + ex.Message);
			}

			this.halManager.BlockCommunication = this.Settings.BlockGatewaysCommunication;
			this.SettingsSaved?.Invoke(this, new EventArgs());
		}

		#endregion Settings

		#region Initialization

		#region Files

		/// <summary>
		/// folderFiles keeps the uploaded floorplan images; folderWebPlans holds the copies served
		/// from the web root.
		/// </summary>
		private string pathApp;
		private string folderFiles;
		private string folderWebPlans;

		/// <summary>
		/// Clears the web plans folder and then copies in the image of each loaded floorplan. A
		/// file that cannot be deleted is only logged at Debug level, and InitializeFile then
		/// leaves it as it is.
		/// </summary>
		private void InitializeFiles()
		{
			foreach (string file in Directory.GetFiles(this.folderWebPlans))
			{
				if (File.Exists(file))
				{
					try
					{
						File.Delete(file);
					}
					catch (Exception ex)
					{
						this.logger.Debug("Cannot delete file " + file + ": " + ex.Message);
					}
				}
			}

			foreach (Floorplan floorplan in this.Floorplans)
			{
				this.InitializeFile(floorplan);
			}
		}

		private void InitializeFile(Floorplan floorplan)
		{
			// Floorplans with no file name, or whose image is missing from folderFiles, get no web
			// copy.
			if (!string.IsNullOrEmpty(floorplan.File) && File.Exists(Path.Combine(this.folderFiles, floorplan.File)))
			{
				// Copies only when the web copy is absent, so a file that survived the clean-up
				// above is not overwritten.
				if (!File.Exists(Path.Combine(this.folderWebPlans, floorplan.File)))
				{
					File.Copy(Path.Combine(this.folderFiles, floorplan.File), Path.Combine(this.folderWebPlans, floorplan.File), true);
				}
			}
		}

		#endregion Files

		#region Gateways

		/// <summary>
		/// Queue of hardware commands. Every device action in this class is an AddCommand call on
		/// it, and it is also told when gateway communication is blocked.
		/// </summary>
		private HalManager halManager;
		/// <summary>
		/// Maps a gateway id to the seconds left before its next poll. An entry is added on load or
		/// AddGateway, reset on PropertyChanged, on a successful read or in GetLuxValues, and
		/// removed in RemoveGateway.
		/// </summary>
		private Dictionary<int, int> refreshTimeouts;

		private void InitializeGateways()
		{
			this.Gateways = this.dbManager.LoadGateways();

			foreach (Gateway gateway in this.Gateways)
			{
				// When two loaded gateways share an id, the first one's RefreshTimeout is kept.
				if (!this.refreshTimeouts.ContainsKey(gateway.Id))
				{
					this.refreshTimeouts.Add(gateway.Id, gateway.RefreshTimeout);
				}

				this.RegisterGatewayEvents(gateway);

				foreach (Node node in gateway.Nodes)
				{
					this.RegisterNodeEvents(node);
				}
			
				// Each gateway first gets a channel query, then one state command: luxmeter
				// gateways read their values, gateways with a power switch node get their stored
				// switch state sent, and any other gateway has its switch state read.
				this.PingGateway(gateway);

				if (gateway.Type == GatewayType.Luxmeter)
				{					
					this.halManager.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_LUXMETERS_VALUES, gateway));
				}
				else if (gateway.Nodes.FindAll(n => n.Type == NodeType.Ralrorex_PowerSwitch).Count > 0)
				{
					this.halManager.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.SET_POWERSWITCH_STATE, gateway));
				}
				else
				{
					this.halManager.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_POWERSWITCH_STATE, gateway));
				}
			}
		}

		/// <summary>
		/// Keeps the poll countdown in step with an edited RefreshTimeout, so the new interval
		/// applies at once, and keeps Gateways sorted by name. The timer finds gateways by id, so
		/// the new order does not affect polling.
		/// </summary>
		private void Gateway_PropertyChanged(object sender, EventArgs e)
		{
			Gateway gateway = (Gateway)sender;

			if (this.refreshTimeouts.ContainsKey(gateway.Id))
			{
				this.refreshTimeouts[gateway.Id] = gateway.RefreshTimeout;
			}

			this.Gateways.Sort(delegate(Gateway a, Gateway b) { return string.Compare(a.Name, b.Name); });
		}

		#endregion Gateways

		#region Floorplans
		
		/// <summary>
		/// Each stored node id is matched against the nodes of each gateway in turn, and the first
		/// match is placed at the stored point. Ids with no matching node or group are skipped
		/// silently.
		/// </summary>
		private void InitializeFloorplans()
		{
			this.Floorplans = this.dbManager.LoadFloorplans();

			foreach (Floorplan floorplan in this.Floorplans)
			{
				foreach (KeyValuePair<int, PointF> nodeIdAndPoint in this.dbManager.LoadNodeIds(floorplan))
				{
					foreach (Gateway gateway in this.Gateways)
					{
						Node node = gateway.Nodes.Find(n => n.Id == nodeIdAndPoint.Key);

						if (node != null)
						{
							floorplan.Nodes.Add(new NodeLocation(node, nodeIdAndPoint.Value));

							break;
						}
					}
				}

				foreach (KeyValuePair<int, PointF> groupIdAndPoint in this.dbManager.LoadGroupIds(floorplan))
				{
					Group group = this.Groups.Find(g => g.Id == groupIdAndPoint.Key);
					
					if (group != null)
					{
						floorplan.Groups.Add(new GroupLocation(group, groupIdAndPoint.Value));
					}
				}
			}
		}

		#endregion Floorplans

		#region Groups

		/// <summary>
		/// Sets each group's regulation block from settings, attaches its handlers and fills it
		/// with its stored nodes, found by id in the first gateway that has them; missing ids are
		/// skipped.
		/// </summary>
		private void InitializeGroups()
		{
			this.Groups = this.dbManager.LoadGroups();

			bool scadaAddressPresent = false;

			foreach (Group group in this.Groups)
			{
				group.BlockRegulation = this.Settings.PauseAutoRegulation;
				scadaAddressPresent = scadaAddressPresent || group.ScadaAddress >= 0;
				this.RegisterGroupEvents(group);

				foreach (int nodeId in this.dbManager.LoadNodeIds(group))
				{
					foreach (Gateway gateway in Gateways)
					{
						Node node = gateway.Nodes.Find(n => n.Id == nodeId);

						if (node != null)
						{
							group.AddNode(node);
							break;
						}
					}
				}

				// Auto groups start switched on at value 50, and the ON command is queued right
				// away.
				if (group.Auto == 1)
				{
					group.Value = 50;
					group.Power = PowerState.ON;
					this.halManager.AddCommand(new HalCommand(HalCommandScope.Group, CommandName.SET_GROUP_STATE_ON, group));
				}
			}

			// A SCADA manager is built only when SCADA is enabled and at least one group has an
			// address; a bad IP or timeout text is logged and startup goes on.
			if (scadaAddressPresent && this.Settings.ScadaON)
			{
				try
				{
					this.scadaManager = new ScadaManager(IPEndPoint.Parse(this.Settings.ScadaIP), this.Settings.ScadaUnit);
					this.RegisterScadaEvents();
					this.scadaTimeoutCounter = int.Parse(this.Settings.ScadaTimeout);
				}
				catch (Exception ex)
				{
					this.logger.Error("ControlPanel.InitializeGroups: " + ex.Message);
				}
			}
		}

		#endregion Groups

		#endregion Initialize

		#region Backup And Restore

		/// <summary>
		/// Queues a BACKUP_GATEWAY command for each gateway. The backup data is stored later by
		/// Gateway_BackupLoadedFromDevice, once the gateway raises BackupLoadedFromDevice.
		/// </summary>
		public void Backup()
		{
			foreach (Gateway gateway in this.Gateways)
			{
				this.Backup(gateway);
			}
		}

		public void Backup(Gateway gateway)
		{
			this.halManager.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.BACKUP_GATEWAY, gateway));
		}

		public void Restore(Gateway gateway)
		{
			// The stored backup is loaded into the gateway object before the restore command is
			// queued, so the backup is in place by then.
			this.dbManager.LoadGatewayBackup(gateway);
			this.halManager.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.RESTORE_GATEWAY, gateway));
		}

		#endregion Backups
		
		#region Refreshing Values
		
		/// <summary>
		/// Fires every second on a thread-pool thread; it drives both gateway polling and SCADA
		/// reads.
		/// </summary>
		System.Timers.Timer timer;

		private void timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			#region Refresh Values - Gateway
			
			// A countdown fires when it drops below zero, so a RefreshTimeout of 5 gives 4, 3, 2,
			// 1, 0, -1: a poll on the sixth tick, then a reset to 5, for one poll every 6 seconds.
			// Indexing through ElementAt only changes values, never keys, so the loop stays valid.
			for (int i = 0; i < this.refreshTimeouts.Count; i++)
			{
				int gatewayId = this.refreshTimeouts.ElementAt(i).Key;
				this.refreshTimeouts[gatewayId]--;

				if (this.refreshTimeouts[gatewayId] < 0)
				{
					Gateway gateway = this.Gateways.Find(g => g.Id == gatewayId);
					// If no gateway in the list has this id, the value is not reset and keeps
					// falling, and nothing is queued.
					if (gateway != null)
					{
						this.refreshTimeouts[gatewayId] = gateway.RefreshTimeout;
					}

					if (gateway?.Type == GatewayType.Luxmeter)
					{
						this.halManager.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_LUXMETERS_VALUES, gateway));
					}
					else if (gateway?.Type == GatewayType.Mixed)
					{
						// Only Luxmeter and Mixed gateways are polled here. Other types keep
						// counting down and being reset, but no command is queued for them.
						this.halManager.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_POWERSWITCH_STATE, gateway));
					}
				}
			}

			#endregion Refresh Values
			#region SCADA

			// With ScadaTimeout "3", the counter starts at 3 and falls to 0 over three ticks; the
			// fourth tick reads every group and resets it to 3, and the same tick lowers it to 2.
			// Reads then come every third second.
			if (this.scadaManager != null && this.Settings.ScadaON)
			{
				if (this.scadaTimeoutCounter <= 0)
				{
					foreach (Group group in this.Groups)
					{
						this.scadaManager.ReadRegister(group);
					}

					this.scadaTimeoutCounter = int.Parse(this.Settings.ScadaTimeout);
				}

				this.scadaTimeoutCounter--;

				// A negative heartbeat address turns the heartbeat off; otherwise one is sent on
				// every tick.
				if (this.Settings.ScadaHeartbeatAddress >= 0)
				{
					this.scadaManager.DoHeartbeat(this.Settings.ScadaHeartbeatAddress);
				}
			}

			#endregion SCADA
		}


		#endregion Refreshing Values

		#region Ping

		/// <summary>
		/// Marks a ping as running and queues one read. Connection changes that arrive during the
		/// ping are gathered by Node_ConnectedChanged and acted on in Gateway_PingFinished.
		/// </summary>
		public void PingNodes(Gateway gateway)
		{
			gateway.PingInProgress = true;

			// Any gateway that is not Mixed is pinged with a luxmeter read.
			if (gateway.Type == GatewayType.Mixed)
			{
				this.halManager.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_POWERSWITCH_STATE, gateway));
			}
			else
			{
				this.halManager.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_LUXMETERS_VALUES, gateway));
			}
		}

		/// <summary>
		/// The gateway-level ping only queries the channel; PingInProgress is set here too, so node
		/// reconnections during it are also buffered.
		/// </summary>
		public void PingGateway(Gateway gateway)
		{
			gateway.PingInProgress = true;
			this.halManager.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_GATEWAY_CHANNEL, gateway));
		}

		#endregion Ping

		#region Methods for UI

		/// <summary>
		/// Guards LoadTestConfig so its sample gateways are added only once per panel.
		/// </summary>
		private bool testLoaded;

		/// <summary>
		/// The sample gateways only go into the in-memory list. They are not saved, have no
		/// handlers attached and get no refresh countdown, so the timer never polls them.
		/// </summary>
		public void LoadTestConfig()
		{
			if (!testLoaded)
			{
				Gateway gateway = new Gateway("GW1", GatewayType.Mixed, 16, IPAddress.Parse("172.16.0.20"));
				Node node = new Node("PS1", NodeType.Ralrorex_PowerSwitch, 1, gateway);
				gateway.Nodes.Add(node);
				node = new Node("PS2", NodeType.Ralrorex_PowerSwitch, 3, gateway);
				gateway.Nodes.Add(node);
				node = new Node("PS3", NodeType.Ralrorex_PowerSwitch, 16, gateway);
				gateway.Nodes.Add(node);
				node = new Node("DALI1", NodeType.Microrisc_DaliBridge, 101, gateway);
				gateway.Nodes.Add(node);

				this.Gateways.Add(gateway);

				gateway = new Gateway("GW2", GatewayType.Mixed, 20, IPAddress.Parse("172.16.0.21"));
				node = new Node("PS4", NodeType.Ralrorex_PowerSwitch, 16, gateway);
				gateway.Nodes.Add(node);
				node = new Node("PS5", NodeType.Ralrorex_PowerSwitch, 82, gateway);
				gateway.Nodes.Add(node);
				node = new Node("DALI2", NodeType.Microrisc_DaliBridge, 182, gateway);
				gateway.Nodes.Add(node);

				this.Gateways.Add(gateway);

				gateway = new Gateway("GW3", GatewayType.Luxmeter, 24, IPAddress.Parse("172.16.0.22"));
				node = new Node("LUX1", NodeType.Ralrorex_Luxmeter, 1, gateway);
				gateway.Nodes.Add(node);
				node = new Node("LUX2", NodeType.Ralrorex_Luxmeter, 18, gateway);
				gateway.Nodes.Add(node);

				this.Gateways.Add(gateway);

				this.testLoaded = true;
			}
		}

		public void LoadBondedNodes(Gateway gateway)
		{
			// The channel query is queued after the bonded-node query, so it runs after it in
			// queue order. The returned node list is saved by Gateway_BondedNodesLoaded.
			this.halManager.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_BONDED_NODES, gateway));
			this.halManager.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_GATEWAY_CHANNEL, gateway));
		}

		public void LoadHWPID(Gateway gateway)
		{
			foreach (Node node in gateway.Nodes)
			{
				// Only nodes whose first two HWPID bytes are both zero get a GET_HWPID command;
				// the others keep their stored value.
				if (node.HWPID[0] == 0 && node.HWPID[1] == 0)
				{
					this.GetHWPID(node);
				}
			}
		}

		public void GetHWPID(Node node)
		{
			this.halManager.AddCommand(new HalCommand(HalCommandScope.Node, CommandName.GET_HWPID, node));
		}

		/// <summary>
		/// The gateway is saved to the database before its countdown entry is added. Node handlers
		/// are not attached here; Gateway_NodeAdded attaches them as the gateway reports nodes.
		/// </summary>
		public void AddGateway(Gateway gateway)
		{
			this.Gateways.Add(gateway);
			this.RegisterGatewayEvents(gateway);

			this.dbManager.SaveGateway(gateway);

			if (!this.refreshTimeouts.ContainsKey(gateway.Id))
			{
				this.refreshTimeouts.Add(gateway.Id, gateway.RefreshTimeout);
			}

			this.GatewayAdded?.Invoke(gateway, new EventArgs());
		}

		public void SaveGateway(Gateway gateway)
		{
			this.dbManager.SaveGateway(gateway);
			// Lets the gateway raise its own saved notification once the database write returns.
			gateway.OnGatewaySavedToDB();
		}

		public void SaveNode(Node node)
		{
			// While PreventAutoSave is set, for example during SetPowerGroup, node changes are not
			// written one by one.
			if (!node.PreventAutoSave)
			{
				this.dbManager.SaveNode(node);
			}
		}

		public void GetLuxValues(Gateway gateway)
		{
			// Only luxmeter gateways are read here. The countdown is reset so the timer does not
			// poll again right after this manual read.
			if (gateway.Type == GatewayType.Luxmeter)
			{
				if (this.refreshTimeouts.ContainsKey(gateway.Id))
				{
					this.refreshTimeouts[gateway.Id] = gateway.RefreshTimeout;
				}

				this.halManager.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.GET_LUXMETERS_VALUES, gateway));
			}
		}

		#endregion Methods for UI

		#region Methods Called From Events

		private void Gateway_BondedNodesLoaded(object sender, EventArgs e)
		{
			Gateway gateway = (Gateway)sender;
			this.dbManager.SaveGateway(gateway);
		}

		private void Gateway_GetValuesFromHALSucceeded(object sender, EventArgs e)
		{
			Gateway gateway = (Gateway)sender;

			// A successful read restarts the countdown, so the next timed poll comes a full
			// interval after the last good answer.
			if (this.refreshTimeouts.ContainsKey(gateway.Id))
			{
				this.refreshTimeouts[gateway.Id] = gateway.RefreshTimeout;
			}
		}

		/// <summary>
		/// Removes the gateway from the list, the database and the poll table, then raises
		/// GatewayRemoved, and only after that detaches its node and gateway handlers. Subscribers
		/// can still see its events while being notified.
		/// </summary>
		public void RemoveGateway(Gateway gateway)
		{
			int index = this.Gateways.FindIndex(g => g.Id == gateway.Id);

			if (index >= 0 && index < this.Gateways.Count)
			{
				this.Gateways.RemoveAt(index);
			}

			this.dbManager.DeleteGateway(gateway);
			
			this.refreshTimeouts.Remove(gateway.Id);

			this.GatewayRemoved?.Invoke(gateway, new EventArgs());

			foreach (Node node in gateway.Nodes)
			{
				this.UnregisterNodeEvents(node);
			}

			this.UnregisterGatewayEvents(gateway);
		}

		public void RemoveNode(Node node)
		{
			// The gateway is matched by id, not by reference, so a node holding a separate copy of
			// its gateway still resolves to the one in the list.
			Gateway gateway = this.Gateways.Find(g => g.Id == node.Gateway.Id);

			if (gateway != null)
			{
				int index = gateway.Nodes.FindIndex(n => n.Id == node.Id);

				// The database delete and the OnNodeRemoved call happen only when the node is
				// actually in the gateway's list.
				if (index >= 0 && index < gateway.Nodes.Count)
				{
					gateway.Nodes.RemoveAt(index);					
					this.dbManager.DeleteNode(node);
					gateway.OnNodeRemoved(node);
				}
			}
		}

		public void SetNodeHAL(Node node)
		{
			// WaitingResponse is cleared before queueing. A power switch change sends a
			// gateway-wide command, a DALI bridge gets a node-level on or off command, and any
			// other node type gets no command.
			node.WaitingResponse = false;
			if (node.Type == NodeType.Ralrorex_PowerSwitch)
			{
				this.halManager.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.SET_POWERSWITCH_STATE, node.Gateway));
			}
			else if (node.Type == NodeType.Microrisc_DaliBridge)
			{
				if (node.Power == PowerState.ON)
				{
					this.halManager.AddCommand(new HalCommand(HalCommandScope.Node, CommandName.SET_DALIBRIDGE_STATE_ON, node));
				}
				else
				{
					this.halManager.AddCommand(new HalCommand(HalCommandScope.Node, CommandName.SET_DALIBRIDGE_STATE_OFF, node));
				}
			}
		}

		public void AddToGroup(Group group, Node node)
		{
			// The in-memory group is changed first, then the membership row; AddToFloorplan and
			// RemoveFromFloorplan below keep the same order.
			group.AddNode(node);
			this.dbManager.AddToGroup(group, node);
		}

		public void RemoveFromGroup(Group group, Node node)
		{
			group.RemoveNode(node);
			this.dbManager.RemoveFromGroup(group, node);
		}

		public void SaveGroup(Group group)
		{
			// ScadaON is not checked here; the timer and SCADA handlers check it before using the
			// manager. A manager that already exists is kept as it is.
			if (group.ScadaAddress >= 0 && this.scadaManager == null)
			{
				try
				{
					this.scadaManager = new ScadaManager(IPEndPoint.Parse(Settings.ScadaIP), Settings.ScadaUnit);
					this.RegisterScadaEvents();
					this.scadaTimeoutCounter = int.Parse(Settings.ScadaTimeout);
				}
				catch (Exception ex)
				{
					this.logger.Error("ControlPanel.SaveGroup: " + ex.Message);
				}
			}

			this.dbManager.SaveGroupAsync(group);
		}

		public void RemoveGroup(Group group)
		{
			// Removal is by id, so a different object with the same id is also removed from the
			// list; the database delete and the event happen even when none is found.
			int index = this.Groups.FindIndex(g => g.Id == group.Id);

			if (index >= 0)
			{
				this.Groups.RemoveAt(index);
			}

			this.dbManager.DeleteGroup(group);

			this.UnregisterGroupEvents(group);

			this.GroupRemoved?.Invoke(group, new EventArgs());
		}

		public void AddGroup(Group group)
		{
			this.Groups.Add(group);
			this.dbManager.SaveGroup(group);
			this.RegisterGroupEvents(group);
			this.GroupAdded?.Invoke(group, new EventArgs());
		}

		/// <summary>
		/// Sets the group and each of its switch and DALI nodes to the same power and value, queues
		/// one group command, and saves the group once. PreventAutoSave is set during the change so
		/// that Node_SaveNeeded does not write each node, then cleared for the same nodes
		/// afterwards.
		/// </summary>
		public void SetPowerGroup(Group group, PowerState power)
		{
			group.Power = power;
			foreach (Node node in group.Nodes.FindAll(n => n.Type == NodeType.Ralrorex_PowerSwitch || n.Type == NodeType.Microrisc_DaliBridge))
			{
				node.PreventAutoSave = true;

				node.Power = power;
				node.Value = group.Value;
			}

			if (power == PowerState.ON)
			{
				this.halManager.AddCommand(new HalCommand(HalCommandScope.Group, CommandName.SET_GROUP_STATE_ON, group));
			}
			else
			{
				this.halManager.AddCommand(new HalCommand(HalCommandScope.Group, CommandName.SET_GROUP_STATE_OFF, group));
			}

			this.SaveGroup(group);

			foreach (Node node in group.Nodes.FindAll(n => n.Type == NodeType.Ralrorex_PowerSwitch || n.Type == NodeType.Microrisc_DaliBridge))
			{
				node.PreventAutoSave = false;
			}
		}

		public void AddFloorplan(Floorplan floorplan)
		{
			this.Floorplans.Add(floorplan);
			this.dbManager.SaveFloorplan(floorplan);
			this.FloorplanAdded?.Invoke(floorplan, new EventArgs());
		}

		public void SaveFloorplan(Floorplan floorplan)
		{
			this.dbManager.SaveFloorplan(floorplan);
		}

		public void RemoveFloorplan(Floorplan floorplan)
		{
			// These two paths are worked out again the same way as pathApp and folderFiles in the
			// constructor.
			string pathApp = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
			string pathFolder = Path.Combine(Directory.GetParent(pathApp).FullName, "data/files");
			string file = floorplan.File;


			int index = this.Floorplans.FindIndex(f => f.Id == floorplan.Id);

			if (index >= 0)
			{
				this.Floorplans.RemoveAt(index);
			}

			this.dbManager.DeleteFloorplan(floorplan);

			// Only the stored image in data/files is deleted; any copy in the web plans folder
			// stays until the next start clears that folder.
			if (!string.IsNullOrEmpty(file) && File.Exists(Path.Combine(pathFolder, file)))
			{
				File.Delete(Path.Combine(pathFolder, file));
			}

			this.FloorplanRemoved?.Invoke(floorplan, new EventArgs());
		}

		public void AddToFloorplan(Floorplan floorplan, NodeLocation nodeLocation)
		{
			floorplan.AddNode(nodeLocation);
			this.dbManager.AddToFloorplan(floorplan, nodeLocation);
		}

		public void AddToFloorplan(Floorplan floorplan, GroupLocation groupLocation)
		{
			floorplan.AddGroup(groupLocation);
			this.dbManager.AddToFloorplan(floorplan, groupLocation);
		}

		public void RemoveFromFloorplan(Floorplan floorplan, NodeLocation nodeLocation)
		{
			floorplan.RemoveNode(nodeLocation);
			this.dbManager.RemoveFromFloorplan(floorplan, nodeLocation);
		}

		public void RemoveFromFloorplan(Floorplan floorplan, GroupLocation groupLocation)
		{
			floorplan.RemoveGroup(groupLocation);
			this.dbManager.RemoveFromFloorplan(floorplan, groupLocation);
		}
		
		/// <summary>
		/// All node property-change events lead here; PreventAutoSave is checked here and again in
		/// SaveNode.
		/// </summary>
		private void Node_SaveNeeded(object sender, EventArgs e)
		{
			Node node = (Node)sender;

			if (!node.PreventAutoSave)
			{
				this.SaveNode(node);
			}
		}

		private void Node_ConnectedChanged(object sender, EventArgs e)
		{
			Node node = (Node)sender;

			// A node that connects while its gateway is being pinged is buffered, unless it
			// belongs to an auto group while regulation is not paused. Regulation drives those
			// nodes, so their state is not resent. Here found means not claimed by such a group.
			if (node.Connected && node.Gateway.PingInProgress)
			{
				bool found = true;

				foreach (Group group in this.Groups)
				{
					if (group.Auto == 1 && !this.Settings.PauseAutoRegulation)
					{
						if (group.Nodes.FindIndex(n => n.Id == node.Id) >= 0)
						{
							found = false;
							break;
						}
					}
				}

				if (found)
					node.Gateway.PingChangeBuffer.Add(node);
			}
		}

		/// <summary>
		/// For NodeAdded and NodeRemoved the gateway passes the node as sender, not itself.
		/// </summary>
		private void Gateway_NodeAdded(object sender, EventArgs e)
		{
			Node node = (Node)sender;
			this.RegisterNodeEvents(node);
		}

		private void Gateway_NodeRemoved(object sender, EventArgs e)
		{
			Node node = (Node)sender;
			this.UnregisterNodeEvents(node);
		}

		/// <summary>
		/// The buffer is checked once for each node type, so one ping that reconnects several
		/// switches still queues at most one switch command and one DALI command. The buffer is not
		/// cleared here.
		/// </summary>
		private void Gateway_PingFinished(object sender, EventArgs e)
		{
			Gateway gateway = (Gateway)sender;

			if (gateway.PingChangeBuffer.FindAll(n => n.Type == NodeType.Ralrorex_PowerSwitch).Count > 0)
			{
				this.halManager.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.SET_POWERSWITCH_STATE, gateway));
			}

			if (gateway.PingChangeBuffer.FindAll(n => n.Type == NodeType.Microrisc_DaliBridge).Count > 0)
			{
				this.halManager.AddCommand(new HalCommand(HalCommandScope.Gateway, CommandName.SET_MICRODALI_STATE, gateway));
			}
		}
		
		private void Gateway_BackupLoadedFromDevice(object sender, EventArgs e)
		{
			Gateway gateway = (Gateway)sender;
			this.dbManager.SaveGatewayBackup(gateway);
		}
		
		/// <summary>
		/// Regulation only changes values in memory; this queues the group command that applies
		/// them, based on the group's current power.
		/// </summary>
		private void Group_RegulationPerformedChanges(object sender, EventArgs e)
		{
			Group group = (Group)sender;

			if (group.Power == PowerState.ON)
			{
				this.halManager.AddCommand(new HalCommand(HalCommandScope.Group, CommandName.SET_GROUP_STATE_ON, group));
			}
			else
			{
				this.halManager.AddCommand(new HalCommand(HalCommandScope.Group, CommandName.SET_GROUP_STATE_OFF, group));
			}
		}

		private void Group_ActualAutoValueChanged(object sender, EventArgs e)
		{
			// Both value events write the group to SCADA at once, without waiting for the timer.
			if (this.scadaManager != null && this.Settings.ScadaON)
			{
				this.scadaManager.WriteRegister((Group)sender);
			}
		}

		private void Group_ValueChanged(object sender, EventArgs e)
		{
			if (this.scadaManager != null && this.Settings.ScadaON)
			{
				this.scadaManager.WriteRegister((Group)sender);
			}
		}

		/// <summary>
		/// Applies a SCADA read to the matching group. OFF turns an auto group to manual and
		/// switches it off, ON turns a manual group to auto at value 50 and switches it on. A new
		/// requested lux becomes HysteresisMin and the max is recalculated. The group is saved once
		/// if anything changed, and the register is rewritten when the lux value SCADA holds
		/// differs from the group's.
		/// </summary>
		private void ScadaManager_RegisterDataReaded(object sender, ScadaReadEventArgs e)
		{
			if (this.Settings.ScadaON)
			{
				Group group = this.Groups.Find(g => g.Id == e.GroupId);

				if (group == null)
				{
					this.logger.Warn(string.Format("Data loaded from SCADA but group not find: GroupId:{0}", e.GroupId));
					return;
				}

				bool changed = false;

				if (e.PowerState == PowerState.OFF && group.Auto == 1)
				{
					group.Auto = 0;
					this.SetPowerGroup(group, e.PowerState);
					changed = true;
				}
				else if (e.PowerState == PowerState.ON && group.Auto == 0)
				{
					group.Auto = 1;
					group.Value = 50;
					this.SetPowerGroup(group, e.PowerState);
					changed = true;
				}

				if (group.HysteresisMin != e.LuxRequested)
				{
					group.HysteresisMin = e.LuxRequested;
					group.SetAutoHysteresisMax();
					changed = true;
				}

				if (changed)
				{
					this.SaveGroup(group);
				}

				if (group.ActualAutoValue != e.LuxSaved)
				{
					this.scadaManager.WriteRegister(group);
				}
			}
		}

		private void ScadaManager_ScadaConnectionEstablished(object sender, EventArgs e)
		{
			if (this.scadaManager != null && this.Settings.ScadaON)
			{
				foreach (Group group in this.Groups)
				{
					if (group.ScadaAddress >= 0)
					{
						this.scadaManager.WriteRegister(group);
					}
				}
			}
		}

		#endregion Methods Called From Events

		#region RegisterEvents

		/// <summary>
		/// Attach and detach always use the current scadaManager, so SaveSettings detaches before
		/// replacing it.
		/// </summary>
		private void RegisterScadaEvents()
		{
			if (this.scadaManager != null)
			{
				this.scadaManager.RegisterDataReaded += new EventHandler<ScadaReadEventArgs>(ScadaManager_RegisterDataReaded);
				this.scadaManager.ScadaConnectionEstablished += new EventHandler(ScadaManager_ScadaConnectionEstablished);
				// The manager starts connecting when it is created, so it may have raised its event
				// before this handler was attached; the registers are then written here.
				if (this.scadaManager.Connected)
					this.ScadaManager_ScadaConnectionEstablished(this.scadaManager, new EventArgs());
			}
		}

		private void UnregisterScadaEvents()
		{
			if (this.scadaManager != null)
			{
				this.scadaManager.RegisterDataReaded -= new EventHandler<ScadaReadEventArgs>(ScadaManager_RegisterDataReaded);
				this.scadaManager.ScadaConnectionEstablished -= new EventHandler(ScadaManager_ScadaConnectionEstablished);
			}
		}

		/// <summary>
		/// Every Register method has a matching Unregister that detaches the same handlers. -= with
		/// a new delegate works because delegates compare equal by target and method.
		/// </summary>
		private void RegisterGroupEvents(Group group)
		{
			group.RegulationPerformedChanges += new EventHandler(Group_RegulationPerformedChanges);
			group.ActualAutoValueChanged += new EventHandler(Group_ActualAutoValueChanged);
			group.ValueChanged += new EventHandler(Group_ValueChanged);
		}

		private void UnregisterGroupEvents(Group group)
		{
			group.RegulationPerformedChanges -= new EventHandler(Group_RegulationPerformedChanges);
			group.ActualAutoValueChanged -= new EventHandler(Group_ActualAutoValueChanged);
			group.ValueChanged -= new EventHandler(Group_ValueChanged);
		}

		private void RegisterGatewayEvents(Gateway gateway)
		{
			gateway.NodeAdded += new EventHandler(Gateway_NodeAdded);
			gateway.NodeRemoved += new EventHandler(Gateway_NodeRemoved);

			gateway.BondedNodesLoaded += new EventHandler(Gateway_BondedNodesLoaded);
			gateway.GetValuesFromHALSucceeded += new EventHandler(Gateway_GetValuesFromHALSucceeded);
			gateway.BackupLoadedFromDevice += new EventHandler(Gateway_BackupLoadedFromDevice);
			gateway.PropertyChanged += new EventHandler(Gateway_PropertyChanged);
			gateway.PingFinished += new EventHandler(Gateway_PingFinished);
		}

		private void UnregisterGatewayEvents(Gateway gateway)
		{
			gateway.NodeAdded -= new EventHandler(Gateway_NodeAdded);
			gateway.NodeRemoved -= new EventHandler(Gateway_NodeRemoved);

			gateway.BondedNodesLoaded -= new EventHandler(Gateway_BondedNodesLoaded);
			gateway.GetValuesFromHALSucceeded -= new EventHandler(Gateway_GetValuesFromHALSucceeded);
			gateway.BackupLoadedFromDevice -= new EventHandler(Gateway_BackupLoadedFromDevice);
			gateway.PropertyChanged -= new EventHandler(Gateway_PropertyChanged);
			gateway.PingFinished -= new EventHandler(Gateway_PingFinished);
		}
				
		private void RegisterNodeEvents(Node node)
		{
			node.NameChanged += new EventHandler(Node_SaveNeeded);
			node.HWPIDChanged += new EventHandler(Node_SaveNeeded);
			node.NumberChanged += new EventHandler(Node_SaveNeeded);
			node.PowerChanged += new EventHandler(Node_SaveNeeded);
			node.DescriptionChanged += new EventHandler(Node_SaveNeeded);
			node.DeviceChanged += new EventHandler(Node_SaveNeeded);
			node.ValueChanged += new EventHandler(Node_SaveNeeded);
			node.ConnectedChanged += new EventHandler(Node_ConnectedChanged);
		}

		private void UnregisterNodeEvents(Node node)
		{
			node.NameChanged -= new EventHandler(Node_SaveNeeded);
			node.HWPIDChanged -= new EventHandler(Node_SaveNeeded);
			node.NumberChanged -= new EventHandler(Node_SaveNeeded);
			node.PowerChanged -= new EventHandler(Node_SaveNeeded);
			node.DescriptionChanged -= new EventHandler(Node_SaveNeeded);
			node.DeviceChanged -= new EventHandler(Node_SaveNeeded);
			node.ValueChanged -= new EventHandler(Node_SaveNeeded);
			node.ConnectedChanged -= new EventHandler(Node_ConnectedChanged);
		}

		#endregion RegisterEvent
		
		#region IDisposable Support
				
		/// <summary>
		/// The timer is stopped first so no Elapsed callback starts while handlers are being
		/// removed. Then the handlers are detached from every gateway, node, group, the command
		/// manager and SCADA, and the SCADA manager is disposed.
		/// </summary>
		public void Dispose()
		{
			this.timer.Stop();
			this.timer.Dispose();

			foreach (Gateway gateway in this.Gateways)
			{
				this.UnregisterGatewayEvents(gateway);

				foreach (Node node in gateway.Nodes)
				{
					this.UnregisterNodeEvents(node);
				}
			}
			
			foreach (Group group in this.Groups)
			{
				this.UnregisterGroupEvents(group);
			}

			this.halManager.CommandAdded -= new EventHandler(this.HalManager_CommandAdded);
			this.halManager.CommandStarted -= new EventHandler(this.HalManager_CommandStarted);
			this.halManager.CommandFinished -= new EventHandler(this.HalManager_CommandFinished);

			this.UnregisterScadaEvents();
			(this.scadaManager as IDisposable)?.Dispose();
		}
        


		#endregion IDisposable Support

		#endregion methods
	}
}
