/*
 * A lower and an upper bound that scale 0 to 100 command values into a narrower span.
 */
using System;

namespace FunscriptIntegrationService.Connector.Shared
{
    public class CommandRangeLimit
    {
        private int _lowerLimit = 0;
        private int _upperLimit = 100;

        public int LowerLimit
        {
            get { return _lowerLimit; }
            set
            {
                // Each setter clamps against the other bound, so order matters: from the defaults,
                // setting LowerLimit to 150 first stores 100.
                _lowerLimit = Math.Max(Math.Min(_upperLimit, value), 0);
            }
        }
        public int UpperLimit
        {
            get { return _upperLimit; }
            set
            {
                _upperLimit = Math.Min(Math.Max(_lowerLimit, value), 200);
            }
        }

        public int RangeDelta { get => _upperLimit - _lowerLimit; }

        public Command ProcessCommand(Command command)
        {
            var newCommand = command.Clone();
            // Maps linearly and caps at 100: with 20 to 80, 100 becomes 20 + 0.6 × 100 = 80.
            newCommand.Value = Convert.ToByte(Math.Min(100.0, _lowerLimit + RangeDelta / 100.0 * newCommand.Value));
            return newCommand;
        }
    }
}
