/*
 * Opens a serial stroker on the configured port and reshapes the per-axis command lists before
 * they are sent. ProcessCmds gives every axis an entry, parks absent or disabled axes, and
 * resamples lists of three or more points along a smooth curve. The curve treats each list as a
 * loop whose period is the last command's time, fits modified Akima slopes from six surrounding
 * points, and evaluates a cubic Hermite segment every 3 ms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO.Ports;
using FunscriptIntegrationService.Connector.Shared;
using FunscriptIntegrationService.Connector.OSR;

namespace FunscriptIntegrationService.Connector.Serial
{
    public class OSRConnector : Connector
    {
        /// <summary>
        /// These defaults stay in use when InitializeInternal receives a null configuration.
        /// </summary>
        OSRConfiguration _configuration = new OSRConfiguration();
        protected override async Task InitializeInternal(Configuration configuration)
        {
            if (configuration != null)
            {
                _configuration = configuration.OSRConfiguration;
            }
        }

        public override async Task ConnectInternal()
        {
            OnStatusChange("Connecting...");

            SerialPort serial = null;
            try
            {
                // Try to open a OSR device connection
                serial = new SerialPort(_configuration.COMPort, 115200, Parity.None, 8, StopBits.One);
                serial.Open();
                _device = new OSRDevice(serial);
                // The device is stopped before its name is requested; GetName waits up to 3 s for
                // the device to answer.
                _device.Stop();

                OnStatusChange("Device Found [" + _device.GetName() + "]");
            }
            catch (Exception ex)
            {
                // Unable to open OSR/serial, update the status, wait before trying again
                _device = null;
                // A port that opened is closed again, so that the next attempt can open it.
                serial?.Close();
                OnStatusChange("Error: " + ex.Message);
                // Connect is then called again without being awaited, so each failure leads to
                // another attempt 3 s later.
                await Task.Delay(3000);
                Connect();
            }
        }
        public override Dictionary<CommandType, List<Command>> ProcessCmds(Dictionary<CommandType, List<Command>> commands)
        {
            Dictionary<CommandType, List<Command>> processedCommands = new Dictionary<CommandType, List<Command>>();
            // The result always holds an entry for every axis, including axes absent from the
            // input.
            foreach (CommandType type in Enum.GetValues(typeof(CommandType)))
            {
                if(!commands.ContainsKey(type))
                {
                    // Stops the Axis when there's no command of the corresponding Axis (the Linear and Vibrate ones go to 0)
                    processedCommands[type] = new List<Command>();
                    // A single command at 500 ms with value 50 for multi-axis types, or 0 for
                    // Linear and Vibrate.
                    processedCommands[type].Add(Command.GetCommandMillis(type, 500, type != CommandType.Linear && type != CommandType.Vibrate ? 50 : 0));
                }
                else if (!_configuration.EnableMultiAxis && type != CommandType.Linear)
                {
                    // Stops the respective Multi Axis while mantaining the position
                    processedCommands[type] = new List<Command>();
                    // With multi-axis disabled, every non-Linear axis, Vibrate included, is
                    // replaced the same way.
                    processedCommands[type].Add(Command.GetCommandMillis(type, 500, type != CommandType.Vibrate ? 50 : 0));
                }
                else if (commands[type].Count > 2)
                {
                    // Only lists of three or more points are resampled, which also leaves
                    // trailingCmds at least two entries long.
                    processedCommands[type] = InterpolateCommands(commands[type]);
                }
                else
                {
                    processedCommands[type] = commands[type];
                }
            }
            return processedCommands;
        }

        /// <summary>
        /// trailingCmds holds every command except the first, and lastCommand.Millis serves as the
        /// loop period, so neighbours before the start or past the end wrap around and are shifted
        /// one period earlier or later. The output starts with the original first command, followed
        /// by samples that stop before each segment's end time.
        /// </summary>
        private List<Command> InterpolateCommands(List<Command> commands)
        {
            List<Command> processedCommands = new List<Command>();
            List<Command> trailingCmds = commands.GetRange(1, commands.Count - 1);
            Command lastCommand = commands.Last();
            processedCommands.Add(commands.First());
            for (int i = 0; i < commands.Count - 1; i++)
            {
                // Clones are shifted in time, so the caller's commands keep their Millis.
                Command cmd0 = commands[i].Clone();
                // trailingCmds[k] is commands[k+1], so index i-2 gives the command before cmd0;
                // for i = 0 it wraps to commands[n-2] and is moved back a period at a time until
                // it is no later than cmd0.
                Command prevCmd = trailingCmds[LoopIndex(i - 2, trailingCmds.Count)].Clone();
                while(prevCmd.Millis > cmd0.Millis) prevCmd.Millis -= lastCommand.Millis;

                Command prev0Cmd = trailingCmds[LoopIndex(i - 3, trailingCmds.Count)].Clone();
                while (prev0Cmd.Millis > prevCmd.Millis) prev0Cmd.Millis -= lastCommand.Millis;

                // nextCmd is commands[i+1], the end of this segment; next1 and next2 follow it,
                // wrapping past the end and moving forward by periods to stay in time order.
                Command nextCmd = trailingCmds[i % trailingCmds.Count].Clone();
                while (nextCmd.Millis < cmd0.Millis) nextCmd.Millis += lastCommand.Millis;

                Command next1Cmd = trailingCmds[(i + 1) % trailingCmds.Count].Clone();
                while (next1Cmd.Millis < nextCmd.Millis) next1Cmd.Millis += lastCommand.Millis;

                Command next2Cmd = trailingCmds[(i + 2) % trailingCmds.Count].Clone();
                while (next2Cmd.Millis < next1Cmd.Millis) next2Cmd.Millis += lastCommand.Millis;

                MakimaSlopes(    
                    prev0Cmd.Millis, prev0Cmd.Value,
                    prevCmd.Millis, prevCmd.Value,
                    cmd0.Millis, cmd0.Value,
                    nextCmd.Millis, nextCmd.Value,
                    next1Cmd.Millis, next1Cmd.Value,
                    next2Cmd.Millis, next2Cmd.Value,
                    out double s1, out double s2
                );
                // A segment from 1000 to 1010 yields samples at 1000, 1003, 1006 and 1009.
                for(int j = commands[i].Millis; j < commands[i + 1].Millis; j += 3)
                {
                    double result = CubicHermite(
                        cmd0.Millis, cmd0.Value, 
                        nextCmd.Millis, nextCmd.Value, 
                        s1, s2, 
                        j);
                    // Overshoot is clamped to the 0 to 100 range of a command value.
                    processedCommands.Add(Command.GetCommandMillis(cmd0.Type, j, (int)Math.Min(Math.Max(result, 0), 100)));
                }
            }
            return processedCommands;
        }

        /// <summary>
        /// LoopIndex(-2, 5) adds 5 once to give 3, and LoopIndex(7, 5) gives 2.
        /// </summary>
        private int LoopIndex(int index, int count)
        {
            if(index < 0)
            {
                do
                {
                    index += count;
                } while (index < 0);

                return index;
            }
            else
            {
                return index % count;
            }
        }

        private double Distance(Command cmd1, Command cmd2)
        {
            return Math.Sqrt((cmd2.Millis - cmd1.Millis) * (cmd2.Millis - cmd1.Millis) + (cmd2.Value - cmd1.Value) * (cmd2.Value - cmd1.Value));
        }

        private Command TakeOrExtrapolateRight(List<Command> commands, int index, Command prev0, Command prev1)
        {
            if(index >= commands.Count)
            {
                return Command.GetCommandMillis(prev0.Type, (int)Math.Round(prev1.Millis + Distance(prev0, prev1) * 2), prev1.Value);
            }
            return commands[index];
        }

        private Command TakeOrExtrapolateLeft(List<Command> commands, int index, Command next0, Command next1)
        {
            if (index < 0)
            {
                return Command.GetCommandMillis(next0.Type, (int)Math.Round(next1.Millis - Distance(next1, next0) * 2), next1.Value);
            }
            return commands[index];
        }

        /// <summary>
        /// Computes the slopes at x2 and x3 from the secants m1..m5: each slope blends the two
        /// secants beside its point, and each secant is weighted by how sharply the secants on the
        /// far side change.
        /// </summary>
        private void MakimaSlopes(double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4, double x5, double y5, out double s1, out double s2)
        {
            double m5 = (y5 - y4) / (x5 - x4);
            double m4 = (y4 - y3) / (x4 - x3);
            double m3 = (y3 - y2) / (x3 - x2);
            double m2 = (y2 - y1) / (x2 - x1);
            double m1 = (y1 - y0) / (x1 - x0);
            double w11 = Math.Abs(m4 - m3) + Math.Abs(m4 + m3) / 2;
            double w21 = Math.Abs(m2 - m1) + Math.Abs(m2 + m1) / 2;
            s1 = (w11 * m2 + w21 * m3) / (w11 + w21);
            // A flat run makes every weight 0 and the result NaN, and repeated x values give
            // infinities; either case falls back to a slope of 0.
            if(!double.IsFinite(s1))
            {
                s1 = 0;
            }
            double w12 = Math.Abs(m5 - m4) + Math.Abs(m5 + m4) / 2;
            double w22 = Math.Abs(m3 - m2) + Math.Abs(m3 + m2) / 2;
            s2 = (w12 * m3 + w22 * m4) / (w12 + w22);
            if (!double.IsFinite(s2))
            {
                s2 = 0;
            }
        }

        /// <summary>
        /// tau runs from 0 to 1 across the segment, so x0 returns y0 and x1 returns y1; with both
        /// slopes 0, the midpoint between 20 and 80 is 50.
        /// </summary>
        public double CubicHermite(double x0, double y0, double x1, double y1, double s0, double s1, double x)
        {
            double h = x1 - x0;
            double t = x - x0;
            double tau = t / h;
            double oneMinusTau = 1 - tau;
            double fromStart = oneMinusTau * oneMinusTau * (y0 * (1 + 2 * tau) + s0 * t);
            double fromEnd = tau * tau * (y1 * (3 - 2 * tau) - h * s1 * oneMinusTau);
            return fromStart + fromEnd;
        }
    }
}
