// Stand-in for Windows' plugged-in USB serial devices: the device table, a text file named by the
// environment variable PNP_DEVICES, one "PORT DESCRIPTION" line a device, read afresh at each call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Stubs
{
    internal static class PnpDevices
    {
        /// <summary>
        /// Port name and description of each device, in file order; no file means no devices.
        /// </summary>
        public static List<KeyValuePair<string, string>> Read()
        {
            var path = Environment.GetEnvironmentVariable("PNP_DEVICES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new List<KeyValuePair<string, string>>();
            }

            return File.ReadAllLines(path)
                .Where(line => line.Trim() != string.Empty)
                .Select(line => line.Trim().Split(new[] { ' ' }, 2))
                .Select(parts => new KeyValuePair<string, string>(parts[0], parts.Length > 1 ? parts[1].Trim() : string.Empty))
                .ToList();
        }
    }
}
