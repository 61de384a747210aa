// Stand-in for an IQRF gateway (a device, not rebuilt): the simulated network behind one gateway and its answers
// to the daemon's JSON messages. A SET is what the next GET returns; a restored backup is what the next backup returns.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GatewayStandIn
{
    public enum Kind { PowerSwitch, DaliBridge, Luxmeter }

    public class GatewayNetwork
    {
        private static readonly Dictionary<Kind, byte[]> hwpids = new()
        {
            [Kind.PowerSwitch] = new byte[] { 0x0F, 0x6E },
            [Kind.DaliBridge] = new byte[] { 0x04, 0x08 },
            [Kind.Luxmeter] = new byte[] { 0x1F, 0x6E },
        };

        public Dictionary<int, Kind> Nodes { get; } = new();
        public HashSet<int> SwitchesOn { get; } = new();
        public Dictionary<int, int> DaliLevels { get; } = new();
        public Dictionary<int, int> Lux { get; } = new();
        public byte[] TrModule { get; private set; } = new byte[32];
        public byte[] Data { get; private set; } = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
        public Action<string> Log { get; set; } = _ => { };

        public int Channel
        {
            get => TrModule[17];
            set => TrModule[17] = (byte)value;
        }

        /// <summary>
        /// Nodes from "switch:1,2 dali:10 lux:20,21 channel:52".
        /// </summary>
        public static GatewayNetwork Parse(IEnumerable<string> specs)
        {
            var network = new GatewayNetwork { Channel = 52 };
            foreach (string spec in specs)
            {
                string[] parts = spec.Split(':');
                if (parts[0] == "channel")
                {
                    network.Channel = int.Parse(parts[1]);
                    continue;
                }
                Kind kind = parts[0] switch { "switch" => Kind.PowerSwitch, "dali" => Kind.DaliBridge, _ => Kind.Luxmeter };
                foreach (int number in parts[1].Split(',').Select(int.Parse))
                {
                    network.Nodes[number] = kind;
                    if (kind == Kind.Luxmeter) network.Lux[number] = 400;
                }
            }
            return network;
        }

        /// <summary>
        /// Answers one request message; null for a message it does not know.
        /// </summary>
        public string Handle(string message)
        {
            JsonNode request = JsonNode.Parse(message);
            string mType = (string)request["mType"];
            JsonNode data = request["data"];
            byte[] rsp;
            int status = 0;
            lock (this)
            {
                if (mType == "iqrfRaw")
                    rsp = Dpa(Convert.FromHexString(((string)data["req"]["rData"]).Replace(".", "")), out status);
                else if (mType == "mngGateway")
                    rsp = Manage((string)data["req"]["cmd"], (string)data["req"]["data"], out status);
                else
                    return null;
            }

            string text = string.Join(".", (rsp ?? Array.Empty<byte>()).Select(b => b.ToString("X2")));
            var rspObject = mType == "iqrfRaw" ? new JsonObject { ["rData"] = text } : new JsonObject { ["data"] = text };
            return new JsonObject
            {
                ["mType"] = mType,
                ["data"] = new JsonObject { ["msgId"] = (string)data["msgId"], ["rsp"] = rspObject, ["status"] = status }
            }.ToJsonString();
        }

        private byte[] Manage(string cmd, string payload, out int status)
        {
            status = 0;
            byte[] bytes = payload == null ? null : Convert.FromHexString(payload.Replace(".", ""));
            Log($"{cmd} {bytes?.Length ?? 0} B");
            switch (cmd)
            {
                case "backupData": return Data;
                case "backupTrModule": return TrModule;
                case "restoreTrModule" when bytes?.Length > 17: TrModule = bytes; return null;
                case "restoreData" when bytes != null: Data = bytes; return null;
                case "setPasswordTrModule":
                case "restart": return null;
                default: status = 1; return null;
            }
        }

        private byte[] Dpa(byte[] request, out int status)
        {
            status = 0;
            int nadr = request[0] | request[1] << 8;
            byte pnum = request[2], pcmd = request[3];
            byte[] pdata = request.Skip(6).ToArray();
            byte[] hwpid = { 0xFF, 0xFF };
            byte[] answer;

            if (pnum == 0x00 && pcmd == 0x02)
            {
                var bonded = new BitArray(256);
                foreach (int n in Nodes.Keys) bonded[n] = true;
                answer = new byte[32];
                bonded.CopyTo(answer, 0);
            }
            else if (pnum == 0x02 && pcmd == 0x00)
            {
                if (!Nodes.TryGetValue(nadr, out Kind kind))
                {
                    status = 1;
                    return null;
                }
                hwpid = hwpids[kind];
                // OS Read answers with twelve zero bytes here, where a real node fills them with
                // its module ID, OS version and build and further data.
                answer = new byte[12];
            }
            else if (pnum == 0x0D)
                answer = Frc(pcmd, pdata);
            else if (pnum == 0x4A && Nodes.GetValueOrDefault(nadr, Kind.Luxmeter) == Kind.DaliBridge)
            {
                SetDali(nadr, pdata[1]);
                hwpid = hwpids[Kind.DaliBridge];
                answer = new byte[] { 1, pdata[1] };
            }
            else if (pnum == 0x4A)
                answer = new byte[] { 0 };
            else
            {
                status = 1;
                return null;
            }

            // Every response here carries ErrN 0 and DpaValue 0x40; in a real DPA response the
            // node sets DpaValue, which by default is the RSSI of the last received packet.
            return new byte[] { request[0], request[1], pnum, (byte)(pcmd | 0x80), hwpid[0], hwpid[1], 0, 0x40 }.Concat(answer).ToArray();
        }

        private void SetDali(int number, int level)
        {
            DaliLevels[number] = level;
            Log($"DALI {number} = {level}");
        }

        /// <summary>
        /// FRC: status, then 55 bytes. 0x40 reads the switches as two bit planes (responded, on),
        /// 0x41 sets them from a bitmap first, 0xC0 reads one byte per luxmeter (lux/8), 0xC1 sets
        /// the level of the selected DALI bridges.
        /// </summary>
        private byte[] Frc(byte pcmd, byte[] pdata)
        {
            byte[] frc = new byte[55];
            byte command = pdata[0];
            if (pcmd == 0x02 && command == 0xC1)
            {
                var selected = new BitArray(pdata.Skip(1).Take(30).ToArray());
                foreach (int n in Nodes.Where(n => n.Value == Kind.DaliBridge && selected[n.Key]).Select(n => n.Key))
                {
                    SetDali(n, pdata[32]);
                    frc[n] = 1;
                }
            }
            else if (command == 0x40 || command == 0x41)
            {
                if (command == 0x41)
                {
                    var wanted = new BitArray(pdata.Skip(1).ToArray());
                    foreach (int n in Nodes.Where(n => n.Value == Kind.PowerSwitch).Select(n => n.Key))
                    {
                        bool on = n < wanted.Length && wanted[n];
                        if (on != SwitchesOn.Contains(n)) Log($"switch {n} {(on ? "ON" : "OFF")}");
                        if (on) SwitchesOn.Add(n); else SwitchesOn.Remove(n);
                    }
                }
                var responded = new BitArray(256);
                var on2 = new BitArray(256);
                foreach (int n in Nodes.Keys) responded[n] = true;
                foreach (int n in SwitchesOn) on2[n] = true;
                byte[] plane0 = new byte[32], plane1 = new byte[32];
                responded.CopyTo(plane0, 0);
                on2.CopyTo(plane1, 0);
                Array.Copy(plane0, 0, frc, 0, 32);
                Array.Copy(plane1, 0, frc, 32, 23);
            }
            else if (command == 0xC0)
            {
                foreach (var (n, lux) in Lux.Where(l => l.Key < 55))
                    frc[n] = (byte)Math.Clamp(lux / 8, 2, 255);
            }
            return new byte[] { 0 }.Concat(frc).ToArray();
        }
    }
}
