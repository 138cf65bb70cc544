// Stand-in for Windows' COM port devices: the ports are those of the device table (PnpDevices).
using System.Linq;
using Stubs;

namespace System.IO.Ports
{
    public class SerialPort : IDisposable
    {
        private readonly string _portName;

        public SerialPort(string portName)
        {
            _portName = portName;
        }

        public static string[] GetPortNames()
        {
            return PnpDevices.Read().Select(device => device.Key).ToArray();
        }

        /// <summary>
        /// Succeeds for a port that the device table holds at this moment.
        /// </summary>
        public void Open()
        {
            if (!GetPortNames().Contains(_portName))
            {
                throw new IOException($"The port '{_portName}' does not exist.");
            }
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }
}
