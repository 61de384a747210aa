// Stand-in for the SCADA system (a server, not rebuilt): a Modbus TCP server on a loopback address that holds
// holding registers and answers functions 3, 6 and 16 from them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ScadaStandIn
{
    public class ModbusServer
    {
        private readonly TcpListener listener;
        private readonly List<TcpClient> clients = new List<TcpClient>();

        public ushort[] Registers { get; } = new ushort[65536];
        public Action<string> Log { get; set; } = _ => { };

        public ModbusServer(string ip, int port)
        {
            listener = new TcpListener(IPAddress.Parse(ip), port);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch (Exception) { return; }
                    lock (clients) clients.Add(client);
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        /// <summary>
        /// Stops listening and drops the connected clients, as a stopped SCADA does.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            lock (clients) clients.ForEach(c => c.Close());
        }

        private static byte[] BigEndian(int value) => new[] { (byte)(value >> 8), (byte)value };

        private async Task Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte[] header = new byte[7];
                        await stream.ReadExactlyAsync(header);
                        byte[] pdu = new byte[(header[4] << 8 | header[5]) - 1];
                        await stream.ReadExactlyAsync(pdu);
                        byte[] answer;
                        lock (Registers)
                            answer = Answer(pdu);
                        byte[] frame = header.Take(4).Concat(BigEndian(answer.Length + 1)).Append(header[6]).Concat(answer).ToArray();
                        await stream.WriteAsync(frame);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is EndOfStreamException || ex is SocketException || ex is ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// The answer PDU: the function and its data, or the function | 0x80 and exception 1 or 2.
        /// </summary>
        private byte[] Answer(byte[] pdu)
        {
            byte function = pdu[0];
            int address = pdu[1] << 8 | pdu[2];
            int count = pdu[3] << 8 | pdu[4];
            switch (function)
            {
                // Function 3 checks only that the range fits the 65536 registers, so a count of 0
                // or above 125 is served; a Modbus server per the standard answers such a count
                // with exception 3.
                case 3 when address + count <= Registers.Length:
                    return new[] { function, (byte)(count * 2) }
                        .Concat(Registers.Skip(address).Take(count).SelectMany(r => BigEndian(r))).ToArray();
                case 6:
                    Write(address, count);
                    return pdu;
                // The register values are taken by count, and the byte count at pdu[5] is not
                // compared with twice the count, which the Modbus standard requires it to equal.
                case 16 when address + count <= Registers.Length:
                    for (int i = 0; i < count; i++)
                        Write(address + i, pdu[6 + 2 * i] << 8 | pdu[7 + 2 * i]);
                    return pdu.Take(5).ToArray();
                case 3:
                case 16:
                    return new byte[] { (byte)(function | 0x80), 2 };
                default:
                    return new byte[] { (byte)(function | 0x80), 1 };
            }
        }

        private void Write(int address, int value)
        {
            Registers[address] = (ushort)value;
            Log($"write {address} = {value}");
        }
    }
}
