/*
 * The settings read from config.json: which connector to use, how a vibrate track is derived, the
 * per-axis range limits applied at connect, and each connector's own options.
 */
using FunscriptIntegrationService.Connector.Shared;

namespace FunscriptIntegrationService.Connector
{
    /// <summary>
    /// Chooses the connector: Program hands it to ConnectorFactory.GetConnector, and config.json
    /// names it as a word such as "OSR", because Program reads enums with JsonStringEnumConverter.
    /// </summary>
    public enum ConnectionMethod
    {
        Buttplug,
        OSR,
    }

    /// <summary>
    /// Used only when a played set has a Linear track and no Vibrate track; FunscriptPlayer then
    /// builds the Vibrate track with the converter this names.
    /// </summary>
    public enum VibrateConversionMethod
    {
        Speed,
        Position,
        PositionAndSpeed,
    }

    public class Configuration
    {
        public ConnectionMethod ConnectionMethod { get; set; }
        public VibrateConversionMethod VibrateConversionMethod { get; set; }
        /// <summary>
        /// The initializers keep every section in place when config.json leaves it out, since
        /// System.Text.Json sets only the properties it finds.
        /// </summary>
        public RangeLimits RangeLimits { get; set; } = new RangeLimits();
        public ButtplugConfiguration ButtplugConfiguration { get; set; } = new ButtplugConfiguration();
        public OSRConfiguration OSRConfiguration { get; set; } = new OSRConfiguration();
    }

    /// <summary>
    /// There is one limit for each motion axis, and none for Vibrate, Valve or Suction. With Linear
    /// set from 20 to 80, positions 100, 0 and 50 are sent as 0.8, 0.2 and 0.5.
    /// </summary>
    public class RangeLimits
    {
        public CommandRangeLimit Linear { get; set; } = new CommandRangeLimit();
        public CommandRangeLimit Roll { get; set; } = new CommandRangeLimit();
        public CommandRangeLimit Pitch { get; set; } = new CommandRangeLimit();
        public CommandRangeLimit Twist { get; set; } = new CommandRangeLimit();
        public CommandRangeLimit Sway { get; set; } = new CommandRangeLimit();
        public CommandRangeLimit Surge { get; set; } = new CommandRangeLimit();
    }

    public class ButtplugConfiguration
    {
        public string ButtplugUrl { get; set; } = "ws://127.0.0.1:12345";
        public bool InterpolateSlowMovement { get; set; }
        /// <summary>
        /// The tests show this with a limit of 100: a move of 50 over 1000 ms is split into steps
        /// of InterpolationTime, while a move of 50 over 300 ms is sent whole.
        /// </summary>
        public double InterpolateSpeedLimit { get; set; }
        public int InterpolationTime { get; set; } = 100;
    }

    public class OSRConfiguration
    {
        public string COMPort { get; set; }
        public bool EnableMultiAxis { get; set; }
    }
}
