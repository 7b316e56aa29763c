/*
 * One timed target value for one axis, plus static builders. Millis is the time from script start
 * when the value is due, and DeltaMillis is the time allowed to reach it. Sent and Stopped record
 * when the command was handled. The builders differ in whether timing comes from a speed, a
 * duration or absolute times.
 */
using System;

namespace FunscriptIntegrationService.Connector.Shared
{
    public class Command
    {
        public static Command GetCommandSpeed(CommandType type, int speed, int value, int initialValue)
        {
            // Duration is distance over speed in units per second: 10 to 50 at speed 80 gives 40 ×
            // 12.5 = 500 ms. Speed must be positive, and both values must fit a byte, or Convert
            // throws.
            int deltaMillis = Convert.ToInt32(Math.Abs(initialValue - value) * (1000.0 / speed));
            return new Command
            {
                Millis = deltaMillis,
                DeltaMillis = deltaMillis,
                PreviousValue = Convert.ToByte(initialValue),
                Value = Convert.ToByte(value),
                Speed = speed,
                Type = type,
            };
        }

        public static Command GetCommandSpeed(CommandType type, int speed, int prevMillis, int value, int initialValue)
        {
            int deltaMillis = Convert.ToInt32(Math.Abs(initialValue - value) * (1000.0 / speed));
            return new Command
            {
                Type = type,
                Millis = prevMillis + deltaMillis,
                DeltaMillis = deltaMillis,
                PreviousValue = Convert.ToByte(initialValue),
                Value = Convert.ToByte(value),
                Speed = speed,
            };
        }

        public static Command GetCommandMillis(CommandType type, int millis, int value)
        {
            return new Command
            {
                Type = type,
                Millis = millis,
                DeltaMillis = millis,
                Value = Convert.ToByte(value),
            };
        }

        public static Command GetCommandMillis(CommandType type, int deltaMillis, int prevMillis, int value)
        {
            return new Command
            {
                Type = type,
                Millis = prevMillis + deltaMillis,
                DeltaMillis = deltaMillis,
                Value = Convert.ToByte(value),
            };
        }

        public static Command GetCommand(CommandType type, uint millis, byte value)
        {
            return new Command
            {
                Type = type,
                Millis = Convert.ToInt32(millis),
                DeltaMillis = Convert.ToInt32(millis),
                Value = value,
            };
        }

        /// <summary>
        /// Expects millis not below prevMillis; a smaller millis wraps the uint difference and
        /// Convert.ToInt32 throws OverflowException.
        /// </summary>
        public static Command GetCommand(CommandType type, uint millis, uint prevMillis, byte value)
        {
            return new Command
            {
                Type = type,
                Millis = Convert.ToInt32(millis),
                DeltaMillis = Convert.ToInt32(millis - prevMillis),
                Value = value,
            };
        }

        /// <summary>
        /// Copies every stored property; Direction follows from the copied values.
        /// </summary>
        public Command Clone()
        {
            return new Command
            {
                Type = Type,
                Millis = Millis,
                DeltaMillis = DeltaMillis,
                Value = Value,
                Speed = Speed,
                PreviousValue = PreviousValue,
                Sent = Sent,
                Stopped = Stopped,
            };
        }

        /// <summary>
        /// Units per second between two commands in either order, using integer division: 10 and 90
        /// at 0 and 400 ms give 80 × 1000 / 400 = 200. Equal Millis give 0.
        /// </summary>
        public static int CalculateSpeed(Command cmd1, Command cmd2)
        {
            var range = Math.Abs(cmd1.Value - cmd2.Value);
            var time = Math.Abs(cmd1.Millis - cmd2.Millis);
            if (time == 0) return 0;
            return range * 1000 / time;
        }

        public CommandType Type { get; set; }
        public int DeltaMillis { get; set; }
        public int Millis { get; set; }
        public int Speed { get; set; }
        /// <summary>
        /// True only when moving up; equal values give false.
        /// </summary>
        public bool Direction { get => Value > PreviousValue; }
        public byte Value { get; set; }
        public byte PreviousValue { get; set; }

        public DateTime? Sent { get; set; }
        public DateTime? Stopped { get; set; }
    }
}
