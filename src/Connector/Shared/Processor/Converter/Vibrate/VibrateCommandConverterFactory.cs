/*
 * Picks the vibrate converter for a configured conversion method, handing out a fresh converter on
 * every call from one shared factory instance.
 */

namespace FunscriptIntegrationService.Connector.Shared.Processor.Converter.Vibrate
{
    public class VibrateCommandConverterFactory
    {
        private static VibrateCommandConverterFactory _instance;

        private VibrateCommandConverterFactory() { }

        public static VibrateCommandConverterFactory GetInstance()
        {
            // Created lazily on the first request; later calls return the same object.
            if (_instance == null)
            {
                _instance = new VibrateCommandConverterFactory();
            }
            return _instance;
        }

        public Processor GetConverter(VibrateConversionMethod vibrateConversionMethod)
        {
            // Each known method maps to its own converter; any other enum value throws
            // ProcessorException instead of returning null.
            switch (vibrateConversionMethod)
            {
                case VibrateConversionMethod.Speed:
                    return new SpeedToVibrateConverter();
                case VibrateConversionMethod.Position:
                    return new PositionToVibrateConverter();
                case VibrateConversionMethod.PositionAndSpeed:
                    return new PositionAndSpeedToVibrateConverter();
                default:
                    throw new ProcessorException("Unknown vibrate conversion method");
            }
        }
    }
}
