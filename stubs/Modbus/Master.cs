// Replacement for the Modbus TCP client library that ScadaManager uses (outside code, not served): a small
// working client for functions 3, 6 and 16, compiled into the program under ScadaManager's namespace.
using System;
using System.Linq;
using System.Net.Sockets;

namespace Rentador.SCADA
{
    public class Master
    {
        public delegate void ResponseData(ushort id, byte unit, byte function, byte[] data);
        public delegate void ExceptionData(ushort id, byte unit, byte function, byte exception);

        public event ResponseData OnResponseData;
        public event ExceptionData OnException;

        public bool connected;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly object sync = new object();

        /// <summary>Connects at once; throws when nothing listens there.</summary>
        public Master(string ip, ushort port)
        {
            client = new TcpClient();
            client.Connect(ip, port);
            stream = client.GetStream();
            stream.ReadTimeout = 3000;
            connected = true;
        }

        private static byte[] BigEndian(int value) => new[] { (byte)(value >> 8), (byte)value };

        /// <summary>
        /// Sends one request (MBAP header with transaction id = id) and returns the answer's PDU after
        /// the function code; null after a Modbus exception or a lost connection.
        /// </summary>
        private byte[] Send(ushort id, byte unit, byte function, byte[] data)
        {
            lock (sync)
            {
                try
                {
                    byte[] frame = BigEndian(id).Concat(new byte[] { 0, 0 }).Concat(BigEndian(data.Length + 2))
                        .Concat(new[] { unit, function }).Concat(data).ToArray();
                    stream.Write(frame);
                    byte[] header = ReadExactly(7);
                    byte[] body = ReadExactly((header[4] << 8 | header[5]) - 1);
                    if ((body[0] & 0x80) != 0)
                    {
                        OnException?.Invoke(id, unit, function, body[1]);
                        return null;
                    }
                    return body.Skip(1).ToArray();
                }
                catch (Exception)
                {
                    connected = false;
                    client.Close();
                    return null;
                }
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer);
            return buffer;
        }

        /// <summary>Reads numInputs registers into values, two bytes each, high byte first.</summary>
        public void ReadHoldingRegister(ushort id, byte unit, ushort startAddress, ushort numInputs, ref byte[] values)
        {
            byte[] answer = Send(id, unit, 3, BigEndian(startAddress).Concat(BigEndian(numInputs)).ToArray());
            if (answer != null)
                values = answer.Skip(1).Take(answer[0]).ToArray();
        }

        public void WriteSingleRegister(ushort id, byte unit, ushort startAddress, byte[] values)
        {
            byte[] answer = Send(id, unit, 6, BigEndian(startAddress).Concat(values).ToArray());
            if (answer != null)
                OnResponseData?.Invoke(id, unit, 6, answer);
        }

        public void WriteMultipleRegister(ushort id, byte unit, ushort startAddress, byte[] values)
        {
            byte[] answer = Send(id, unit, 16, BigEndian(startAddress).Concat(BigEndian(values.Length / 2))
                .Concat(new[] { (byte)values.Length }).Concat(values).ToArray());
            if (answer != null)
                OnResponseData?.Invoke(id, unit, 16, answer);
        }
    }
}
