using System;
using Aldario.Common.SerialPorts;

namespace Aldario.Common.SerialPorts.Example
{
    /// <summary>
    /// Lists the serial ports with their descriptions, then reports USB serial ports plugged in
    /// or removed until Enter is pressed.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            foreach (var serialPortInfo in SerialPortInfo.GetAllSerialPortInfos())
            {
                Console.WriteLine(serialPortInfo.FullName);
            }

            var detector = UsbSerialPlugDetector.SINGLETON;
            detector.NewComPort += (sender, e) => Console.WriteLine($"COM{e.Obj} added");
            detector.ComPortRemoved += (sender, e) => Console.WriteLine($"COM{e.Obj} removed");

            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            detector.Dispose();
        }
    }
}
