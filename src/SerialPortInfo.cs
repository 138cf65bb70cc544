/*
 * Wraps one serial port name and resolves a readable device name for it from the Windows WMI Plug
 * and Play device list. GetAllSerialPortInfos wraps each name that ComPortInfo reports, while
 * FriendlyName and FullName go through a nested static helper that keeps one process-wide cache
 * from port name to cleaned description. The cache is filled lazily under a lock by a single WMI
 * query covering every current port, and is emptied whenever the USB plug detector signals a
 * change, so the next lookup queries again. First use of the helper also creates the detector
 * singleton.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Management;
using System.Text.RegularExpressions;

namespace Aldario.Common.SerialPorts
{
    public class SerialPortInfo
    {
        private string _comPortName = string.Empty;
        /// <summary>
        /// Shared by all instances and by the helper to list port names; ComPortInfo holds no
        /// state, so sharing one instance is enough.
        /// </summary>
        private static readonly ComPortInfo _comPortInfo = new ComPortInfo();

        public SerialPortInfo(string comPortName)
        {
            _comPortName = comPortName;
        }

        public static IEnumerable<SerialPortInfo> GetAllSerialPortInfos()
        {
            // The port list is read when this is called, but wrapper objects are created only as
            // the sequence is enumerated, anew on each enumeration.
            return _comPortInfo.GetAvailableComPorts().Select(pn => new SerialPortInfo(pn));
        }

        public string FriendlyName
        {
            get
            {
                // Queries WMI only when this name is not yet cached; otherwise it is a dictionary
                // lookup under the helper's lock.
                return SerialPortInfoHelper.GetFriendlyName(_comPortName);
            }
        }

        public string ShortName
        {
            get
            {
                return _comPortName;
            }
        }

        public int GetComPortNumber()
        {
            // Strips only the upper-case prefix, so "COM7" gives 7; any text left that is not a
            // number makes Convert throw FormatException.
            return Convert.ToInt32(_comPortName.Replace("COM", string.Empty));
        }

        public string FullName
        {
            get
            {
                var friendlyName = FriendlyName;
                // An empty friendly name means WMI found no match or failed, so the bare name such
                // as "COM3" is shown instead of "COM3: ".
                if (friendlyName == string.Empty)
                {
                    return ShortName;
                }

                // Example: "COM3" with description "USB Serial Port" gives "COM3: USB Serial
                // Port".
                return $"{_comPortName}: {friendlyName}";
            }
        }

        public override string ToString()
        {
            return FullName;
        }

        #region helper class

        private class SerialPortInfoHelper
        {
            #region Fields

            /// <summary>
            /// Port name to cleaned description; null until the first lookup, replaced by each
            /// rebuild and emptied by the detector.
            /// </summary>
            private static Dictionary<string, string> _friendlyNameCache;
            private static readonly object _friendlyNameCacheLock = new object();

            #endregion

            static SerialPortInfoHelper()
            {
                // Reading SINGLETON here creates the detector, which starts watching USB changes
                // on a pool thread, the first time any friendly name is asked for.
                UsbSerialPlugDetector.SINGLETON.ComPortsChanged += UsbSerialPlugDetector_ComPortsChanged;
            }

            private static void UsbSerialPlugDetector_ComPortsChanged(object sender, EventArgs e)
            {
                lock (_friendlyNameCacheLock)
                {
                    // Emptying rather than rebuilding defers the WMI query to the next
                    // GetFriendlyName call.
                    _friendlyNameCache.Clear();
                }
            }

            private static void rebuildCache()
            {
                try
                {
                    // Replaced up front, so entries cached before the rebuild are dropped even
                    // when the query then fails.
                    _friendlyNameCache = new Dictionary<string, string>();
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2",
                        "SELECT * FROM Win32_PnPEntity"))
                    using (ManagementObjectCollection managementObjects = searcher.Get())
                    {
                        // Materialized once so every port is matched against the same snapshot of
                        // Plug and Play devices.
                        var managementbaseObjectsList = managementObjects.Cast<ManagementBaseObject>().ToList();
                        try
                        {
                            foreach (var comPortName in _comPortInfo.GetAvailableComPorts())
                            {
                                // One entry per listed port, even when no device matches, in which
                                // case the value is empty.
                                _friendlyNameCache.Add(comPortName,
                                    determineSerialPortNameFromWMI(comPortName, managementbaseObjectsList));
                            }
                        }
                        finally
                        {
                            // Releases the WMI object behind each device.
                            managementbaseObjectsList.ForEach(managementBaseObject => managementBaseObject.Dispose());
                        }
                    }
                }
                catch (Exception)
                {
                    // Any WMI failure leaves an empty cache; GetFriendlyName then records an empty
                    // name for the port, so FullName falls back to the short name.
                    _friendlyNameCache = new Dictionary<string, string>();
                }
            }

            private static string determineSerialPortNameFromWMI(string serialPortName,
                                                                 List<ManagementBaseObject> managementBaseObjects)
            {
                // Matches the port name followed by a non-digit or at the end of the caption, so
                // "COM1" matches "USB Serial (COM1)" but not "USB Serial (COM10)".
                Regex regexComPortName = new Regex(serialPortName + "[^0-9]|" + serialPortName + "$");

                var result = string.Empty;
                // Takes the first device whose caption contains the port; a null Caption value is
                // treated as empty.
                var managementBaseObject = managementBaseObjects.FirstOrDefault(p =>
                    regexComPortName.IsMatch((p["Caption"] ?? string.Empty).ToString()));

                if (managementBaseObject != null)
                {
                    result = managementBaseObject["Description"].ToString();
                }
                // Removes the port name from the description, so "Prolific USB (COM4)" for COM4
                // becomes "Prolific USB".
                result = result.Replace($"({serialPortName})", "").Replace(serialPortName, "").Trim();
                return result;
            }

            public static String GetFriendlyName(string serialPortName)
            {
                // The detector clears the cache from its own thread, so every use of it is locked.
                lock (_friendlyNameCacheLock)
                {
                    // A port missing from the cache forces a full rebuild, which refreshes every
                    // port's entry at once.
                    if ((_friendlyNameCache == null) || (!_friendlyNameCache.ContainsKey(serialPortName)))
                    {
                        rebuildCache();
                    }

                    if (!_friendlyNameCache.ContainsKey(serialPortName))
                    {
                        // Ports the rebuild could not resolve get an empty entry, so later lookups
                        // skip WMI until the detector clears the cache.
                        _friendlyNameCache.Add(serialPortName, string.Empty);
                    }

                    if (!_friendlyNameCache.ContainsKey(serialPortName))
                    {
                        return string.Empty;
                    }

                    return _friendlyNameCache[serialPortName];
                }
            }

        }

        #endregion
    }
}
