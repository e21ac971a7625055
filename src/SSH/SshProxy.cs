/*
 * Splits a proxy string into username, password, host and port. The number of colon-separated
 * pieces decides which fields are filled, and the port falls back to 80 when none is given.
 */
using System;
using System.Linq;
using Renci.SshNet;
using ReSI.Models;

namespace ReSI.SSH
{
    class SshProxy
    {
        public string Username
        {
            get;
            set;
        }

        public string Password
        {
            get;
            set;
        }

        public string Host
        {
            get;
            set;
        }

        public int Port
        {
            get;
            set;
        }


        public static SshProxy ParseProxyString(string proxy)
        {
            var proxyobj = new SshProxy();

            // Only the text after the last '@' is logged, which keeps any user name and password
            // out of the debug output.
            Logging.Debug("Parsing HTTP Proxy: {0}", proxy.Contains("@") ? proxy.Substring(proxy.LastIndexOf('@') + 1) : proxy);
            var parts = proxy.Replace("http://", "").Replace("https://", "").Replace("/", "").Split(':');

            switch (parts.Length)
            {
                // The middle piece holds "password@host" and is split on '@' to fill two fields.
                case 3:
                    proxyobj.Username = parts[0];
                    proxyobj.Password = parts[1].Split('@')[0];
                    proxyobj.Host = parts[1].Split('@')[1];
                    proxyobj.Port = int.Parse(parts[2]);
                    break;
                case 2:
                    // "user:pass@host" has credentials but no port, so the default port applies.
                    if (parts[1].Contains("@"))
                    {
                        proxyobj.Username = parts[0];
                        proxyobj.Password = parts[1].Split('@')[0];
                        proxyobj.Host = parts[1].Split('@')[1];
                        proxyobj.Port = 80;
                        break;
                    }
                    // This is the "host:port" form; "proxy:3128" gives Host "proxy" and Port 3128,
                    // and a non-numeric port makes int.Parse throw.
                    proxyobj.Host = parts[0];
                    proxyobj.Port = int.Parse(parts[1]);
                    break;
                case 1:
                    proxyobj.Host = parts[0];
                    proxyobj.Port = 80;
                    break;
            }

            return proxyobj;
        }
    }
}
