/*
 * Splits "host:port" text, requires an integer port and a host that parses as an IP address, and
 * returns both through out parameters.
 */
using System;
using System.Net;

namespace Devices {
    public class Addins {
        public static bool TestForIp(string addr, out string _ip, out int _port)
        {
            _ip = "";
            _port = 0;
            // Every colon splits, so IPv6 literals give more than two parts and fail.
            string[] c = addr.Trim().Split(':');
            if (c.Length != 2)
            {
                return false;
            }
            if (!int.TryParse(c[1], out _port))
            {
                return false;
            }
            IPAddress? parsedAddress;
            if (!IPAddress.TryParse(c[0], out parsedAddress) || parsedAddress == null)
            {
                return false;
            }
            _ip = c[0];
            return true;
        }
    }
}
