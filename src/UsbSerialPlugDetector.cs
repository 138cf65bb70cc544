/*
 * Watches WMI for USB device changes and turns them into serial port events. One lazily created
 * instance starts a pool thread that records the current port list and starts a watcher polling
 * every three seconds; each reported USB change triggers a fresh port listing, which is compared
 * with the stored one, and ports present in both are probed by opening them. Subscribers receive
 * ComPortsChanged first, then one NewComPort or ComPortRemoved per port carrying its number.
 * Dispose stops the watcher, and the finalizer calls it too.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Threading;

namespace Aldario.Common.SerialPorts
{
    public class UsbSerialPlugDetector: IDisposable
    {
        private static UsbSerialPlugDetector _singleton;
        private static readonly ComPortInfo _comPortInfo = new ComPortInfo();

        public static UsbSerialPlugDetector SINGLETON
        {
            get
            {
                if (_singleton == null)
                {
                    // Created on first access; the constructor returns before watching begins,
                    // since setup runs on the thread pool.
                    _singleton = new UsbSerialPlugDetector();
                }

                return _singleton;
            }
        }

        #region Event handling

        /// <summary>
        /// Carries the number of a port that appeared, e.g. 5 for "COM5".
        /// </summary>
        public event EventHandler<ObjectEventArgs<int>> NewComPort;
        public event EventHandler<ObjectEventArgs<int>> ComPortRemoved;
        /// <summary>
        /// Raised once per USB change that added or removed any port, before the per-port events;
        /// the friendly-name cache subscribes to it.
        /// </summary>
        public event EventHandler ComPortsChanged;


        protected virtual void OnNewComPort(string newComPortName)
        {
            if (NewComPort != null)
            {
                // Strips "com" regardless of case, so "COM12" gives 12.
                var comport = Int32.Parse(newComPortName.ToLower().Replace("com", string.Empty));
                NewComPort(this, new ObjectEventArgs<int>(comport));
            }
        }


        protected virtual void OnComPortRemoved(string comPortName)
        {
            if (ComPortRemoved != null)
            {
                var comport = Int32.Parse(comPortName.ToLower().Replace("com", string.Empty));
                ComPortRemoved(this, new ObjectEventArgs<int>(comport));
            }
        }

        protected virtual void OnComPortsChanged()
        {
            if (ComPortsChanged != null)
            {
                ComPortsChanged(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Constructor
        private UsbSerialPlugDetector()
        {
            // Returns at once; a WMI setup failure inside init is swallowed, leaving no watcher
            // and so no events.
            ThreadPool.QueueUserWorkItem(init);
        }

        #endregion

        #region Private methods

        private ManagementEventWatcher _eventWatcher;

        /// <summary>
        /// Port list as of the last processed change, compared against each new listing.
        /// </summary>
        List<string> _comports = new List<string>();

        private void init(object nothing)
        {
            try
            {
                WqlEventQuery queryUsb;

                var scope = new ManagementScope(@"root\CIMV2");
                scope.Options.EnablePrivileges = true; //sets required privilege

                // Snapshot taken before the watcher starts, so ports present at startup are not
                // reported as new.
                _comports = _comPortInfo.GetAvailableComPorts();

                queryUsb = new WqlEventQuery();
                queryUsb.EventClassName = "__InstanceOperationEvent";
                // WMI polls for matching events at this interval, so a change can be reported up
                // to three seconds late.
                queryUsb.WithinInterval = new TimeSpan(0, 0, 3);
                // Any creation, deletion or modification of a USB controller-device association
                // fires UsbEventArrived, whether or not a serial port is involved.
                queryUsb.Condition = @"TargetInstance ISA 'Win32_USBControllerDevice'";
                _eventWatcher = new ManagementEventWatcher(scope, queryUsb);
                _eventWatcher.EventArrived += UsbEventArrived;
                _eventWatcher.Start();
            }
            catch (Exception) { }
        }


        private void UsbEventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                var tmpComPorts = _comPortInfo.GetAvailableComPorts();
                // Example: stored COM1, COM3 and current COM1, COM4 give added COM4, removed COM3,
                // unchanged COM1.
                var addedComPorts = tmpComPorts.FindAll(p => !_comports.Contains(p));
                var removedComPorts = _comports.FindAll(p => !tmpComPorts.Contains(p));
                var unchangedComPorts = _comports.FindAll(p => tmpComPorts.Contains(p));
                for (var i = unchangedComPorts.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        // A port still listed may belong to a device that is gone, so opening it
                        // tests whether it still answers; access denied or any other error keeps
                        // it as unchanged.
                        using (var sp = new SerialPort(unchangedComPorts[i]))
                        {
                            sp.Open();
                            sp.Close();
                        }
                    }
                    catch (System.IO.IOException)
                    {
                        // An IOException on open counts as removal: the port is reported removed
                        // and left out of the new snapshot, so if it answers later it is reported
                        // as new.
                        removedComPorts.Add(unchangedComPorts[i]);
                        tmpComPorts.Remove(unchangedComPorts[i]);
                        unchangedComPorts.RemoveAt(i);
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (Exception) { }
                }

                if (addedComPorts.Count + removedComPorts.Count > 0)
                {
                    // Raised before the per-port events so the friendly-name cache is already
                    // empty when NewComPort handlers look names up.
                    OnComPortsChanged();
                }

                foreach (var comPortName in addedComPorts)
                    OnNewComPort(comPortName);

                foreach (var comPortName in removedComPorts)
                    OnComPortRemoved(comPortName);

                // Stored only after the events are raised; if anything above throws, the old
                // snapshot stays and the next USB event compares against it.
                _comports = tmpComPorts;
            }
            catch (Exception) { }
        }

        #endregion

        #region Cleanup

        public void Dispose()
        {
            try
            {
                NewComPort = null;
                ComPortRemoved = null;
                if (_eventWatcher != null)
                {
                    _eventWatcher.Stop();
                    _eventWatcher.Dispose();
                }
            }
            catch (Exception) { }
            finally
            {
                // Cleared in finally so repeat calls, including from the finalizer, skip stopping
                // the watcher.
                _eventWatcher = null;
            }
        }

        ~UsbSerialPlugDetector()
        {
            Dispose();
        }

        #endregion
    }
}
