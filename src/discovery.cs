/*
 * Finds servers both from the newline-separated Servers setting and over mDNS, raising NewDevice
 * once per distinct URI. The mDNS path is a chain of queries: a new network interface triggers a
 * service query, service names containing "agentdvr" get a PTR query, matching instances get an
 * SRV query, and an SRV answer supplies the port and prompts an A query for its target.
 * ProcessAddress turns a reply holding both the port and an address into a URI. The discovered
 * list is the shared record of known URIs, and Requery can clear it together with App.Clients.
 */
using Makaretu.Dns;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using AgentNotifications.Properties;

namespace AgentNotifications
{
    public static class discovery
    {
        public delegate void NewDeviceEventHandler(Uri url, bool isRemote, bool isSecure);
        public static event NewDeviceEventHandler NewDevice;

        static MulticastService mdns = new MulticastService();
        static ServiceDiscovery sd = new ServiceDiscovery(mdns);
        /// <summary>
        /// Every URI announced through NewDevice, checked to suppress repeats.
        /// </summary>
        public static List<Uri> discovered = new List<Uri>();

        /// <summary>
        /// With clearCache it closes and drops every client and forgets all discovered URIs before
        /// reloading configured servers, so each is announced again; either way a fresh mDNS query
        /// goes out.
        /// </summary>
        public static void Requery(bool clearCache=true)
        {
            if(clearCache)
            {
                //reset devices and discovered
                try
                {
                    for (var j = 0; j < App.Clients.Count; j++)
                    {
                        App.Clients[j].Close();
                    }
                }
                catch { }
                App.Clients.Clear();
                discovered.Clear();
                loadRemote();
            }
            sd.QueryAllServices();
        }

        static void loadRemote()
        {
            var servers = Settings.Default.Servers;
            // Splitting on both CR and LF leaves empty pieces between "\r\n" pairs, which the
            // empty check skips.
            foreach (var surl in servers.Split(Environment.NewLine.ToCharArray()))
            {
                Uri uri;
                if (!String.IsNullOrEmpty(surl) && Uri.TryCreate(surl.Trim(), UriKind.Absolute, out uri))
                {
                    discovered.Add(uri);
                    // Configured servers are flagged remote, and secure only when written with an
                    // https scheme.
                    NewDevice?.Invoke(uri, true, surl.ToLowerInvariant().StartsWith("https://"));
                }
            }
        }

        public static void Init()
        {
            loadRemote();

            mdns.UseIpv6 = false;
            mdns.NetworkInterfaceDiscovered += (s, e) =>
            {
                sd.QueryAllServices();
            };
            sd.ServiceDiscovered += (s, serviceName) =>
            {
                if (serviceName.ToString().Contains("agentdvr")) mdns.SendQuery(serviceName, type: DnsType.PTR);
            };
            sd.ServiceInstanceDiscovered += (s, e) =>
            {
                if (e.ServiceInstanceName.ToString().Contains("agentdvr")) mdns.SendQuery(e.ServiceInstanceName, type: DnsType.SRV);
            };
            mdns.AnswerReceived += (s, e) =>
            {
                var rs = e.Message.Answers.OfType<SRVRecord>();
                var port = 0;
                // A reply without a matching SRV record leaves port at 0 and is dropped below, so
                // address records alone never add a device.
                if (rs.Count() > 0)
                {
                    foreach(var r in rs)
                    {
                        if (r.Name.ToString().Contains("agentdvr")) { port = r.Port; mdns.SendQuery(r.Target, type: DnsType.A); }
                    }
                }
                if (port == 0) return;

                bool ssl = false;
                foreach (var txt in e.Message.AdditionalRecords.OfType<TXTRecord>())
                {
                    // Each TXT record overwrites the flag, so only the last one counts.
                    ssl = txt.Strings.Contains("HTTPS=true");
                }

                foreach (var a in e.Message.Answers.OfType<AddressRecord>())
                {
                    // Answers are tried before additional records, and the first address that
                    // yields a URI ends handling of this reply.
                    if(ProcessAddress(a, port,ssl)) return;
                }
                foreach (var a in e.Message.AdditionalRecords.OfType<AddressRecord>())
                {
                    if (ProcessAddress(a, port, ssl)) return;
                }
            };
            mdns.Start();
        }
        static bool IsLocalIpAddress(System.Net.IPAddress ipAddress)
        {
            try
            {
                
                return (System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()).Contains(ipAddress) || IPAddress.IsLoopback(ipAddress));
            }
            catch (Exception)
            {
                return false;
            }
        }
        static bool ProcessAddress(AddressRecord address, int port, bool ssl)
        {
            Uri uri;
            if (address.Type != DnsType.A) return false;

            var str = address.Address.ToString();
            if (address.Address.AddressFamily == AddressFamily.InterNetworkV6) str = "[" + str + "]";
            str = $"{str}:{port}";
            if (address.Address.AddressFamily == AddressFamily.InterNetworkV6) { if (!str.StartsWith("[")) str = "[" + address.Address?.ToString() + "]:" + port.ToString(); }
            else
            {

                if (IsLocalIpAddress(address.Address)) { str = $"127.0.0.1:{port}"; }
            }
            if (IsLocalIpAddress(address.Address)) str = address.Address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[::1]:{port}" : $"127.0.0.1:{port}";
            if (Uri.TryCreate("http" + (ssl ? "s" : "") + "://" + str, UriKind.Absolute, out uri))
            {
                if (!discovered.Contains(uri))
                {
                    discovered.Add(uri);
                    NewDevice?.Invoke(uri, false, ssl);
                }
                else
                {
                    var client = App.Clients.FirstOrDefault(p => p.url == uri);
                    if(client!=null) client.LastMDNSPing = DateTime.UtcNow;
                }

                return true;
            }
            return false;
        }
    }
}
