/*
 * Tests reachability of a host with a single ping, then picks one active physical Ethernet or
 * Wi-Fi adapter and reports its IPv4 traffic counters. Results go into a NetworkInfo: enabled and
 * roundtripTime come only from the ping, while name and byte counts come from the first adapter
 * that passes every filter.
 */
using System;
using System.Net.NetworkInformation;

namespace Star.LauncherCore
{
    /// <summary>
    /// Default values mean that part found nothing: enabled false and roundtripTime 0 after an
    /// unsuccessful ping, name null and counts 0 when no adapter matched.
    /// </summary>
    public class NetworkInfo
    {
        public bool enabled;
        public string name;
        public long bytesReceived;
        public long bytesSend;
        public long roundtripTime;
    }
    public static class NetworkUtils
    {
        /// <summary>
        /// An adapter counts only when its lowercased description contains one of four vendor
        /// names; adapters from other vendors are excluded.
        /// </summary>
        public static bool IsPhysicalNetworkInterface(NetworkInterface ni)
        {
            var name = ni.Description.ToLower();
            return name.Contains("realtek") || name.Contains("intel") || name.Contains("broadcom") || name.Contains("qualcomm");
        }
     
        public static NetworkInfo CheckNetwork(string host)
        {
            var result = new NetworkInfo();
            using (var pingSender = new Ping())
            {
                try
                {
                    // Uses Ping's default timeout. A non-success status leaves enabled false
                    // without logging, while exceptions such as an unresolvable host are logged.
                    PingReply reply = pingSender.Send(host);
                    if (reply.Status == IPStatus.Success)
                    {
                        result.enabled = true;
                        result.roundtripTime = reply.RoundtripTime;
                    }
                }
                catch (Exception e)
                {
                    result.enabled = false;
                    Logger.Error("PING失败：" + e.Message);
                }
            }

            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface ni in interfaces)
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet || ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up) //如果网络接口已启用或处于可以传输数据包的工作状态。
                    {
                        if (IsPhysicalNetworkInterface(ni))
                        {
                            IPv4InterfaceStatistics s = ni.GetIPv4Statistics();
                            // Adapters with zero bytes in both directions are skipped, so the
                            // first interface that has carried IPv4 traffic is reported and the
                            // loop ends.
                            if (s.BytesReceived > 0 || s.BytesSent > 0)
                            {
                                result.bytesReceived = s.BytesReceived;
                                result.bytesSend = s.BytesSent;
                                result.name = ni.Name;
                                break;
                            }
                        }
                    }
                }
            }
            return result;
        }
    }
}
