/*
 * Manages a lighting group: a set of nodes sharing a name, power and value, with optional
 * automatic regulation driven by the luxmeters in the group. The group subscribes to ValueLoaded
 * and CalibrationChanged on each luxmeter it holds and keeps cached averages of their calibrated
 * bounds. Once as many readings have arrived as it has luxmeters, it averages them and steps its
 * Value or Power by one notch if the average lies outside the hysteresis bounds. Nodes must enter
 * and leave through LoadNodes, AddNode and RemoveNode so that the subscriptions and cached bounds
 * stay in step, and Dispose detaches the handlers.
 */
using Rentador.HAL;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rentador.Core
{
    public class Group : IDisposable
    {
        private string name;
        private string description;
        private PowerState power;
        private int value;
        private int auto;
        private int hysteresisMin;
        private int hysteresisMax;
        private int scadaAddress;
        /// <summary>
        /// Counts luxmeter readings received in the current round; it is reset to 0 when a round
        /// completes.
        /// </summary>
        private int luxCountLoaded;
        /// <summary>
        /// Last published average, compared against ActualAutoValue to decide whether to raise
        /// ActualAutoValueChanged.
        /// </summary>
        private int actualAutoValue;
        /// <summary>
        /// Cached averages of the luxmeters' CalibratedMin and CalibratedMax, used by the
        /// hysteresis calculations.
        /// </summary>
        private int luxMin;
        private int luxMax;


        public bool ContainsDali
        {
            get => Nodes.FindIndex(n => n.Type == NodeType.Microrisc_DaliBridge) >= 0;
        }

        public string Name { get => name; set { if (name != value) { name = value; NameChanged?.Invoke(this, new EventArgs()); } } }
        public string Description { get => description; set { if (description != value) { description = value; DescriptionChanged?.Invoke(this, new EventArgs()); } } }
        public PowerState Power { get => power; set { if (power != value) { power = value; PowerChanged?.Invoke(this, new EventArgs()); } } }
        public int Value { get => value; set { if (this.value != value) { this.value = value; ValueChanged?.Invoke(this, new EventArgs()); } } }
        /// <summary>
        /// Any change re-raises PowerLoaded on every node in the group before AutoChanged fires.
        /// </summary>
        public int Auto { 
            get => auto; 
            set
            { 
                if (auto != value) 
                {
                    auto = value;
                    foreach (Node n in Nodes)
	                {
		                n.RaisePowerLoaded();
	                }
                    AutoChanged?.Invoke(this, new EventArgs());
                }
            } 
        }
        public int HysteresisMin { get => hysteresisMin; set { if (hysteresisMin != value) { hysteresisMin = value; HysteresisBoundsChanged?.Invoke(this, new EventArgs()); } } }
        public int HysteresisMax { get => hysteresisMax; set { if (hysteresisMax != value) { hysteresisMax = value; HysteresisBoundsChanged?.Invoke(this, new EventArgs()); } } }
        public int ScadaAddress { get => scadaAddress; set { if (scadaAddress != value) { scadaAddress = value; ScadaAddressChanged?.Invoke(this, new EventArgs()); } } }

        /// <summary>
        /// Integer average of the luxmeters' Value, which for calibrated luxmeters is the converted
        /// reading; for example, 300 and 401 average to 350. Returns 0 with no luxmeters and is
        /// recomputed on every read.
        /// </summary>
        public int ActualAutoValue { 
            get 
            { 
                int sum = 0;
                var luxmeters = Nodes.FindAll(n => n.Type == NodeType.Ralrorex_Luxmeter);
                foreach (var n in luxmeters)
                {
                    sum += n.Value;
                }
                if (luxmeters.Count > 0)
                    return sum / luxmeters.Count;
                else
                    return 0;
            } }
        public bool BlockRegulation { get; set; }

        public int Id { get; set; }

        public List<Node> Nodes { get; set; }

        public event EventHandler NameChanged;
        public event EventHandler DescriptionChanged;
        public event EventHandler PowerChanged;
        public event EventHandler ValueChanged;
        public event EventHandler NodesChanged;
        public event EventHandler AutoChanged;
        public event EventHandler ActualAutoValueChanged;
        public event EventHandler HysteresisBoundsChanged;
        public event EventHandler ScadaAddressChanged;
        public event EventHandler RegulationPerformedChanges;

        public Group(string name, string description, PowerState power, int value)
        {
            this.name = name;
            this.description = description;
            this.power = power;
            this.value = value;
            // A new group starts with ScadaAddress -1 and with Auto and both hysteresis bounds at
            // 0.
            scadaAddress = -1;
            Nodes = new List<Node>();
        }

        /// <summary>
        /// Restores stored state without firing events; luxmeter subscriptions are only added once
        /// LoadNodes or AddNode runs.
        /// </summary>
        public Group(int id, string name, string description, PowerState power, int value, int auto, int scadaAddress, int hysteresisMin, int hysteresisMax)
        {
            Id = id;
            this.name = name;
            this.description = description;
            this.power = power;
            this.value = value;
            this.auto = auto;
            this.scadaAddress = scadaAddress;
            this.hysteresisMin = hysteresisMin;
            this.hysteresisMax = hysteresisMax;
            Nodes = new List<Node>();
        }

        /// <summary>
        /// Replaces the list and subscribes ValueLoaded and CalibrationChanged only on its
        /// luxmeters, then recomputes the cached bounds.
        /// </summary>
        public void LoadNodes(List<Node> nodes)
        {
            Nodes = nodes;
            foreach (Node n in Nodes)
                if (n.Type == NodeType.Ralrorex_Luxmeter)
                {
                    n.ValueLoaded += Luxmeter_ValueLoaded;
                    n.CalibrationChanged += Luxmeter_CalibrationChanged;
                }

            luxMin = GetLuxMin();
            luxMax = GetLuxMax();
        }

        /// <summary>
        /// Subscribes and recomputes the bounds only for luxmeters, with no duplicate check;
        /// NodesChanged fires for every added node.
        /// </summary>
        public void AddNode(Node node)
        {
            Nodes.Add(node);
            if (node.Type == NodeType.Ralrorex_Luxmeter) 
            {
                node.ValueLoaded += Luxmeter_ValueLoaded;
                node.CalibrationChanged += Luxmeter_CalibrationChanged;
                luxMin = GetLuxMin();
                luxMax = GetLuxMax();
            }
            NodesChanged?.Invoke(this, new EventArgs());
        }

        public void RemoveNode(Node node)
        {
            // Matches by Id and removes the first match. Handlers are detached from the node
            // passed in, and nothing happens when there is no match.
            int index = Nodes.FindIndex(n => n.Id == node.Id);
            if (index >= 0)
            {
                Nodes.RemoveAt(index);
                if (node.Type == NodeType.Ralrorex_Luxmeter)
                {
                    node.ValueLoaded -= Luxmeter_ValueLoaded;
                    node.CalibrationChanged -= Luxmeter_CalibrationChanged;
                    luxMin = GetLuxMin();
                    luxMax = GetLuxMax();
                }
                NodesChanged?.Invoke(this, new EventArgs());
            }
        }

        public bool HasLuxmeters()
        {
            return (Nodes.FindIndex(n => n.Type == NodeType.Ralrorex_Luxmeter)) >= 0;
        }

        /// <summary>
        /// Counts ValueLoaded calls. Once the count reaches the number of luxmeters, which may have
        /// dropped below it when a luxmeter was removed, the round is treated as complete: the counter resets, a changed average is announced, and regulation
        /// runs if Auto &gt; 0. A luxmeter reporting twice in one round counts twice.
        /// </summary>
        private void Luxmeter_ValueLoaded(object sender, EventArgs e)
        {
            luxCountLoaded++;
            if (luxCountLoaded >= Nodes.FindAll(n => n.Type == NodeType.Ralrorex_Luxmeter).Count)
            {
                luxCountLoaded = 0;
                // ActualAutoValue is read fresh here, so the stored average follows the current
                // values of all luxmeters in the group.
                if (actualAutoValue != ActualAutoValue)
                {
                    actualAutoValue = ActualAutoValue;
                    ActualAutoValueChanged?.Invoke(this, new EventArgs());
                }
                // all luxmeters in this group updated
                if (Auto > 0)
                    PerformAutoRegulation();
            }
        }

        private void Luxmeter_CalibrationChanged(object sender, EventArgs e)
        {
            luxMin = GetLuxMin();
            luxMax = GetLuxMax();
        }

        /// <summary>
        /// Steps Value by 10 within 10..100 when the average leaves the hysteresis band; it does
        /// nothing inside the band or while BlockRegulation is set. Above HysteresisMax, a value of
        /// 10 switches power OFF; otherwise Value drops by 10, for example from 30 to 20. Below
        /// HysteresisMin, an OFF group is switched ON at 10; otherwise Value rises by 10 up to 100,
        /// for example from 95 to 100. RegulationPerformedChanges fires on each step, even when OFF
        /// is set on a group that is already off.
        /// </summary>
        public void PerformAutoRegulation()
        {
            if (!BlockRegulation)
            {
                if (ActualAutoValue > HysteresisMax)
                {
                    if (Value == 10) // 10%
                    {
                        Power = PowerState.OFF;
                        RegulationPerformedChanges?.Invoke(this, new EventArgs());
                    }
                    else
                    {
                        Value = Math.Max(10, Value - 10);
                        RegulationPerformedChanges?.Invoke(this, new EventArgs());
                    }
                }
                else if (ActualAutoValue < HysteresisMin)
                {
                    if (Power == PowerState.OFF)
                    {
                        // Value is set before Power, so PowerChanged handlers already see 10.
                        Value = 10;
                        Power = PowerState.ON;
                        RegulationPerformedChanges?.Invoke(this, new EventArgs());
                    }
                    else
                    {
                        Value = Math.Min(100, Value + 10);
                        RegulationPerformedChanges?.Invoke(this, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// Sets automatikHysteresisMax automatically according to the min value, calibration and added constant
        /// </summary>
        public void SetAutoHysteresisMax()
        {
            int luxmeterRange;
            double hysteresisOnePercent;
            // The range is the spread of the cached bounds, and max = min + 0.12 × range + 20,
            // rounded by Convert.ToInt32. For example, luxMin 100, luxMax 600 and HysteresisMin 50
            // give 50 + 60 + 20 = 130. Without luxmeters, HysteresisMax is left unchanged.
            if (HasLuxmeters())
            {
                luxmeterRange = luxMax - luxMin;
                hysteresisOnePercent = 0.1 * luxmeterRange;
                HysteresisMax = Convert.ToInt32(HysteresisMin + hysteresisOnePercent * 1.2 + 20);
            }
        }
        
        /// <summary>
        /// Returns different automatikHysteresisMax automatically according to the min value, calibration and added constant
        /// used to control in PropertySheet
        /// </summary>
        public int GetAutoHysteresisMax(int min)
        {
            // Applies the same formula as SetAutoHysteresisMax to a proposed min without storing
            // the result; returns 0 when the group has no luxmeters.
            int max = 0;
            int luxmeterRange;
            double hysteresisOnePercent;
            if (HasLuxmeters())
            {
                luxmeterRange = luxMax - luxMin;
                hysteresisOnePercent = 0.1 * luxmeterRange;
                max = Convert.ToInt32(min + hysteresisOnePercent * 1.2 + 20);
            }
            return max;
        }

        /// <summary>
        /// Integer average of each luxmeter's CalibratedMin, with no validity check on the bounds;
        /// returns 0 with no luxmeters. GetLuxMax does the same for CalibratedMax.
        /// </summary>
        private int GetLuxMin()
        {
            int sum = 0;
            var luxmeters = Nodes.FindAll(n => n.Type == NodeType.Ralrorex_Luxmeter);
            foreach (var node in luxmeters)
            {
                sum += node.CalibratedMin;
            }
            if (luxmeters.Count > 0)
                return sum / luxmeters.Count;
            else
                return 0;
        }

        private int GetLuxMax()
        {
            int sum = 0;
            var luxmeters = Nodes.FindAll(n => n.Type == NodeType.Ralrorex_Luxmeter);
            foreach (var node in luxmeters)
            {
                sum += node.CalibratedMax;
            }
            if (luxmeters.Count > 0)
                return sum / luxmeters.Count;
            else
                return 0;
        }

        #region IDisposable Support
        /// <summary>
        /// Explicit implementation, so it runs only through an IDisposable reference or a using
        /// block. It detaches the luxmeter handlers from the current node list and leaves the list
        /// itself in place.
        /// </summary>
        void IDisposable.Dispose()
        {
            foreach (var node in Nodes)
            {
                if (node.Type == NodeType.Ralrorex_Luxmeter)
                {
                    node.ValueLoaded -= Luxmeter_ValueLoaded;
                    node.CalibrationChanged -= Luxmeter_CalibrationChanged;
                }
            }
        }
        #endregion
    }
}
