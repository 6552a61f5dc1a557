/*
 * Checks network adapters and adds or removes IPv4 addresses on them by running netsh. Adapters
 * are found by their connection name. Each address step first checks the adapter's current
 * addresses, so repeating a call skips the work already done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using log4net;

namespace HAUtility.Network
{
    public delegate void OnNICStatusChangeEventHandler(NetworkConfigurator.NIC_STATUS nicStatus);

    /// <summary>
    /// NIC status, and the target addresses of a NIC through netsh. Lists of NICs, addresses and subnets are joined by HAEnvironment.DELIMITER.
    /// </summary>
    public class NetworkConfigurator
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public enum NIC_STATUS
        {
            UP,
            DOWN,
            INVALID,
        }

        public enum NETWORKCONFIGURATOR_ERROR
        {
            NO_ERROR,
            INVALID_ARGUMENT,
            NETSH_FAILED,
        }

        /// <summary>
        /// Each name in the list gets one entry: INVALID when no adapter has that exact name, UP
        /// when its state is Up or Unknown, DOWN otherwise. A null or empty list yields an empty
        /// dictionary, and a repeated name keeps one entry.
        /// </summary>
        public static void GetNICStatus(string nicNames, out Dictionary<string, NIC_STATUS> nicStatus)
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            nicStatus = new Dictionary<string, NIC_STATUS>();
            foreach (string name in Split(nicNames))
            {
                NetworkInterface nic = interfaces.FirstOrDefault(n => n.Name == name);
                if (nic == null)
                {
                    nicStatus[name] = NIC_STATUS.INVALID;
                }
                else if (nic.OperationalStatus == OperationalStatus.Up || nic.OperationalStatus == OperationalStatus.Unknown)
                {
                    nicStatus[name] = NIC_STATUS.UP;
                }
                else
                {
                    nicStatus[name] = NIC_STATUS.DOWN;
                }
            }
        }

        public static NETWORKCONFIGURATOR_ERROR AddIP(string nicNames, string addresses, string subnets, bool skipAsSource)
        {
            string[] nics = Split(nicNames);
            string[] ips = Split(addresses);
            string[] masks = Split(subnets);
            // Addresses pair with masks by position, so there may be more masks than addresses but
            // not fewer.
            if (nics.Length == 0 || ips.Length == 0 || masks.Length < ips.Length)
            {
                return NETWORKCONFIGURATOR_ERROR.INVALID_ARGUMENT;
            }
            for (int i = 0; i < ips.Length; i++)
            {
                // Adapters pair with addresses by position, and the last adapter takes any extra
                // addresses: with "A,B" and three addresses they go to A, B and B.
                string nic = nics[Math.Min(i, nics.Length - 1)];
                if (HasAddress(nic, ips[i]))
                {
                    continue;
                }
                string arguments = string.Format("interface ipv4 add address name=\"{0}\" address={1} mask={2} skipassource={3}",
                                                 nic, ips[i], masks[i], skipAsSource.ToString().ToLower());
                // Stops at the first failure; addresses added before it stay.
                if (RunNetsh(arguments) == false)
                {
                    return NETWORKCONFIGURATOR_ERROR.NETSH_FAILED;
                }
            }
            return NETWORKCONFIGURATOR_ERROR.NO_ERROR;
        }

        public static NETWORKCONFIGURATOR_ERROR RemoveIP(string nicNames, string addresses)
        {
            string[] nics = Split(nicNames);
            string[] ips = Split(addresses);
            if (nics.Length == 0)
            {
                return NETWORKCONFIGURATOR_ERROR.INVALID_ARGUMENT;
            }
            // An empty address list returns NO_ERROR without running netsh, and addresses not on
            // the adapter are skipped.
            for (int i = 0; i < ips.Length; i++)
            {
                string nic = nics[Math.Min(i, nics.Length - 1)];
                if (HasAddress(nic, ips[i]) == false)
                {
                    continue;
                }
                if (RunNetsh(string.Format("interface ipv4 delete address name=\"{0}\" address={1}", nic, ips[i])) == false)
                {
                    return NETWORKCONFIGURATOR_ERROR.NETSH_FAILED;
                }
            }
            return NETWORKCONFIGURATOR_ERROR.NO_ERROR;
        }

        private static string[] Split(string list)
        {
            return (list ?? string.Empty).Split(new[] { HAEnvironment.DELIMITER }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool HasAddress(string nicName, string address)
        {
            // Looks the adapter up afresh on each call; a missing adapter counts as not holding
            // the address.
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == nicName);
            return nic != null && nic.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == address);
        }

        private static bool RunNetsh(string arguments)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("netsh", arguments);
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                using (Process process = Process.Start(startInfo))
                {
                    // Both streams are read to the end before waiting for exit, and their text
                    // goes into the log on failure.
                    string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    // A nonzero exit code, or a failure to start netsh, returns false.
                    if (process.ExitCode != 0)
                    {
                        log.Error(string.Format("[NetworkConfigurator] RunNetsh : netsh {0} - exit {1} {2}", arguments, process.ExitCode, output));
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("[NetworkConfigurator] RunNetsh : netsh {0} - Exception {1}", arguments, e.Message));
                return false;
            }
        }
    }
}
