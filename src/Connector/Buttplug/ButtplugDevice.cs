/*
 * Adapts one Buttplug client device to the shared Device type, turning linear and vibrate commands
 * into the client's matching calls when the device accepts them.
 */
using Buttplug;
using System;
using System.Threading.Tasks;

namespace FunscriptIntegrationService.Connector.Buttplug
{
    class ButtplugDevice : Shared.Device
    {
        private ButtplugClientDevice _clientDevice;

        public ButtplugDevice(ButtplugClientDevice clientDevice)
        {
            _clientDevice = clientDevice;
        }

        public override string GetName()
        {
            return _clientDevice.Name;
        }

        public bool IsTCodeMultiAxisDevice
        {
            get
            {
                // True only when the name contains tcode in any letter case and the device accepts
                // raw write messages.
                return _clientDevice != null 
                    && _clientDevice.Name.ToLowerInvariant().Contains("tcode")
                    && _clientDevice.AllowedMessages.ContainsKey(global::Buttplug.ServerMessage.Types.MessageAttributeType.RawWriteCmd);
            }
        }

        protected override async Task SendCommandAbstract(Shared.Command command) 
        {
            // Device and message errors are swallowed, so a rejected command is silently dropped,
            // as is any command type other than these two.
            try
            {
                if (command.Type == Shared.CommandType.Linear && _clientDevice.AllowedMessages.ContainsKey(global::Buttplug.ServerMessage.Types.MessageAttributeType.LinearCmd))
                {
                    // Value is scaled from 0–100 to 0.0–1.0 and clamped, so 75 becomes 0.75 and
                    // 150 becomes 1.0; DeltaMillis is the move duration.
                    await _clientDevice.SendLinearCmd((uint)command.DeltaMillis, Math.Min(1.00, Math.Max(0.00, ((double)command.Value) / 100)));
                }
                else if (command.Type == Shared.CommandType.Vibrate && _clientDevice.AllowedMessages.ContainsKey(global::Buttplug.ServerMessage.Types.MessageAttributeType.VibrateCmd))
                {
                    // Vibrate strength is scaled the same way but is not clamped.
                    await _clientDevice.SendVibrateCmd( ((double)command.Value) / 100 );
                }
            } 
            catch(ButtplugDeviceException) 
            {} 
            catch(ButtplugMessageException) 
            {}
        }
    }
}
