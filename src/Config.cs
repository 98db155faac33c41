/*
 * Prepares the shared settings used by the reader and sender. It resolves TxHost to its first IPv4
 * address, falling back to loopback. It also turns MappingOverrides entries of the form
 * index=address into a per-channel OSC address table. initialise must run before a Sender is
 * built, because the sender reads txHost and destOSCAddresses.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Collections.Generic;

namespace PipeReader {
    internal static class Config {

        internal static Properties.Settings settings = Properties.Settings.Default;
        /// <summary>
        /// Indexed by channel number. A null entry means there is no override, so the sender uses
        /// the channel name or index instead.
        /// </summary>
        internal static string[] destOSCAddresses;
        internal static IPAddress txHost;

        internal static void initialise() {
            txHost = IPAddress.Loopback;
            // The first InterNetwork address in resolver order wins. If there is none, txHost
            // stays loopback.
            IPAddress[] addresses = Dns.GetHostAddresses(settings.TxHost);
            foreach (IPAddress address in addresses) {
                if (address.AddressFamily.ToString() == ProtocolFamily.InterNetwork.ToString()) {
                    txHost = address;
                    break;
                }
            }
            if (txHost == IPAddress.Loopback) {
                Console.WriteLine(String.Format("Couldn't get an IPv4 address from host {0}. Defaulting to loopback.", settings.TxHost));
            }

            destOSCAddresses = new string[settings.MaxChannels];
            int separatorIndex = 0;
            Dictionary<int, string> overridesDict = new Dictionary<int, string>();
            foreach (string item in settings.MappingOverrides) {
                // With no '=', IndexOf returns -1, so Substring throws ArgumentOutOfRangeException
                // and the entry is skipped. For example, "3=foo" yields index 3 and address foo.
                separatorIndex = item.IndexOf("=");
                int index;
                try {
                    index = Convert.ToInt32(item.Substring(0, separatorIndex));
                } catch (FormatException) {
                    Console.WriteLine("Expected integer channel index, not name");
                    continue;
                } catch (ArgumentOutOfRangeException) {
                    Console.WriteLine("Expected channel index=address, not " + item);
                    continue;
                }
                string address = item.Substring(separatorIndex + 1);
                overridesDict.Add(index, address);
            }

            // Override indexes outside 0..MaxChannels-1 are dropped here. Index 3 above becomes
            // OSCAddressPrefix + "foo".
            for (int i = 0; i < settings.MaxChannels; i++) {
                if (overridesDict.Keys.Contains(i)) {
                    destOSCAddresses[i] = settings.OSCAddressPrefix + overridesDict[i];
                }
            }
        }
    }
}
