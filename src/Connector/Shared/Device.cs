/*
 * Base for a connected device. SendCommand stamps the command, rescales its value with the axis's
 * range limit, and remembers the unscaled command per axis. It then hands the rescaled copy to the
 * subclass's SendCommandAbstract. ReturnToHome and Stop reuse that path to park every axis.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FunscriptIntegrationService.Connector.Shared
{
    public abstract class Device
    {
        protected Dictionary<CommandType, Command> _lastCommandSent = new Dictionary<CommandType, Command>();
        protected Dictionary<CommandType, CommandRangeLimit> _rangeLimits = new Dictionary<CommandType, CommandRangeLimit>();
        protected Dictionary<CommandType, CancellationTokenSource> _axisCts = new Dictionary<CommandType, CancellationTokenSource>();

        public abstract string GetName();
        protected abstract Task SendCommandAbstract(Command command);

        public void SetRangeLimit(CommandType type, CommandRangeLimit limits)
        {
            _rangeLimits[type] = limits;
        }

        public async Task ReturnToHome()
        {
            // Linear and Vibrate go to 0 and the other axes go to 50, each over 500 ms.
            SendCommand(Command.GetCommandMillis(CommandType.Linear, 500, 0));
            SendCommand(Command.GetCommandMillis(CommandType.Vibrate, 500, 0));
            SendCommand(Command.GetCommandMillis(CommandType.Pitch, 500, 50));
            SendCommand(Command.GetCommandMillis(CommandType.Roll, 500, 50));
            SendCommand(Command.GetCommandMillis(CommandType.Suction, 500, 50));
            SendCommand(Command.GetCommandMillis(CommandType.Surge, 500, 50));
            SendCommand(Command.GetCommandMillis(CommandType.Sway, 500, 50));
            SendCommand(Command.GetCommandMillis(CommandType.Twist, 500, 50));
        }

        public virtual byte GetCurrentAxisValue(CommandType type)
        {
            _lastCommandSent.TryGetValue(type, out Command command);
            // Reports the last value before range scaling, or 0 if nothing was sent on that axis.
            return command != null ? command.Value : Convert.ToByte(0);
        }

        public virtual void Stop()
        {
            ReturnToHome();
        }

        public async Task SendCommand(Command command)
        {
            command.Sent = DateTime.Now;
            var newCommand = GetUpdatedCommandRange(command);
            // The original command is stored rather than the rescaled one, so GetCurrentAxisValue
            // works in script units.
            _lastCommandSent[newCommand.Type] = command;
            await SendCommandAbstract(newCommand);
        }

        private Command GetUpdatedCommandRange(Command command)
        {
            // Axes without a limit pass through as the same object, not a copy.
            if (!_rangeLimits.ContainsKey(command.Type))
            {
                return command;
            }

            var limit = _rangeLimits[command.Type];
            var newCommand = command.Clone();
            // Same mapping as CommandRangeLimit.ProcessCommand: with lower 0 and upper 200, 40
            // becomes 80, and anything past 100 is capped at 100.
            newCommand.Value = Convert.ToByte(Math.Min(100.0, limit.LowerLimit + limit.RangeDelta / 100.0 * newCommand.Value));
            return newCommand;
        }
    }
}
