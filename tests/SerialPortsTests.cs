using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Aldario.Common.SerialPorts.Tests
{
    /// <summary>
    /// One class, so the tests run one after another: the detector and the description cache
    /// are static, and all of them read the one device table named in PNP_DEVICES.
    /// </summary>
    public class SerialPortsTests
    {
        private static readonly string _table = Path.Combine(Path.GetTempPath(), $"pnp-devices-{Guid.NewGuid()}.txt");

        static SerialPortsTests()
        {
            Environment.SetEnvironmentVariable("PNP_DEVICES", _table);
        }

        /// <summary>
        /// Replaces the table in one step, so the detector never reads it half written.
        /// </summary>
        private static void writeTable(params string[] lines)
        {
            File.WriteAllLines(_table + ".new", lines);
            File.Move(_table + ".new", _table, true);
        }

        [Fact]
        public void ComPortsAreListedOnceInNumericOrder()
        {
            writeTable("COM10 USB Serial Port", "COM2 Other Port", "COM1 Communications Port", "COM2 Other Port", "LPT1 Printer Port");
            var comPortInfo = new ComPortInfo();

            Assert.Equal(new[] { "COM1", "COM2", "COM10" }, comPortInfo.GetAvailableComPorts());
            Assert.Equal(-1, comPortInfo.ComPortNameComparison("LPT1", "COM1"));
        }

        [Fact]
        public void EachPortGetsItsOwnDescription()
        {
            writeTable("COM10 USB Serial Port", "COM1 Communications Port", "COM2");

            var serialPortInfos = SerialPortInfo.GetAllSerialPortInfos().ToList();

            Assert.Equal(new[] { "COM1: Communications Port", "COM2", "COM10: USB Serial Port" }, serialPortInfos.Select(s => s.FullName));
            Assert.Equal(10, serialPortInfos[2].GetComPortNumber());

            // Threads reading at once, each asking first for a port that is not plugged in, which
            // rebuilds the cache under the others.
            var readers = Enumerable.Range(0, 4).Select(reader => Task.Factory.StartNew(() =>
            {
                for (var i = 0; i < 500; i++)
                {
                    Assert.Equal(string.Empty, new SerialPortInfo($"COM{100 + reader * 500 + i}").FriendlyName);
                    Assert.Equal("Communications Port", new SerialPortInfo("COM1").FriendlyName);
                }
            }, TaskCreationOptions.LongRunning));
            Task.WaitAll(readers.ToArray());
        }

        [Fact]
        public void PluggingAndUnpluggingRaisesEventsAndRenewsDescriptions()
        {
            writeTable();
            var detector = UsbSerialPlugDetector.SINGLETON;
            // Lets the detector start, or take in any change an earlier test made, so that only
            // this test's changes raise events below.
            Thread.Sleep(4000);
            var changed = new ManualResetEventSlim();
            var added = new ManualResetEventSlim();
            var removed = new ManualResetEventSlim();
            detector.ComPortsChanged += (sender, e) => changed.Set();
            detector.NewComPort += (sender, e) => { if (e.Obj == 7) added.Set(); };
            detector.ComPortRemoved += (sender, e) => { if (e.Obj == 7) removed.Set(); };

            writeTable("COM7 Old Adapter");
            Assert.True(added.Wait(15000));
            Assert.True(changed.IsSet);
            Assert.Equal("COM7: Old Adapter", new SerialPortInfo("COM7").FullName);

            writeTable();
            Assert.True(removed.Wait(15000));

            added.Reset();
            writeTable("COM7 New Adapter");
            Assert.True(added.Wait(15000));
            Assert.Equal("COM7: New Adapter", new SerialPortInfo("COM7").FullName);
        }
    }
}
