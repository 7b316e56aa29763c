/*
 * Stand-in for a Buttplug device server: a websocket server on 127.0.0.1 speaking the Buttplug JSON
 * protocol (message version 2) with one simulated device that accepts LinearCmd and VibrateCmd. It
 * lists no device until a scan finds it (never when its name is "none"), keeps it known afterwards,
 * sends DeviceRemoved for it when "remove" is typed, and prints every device command it gets.
 * Start: dotnet run --project stubs/ButtplugServer -- PORT [DEVICE-NAME]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ButtplugServerStandIn
{
    public class ButtplugServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _deviceName;
        private readonly TextWriter _log;
        private readonly List<WebSocket> _clients = new List<WebSocket>();
        private readonly SemaphoreSlim _sending = new SemaphoreSlim(1);
        private bool _deviceKnown;

        public ButtplugServer(int port, string deviceName, TextWriter log)
        {
            _deviceName = deviceName;
            _log = log;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Accept();
        }

        public static void Main(string[] args)
        {
            var server = new ButtplugServer(int.Parse(args[0]), args.Length > 1 ? args[1] : "Simulated Stroker", Console.Out);
            Console.WriteLine($"Listening on ws://127.0.0.1:{args[0]}");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "remove") server.Remove().Wait();
            }
            // Without input the server runs until it is ended.
            Thread.Sleep(Timeout.Infinite);
        }

        public void Stop()
        {
            _listener.Close();
            lock (_clients) _clients.ForEach(client => client.Abort());
        }

        public async Task Remove()
        {
            _deviceKnown = false;
            WebSocket[] clients;
            lock (_clients) clients = _clients.ToArray();
            foreach (var client in clients)
            {
                await Send(client, "DeviceRemoved", new JsonObject { ["Id"] = 0, ["DeviceIndex"] = 0 });
            }
        }

        private async Task Accept()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                lock (_clients) _clients.Add(socket);
                _ = Serve(socket);
            }
        }

        private JsonObject Device()
        {
            var messages = new JsonObject { ["LinearCmd"] = new JsonObject { ["FeatureCount"] = 1 }, ["VibrateCmd"] = new JsonObject { ["FeatureCount"] = 1 } };
            return new JsonObject { ["DeviceName"] = _deviceName, ["DeviceIndex"] = 0, ["DeviceMessages"] = messages };
        }

        private async Task Serve(WebSocket socket)
        {
            var buffer = new byte[65536];
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    foreach (var message in JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)).AsArray())
                    {
                        foreach (var (type, fields) in message.AsObject())
                        {
                            await Answer(socket, type, fields.AsObject());
                        }
                    }
                }
            }
            catch (WebSocketException)
            {
            }
            lock (_clients) _clients.Remove(socket);
        }

        private async Task Answer(WebSocket socket, string type, JsonObject fields)
        {
            var id = (int)fields["Id"];
            var ok = new JsonObject { ["Id"] = id };
            switch (type)
            {
                case "RequestServerInfo":
                    await Send(socket, "ServerInfo", new JsonObject { ["Id"] = id, ["ServerName"] = "Buttplug server stand-in", ["MessageVersion"] = 2, ["MaxPingTime"] = 0 });
                    break;
                case "RequestDeviceList":
                    await Send(socket, "DeviceList", new JsonObject { ["Id"] = id, ["Devices"] = _deviceKnown ? new JsonArray(Device()) : new JsonArray() });
                    break;
                case "StartScanning":
                    await Send(socket, "Ok", ok);
                    if (_deviceName != "none")
                    {
                        _deviceKnown = true;
                        var added = Device();
                        added["Id"] = 0;
                        await Send(socket, "DeviceAdded", added);
                    }
                    await Send(socket, "ScanningFinished", new JsonObject { ["Id"] = 0 });
                    break;
                case "StopAllDevices":
                    _log.WriteLine(type);
                    await Send(socket, "Ok", ok);
                    break;
                case "LinearCmd":
                case "VibrateCmd":
                    _log.WriteLine(type + " " + fields.ToJsonString());
                    if (_deviceKnown && (int)fields["DeviceIndex"] == 0)
                        await Send(socket, "Ok", ok);
                    else
                        await Send(socket, "Error", new JsonObject { ["Id"] = id, ["ErrorMessage"] = "No device " + fields["DeviceIndex"], ["ErrorCode"] = 4 });
                    break;
                // Every other message, including Ping and StopScanning, gets an Error here, unlike
                // a real Buttplug server, which answers those with Ok.
                default:
                    await Send(socket, "Error", new JsonObject { ["Id"] = id, ["ErrorMessage"] = "Unknown message " + type, ["ErrorCode"] = 3 });
                    break;
            }
        }

        private async Task Send(WebSocket socket, string type, JsonObject fields)
        {
            var frame = Encoding.UTF8.GetBytes(new JsonArray(new JsonObject { [type] = fields }).ToJsonString());
            await _sending.WaitAsync();
            try
            {
                await socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sending.Release();
            }
        }
    }
}
