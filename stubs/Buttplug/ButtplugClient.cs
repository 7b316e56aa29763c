/*
 * Stand-in for the Buttplug client library, which NuGet does not serve here: a small replacement
 * with only the members this program calls. It speaks the Buttplug JSON protocol (message version 2)
 * to a device server over a websocket: each frame is a JSON array of one-key objects, and every
 * request carries an Id that its Ok, Error or other answer repeats; the server's own messages
 * (DeviceAdded, DeviceRemoved, ScanningFinished, Error) come with Id 0.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Buttplug
{
    public class ButtplugClient
    {
        private readonly string _name;
        private ClientWebSocket _socket;
        private int _lastId;
        private readonly SemaphoreSlim _sending = new SemaphoreSlim(1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _answers = new ConcurrentDictionary<int, TaskCompletionSource<JsonObject>>();
        private readonly ConcurrentDictionary<uint, ButtplugClientDevice> _devices = new ConcurrentDictionary<uint, ButtplugClientDevice>();

        public event EventHandler<DeviceAddedEventArgs> DeviceAdded;
        public event EventHandler<DeviceRemovedEventArgs> DeviceRemoved;
        public event EventHandler<ButtplugExceptionEventArgs> ErrorReceived;
        public event EventHandler ServerDisconnect;
        public event EventHandler ScanningFinished;

        public ButtplugClient(string name)
        {
            _name = name;
        }

        public bool Connected => _socket?.State == WebSocketState.Open;

        public ButtplugClientDevice[] Devices => _devices.Values.OrderBy(device => device.Index).ToArray();

        public async Task ConnectAsync(ButtplugWebsocketConnectorOptions options)
        {
            var socket = new ClientWebSocket();
            try
            {
                await socket.ConnectAsync(options.Address, CancellationToken.None);
            }
            catch (Exception ex) when (ex is WebSocketException || ex is System.Net.Http.HttpRequestException)
            {
                throw new ButtplugConnectorException("Cannot connect to " + options.Address + ": " + ex.Message, ex);
            }
            _socket = socket;
            _devices.Clear();
            _ = Receive(socket);

            await Send("RequestServerInfo", new JsonObject { ["ClientName"] = _name, ["MessageVersion"] = 2 });
            var list = await Send("RequestDeviceList", new JsonObject());
            foreach (var device in list["DeviceList"]["Devices"].AsArray())
            {
                AddDevice(device.AsObject());
            }
        }

        public async Task StartScanningAsync()
        {
            await Send("StartScanning", new JsonObject());
        }

        public async Task StopAllDevicesAsync()
        {
            if (Connected) await Send("StopAllDevices", new JsonObject());
        }

        public async Task DisconnectAsync()
        {
            if (!Connected) return;
            var socket = _socket;
            _socket = null;
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }

        internal async Task<JsonObject> Send(string type, JsonObject fields)
        {
            var socket = _socket;
            if (socket?.State != WebSocketState.Open) throw new ButtplugConnectorException("Not connected to a server");

            var id = Interlocked.Increment(ref _lastId);
            fields["Id"] = id;
            var answer = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _answers[id] = answer;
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

            var message = await answer.Task;
            if (message.ContainsKey("Error"))
            {
                throw new ButtplugMessageException(message["Error"]["ErrorMessage"]?.ToString());
            }
            return message;
        }

        private async Task Receive(ClientWebSocket socket)
        {
            var buffer = new byte[65536];
            try
            {
                while (true)
                {
                    var text = new StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                        text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    } while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close) break;

                    foreach (var message in JsonNode.Parse(text.ToString()).AsArray())
                    {
                        Handle(message.AsObject());
                    }
                }
            }
            catch (WebSocketException)
            {
            }

            foreach (var id in _answers.Keys)
            {
                if (_answers.TryRemove(id, out var answer))
                {
                    answer.TrySetException(new ButtplugConnectorException("Server connection closed"));
                }
            }
            if (_socket == socket)
            {
                _socket = null;
                ServerDisconnect?.Invoke(this, EventArgs.Empty);
            }
        }

        private void Handle(JsonObject message)
        {
            var (type, fields) = message.First();
            var id = (int)fields["Id"];
            if (id != 0 && _answers.TryRemove(id, out var answer))
            {
                answer.SetResult(message);
            }
            else if (type == "DeviceAdded")
            {
                DeviceAdded?.Invoke(this, new DeviceAddedEventArgs(AddDevice(fields.AsObject())));
            }
            else if (type == "DeviceRemoved" && _devices.TryRemove((uint)fields["DeviceIndex"], out var device))
            {
                DeviceRemoved?.Invoke(this, new DeviceRemovedEventArgs(device));
            }
            else if (type == "ScanningFinished")
            {
                ScanningFinished?.Invoke(this, EventArgs.Empty);
            }
            else if (type == "Error")
            {
                ErrorReceived?.Invoke(this, new ButtplugExceptionEventArgs(new ButtplugMessageException(fields["ErrorMessage"]?.ToString())));
            }
        }

        private ButtplugClientDevice AddDevice(JsonObject fields)
        {
            var messages = new Dictionary<ServerMessage.Types.MessageAttributeType, JsonNode>();
            foreach (var (name, attributes) in fields["DeviceMessages"].AsObject())
            {
                // Message types outside this stub's three-member enum are dropped, so
                // AllowedMessages holds at most LinearCmd, VibrateCmd and RawWriteCmd. The
                // library's MessageAttributeType also has RotateCmd, StopDeviceCmd and other
                // members.
                if (Enum.TryParse(name, out ServerMessage.Types.MessageAttributeType messageType))
                {
                    messages[messageType] = attributes;
                }
            }
            var device = new ButtplugClientDevice(this, (uint)fields["DeviceIndex"], fields["DeviceName"].ToString(), messages);
            _devices[device.Index] = device;
            return device;
        }
    }

    public class ButtplugClientDevice
    {
        private readonly ButtplugClient _client;

        internal ButtplugClientDevice(ButtplugClient client, uint index, string name, Dictionary<ServerMessage.Types.MessageAttributeType, JsonNode> allowedMessages)
        {
            _client = client;
            Index = index;
            Name = name;
            AllowedMessages = allowedMessages;
        }

        public uint Index { get; }
        public string Name { get; }
        public Dictionary<ServerMessage.Types.MessageAttributeType, JsonNode> AllowedMessages { get; }

        /// <summary>
        /// Only feature 0 is moved here, while the library's SendLinearCmd(duration, position)
        /// sends the same vector to every linear feature of the device.
        /// </summary>
        public Task SendLinearCmd(uint duration, double position)
        {
            var vector = new JsonObject { ["Index"] = 0, ["Duration"] = duration, ["Position"] = position };
            return Send("LinearCmd", new JsonObject { ["DeviceIndex"] = Index, ["Vectors"] = new JsonArray(vector) });
        }

        /// <summary>
        /// Likewise only vibrator 0 gets the speed, while the library's SendVibrateCmd(speed) sets
        /// every vibrator of the device.
        /// </summary>
        public Task SendVibrateCmd(double speed)
        {
            var speeds = new JsonObject { ["Index"] = 0, ["Speed"] = speed };
            return Send("VibrateCmd", new JsonObject { ["DeviceIndex"] = Index, ["Speeds"] = new JsonArray(speeds) });
        }

        private async Task Send(string type, JsonObject fields)
        {
            try
            {
                await _client.Send(type, fields);
            }
            catch (ButtplugMessageException ex)
            {
                throw new ButtplugDeviceException(ex.Message, ex);
            }
        }
    }

    public class ServerMessage
    {
        public static class Types
        {
            public enum MessageAttributeType
            {
                LinearCmd,
                VibrateCmd,
                RawWriteCmd,
            }
        }
    }

    public class ButtplugWebsocketConnectorOptions
    {
        public ButtplugWebsocketConnectorOptions(Uri address)
        {
            Address = address;
        }

        public Uri Address { get; }
    }

    public class DeviceAddedEventArgs : EventArgs
    {
        public DeviceAddedEventArgs(ButtplugClientDevice device) => Device = device;
        public ButtplugClientDevice Device { get; }
    }

    public class DeviceRemovedEventArgs : EventArgs
    {
        public DeviceRemovedEventArgs(ButtplugClientDevice device) => Device = device;
        public ButtplugClientDevice Device { get; }
    }

    public class ButtplugExceptionEventArgs : EventArgs
    {
        public ButtplugExceptionEventArgs(Exception exception) => Exception = exception;
        public Exception Exception { get; }
    }

    public class ButtplugConnectorException : Exception
    {
        public ButtplugConnectorException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class ButtplugDeviceException : Exception
    {
        public ButtplugDeviceException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class ButtplugMessageException : Exception
    {
        public ButtplugMessageException(string message) : base(message) { }
    }
}
