/*
 * Singleton that turns a ConnectionMethod into a freshly created connector, Buttplug or OSR, on
 * every call.
 */
using FunscriptIntegrationService.Connector.Buttplug;
using FunscriptIntegrationService.Connector.Exceptions;
using FunscriptIntegrationService.Connector.Serial;

namespace FunscriptIntegrationService.Connector
{
    class ConnectorFactory
    {
        private static ConnectorFactory _instance;

        private ConnectorFactory() { }

        /// <summary>
        /// Creates the instance on the first call and returns that same object afterwards.
        /// </summary>
        public static ConnectorFactory GetInstance()
        {
            if (_instance == null)
            {
                _instance = new ConnectorFactory();
            }

            return _instance;
        }

        public Connector GetConnector(ConnectionMethod connectionMethod)
        {
            switch (connectionMethod)
            {
                case ConnectionMethod.Buttplug:
                    return new ButtplugConnector();

                case ConnectionMethod.OSR:
                    return new OSRConnector();

                default:
                    // Any other value, including an integer cast to ConnectionMethod that names no
                    // member, throws ConnectorException.
                    throw new ConnectorException("Unknown connection method");
            }
        }
    }
}
