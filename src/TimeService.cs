/*
 * Reads the current UTC time from NTP servers. It tries each server in turn, and the first answer
 * wins. It returns null when none of them reply.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace BrateVo.DotRike.Game
{
    public class TimeService
    {
        // NTP_SERVERS (comma-separated host names) replaces the list when it is set.
        readonly string[] NtpServers = Environment.GetEnvironmentVariable("NTP_SERVERS")?.Split(',') ?? new[] { "ntp.nict.jp", "time.google.com", "time.windows.com" };
        /// <summary>
        /// Milliseconds. Each server gets at most this long to reply before the next one is tried.
        /// </summary>
        const int ReceiveTimeout = 1000;

        public DateTimeOffset? GetNtpTime()
        {
            foreach (var ntpServer in NtpServers)
            {
                var result = GetNtpTime(ntpServer);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        DateTimeOffset? GetNtpTime(string ntpServer)
        {
            var localEp = new IPEndPoint(IPAddress.Any, 0);

            byte[] data;
            using (var udp = new UdpClient(localEp))
            {
                try
                {
                    var ntpData = new byte[48];
                    ntpData[0] = 0x0B;

                    // Sends a 48-byte request to UDP port 123.
                    udp.Send(ntpData, ntpData.GetLength(0), ntpServer, 123);
                    udp.Client.ReceiveTimeout = ReceiveTimeout;
                    data = udp.Receive(ref localEp);
                }
                catch (Exception)
                {
                    // Any failure on send or receive, including the timeout, yields null so that
                    // the loop moves on to the next server.
                    return null;
                }
            }

            // Bytes 40–43 are read as a big-endian count of whole seconds since 1900-01-01 UTC,
            // and the bytes after them are not used.
            var seconds = (long)(data[40] * Math.Pow(2, 24) + data[41] * Math.Pow(2, 16) + data[42] * Math.Pow(2, 8) + data[43]);
            // Splits the count into days, hours, minutes and seconds. For example, 90061 gives 1
            // day and 3661 left over, which becomes 1 hour, 1 minute and 1 second, so the result
            // is 1900-01-02 01:01:01.
            var days = seconds / 3600 / 24;
            var remainder = seconds % (3600 * 24);
            var hours = remainder / 3600;
            remainder = remainder % 3600;
            var minutes = remainder / 60;
            var sec = remainder % 60;
            var time = new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero);
            time = time.AddDays(days);
            time = time.AddHours(hours);
            time = time.AddMinutes(minutes);
            time = time.AddSeconds(sec);

            return time;
        }
    }
}
