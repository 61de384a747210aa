using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Rentador.Core;

namespace Rentador.HAL
{
    /// <summary>
    /// Talks to the gateway daemon's JSON API over a WebSocket, one connection per request. DPA
    /// requests go as "iqrfRaw" messages; backups, restores and restarts as "mngGateway" messages.
    /// A gateway that cannot be reached, or does not answer in time, gives a
    /// GatewayConnectionException; an answer with a non-zero status gives null (false).
    /// </summary>
    public class HalWebSocket
    {
        private const byte PnumCoordinator = 0x00;
        private const byte PnumOs = 0x02;
        private const byte PnumFrc = 0x0D;
        private const byte PnumDali = 0x4A;
        private const byte FrcSend = 0x00;
        private const byte FrcSendSelective = 0x02;
        /// <summary>FRC commands: switch states (two bit planes), switch set, luxmeter byte, DALI level.</summary>
        private const byte FrcPowerSwitchGet = 0x40;
        private const byte FrcPowerSwitchSet = 0x41;
        private const byte FrcLuxmeter = 0xC0;
        private const byte FrcDaliLevel = 0xC1;

        /// <summary>
        /// Sends one message and returns the "data" object of the answer with the same msgId.
        /// </summary>
        private async Task<JsonNode> Send(Gateway gateway, int port, int timeout, string mType, JsonObject req)
        {
            string msgId = Guid.NewGuid().ToString();
            var message = new JsonObject
            {
                ["mType"] = mType,
                ["data"] = new JsonObject { ["msgId"] = msgId, ["timeout"] = timeout, ["req"] = req, ["returnVerbose"] = true }
            };

            using var cts = new CancellationTokenSource(timeout);
            using var socket = new ClientWebSocket();
            try
            {
                await socket.ConnectAsync(new Uri($"ws://{gateway.IPAddress}:{port}"), cts.Token);
                await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, cts.Token);

                var buffer = new byte[64 * 1024];
                while (true)
                {
                    var received = new List<byte>();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, cts.Token);
                        if (result.MessageType == WebSocketMessageType.Close)
                            throw new GatewayConnectionException(gateway, "Connection closed by gateway");
                        received.AddRange(buffer.Take(result.Count));
                    } while (!result.EndOfMessage);

                    JsonNode answer = JsonNode.Parse(Encoding.UTF8.GetString(received.ToArray()));
                    if ((string)answer?["data"]?["msgId"] == msgId)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        return answer["data"];
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException || ex is JsonException)
            {
                throw new GatewayConnectionException(gateway, $"Gateway {gateway.IPAddress}:{port}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends a DPA request (NADR little-endian, PNUM, PCMD, HWPID 0xFFFF = any, PDATA) and
        /// returns the parsed response, or null when the status is not 0.
        /// </summary>
        private async Task<MyIqrfRawResponse> Dpa(Gateway gateway, int port, int timeout, int nadr, byte pnum, byte pcmd, params byte[] pdata)
        {
            byte[] request = new byte[] { (byte)nadr, (byte)(nadr >> 8), pnum, pcmd, 0xFF, 0xFF }.Concat(pdata).ToArray();
            var req = new JsonObject { ["rData"] = string.Join(".", HexConverter.ByteArrayToHexString(request)) };
            JsonNode data = await Send(gateway, port, timeout, "iqrfRaw", req);
            if ((int?)data["status"] != 0)
                return null;

            return new MyIqrfRawResponse(HexConverter.HexStringToByteArray((string)data["rsp"]["rData"]));
        }

        /// <summary>
        /// Sends a gateway-management command; returns the answer's data bytes, or null when the
        /// status is not 0.
        /// </summary>
        private async Task<byte[]> Manage(Gateway gateway, int port, int timeout, string cmd, byte[] payload = null)
        {
            var req = new JsonObject { ["cmd"] = cmd };
            if (payload != null)
                req["data"] = string.Join(".", HexConverter.ByteArrayToHexString(payload));
            JsonNode data = await Send(gateway, port, timeout, "mngGateway", req);
            if ((int?)data["status"] != 0)
                return null;

            return HexConverter.HexStringToByteArray((string)data["rsp"]?["data"] ?? "");
        }

        private static byte[] ToBytes(BitArray bits)
        {
            byte[] bytes = new byte[(bits.Length + 7) / 8];
            bits.CopyTo(bytes, 0);
            return bytes;
        }

        /// <summary>
        /// DALI level for a value in percent.
        /// </summary>
        private static byte Level(int percent) => (byte)(Math.Clamp(percent, 0, 100) * 254 / 100);

        public async Task<byte[]> ReqLoadBondedNodes(Gateway gateway, int port, int timeout)
        {
            return (await Dpa(gateway, port, timeout, 0, PnumCoordinator, 0x02))?.PDATA;
        }

        public async Task<byte[]> ReqNodeHWPID(Gateway gateway, int port, int timeout, int number)
        {
            return (await Dpa(gateway, port, timeout, number, PnumOs, 0x00))?.HWPID;
        }

        public Task<MyIqrfRawResponse> ReqLuxmeter(Gateway gateway, int port, int timeout)
        {
            return Dpa(gateway, port, timeout, 0, PnumFrc, FrcSend, FrcLuxmeter);
        }

        public Task<MyIqrfRawResponse> ReqPowerSwitchesGetState(Gateway gateway, int port, int timeout)
        {
            return Dpa(gateway, port, timeout, 0, PnumFrc, FrcSend, FrcPowerSwitchGet);
        }

        public Task<MyIqrfRawResponse> ReqPowerSwitchesSetState(Gateway gateway, int port, int timeout, BitArray bitmap)
        {
            return Dpa(gateway, port, timeout, 0, PnumFrc, FrcSend, new byte[] { FrcPowerSwitchSet }.Concat(ToBytes(bitmap)).ToArray());
        }

        /// <summary>
        /// DALI broadcast "direct arc power" (0xFE, level) to one bridge.
        /// </summary>
        public Task<MyIqrfRawResponse> ReqDaliBridgeSetON(Gateway gateway, int port, int timeout, Node node)
        {
            return Dpa(gateway, port, timeout, node.Number, PnumDali, 0x00, 0xFE, Level(node.Value));
        }

        public Task<MyIqrfRawResponse> ReqDaliBridgeSetOFF(Gateway gateway, int port, int timeout, Node node)
        {
            return Dpa(gateway, port, timeout, node.Number, PnumDali, 0x00, 0xFE, 0x00);
        }

        public Task<MyIqrfRawResponse> ReqDaliBridgeSetON(Gateway gateway, int port, int timeout, Group group)
        {
            return DaliGroup(gateway, port, timeout, group, Level(group.Value));
        }

        public Task<MyIqrfRawResponse> ReqDaliBridgeSetOFF(Gateway gateway, int port, int timeout, Group group)
        {
            return DaliGroup(gateway, port, timeout, group, 0x00);
        }

        /// <summary>
        /// One selective FRC per bitmap of the group's bridges on this gateway; returns the last
        /// response, or null when there is none or one fails.
        /// </summary>
        private async Task<MyIqrfRawResponse> DaliGroup(Gateway gateway, int port, int timeout, Group group, byte level)
        {
            MyIqrfRawResponse response = null;
            foreach (BitArray bitmap in gateway.GetDaliBitmap(group))
            {
                response = await Dpa(gateway, port, timeout, 0, PnumFrc, FrcSendSelective, new byte[] { FrcDaliLevel }.Concat(ToBytes(bitmap)).Concat(new byte[] { 0xFE, level }).ToArray());
                if (response == null)
                    return null;
            }
            return response;
        }

        public Task<byte[]> ReqBackupGatewayData(Gateway gateway, int port, int timeout)
        {
            return Manage(gateway, port, timeout, "backupData");
        }

        public Task<byte[]> ReqBackupGatewayTrModule(Gateway gateway, int port, int timeout)
        {
            return Manage(gateway, port, timeout, "backupTrModule");
        }

        public async Task<bool> ReqRestoreGatewayTrModule(Gateway gateway, int port, int timeout)
        {
            return await Manage(gateway, port, timeout, "restoreTrModule", gateway.TrModuleBackup) != null;
        }

        public async Task<bool> ReqRestoreGatewayData(Gateway gateway, int port, int timeout)
        {
            return await Manage(gateway, port, timeout, "restoreData", gateway.DataBackup) != null;
        }

        public async Task<bool> ReqSetPasswordTrModule(Gateway gateway, int port, int timeout)
        {
            return await Manage(gateway, port, timeout, "setPasswordTrModule") != null;
        }

        public async Task<bool> ReqRestartGateway(Gateway gateway, int port, int timeout)
        {
            return await Manage(gateway, port, timeout, "restart") != null;
        }
    }
}
