/*
 * Builds a vibrate track from the speed between consecutive linear commands, halved and capped at
 * 100, keeping each command's time.
 */
using System;
using System.Collections.Generic;

namespace FunscriptIntegrationService.Connector.Shared.Processor.Converter.Vibrate
{
    public class SpeedToVibrateConverter : Processor
    {
        public new Dictionary<CommandType, List<Command>> ProcessCmds(Dictionary<CommandType, List<Command>> commands)
        {
            List<Command> linearCommands = commands[CommandType.Linear];
            List<Command> vibrateCommands = new List<Command>();
            // Seeding with the first command means the first entry compares that command with
            // itself.
            Command lastCmd = linearCommands[0];

            // calculating the speed between two command positions
            foreach (Command linearCommand in linearCommands)
            {
                int speed = Command.CalculateSpeed(linearCommand, lastCmd);
                // Integer halving: a speed of 150 gives 75, and any speed from 200 up is capped at
                // 100, which keeps the value below the 255 limit of Convert.ToByte.
                Command vibrateCommand = Command.GetCommand(CommandType.Vibrate, (uint)linearCommand.Millis, Convert.ToByte(Math.Min(100, speed / 2)));
                vibrateCommands.Add(vibrateCommand);
                lastCmd = linearCommand;
            }
            commands[CommandType.Vibrate] = vibrateCommands;
            return commands;
        }
    }
}
