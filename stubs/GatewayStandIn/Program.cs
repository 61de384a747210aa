// Stand-in for an IQRF gateway (a device, not rebuilt): serves ws://<ip>:1338 from a GatewayNetwork.
// Usage: GatewayStandIn <ip> [switch:1,2] [dali:10] [lux:20,21] [channel:52]
// Standard input: "lux <node> <value>" sets a luxmeter reading, "state" prints the network.
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GatewayStandIn
{
    public static class Program
    {
        /// <summary>
        /// Starts the WebSocket server for the network on ip:1338.
        /// </summary>
        public static WebApplication Start(string ip, GatewayNetwork network)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://{ip}:1338");
            var app = builder.Build();
            app.UseWebSockets();
            app.Run(async context =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    return;
                }
                using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
                var buffer = new byte[64 * 1024];
                while (socket.State == WebSocketState.Open)
                {
                    var message = new StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                        message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    string answer = network.Handle(message.ToString());
                    if (answer != null)
                        await socket.SendAsync(Encoding.UTF8.GetBytes(answer), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            });
            app.StartAsync().Wait();
            return app;
        }

        public static void Main(string[] args)
        {
            string ip = args.Length > 0 ? args[0] : "127.0.0.2";
            GatewayNetwork network = GatewayNetwork.Parse(args.Skip(1));
            network.Log = text => Console.WriteLine($"{ip}: {text}");
            var app = Start(ip, network);
            Console.WriteLine($"Gateway stand-in on ws://{ip}:1338, channel {network.Channel}, nodes: {string.Join(" ", network.Nodes.Select(n => $"{n.Key}={n.Value}"))}");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                lock (network)
                {
                    if (words.Length == 3 && words[0] == "lux")
                        network.Lux[int.Parse(words[1])] = int.Parse(words[2]);
                    else if (words.Length == 1 && words[0] == "state")
                        Console.WriteLine($"on: {string.Join(",", network.SwitchesOn)}; DALI: {string.Join(",", network.DaliLevels.Select(d => $"{d.Key}={d.Value}"))}; lux: {string.Join(",", network.Lux.Select(l => $"{l.Key}={l.Value}"))}; channel {network.Channel}");
                }
            }
            app.WaitForShutdownAsync().Wait();
        }
    }
}
