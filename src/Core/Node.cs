/*
 * Represents one node behind a gateway: its identity, hardware profile bytes, power, value,
 * connection state and, for luxmeters, calibration. Setters raise a change event only when the
 * stored value differs, while the LoadFromHAL overloads apply a device reply and raise the
 * matching ...Loaded events. Most of those overloads act only while WaitingResponse is set and
 * clear it afterwards. Setting HWPID also derives the node Type, and for luxmeters Value reads
 * back through a linear calibration of the stored raw reading.
 */
using Rentador.HAL;
using NLog;
using System;
using System.Net.Sockets;

namespace Rentador.Core
{
    public class Node
    {
        private string name;
        private int number;
        private byte[] hWPID;
        private string description;
        private PowerState power;
        private int value;
        private bool connected;
        private Device connectedDevice;
        private int calibratedMin;
        private int calibratedMax;

        public bool PreventAutoSave { get; set; }

        public int Id { get; internal set; }
        public NodeType Type { get; internal set; }
        public byte[] HWPID {
            get => hWPID;
            // Normalises to exactly two bytes: null or shorter input becomes two zero bytes, and
            // longer input is cut to its first two. The change check compares array references, so
            // a new array with the same content still raises HWPIDChanged.
            internal set
            {
                if (hWPID != value)
                {
                    if (value == null)
                        hWPID = new byte[2];
                    else if (value.Length < 2)
                        hWPID = new byte[2];
                    else if (value.Length > 2)
                        hWPID = new byte[] { value[0], value[1] };
                    else
                        hWPID = value;

                    // Raised before Type is derived, so handlers still see the previous Type.
                    HWPIDChanged?.Invoke(this, new EventArgs());

                    // infer type from hwpid
                    if (hWPID[0] == 0 && hWPID[1] == 0)
                    {
                        Type = NodeType.UNKNOWN;
                        return;
                    }
                    else if (hWPID[0] == 0x0f && hWPID[1] == 0x6e)
                    {
                        Type = NodeType.Ralrorex_PowerSwitch;
                        return;
                    }
                    else if (hWPID[0] == 0x04 && hWPID[1] == 0x08)
                    {
                        Type = NodeType.Microrisc_DaliBridge;
                        return;
                    }
                    else if (hWPID[0] == 0x1f && hWPID[1] == 0x6e)
                    {
                        Type = NodeType.Ralrorex_Luxmeter;
                        return;
                    }
                    else
                    {
                        Type = NodeType.UNKNOWN;
                        return;
                    }
                }
            }
        } 
        public string Name { get => name; set { if (name != value) { name = value; NameChanged?.Invoke(this, new EventArgs()); } } }
        public int Number { get => number; set { if (number != value) { number = value; NumberChanged?.Invoke(this, new EventArgs()); } } }
        public string Description { get => description; set { if (description != value) { description = value; DescriptionChanged?.Invoke(this, new EventArgs()); } } }
        public PowerState Power { get => power; set { if (power != value) { power = value; PowerChanged?.Invoke(this, new EventArgs()); } } }
        public int Value { 
            // For luxmeters the getter returns the calibrated form of the raw stored value; other
            // types return the stored value unchanged.
            get => (Type == NodeType.Ralrorex_Luxmeter) ? PercentValueFromLux(value) : value;
            set { 
                // The check compares the raw field. A DALI bridge given 0 or less stores 10 but
                // still raises ValueChanged, even when 10 was already stored.
                if (this.value != value) 
                { 
                    this.value = value; 
                    if (this.value <= 0)
                        if(Type == NodeType.Microrisc_DaliBridge)
                            this.value = 10;  // bugfix

                    ValueChanged?.Invoke(this, new EventArgs()); 
                } 
            } 
        }
        public bool Connected
        {
            get => connected;
            internal set
            {
                if (Connected != value)
                {
                    connected = value;
                    ConnectedChanged?.Invoke(this, new EventArgs());
                }
            }
        }
        public Device ConnectedDevice
        {
            get => connectedDevice;
            set
            {
                if (connectedDevice != value)
                {
                    connectedDevice = value;
                    DeviceChanged?.Invoke(this, new EventArgs());
                }
            }
        }
        public int CalibratedMin { 
            get => calibratedMin; 
            set { 
                if (calibratedMin != value) 
                { 
                    calibratedMin = value; 
                    CalibrationChanged?.Invoke(this, new EventArgs()); 
                } 
            } 
        }
        public bool IsCalibrated
        {
            // Makes the same checks that PercentValueFromLux makes before converting, plus a check
            // that the node is a luxmeter.
            get => (CalibratedMin >= 0 && CalibratedMax >= 0 && RealMin >= 0 && RealMax >= 0 && RealMin < RealMax && CalibratedMin < CalibratedMax && Type == NodeType.Ralrorex_Luxmeter);
        }
        public int CalibratedMax { 
            get => calibratedMax; 
            set { 
                if (calibratedMax != value) 
                { 
                    calibratedMax = value; 
                    CalibrationChanged?.Invoke(this, new EventArgs()); 
                } 
            } 
        }
        public int RealMin { get; set; }
        public int RealMax { get; set; }
        public int ConnectionTimeout { get; set; }

        public Guid Guid { get; internal set; }
        public Gateway Gateway { get; set; }
        public bool WaitingResponse { get; internal set; }
        public event EventHandler NameChanged;
        public event EventHandler NumberChanged;
        public event EventHandler DeviceChanged;
        public event EventHandler HWPIDChanged;
        public event EventHandler DescriptionChanged;
        public event EventHandler PowerChanged;
        public event EventHandler ValueChanged;
        public event EventHandler ConnectedChanged;
        public event EventHandler GatewayChanged;
        public event EventHandler PowerLoaded;
        public event EventHandler ConnectedLoaded;
        public event EventHandler ValueLoaded;
        public event EventHandler HWPIDLoaded;
        public event EventHandler CalibrationChanged;


        private Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// New nodes start OFF at value 100 with a connection timeout of 20; calibration is set to
        /// -1, so IsCalibrated is false.
        /// </summary>
        public Node(string name, NodeType type, int number, Gateway gateway)
        {
            Type = type;
            hWPID = new byte[2];
            this.name = name;
            this.number = number;
            this.power = PowerState.OFF;
            this.value = 100;
            this.Description = "";
            this.Gateway = gateway;
            this.ConnectionTimeout = 20;
            this.ConnectedDevice = Device.UNKNOWN;
            this.calibratedMin = -1;
            this.calibratedMax = -1;
        }

        public Node(int id, NodeType type, string name, int number, Gateway gateway)
        {
            Id = id;
            Type = type;
            hWPID = new byte[2];
            this.name = name;
            this.number = number;
            this.power = PowerState.OFF;
            this.value = 100;
            description = "";
            this.Gateway = gateway;
            this.ConnectionTimeout = 20;
            this.ConnectedDevice = Device.UNKNOWN;
            this.calibratedMin = -1;
            this.calibratedMax = -1;
        }

        /// <summary>
        /// Dots are stripped and the first four hex characters become the two bytes, so "AB.CD"
        /// gives 0xAB 0xCD. Because this goes through the HWPID setter, Type is re-derived from
        /// those bytes and replaces the type argument. Power starts ON, and calibration stays 0,
        /// which IsCalibrated rejects.
        /// </summary>
        public Node(int id,string hwpid, NodeType type, string name, int number, Gateway gateway, string description, int connectionTimeout, Device connectedDevice, int value)
        {
            Id = id;
            Type = type;
            if (hwpid != null && hwpid.Contains('.'))
                hwpid = hwpid.Replace(".", "");

            if (string.IsNullOrEmpty(hwpid))
                HWPID = new byte[2];
            else
                HWPID = HexConverter.HexStringToByteArray(hwpid[0..4]);

            this.name = name;
            this.number = number;
            this.power = PowerState.ON;
            this.value = value;
            this.description = description;
            this.Gateway = gateway;
            this.ConnectionTimeout = 20;
            this.connectedDevice = connectedDevice;
        }



        /// <summary>
        /// Maps the raw stored value linearly from RealMin..RealMax onto
        /// CalibratedMin..CalibratedMax, with a floor of 0. For example, real 0..1000 and
        /// calibrated 0..500 turn 400 into 200. If any bound fails the checks, the raw value is
        /// returned unchanged.
        /// </summary>
        private int PercentValueFromLux(int luxValue)
        {
            // default value just to not disturb the program
            if (calibratedMin < 0 || calibratedMax < 0 || RealMin < 0 || RealMax < 0 || RealMin >= RealMax || CalibratedMin >= CalibratedMax)
                return value;

            return Math.Max(Convert.ToInt32((Convert.ToDouble(CalibratedMax - CalibratedMin) / (RealMax - RealMin)) * (value - RealMin) + CalibratedMin), 0);
        }

        /// <summary>
        /// Applies only the connection flag and ignores WaitingResponse, so it always takes effect.
        /// </summary>
        public void LoadFromHAL(bool connected)
        {
            Connected = connected;
            WaitingResponse = false;
            ConnectedLoaded?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Accepted only while WaitingResponse is set; a reply carrying a profile also marks the
        /// node connected and gives it a fresh Guid.
        /// </summary>
        public void LoadFromHAL(byte[] hwpid)
        {
            if (WaitingResponse)
            {
                HWPID = hwpid;
                WaitingResponse = false;
                Guid = Guid.NewGuid();
                Connected = true;
                ConnectedLoaded?.Invoke(this, new EventArgs());
            }
        }

        public void LoadFromHAL(bool connected, PowerState power)
        {
            if (WaitingResponse)
            {
                Connected = connected;
                Power = power;
                WaitingResponse = false;
                Guid = Guid.NewGuid();
                ConnectedLoaded?.Invoke(this, new EventArgs());
                PowerLoaded?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Full update used for luxmeter and switch readings. The events fire in connected, power,
        /// value order after all state is stored, and ValueLoaded is what Group counts toward a
        /// regulation round.
        /// </summary>
        public void LoadFromHAL(bool connected, PowerState power, int value)
        {
            if (WaitingResponse)
            {
                Connected = connected;
                Power = power;
                Value = value;
                WaitingResponse = false;
                Guid = Guid.NewGuid();
                ConnectedLoaded?.Invoke(this, new EventArgs());
                PowerLoaded?.Invoke(this, new EventArgs());
                ValueLoaded?.Invoke(this, new EventArgs());
            }
        }


        /// <summary>
        /// Lets other code, such as Group's Auto setter, re-raise PowerLoaded without any state
        /// change.
        /// </summary>
        public void RaisePowerLoaded()
        {
            PowerLoaded?.Invoke(this, new EventArgs());
        }


        /// <summary>
        /// Built by hand in the style of Gateway.ToJson, at the level it is given.
        /// </summary>
        public string ToJson(int level)
        {
            string indent = new(' ', level * 2);
            string json = $"{indent}{{\r\n";
            json += $"{indent}  \"Type\": \"Node\",\r\n";
            json += $"{indent}  \"Name\": \"" + Name + "\",\r\n";
            json += $"{indent}  \"Number\": {Number}\r\n";
            json += $"{indent}}}\r\n";

            return json;
        }
    }
}
