using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Aldario.Common.SerialPorts
{
    /// <summary>
    /// Lists serial port names and orders them by the number after the "COM" prefix.
    /// </summary>
    public class ComPortInfo
    {

        public List<String> GetAvailableComPorts()
        {
            var result = new List<string>(SerialPort.GetPortNames());
            // Walks backwards so RemoveAt does not shift entries still to be checked; names
            // without a numeric "COM" suffix, and all but the first copy of a repeated name, are dropped.
            for (int i = result.Count - 1; i >= 0; i--)
            {
                if ((result[i] == null) || (!result[i].ToLower().StartsWith("com")) || (!Int32.TryParse(result[i].Substring(3), out _)) ||
                    (result.FindAll((s => result[i].Equals(s))).Count > 1))
                {
                    result.RemoveAt(i);
                }
            }


            // Numeric order puts COM2 before COM10, where plain string order would not.
            result.Sort(ComPortNameComparison);

            return result;
        }

        public int ComPortNameComparison(string a, string b)
        {
            try
            {
                if ((!a.ToLower().StartsWith("com")) || (!b.ToLower().StartsWith("com")))
                {
                    throw new ArgumentException("Invalid portnames!");
                }
                // "COM12" gives 12 here; a suffix that is not a number makes Convert throw, and
                // the catch then returns -1.
                var aInt = Convert.ToInt32(a.Substring(3, a.Length - 3));
                var bInt = Convert.ToInt32(b.Substring(3, b.Length - 3));
                return (aInt - bInt);
            }
            catch
            {
                return -1;
            }
        }
    }
}
