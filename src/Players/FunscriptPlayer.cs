/*
 * Plays a per-axis command set on the connector's device. A Linear track without a Vibrate one gets
 * a Vibrate track from the configured converter, the connector reshapes the set, and a Script times
 * it: each axis runs on its own, sending every due command and waiting its DeltaMillis for the next.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FunscriptIntegrationService.Connector;
using FunscriptIntegrationService.Connector.Exceptions;
using FunscriptIntegrationService.Connector.Shared;
using FunscriptIntegrationService.Connector.Shared.Processor.Converter.Vibrate;

namespace FunscriptIntegrationService.Players
{
    public class FunscriptPlayer
    {
        private readonly Connector.Connector _connector;
        private readonly VibrateConversionMethod _vibrateConversionMethod;
        private Script _script;
        private CancellationTokenSource _playback = new CancellationTokenSource();

        public FunscriptPlayer(Connector.Connector connector, Configuration configuration)
        {
            _connector = connector;
            _vibrateConversionMethod = configuration.VibrateConversionMethod;
        }

        public void SendCommand(Dictionary<CommandType, List<Command>> commands, double speed, bool loop)
        {
            var device = _connector.Device;
            if (device == null) throw new ConnectorException("No device connected");

            _playback.Cancel();
            _playback = new CancellationTokenSource();

            if (commands.ContainsKey(CommandType.Linear) && !commands.ContainsKey(CommandType.Vibrate))
            {
                commands = VibrateCommandConverterFactory.GetInstance().GetConverter(_vibrateConversionMethod).ProcessCmds(commands);
            }
            commands = _connector.ProcessCmds(commands);

            _script = new Script(commands, speed);
            _script.SetLooping(loop);
            foreach (var type in commands.Keys)
            {
                _ = PlayAxis(_script, device, type, _playback.Token);
            }
        }

        private static async Task PlayAxis(Script script, Device device, CommandType type, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                script.GetNextCommand(type, out Command command);
                if (command == null) return;

                await device.SendCommand(command);
                await Task.Delay(command.DeltaMillis, token);
            }
        }

        public void UpdateScriptSpeed(double speed)
        {
            _script?.CmdSpeedUpdate(speed);
        }

        public void Stop()
        {
            _playback.Cancel();
            _connector.Device?.Stop();
        }
    }
}
