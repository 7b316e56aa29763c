/*
 * Builds a vibrate track from the linear track by multiplying how far each step moves by how fast
 * it moves, capped at 100, and stores it under the Vibrate key of the same dictionary it returns.
 */
using System;
using System.Collections.Generic;

namespace FunscriptIntegrationService.Connector.Shared.Processor.Converter.Vibrate
{
    public class PositionAndSpeedToVibrateConverter : Processor
    {
        public new Dictionary<CommandType, List<Command>> ProcessCmds(Dictionary<CommandType, List<Command>> commands)
        {
            List<Command> linearCommands = commands[CommandType.Linear];
            List<Command> vibrateCommands = new List<Command>();

            Command lastCmd = linearCommands[0];
            foreach (Command command in linearCommands)
            {
                // Integer halving: a move from 20 to 80 gives 30, and a speed of 250 gives 2
                // below, so 60 is sent; the first command is compared with itself, so its position
                // delta of 0 always yields 0.
                int positionToVibrateRatio = Math.Abs(command.Value - lastCmd.Value) / 2;
                int speedToVibrateRatio = Command.CalculateSpeed(command, lastCmd) / 100;
                Command vibrateCommand = Command.GetCommand(CommandType.Vibrate, (uint)command.Millis, Convert.ToByte(Math.Min(100, positionToVibrateRatio * speedToVibrateRatio)));
                vibrateCommands.Add(vibrateCommand);
                lastCmd = command;
            }
            commands[CommandType.Vibrate] = vibrateCommands;
            return commands;
        }
    }
}
