/*
 * Drives a serial stroker by writing text lines: each command becomes a channel code, a four-digit
 * position and an interval, and the device name comes from a request/response exchange.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace FunscriptIntegrationService.Connector.OSR
{
    public class OSRDevice : Shared.Device
    {
        SerialPort _devicePort;
        /// <summary>
        /// Indexed by the numeric value of the command type, so this order must match the enum
        /// order.
        /// </summary>
        readonly string[] ChannelCodes = { "L0", "R1", "R2", "R0", "L2", "L1", "V0", "A0", "A1" };

        private string ChannelCode(Shared.CommandType type)
        {
            return ChannelCodes[(int)type];
        }

        public OSRDevice(SerialPort devicePort)
        {
            _devicePort = devicePort;
        }

        public override string GetName()
        {
            // Sends device name request and waits for a response
            _devicePort.Write("d1\n");
            // Polls every 100 ms and blocks the caller until any reply byte arrives, for 3 s at
            // most; everything buffered is then returned as the name.
            int waited = 0;
            while (_devicePort.BytesToRead == 0)
            {
                if ((waited += 100) > 3000) throw new TimeoutException("No answer from " + _devicePort.PortName);
                Thread.Sleep(100);
            }

            return _devicePort.ReadExisting().Replace("\r\n", "");
        }

        protected override async Task SendCommandAbstract(Shared.Command command)
        {
            // Value 50 scales to 4999 after truncation; with DeltaMillis 250 on the first channel
            // the line is L04999I250.
            int position = (int)(command.Value * 99.99f);
            string cmd = String.Format("{0}{1}I{2}\n", ChannelCode(command.Type), position.ToString().PadLeft(4, '0'), command.DeltaMillis);
            _devicePort.Write(cmd);
        } 
    }
}
