/*
 * Models one gateway and the nodes behind it, turning raw response payloads into node state and
 * node state into bitmaps. Callers mark nodes as awaiting a reply with SetWaitingAll, then pass
 * the payload to LoadBondedNodes, ReadLuxmeterValues or ReadPowerSwitchValues. Those methods push
 * values into each node through Node.LoadFromHAL, and most of those overloads ignore nodes that
 * are not marked as waiting. The On... methods only raise the matching event, except
 * OnGetValuesFromHALSucceeded, which also marks the gateway connected.
 */
using Rentador.HAL;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Rentador.Core
{
    public class Gateway
    {

        private bool connected;
        private string name;
        private GatewayType type;
        private IPAddress iPAddress;
        private int connectionTimeout;
        private int refreshTimeout;
        private bool pingInProgress;

        /// <summary>
        /// Fixed at 2; nothing in this class applies it to the timeout properties.
        /// </summary>
        public int MinTimeout => 2;

        public int Id { get; internal set; }
        public string Name { get => name; set { if (name != value) { name = value; PropertyChanged?.Invoke(this, new EventArgs()); } } }
        public GatewayType Type { get => type; set { if (type != value) { type = value; PropertyChanged?.Invoke(this, new EventArgs()); } } }
        public int Channel { get; set; }
        /// <summary>
        /// Change detection compares the string forms of the addresses, so an equal address held in
        /// a new object raises no event.
        /// </summary>
        public IPAddress IPAddress { get => iPAddress; set { if (iPAddress.ToString() != value.ToString()) { iPAddress = value; PropertyChanged?.Invoke(this, new EventArgs()); } } }
        public int ConnectionTimeout { get => connectionTimeout; set { if (connectionTimeout != value) { connectionTimeout = value; PropertyChanged?.Invoke(this, new EventArgs()); } } }
        public int RefreshTimeout { get => refreshTimeout; set { if (refreshTimeout != value) { refreshTimeout = value; PropertyChanged?.Invoke(this, new EventArgs()); } } }
        public int ErrorTimeout { get; set; }
        public List<Node> Nodes { get; set; }
        public byte[] DataBackup { get; set; }
        public byte[] TrModuleBackup { get; set; }

        /// <summary>
        /// To mark that this gateway is connected
        /// It is only changing variable as it is load from HAL
        /// </summary>
        public bool Connected
        {
            get => connected;
            set
            {
                if (value != connected)
                {
                    connected = value;

                    // invalidation of nodes
                    if (!connected)
                        // not connected -> all nodes are not connected
                        foreach (var n in Nodes)
                            n.Connected = false;

                    // Raised after the node flags are cleared, so handlers already see every node
                    // disconnected.
                    ConnectedChanged?.Invoke(this, new EventArgs());
                }
            }
        }
        public bool PingInProgress { 
            get => pingInProgress; 
            // PingFinished fires only on the change from true to false; starting a ping raises
            // nothing.
            set { 
                if(pingInProgress != value) {
                    pingInProgress = value;
                    if (!pingInProgress)
                        PingFinished?.Invoke(this, new EventArgs());
                } 
            } 
        }
        public bool HasNodes => Nodes.Count > 0;

        public event EventHandler PropertyChanged;
        public event EventHandler BackupLoadedFromDevice;
        public event EventHandler BackupLoadedFromDB;
        public event EventHandler BackupSavedToDevice;
        public event EventHandler BackupSavedToDB;
        public event EventHandler RestoreFailed;
        public event EventHandler BondedNodesLoaded;
        public event EventHandler ConnectedChanged;
        public event EventHandler NodeAdded;
        public event EventHandler NodeRemoved;
        public event EventHandler GatewaySavedToDB;
        public event EventHandler GetValuesFromHALSucceeded;
        public event EventHandler PingFinished;

        // buffer for ping for changes of nodes, if removed, we must now which has been physically removed and update DB
        public List<Node> PingChangeBuffer { get; set; } = new List<Node>();

        private Logger logger = LogManager.GetCurrentClassLogger();

        public Gateway(string name, GatewayType type, int channel, IPAddress iPAddress)
        {
            this.name = name;
            this.type = type;
            Channel = channel;
            this.iPAddress = iPAddress;
            Nodes = new List<Node>();
            // Defaults for a new gateway: 60 for the connection timeout and 300 for the error and
            // refresh timeouts.
            connectionTimeout = 60;
            ErrorTimeout = 300;
            refreshTimeout = 300;
        }

        public Gateway(int id, string name, GatewayType type, int channel, IPAddress iPAddress, int connectionTimeout, int errorTimeout, int refreshTimeout)
        {
            Id = id;
            this.name = name;
            this.type = type;
            Channel = channel;
            this.iPAddress = iPAddress;
            Nodes = new List<Node>();
            this.connectionTimeout = connectionTimeout;
            ErrorTimeout = errorTimeout;
            this.refreshTimeout = refreshTimeout;
        }

        public void OnNodeRemoved(Node node)
        {
            NodeRemoved?.Invoke(node, new EventArgs());
        }

        /// <summary>
        /// Attaches the node to this gateway if it has none, and reassigns it when its gateway has
        /// a different Id; a different instance with the same Id is left in place. NodeAdded is
        /// raised with the node as sender, not the gateway.
        /// </summary>
        public void AddNode(Node node)
        {
            node.Gateway ??= this;
            if (node.Gateway.Id != Id)
                node.Gateway = this;

            Nodes.Add(node);
            NodeAdded?.Invoke(node, new EventArgs());
        }

        /// <summary>
        /// Flags every node so that the LoadFromHAL overloads which check WaitingResponse accept
        /// the next reply; the overload below flags only one node type.
        /// </summary>
        public void SetWaitingAll()
        {
            foreach (Node n in Nodes)
                n.WaitingResponse = true;
        }

        public void SetWaitingAll(NodeType nodeType)
        {
            foreach (Node n in Nodes.FindAll(n => n.Type == nodeType))
                n.WaitingResponse = true;
        }

        /// <summary>
        /// Creates BitMap of powerswitch nodes behind gateway
        /// Index in bitmap correspond to number attribute of powerswitch node
        /// For example Node with Number 34 correspond to index 34 in bitmap
        /// </summary>
        /// <returns></returns>
        public BitArray GetPowerSwitchBitmap()
        {
            // bitmap to pdata - max 240 bits (30 bytes)
            // bit on index X corresponds with node number X
            BitArray bitArray = new BitArray(new byte[28]); // from 28 bytes
            // 28 bytes give 224 bits, indexed directly by node Number; for example, a switched-on
            // node 34 sets bit 34 and leaves the rest false.
            foreach (var node in Nodes.FindAll(n => n.Type == NodeType.Ralrorex_PowerSwitch))
                bitArray[node.Number] = node.Power == PowerState.ON;

            return bitArray;
        }

        /// <summary>
        /// Splits the group's DALI bridges on this gateway into chunks of 26. A new 240-bit bitmap
        /// starts whenever the count of matched nodes reaches a multiple of 26, and each node sets
        /// the bit at its Number in the latest bitmap. With 30 matching bridges this yields two
        /// bitmaps, holding 26 and 4 set bits. The result is an empty list when none match.
        /// </summary>
        public List<BitArray> GetDaliBitmap(Group group)
        {
            List<BitArray> bitmaps = new();
            int counter = 0;
            foreach (var node in Nodes.FindAll(n => n.Type == NodeType.Microrisc_DaliBridge))
            {
                if (group.Nodes.FindIndex(n => n.Id == node.Id) >= 0)
                {
                    if (counter % 26 == 0)
                        bitmaps.Add(new BitArray(new byte[30]));

                    bitmaps.Last()[node.Number] = true;
                    counter++;
                }
            }

            return bitmaps;
        }

        /// <summary>
        /// Treats PDATA as a bitmap of bonded node numbers and creates an UNKNOWN placeholder node,
        /// named with its number, for each set bit that has no existing node. Bit 0 is skipped, and
        /// scanning stops before 239 or at the bitmap end, whichever is lower. Existing nodes are
        /// never removed or changed here, and each placeholder goes through AddNode, so NodeAdded
        /// fires once per placeholder.
        /// </summary>
        public void LoadBondedNodes(byte[] PDATA)
        {
            BitArray bitArray = new BitArray(PDATA);

            // we have also unknown nodes
            for (int i = 1; i < Math.Min(bitArray.Length, 239); i++)
            {
                Node node = Nodes.Find(n => n.Number == i);
                if (node == null) // node is not there but is bonded
                    if (bitArray[i])
                        AddNode(new Node($"Neznámý prvek {i}", NodeType.UNKNOWN, i, this));
            }
        }

        public void ReadLuxmeterValues(byte[] PDATA)
        {
            if (Type == GatewayType.Luxmeter)
            {
                // Only a 56-byte payload is accepted; anything else is logged and no node is
                // updated.
                if (PDATA.Length != 56)
                {
                    logger.Error($"Wrong response packet format (expected 56B): PDATA length = {PDATA.Length}B");
                    return;
                }

                // Byte Number+1 holds each luxmeter's reading. A 0 marks it off and a 1 marks it
                // booting; both keep the current value and report it disconnected. Any other byte
                // is scaled by 8, so 50 becomes 400.
                foreach (var node in Nodes)
                {
                    if (node.Type == NodeType.Ralrorex_Luxmeter)
                        // need to check also because of the luxmeters behind wifi gateway 
                        if (PDATA[node.Number + 1] == 0)
                            node.LoadFromHAL(false, PowerState.OFF, node.Value);
                        else if (PDATA[node.Number + 1] == 1)
                            node.LoadFromHAL(false, PowerState.BOOT, node.Value);
                        else // values are ok and luxmeter is ON
                            node.LoadFromHAL(true, PowerState.ON, PDATA[node.Number + 1] * 8);
                }
            }
            else
                logger.Warn($"Tried read luxmeter values from non luxmeter gateway ({Name})");

        }

        /// <summary>
        /// Updates power switches and DALI bridges from one 56-byte payload, whose two bitmaps are
        /// both indexed by node Number; a payload of any other length is logged and ignored.
        /// </summary>
        public void ReadPowerSwitchValues(byte[] PDATA)
        {
            if (PDATA.Length != 56)
            {
                logger.Error($"Wrong response packet format (expected 56B): PDATA length = {PDATA.Length}B");
                return;
            }

            // Bytes 1 to 30 become a 240-bit connected bitmap; byte 0 and bytes 31 and 32 are not
            // read.
            byte[] connectedB = new byte[30];
            for (int i = 1; i < 30 + 1; i++)
                connectedB[i - 1] = PDATA[i];
            BitArray pConnected = new BitArray(connectedB);

            var pwNodes = Nodes.FindAll(n => n.Type == NodeType.Ralrorex_PowerSwitch);

            // Bytes 33 to 55 become a 184-bit power bitmap, so bit X gives the ON/OFF state of
            // node X.
            byte[] powerB = new byte[23];
            for (int i = 33; i < 23 + 33; i++)
                powerB[i - 33] = PDATA[i];
            BitArray pPower = new BitArray(powerB);

            // Power switches take both flags and keep their current value; the update only applies
            // to nodes that have WaitingResponse set.
            foreach (var node in pwNodes)
            {
                node.LoadFromHAL(pConnected[node.Number], pPower[node.Number] ? PowerState.ON : PowerState.OFF, node.Value);
            }


            // DALI bridges read only the connection flag from the same bitmap, through the
            // overload that ignores WaitingResponse.
            foreach (var node in Nodes.FindAll(n => n.Type == NodeType.Microrisc_DaliBridge))
            {
                node.LoadFromHAL(pConnected[node.Number]);
            }
        }
        /// <summary>
        /// Builds JSON text by hand with two spaces of indent per level and CRLF line ends. For
        /// example, level 1 indents the gateway by two spaces, and its nodes are written at level 3
        /// (six spaces), joined by a line holding only an indented comma. Id, Type and the timeouts
        /// are not written.
        /// </summary>
        public string ToJson(int level)
        {
            string indent = new(' ', level * 2);
            string json = $"{indent}{{\r\n";
            json += $"{indent}  \"Type\": \"Gateway\",\r\n";
            json += $"{indent}  \"Name\": \"" + Name + "\",\r\n";
            json += $"{indent}  \"Channel\": {Channel}," + "\r\n";
            json += $"{indent}  \"IPAddress\": \"{IPAddress}\"," + "\r\n";
            json += $"{indent}  \"Nodes\": [\r\n";

            List<string> nodes = new();
            foreach (var n in Nodes)
                nodes.Add(n.ToJson(level + 2));

            json += string.Join($"{indent}    ,\r\n", nodes);


            json += $"{indent}  ]\r\n";
            json += $"{indent}}}\r\n";

            return json;
        }

        public void OnBondedNodesLoaded()
        {
            BondedNodesLoaded?.Invoke(this, new EventArgs());
        }


        public void OnBackupLoadedFromDevice()
        {
            BackupLoadedFromDevice?.Invoke(this, new EventArgs());
        }

        public void OnBackupLoadedFromDB()
        {
            BackupLoadedFromDB?.Invoke(this, new EventArgs());
        }

        public void OnBackupSavedToDevice()
        {
            BackupSavedToDevice?.Invoke(this, new EventArgs());
        }

        public void OnBackupSavedToDB()
        {
            BackupSavedToDB?.Invoke(this, new EventArgs());
        }

        public void OnGatewaySavedToDB()
        {
            GatewaySavedToDB?.Invoke(this, new EventArgs());
        }

        public void OnRestoreFailed()
        {
            RestoreFailed?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Sets Connected before raising the event, so handlers see the gateway connected; setting
        /// it to true leaves the node flags untouched.
        /// </summary>
        public void OnGetValuesFromHALSucceeded()
        {
            Connected = true;
            GetValuesFromHALSucceeded?.Invoke(this, new EventArgs());
        }
    }
}
