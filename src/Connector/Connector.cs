/*
 * Base class for device connectors. Initialize stores the configured per-axis limits and then runs
 * the subclass setup. Connect runs the subclass connection, which sets _device, and then pushes
 * the stored limits onto that device. DeviceLimitsUpdate later narrows an axis's range on the live
 * device, and StatusChange relays text messages from subclasses. Initialize must come before
 * Connect, or no limits are applied.
 */
using FunscriptIntegrationService.Connector.Shared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FunscriptIntegrationService.Connector
{
    public abstract class Connector
    {
        protected Device _device;

        public Device Device
        {
            get { return _device; }
        }

        public bool IsReady
        {
            get => _device != null;
        }

        public async Task Initialize(Configuration configuration)
        {
            // Only these six axes get a stored maximum; Vibrate, Suction and Valve take limits as
            // given in DeviceLimitsUpdate.
            var limits = configuration.RangeLimits;
            _deviceLimits[CommandType.Linear] = limits.Linear;
            _deviceLimits[CommandType.Roll] = limits.Roll;
            _deviceLimits[CommandType.Pitch] = limits.Pitch;
            _deviceLimits[CommandType.Twist] = limits.Twist;
            _deviceLimits[CommandType.Sway] = limits.Sway;
            _deviceLimits[CommandType.Surge] = limits.Surge;

            await InitializeInternal(configuration);
        }

        protected abstract Task InitializeInternal(Configuration configuration);
        public event EventHandler<string> StatusChange;

        public async Task Connect()
        {
            await ConnectInternal();
            ApplyDeviceLimits();
        }

        /// <summary>
        /// Pushes the stored limits onto the current device; a connector whose device arrives after
        /// ConnectInternal calls it then.
        /// </summary>
        protected void ApplyDeviceLimits()
        {
            if (_device != null)
            {
                foreach (var type in _deviceLimits.Keys)
                    _device.SetRangeLimit(type, _deviceLimits[type]);
            }
        }

        public abstract Task ConnectInternal();

        protected void OnStatusChange(string message)
        {
            // The sender is always null; only the message is passed.
            StatusChange?.Invoke(null, message);
        }

        /// <summary>
        /// Returns the commands unchanged unless a subclass overrides it.
        /// </summary>
        public virtual Dictionary<CommandType, List<Command>> ProcessCmds(Dictionary<CommandType, List<Command>> commands)
        {
            return commands;
        }

        public void DeviceLimitsUpdate(CommandRangeLimit limits)
        {
            foreach (CommandType type in Enum.GetValues(typeof(CommandType)))
                DeviceLimitsUpdate(type, limits);
        }

        public void DeviceLimitsUpdate(CommandType type, CommandRangeLimit limits)
        {
            // Without a device this does nothing, and the limits aren't kept for a later Connect.
            if (_device == null) return;
            if (_deviceLimits.ContainsKey(type))
            {
                var maxLimits = _deviceLimits[type];
                // The stored maximum is read as percentages of the requested range: a request of
                // 20 to 80 with a maximum of 10 to 90 gives 20 + 0.10 × 60 = 26 and 20 + 0.90 × 60
                // = 74, truncated to int.
                var lowerLimit = limits.LowerLimit + maxLimits.LowerLimit / 100.0 * (limits.RangeDelta);
                var upperLimit = limits.LowerLimit + maxLimits.UpperLimit / 100.0 * (limits.RangeDelta);
                var currentLimit = new CommandRangeLimit
                {
                    LowerLimit = (int)lowerLimit,
                    UpperLimit = (int)upperLimit,
                };
                _device.SetRangeLimit(type, currentLimit);
            }
            else
            {
                _device.SetRangeLimit(type, limits);

            }
        }

        protected Dictionary<CommandType, CommandRangeLimit> _deviceLimits = new Dictionary<CommandType, CommandRangeLimit>();
    }
}
