// Stand-in for the SCADA system (a server, not rebuilt).
// Usage: ScadaStandIn [ip] [port]   (default 127.0.0.1 5020)
// Standard input: "set <address> <value>" writes a register as SCADA would, "get <address> [count]" prints registers.
using System;
using System.Linq;

namespace ScadaStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string ip = args.Length > 0 ? args[0] : "127.0.0.1";
            int port = args.Length > 1 ? int.Parse(args[1]) : 5020;
            var server = new ModbusServer(ip, port) { Log = Console.WriteLine };
            server.Start();
            Console.WriteLine($"SCADA stand-in (Modbus TCP) on {ip}:{port}");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                lock (server.Registers)
                {
                    if (words.Length == 3 && words[0] == "set")
                        server.Registers[int.Parse(words[1])] = ushort.Parse(words[2]);
                    else if (words.Length >= 2 && words[0] == "get")
                    {
                        int address = int.Parse(words[1]);
                        int count = words.Length > 2 ? int.Parse(words[2]) : 1;
                        Console.WriteLine($"{address}: {string.Join(" ", server.Registers.Skip(address).Take(count))}");
                    }
                }
            }
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
