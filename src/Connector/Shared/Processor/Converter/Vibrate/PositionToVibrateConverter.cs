/*
 * Maps each linear position to a vibrate strength at the same time, inverted so that a low
 * position vibrates hardest, and adds the result under the Vibrate key.
 */
using System.Collections.Generic;

namespace FunscriptIntegrationService.Connector.Shared.Processor.Converter.Vibrate
{
    public class PositionToVibrateConverter : Processor
    {
        public new Dictionary<CommandType, List<Command>> ProcessCmds(Dictionary<CommandType, List<Command>> commands)
        {
            List<Command> linearCommands = commands[CommandType.Linear];
            List<Command> vibrateCommands = new List<Command>();
            foreach (Command linearCommand in linearCommands)
            {
                // inverting the position value to vibration
                int invertedPosition = 100 - linearCommand.Value;
                // Position 30 becomes 70; a position above 100 goes negative, and Convert.ToByte
                // then throws OverflowException.
                Command vibrateCommand = Command.GetCommand(CommandType.Vibrate, (uint)linearCommand.Millis, System.Convert.ToByte(invertedPosition));
                vibrateCommands.Add(vibrateCommand);
            }

            commands[CommandType.Vibrate] = vibrateCommands;
            return commands;
        }
    }
}
