/*
 * Connects to a websocket device server through the Buttplug client and keeps one current device.
 * Client events drive the state: an added device replaces the current one, a removal or error
 * starts a rescan, a server disconnect clears the device and reconnects, and a finished scan
 * reports when nothing was found. ProcessCmds can fill slow linear moves with intermediate steps.
 */
using Buttplug;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FunscriptIntegrationService.Connector.Shared;

namespace FunscriptIntegrationService.Connector.Buttplug
{
    class ButtplugConnector : Connector
    {
        protected ButtplugClient _client;
        protected ButtplugConfiguration _configuration = new ButtplugConfiguration();

        protected override async Task InitializeInternal(Configuration configuration)
        {
            // The handlers are attached here, so InitializeInternal must run before
            // ConnectInternal uses _client.
            _client = new ButtplugClient("Funscript Player");
            _client.DeviceAdded += Client_DeviceAdded;
            _client.DeviceRemoved += Client_DeviceRemoved;
            _client.ErrorReceived += Client_ErrorReceived;
            _client.ServerDisconnect += Client_ServerDisconnect;
            _client.ScanningFinished += Client_ScanningFinished;

            if (configuration != null)
            {
                _configuration = configuration.ButtplugConfiguration;
            }
        }

        private void Client_DeviceAdded(object sender, DeviceAddedEventArgs e)
        {
            AddDevice(e.Device);
        }

        /// <summary>
        /// Each added device replaces the current one, so with several devices the last one added
        /// is used; it is stopped on arrival.
        /// </summary>
        private void AddDevice(ButtplugClientDevice clientDevice)
        {
            _device = new ButtplugDevice(clientDevice);
            ApplyDeviceLimits();
            _device.Stop();
            OnStatusChange("Device Found [" + clientDevice.Name + "]");
        }

        private void Client_DeviceRemoved(object sender, DeviceRemovedEventArgs e)
        {
            RemoveDevice(e.Device);
            // The rescan runs even when the removed device was not the current one.
            ScanForDevices();
        }

        private void RemoveDevice(ButtplugClientDevice clientDevice)
        {
            // Devices are matched by name; with no current device or a different name, the state
            // is left alone.
            if(_device?.GetName() != clientDevice.Name)
                return;
            
            _device = null;
            OnStatusChange("Remove Device " + clientDevice.Name);
        }

        private async Task ScanForDevices()
        {
            OnStatusChange("Scanning For Devices");
            await _client.StartScanningAsync();
        }

        private void Client_ErrorReceived(object sender, ButtplugExceptionEventArgs e)
        {
            OnStatusChange("Error: " + e.Exception.Message);
            ScanForDevices();
        }

        private void Client_ServerDisconnect(object sender, EventArgs e)
        {
            _device = null;
            Connect();
        }

        private void Client_ScanningFinished(object sender, EventArgs e)
        {
            if (_device == null)
            {
                OnStatusChange("No device found");
            }
        }

        public override async Task ConnectInternal()
        {
            OnStatusChange("Connecting...");

            try
            {
                await _client.ConnectAsync(new ButtplugWebsocketConnectorOptions(new Uri(_configuration.ButtplugUrl)));
            }
            catch (ButtplugConnectorException ex)
            {
                // Only connector failures are caught here, and no retry follows; other exceptions,
                // such as a malformed URL passed to new Uri, reach the caller.
                OnStatusChange("Error: " + ex.Message);
                await _client.StopAllDevicesAsync();
                await _client.DisconnectAsync();
                return;
            }

            if(_client.Connected)
            {
                OnStatusChange("Connected");
            }

            // Devices the server already knows are adopted in turn, and a scan starts only when
            // there are none.
            foreach (ButtplugClientDevice device in _client.Devices)
            {
                AddDevice(device);
            }

            if (_device == null)
            {
                ScanForDevices();
            }
        }

        /// <summary>
        /// Only the Linear list is replaced, inside the dictionary that was passed in.
        /// </summary>
        public override Dictionary<CommandType, List<Command>> ProcessCmds(Dictionary<CommandType, List<Command>> commands)
        {
            if(commands.ContainsKey(CommandType.Linear))
            {
                commands[CommandType.Linear] = InterpolateWhereRequired(commands[CommandType.Linear]);
            }
            return commands;
        }

        /// <summary>
        /// Speed is measured in value units per second from the device's current axis value. From 0
        /// to 50 over DeltaMillis 1000 is 50 per second; if the limit is above that and
        /// InterpolationTime is 100, the step is 50/10 = 5, and nine points at offsets 100..900
        /// with values 5..45 come before the original command.
        /// </summary>
        private List<Command> InterpolateWhereRequired(List<Command> cmds, CommandType type = CommandType.Linear)
        {
            if (!_configuration.InterpolateSlowMovement || cmds.Count == 0) return cmds;

            List<Command> processedCmds = new List<Command>();
            byte lastValue = _device.GetCurrentAxisValue(type);
            int lastMillis = 0;

            foreach(Command cmd in cmds)
            {
                int posDelta = Math.Abs(cmd.Value - lastValue);
                int posSign = cmd.Value > lastValue ? 1 : -1;

                // DeltaMillis 0 gives an infinite or NaN speed, and both compare false, so nothing
                // is inserted.
                if (posDelta / (((double)cmd.DeltaMillis) / 1000) < _configuration.InterpolateSpeedLimit)
                {
                    int interpolationMillis = _configuration.InterpolationTime;
                    int numInterpolants = cmd.DeltaMillis / interpolationMillis;
                    double valuePerStep = ((double)posDelta) / numInterpolants;

                    // Stops one interval short so that the original command supplies the last
                    // point; a move shorter than two intervals gets no extra points.
                    for (int i = 1; (interpolationMillis * i) <= (cmd.DeltaMillis - interpolationMillis); i++)
                    {
                        int newMillis = interpolationMillis * i;
                        int newVal = lastValue + (int)(valuePerStep * i * posSign);
                        Command newCmd = Command.GetCommandMillis(type, newMillis, lastMillis, newVal);
                        processedCmds.Add(newCmd);
                    }
                }

                processedCmds.Add(cmd);
                lastMillis = cmd.Millis;
                lastValue = cmd.Value;
            }

            return processedCmds;
        }
    }
}
