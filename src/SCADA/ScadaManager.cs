/*
 * Connects to a Modbus TCP device and exchanges per-group holding registers with it. A
 * BackgroundWorker keeps creating a Master until construction succeeds, attaches the response and
 * exception handlers, and then raises ScadaConnectionEstablished. ReadRegister, WriteRegister and
 * DoHeartbeat use that Master when it reports connected, and otherwise restart the worker. Read
 * results reach subscribers through RegisterDataReaded, either directly from ReadRegister or from
 * the Master's response callback. The Master reference is shared between the worker thread and the
 * callers.
 */
using NLog;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;


namespace Rentador.SCADA
{
    /// <summary>
    /// Carries one decoded group read: the power state is clamped to 0 or 1, and each lux value is
    /// one big-endian 16-bit register.
    /// </summary>
    public class ScadaReadEventArgs : EventArgs
    {
        public ScadaReadEventArgs(
                int groupId,
                Core.PowerState powerState,
                int luxRequested,
                int luxSaved
            )
        {
            this.GroupId = groupId;
            this.PowerState = powerState;
            this.LuxRequested = luxRequested;
            this.LuxSaved = luxSaved;
        }

        public int GroupId
        {
            get; set;
        }

        public Core.PowerState PowerState
        {
            get; set;
        }

        public int LuxRequested
        {
            get; set;
        }

        public int LuxSaved
        {
            get; set;
        }
    }
    public class ScadaManager : IDisposable
    {
        /// <summary>
        /// Null until the first successful construction on the worker, and replaced on each later
        /// worker run.
        /// </summary>
        private Master modbusMaster;
        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public bool Connected { 
            get {
                if (this.modbusMaster == null) 
                {
                    return false;
                }
                return this.modbusMaster.connected; 
            }
        }
        /// <summary>
        /// Flips after each heartbeat write. It starts false, so the device sees 0, 1, 0 and so on.
        /// </summary>
        private bool scadaHeartbeat;
        private BackgroundWorker bgWorker;
        /// <summary>
        /// Modbus unit identifier sent with every request.
        /// </summary>
        private byte unit;
        private IPEndPoint ipEndPoint;

        // ScadaManager Event Handlers
        public event EventHandler<ScadaReadEventArgs> RegisterDataReaded;
        public event EventHandler ScadaConnectionEstablished;



        /// <summary>
        /// Because IPEndPoint is a reference type, the port default below also changes the caller's
        /// instance. Convert.ToByte throws for a non-numeric unit or one outside 0-255, and this
        /// happens before the worker starts.
        /// </summary>
        public ScadaManager(IPEndPoint iPEndPoint, string unit)
        {
            this.ipEndPoint = iPEndPoint;

            // set port to default scada port if unset
            if (this.ipEndPoint.Port == 0)
            {
                // 502 is the standard Modbus TCP port.
                this.ipEndPoint.Port = 502;
            }

            this.unit = Convert.ToByte(unit);

            this.bgWorker = new BackgroundWorker();
            this.bgWorker.WorkerReportsProgress = false;
            this.bgWorker.WorkerSupportsCancellation = true;
            this.bgWorker.DoWork += new DoWorkEventHandler(BgWorker_DoWork);
            this.bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgWorker_RunWorkerCompleted);
            // The first run passes the address and port as strings. Later restarts pass no
            // argument, so DoWork rebuilds them from ipEndPoint.
            this.bgWorker.RunWorkerAsync(new string[] { iPEndPoint.Address.ToString(), iPEndPoint.Port.ToString() });
        }


        /// <summary>
        /// This fires after every worker run, including one cancelled before a Master existed, so
        /// handlers should check Connected.
        /// </summary>
        private void BgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.ScadaConnectionEstablished?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Modbus exception code 2 gets its own message. Any other code is logged as hex.
        /// </summary>
        private void ModbusMaster_OnException(ushort id, byte unit, byte function, byte exception)
        {
            if (exception == 2)
            {
                this.logger.Error(String.Format("ScadaManager: Wrong communication port??? ; port={0}", this.ipEndPoint.Port));
            }
            else
            {
                this.logger.Error($"ScadaManager: {Rentador.HAL.HexConverter.ByteToHexString(exception)}");
            }
        }

        /// <summary>
        /// Function 6 (write single register) answers DoHeartbeat and 0x10 (write multiple
        /// registers) answers WriteRegister; both are only logged. Any other response is decoded as
        /// a register read. The id is the transaction id, which ReadRegister sets to the group id,
        /// and the sender is passed as null.
        /// </summary>
        private void ModbusMaster_OnResponseData(ushort id, byte unit, byte function, byte[] data)
        {
            if (function == 6)
            {
                this.logger.Debug(String.Format("ScadaManager.OnResponseData: id={0}; heartbeatresponse;",
                            id));
                return;
            }

            if (function == 0x10)
            {
                this.logger.Debug(String.Format("ScadaManager.OnResponseData: id={0}; writerresponse;",
                            id));
                return;
            }

            // Bytes 2-3 form the second register, high byte first. For example, 0x01 0xF4 is
            // reordered to {F4,01,0,0} and read as 500. Bytes 6-7 give the fourth register.
            int luxRequested = BitConverter.ToInt32(new byte[] { data[3], data[2], 0, 0 }, 0);
            int luxSaved = BitConverter.ToInt32(new byte[] { data[7], data[6], 0, 0 }, 0);
            // The low byte of the first register is clamped, so 0x05 becomes 1.
            this.RegisterDataReaded?.Invoke(null, new ScadaReadEventArgs(
                    id,
                    (Core.PowerState)Math.Max(Math.Min(Convert.ToInt32(data[1]), 1), 0),
                    luxRequested,
                    luxSaved
                ));

            this.logger.Debug(String.Format("ScadaManager.OnResponseData: id={0}; function={1}; data={2}",
                            id,
                            Rentador.HAL.HexConverter.ByteToHexString(function),
                            String.Join(".", Rentador.HAL.HexConverter.ByteArrayToHexString(data))));
        }

        /// <summary>
        /// Here connected means only that the Master constructor did not throw.
        /// </summary>
        private void BgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            bool isConnected = false;
            // Retries immediately, with no pause, until a Master is created or Dispose cancels.
            // The completion handler then raises ScadaConnectionEstablished.
            do
            {
                try
                {
                    string[] args = (string[])e.Argument ?? new string[] { this.ipEndPoint.Address.ToString(), this.ipEndPoint.Port.ToString() };

                    this.modbusMaster = new Master(args[0], ushort.Parse(args[1]));

                    this.modbusMaster.OnResponseData += new Master.ResponseData(ModbusMaster_OnResponseData);
                    this.modbusMaster.OnException += new Master.ExceptionData(ModbusMaster_OnException);

                    isConnected = true;
                }
                catch (Exception ex)
                {
                    this.logger.Error($"ScadaManager.Connection: {ex.Message}");
                    isConnected = false;
                }
            } while ( !isConnected && !this.bgWorker.CancellationPending );
        }

        /// <summary>
        /// A negative ScadaAddress marks a group with no SCADA mapping, so nothing happens for it.
        /// If the Master is null, no reconnect is tried.
        /// </summary>
        public void ReadRegister(Core.Group group)
        {
            if ( this.modbusMaster != null && group.ScadaAddress >= 0 )
            {
                if ( this.modbusMaster.connected )
                {

                    byte[] data = new byte[5];
                    // The group id doubles as the Modbus transaction id. Convert.ToUInt16 throws
                    // for ids outside 0-65535. The buffer is passed by ref, so the Master may fill
                    // or replace it.
                    this.modbusMaster.ReadHoldingRegister(Convert.ToUInt16(group.Id), this.unit, Convert.ToUInt16(group.ScadaAddress), (ushort)(data.Length), ref data);

                    // Same decoding as in ModbusMaster_OnResponseData.
                    int luxRequested = BitConverter.ToInt32(new byte[] { data[3], data[2], 0, 0 }, 0);
                    int luxSaved = BitConverter.ToInt32(new byte[] { data[7], data[6], 0, 0 }, 0);
                    this.RegisterDataReaded?.Invoke(
                            null,
                            new ScadaReadEventArgs(
                                    group.Id,
                                    (Core.PowerState)Math.Max(Math.Min(Convert.ToInt32(data[1]), 1), 0),
                                    luxRequested,
                                    luxSaved
                                )
                        );
                }
                else
                {
                    // The IsBusy check is needed because RunWorkerAsync throws
                    // InvalidOperationException while a run is in progress.
                    if ( !this.bgWorker.IsBusy )
                    {
                        this.bgWorker.RunWorkerAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the read and write methods, this restarts the worker even when no Master exists
        /// yet. Heartbeats always use transaction id 0.
        /// </summary>
        public void DoHeartbeat(int address)
        {
            if ( this.modbusMaster != null && this.modbusMaster.connected )
            {
                byte[] data;

                if (this.scadaHeartbeat)
                {
                    // Register value 1, high byte first.
                    data = new byte[] { 0x00, 0x01 };
                }
                else
                {
                    data = new byte[] { 0x00, 0x00 };
                }

                this.modbusMaster.WriteSingleRegister(0, this.unit, Convert.ToUInt16(address), data);
                // The flag toggles only after the write call returns, so an exception leaves the
                // next value unchanged.
                this.scadaHeartbeat = !this.scadaHeartbeat;
            }
            else
            {
                if ( !this.bgWorker.IsBusy )
                {
                    this.bgWorker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Writes three registers starting at ScadaAddress+2: requested lux, actual auto value and
        /// a disconnected-node flag. The registers at ScadaAddress and ScadaAddress+1 are left
        /// untouched.
        /// </summary>
        public void WriteRegister(Core.Group group)
        {
            if (this.modbusMaster != null && group.ScadaAddress >= 0)
            {
                if ( this.modbusMaster.connected )
                {
                    // Convert.ToUInt16 throws for negative values or values above 65535.
                    byte[] actualAutoValue = BitConverter.GetBytes(Convert.ToUInt16(group.ActualAutoValue));
                    byte[] requestedLux = BitConverter.GetBytes(Convert.ToUInt16(group.Value));
                    byte[] isOneOfNodesDisconnected = new byte[] { 0x00, 0x00 };
                    // The flag becomes 1 at the first disconnected node. An empty node list leaves
                    // it 0.
                    foreach (Core.Node n in group.Nodes)
                    {
                        if ( !n.Connected )
                        {
                            isOneOfNodesDisconnected = new byte[] { 0x00, 0x01 };
                            break;
                        }
                    }

                    // Swapping indices 1 and 0 turns the host's little-endian bytes into Modbus
                    // big-endian. For example, a value of 500 gives {F4,01} and is sent as 01 F4.
                    byte[] data = new byte[] { requestedLux[1], requestedLux[0], actualAutoValue[1], actualAutoValue[0], isOneOfNodesDisconnected[0], isOneOfNodesDisconnected[1] };
                    this.modbusMaster.WriteMultipleRegister(Convert.ToUInt16(group.Id), this.unit, Convert.ToUInt16(group.ScadaAddress + 2), data);
                }
                else
                {
                    if ( !this.bgWorker.IsBusy )
                    {
                        this.bgWorker.RunWorkerAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Dispose only asks a running worker to stop and returns without waiting. The retry loop
        /// sees the request after its current attempt.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (this.bgWorker != null)
                if (this.bgWorker.IsBusy)
                    this.bgWorker.CancelAsync();
        }
    }
}
