/*
 * Talks to the handheld device over one TCP connection on a fixed port, and offers static helpers
 * for finding it: UDP discovery, ping waits and DHCP waits. Connect retries opening the socket and
 * records the target address. It tells the shared EnhancedModeComms whether the network is the
 * default one, switches it to this transport and raises StatusChanged. Disconnect raises
 * StatusChanged with false and drops the stream and client. Read, Write and the other stream
 * members dereference the stream without a null check, so they depend on a successful Connect;
 * Connected probes the socket, while IsConnected queries the OS TCP table.
 */
using static RaltaVik.HandHeld.DeviceDriver;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RaltaVik.Events;
using RaltaVik.Interfaces;

namespace RaltaVik.HandHeld
{
    public class TcpDeviceCommunication : IDeviceCommunication
    {
        public event EventHandler<StatusChangedEventArgs>? StatusChanged;

        internal string? ipAddress;
        /// <summary>
        /// Can be overridden by the RALTAVIK_HANDHELD_IP environment variable, which is read once
        /// when the type is initialised. Connect also compares against this value to set the
        /// bad-network flag.
        /// </summary>
        public static readonly string DefaultTCPIP = Environment.GetEnvironmentVariable("RALTAVIK_HANDHELD_IP") ?? "192.168.12.105";

        internal const int DefaultTCPPort = 5000;
        /// <summary>
        /// Option values applied by SetTcpConnectionOptions; they are static, so every instance
        /// shares them.
        /// </summary>
        internal static bool TcpNoDelay = true;
        internal static int LingerTime = 0;
        internal static int SendTimeout = 0;

        /// <summary>
        /// Shared by every Discover call. Receive overwrites it with the sender's endpoint, and the
        /// discovered IP is read from there.
        /// </summary>
        private static IPEndPoint ReceiveEP = new(IPAddress.Any, DefaultTCPPort);
        /// <summary>
        /// Holds the client of the most recent Discover so that StopDiscover can reach it.
        /// </summary>
        internal static UdpClient? udp;
        internal TcpClient? tcp;
        internal NetworkStream? stream;
        private readonly byte[] ZeroByte = [];
        private readonly object SendLock = new();
        private readonly object ReceiveLock = new();
        private EnhancedModeComms enhancedModeComms;

        /// <summary>
        /// Global switch. When set, Connect initialises the enhanced-mode protocol after opening
        /// the socket, and Disconnect notifies that protocol first.
        /// </summary>
        public static bool bUseEnhancedMode = false;
        private int connectionAttempts = 0;
        /// <summary>
        /// Set only after a socket and stream have been obtained. While it is false, Connected
        /// returns false without probing.
        /// </summary>
        private bool connection = false;

        /// <summary>
        /// Registers this instance with the enhanced-mode layer at once, before any socket exists.
        /// </summary>
        public TcpDeviceCommunication(EnhancedModeComms enhancedComms)
        {
            enhancedModeComms = enhancedComms;
            enhancedModeComms.SwitchToTcpMode(this);
        }

        public void ResetTx()
        {
         
        }
        public void Write(byte[] buffer, int offset, int size)
        { 
            stream!.Write(buffer, offset, size);
        }
        public int Read(byte[] buffer, int offset, int size)
        {
            return stream!.Read(buffer, offset, size);
        }
        public int ReadCurrent(byte[] buffer, int offset, int size)
        {
            return Read(buffer, offset, size);
        }

        public bool DataAvailable() { 
             return stream!.DataAvailable; 
        }

        /// <summary>
        /// Always reports 0; only DataAvailable reflects whether bytes are pending.
        /// </summary>
        public int DataAvailableCount()
        {
            return 0;
        }
        public void ReadTimeout(int timeout)
        {
            stream!.ReadTimeout = timeout;
        }

        /// <summary>
        /// An empty ip falls back to DefaultTCPIP, and a call for the address already connected
        /// returns at once. Otherwise up to retry attempts are made, with cancellation checked
        /// before each. A failed attempt disconnects and waits 5 s, so the default 5 retries take
        /// at least 25 s before the TimeoutException. A new socket waits 500 ms, and another 500 ms
        /// if the probe fails, then reports connected either way.
        /// </summary>
        public async Task Connect(string ip, int retry = 5, CancellationToken? cancellationToken = null)
        {
            connectionAttempts++;
            Logger.AddLog(null, $"Connection attempt {connectionAttempts} of {retry}", true);

            if (string.IsNullOrWhiteSpace(ip)) { ip = DefaultTCPIP; }
            if (Connected && ip == ((IPEndPoint)tcp!.Client.RemoteEndPoint!).Address.MapToIPv4().ToString())
            {
                return;
            }

            ServicePointManager.SetTcpKeepAlive(true, 1000, 1000);
            ServicePointManager.Expect100Continue = false;
            this.ipAddress = ip;
            // A target other than the default address is flagged to the enhanced-mode layer as a
            // bad network.
            if (ip == DefaultTCPIP)
            {
                enhancedModeComms.SetBadNetwork(false);
            }
            else
            {
                enhancedModeComms.SetBadNetwork(true);
            }
            enhancedModeComms.SwitchToTcpMode(this);
            int attempt = 0;
            while (attempt < retry)
            {
                this.connection = false;
                if(cancellationToken != null)
                {
                    if(cancellationToken.Value.IsCancellationRequested)
                    {
                        Disconnect();
                        // Disconnect runs before the throw, so a cancelled call leaves no open
                        // client and raises StatusChanged(false).
                        cancellationToken.Value.ThrowIfCancellationRequested();
                    }
                }
                try
                {
                    tcp = new TcpClient(ip, DefaultTCPPort);
                    stream = tcp.GetStream();
                    this.connection = true;

                    await Task.Delay(500);

                    if (!Connected)
                        await Task.Delay(500);

                    if (bUseEnhancedMode)
                    {
                        enhancedModeComms.Initialize();
                    }
                    StatusChanged?.Invoke(this, new StatusChangedEventArgs(true));
                    return;
                }
                catch (Exception)
                {
                    Disconnect();
                    await Task.Delay(5000);
                }
                attempt++;
            }
            throw new TimeoutException("Could not connect in given time");
        }

        /// <summary>
        /// Both outputs start false. The actual state comes from EnhancedModeComms, and the
        /// internal one is true only for the Connected or Reconnected status.
        /// </summary>
        public void GetConnectionStatus(ref bool connectedActual, ref bool connectedInternal)
        {
            connectedActual = false;
            connectedInternal = false;
            enhancedModeComms.GetConnectionStatus(ref connectedActual);
            if (enhancedModeComms.statusInfo.ConnectedStatus == StatusInfo.ConnectionStatus.Connected || enhancedModeComms.statusInfo.ConnectedStatus == StatusInfo.ConnectionStatus.Reconnected)
                connectedInternal = true;
        }

        public void GetConnectionStats(ref int reconnected, ref int naks, ref int longestReconnectScan, ref int longestReconnectOther)
        {
            reconnected = 0;
            naks = 0;
            longestReconnectScan = 0;
            longestReconnectOther = 0;
            enhancedModeComms.GetConnectionStats(ref reconnected, ref naks, ref longestReconnectScan, ref longestReconnectOther);
        }

        public void ResetConnectionStats()
        {
            enhancedModeComms.ResetConnectionStats();
        }
        /// <summary>
        /// Sends one ICMP echo with a 1 s timeout, a 32-byte ASCII payload, TTL 128 and the
        /// don't-fragment flag set. A null ip targets DefaultTCPIP.
        /// </summary>
        public static PingReply Ping(string ip = null)
        {
            Logger.AddLog(null, "Ping", true);
            using var myPing = new System.Net.NetworkInformation.Ping();
            String host = ip ?? DefaultTCPIP;
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa");
            int timeout = 1000;
            PingOptions pingOptions = new (128, true);
            return myPing.Send(host, timeout, buffer, pingOptions);
        }

        /// <summary>
        /// Blocks the calling thread, sleeping 1 s before each of up to maxTries pings, about a
        /// minute by default. Exceptions are logged and count as failed tries, and a success waits
        /// one more second before returning true.
        /// </summary>
        public static bool WaitPing(string ip = null, int maxTries = 60)
        {
            Logger.AddLog(null, "WaitPing", true);
            for (int i = 0; i < maxTries; i++)
            {
                Thread.Sleep(1000);
                try
                {
                    if (Ping(ip).Status == IPStatus.Success)
                    {
                        Thread.Sleep(1000);
                        return true;
                    }
                }
                catch (Exception e)
                {
                    Logger.AddLog(e, true);
                }
            }
            return false;
        }

        /// <summary>
        /// Runs synchronously although it returns a Task. It blocks for up to maxTries one-second
        /// rounds, scans the unicast addresses of every adapter that is up, and returns an already
        /// completed task.
        /// </summary>
        public static Task<bool> WaitDHCP(int maxTries = 20)
        {
            Logger.AddLog(null, $"WaitDHCP(int maxTries = {maxTries})", true);
            for (int i = 0; i < maxTries; i++)
            {
                try
                {
                    var adapters = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface adapter in adapters)
                    {
                        if (adapter.OperationalStatus == OperationalStatus.Up)
                        {
                            foreach (var ip in adapter.GetIPProperties().UnicastAddresses)
                            {
                                var ipStr = ip.Address.ToString();
                                // Plain text match on the address string: it accepts the prefix,
                                // or the same octets reversed as a suffix. The first match waits 1
                                // s and succeeds.
                                if (ipStr.EndsWith("12.168.192") || ipStr.StartsWith("192.168.12"))
                                {
                                    System.Threading.Thread.Sleep(1000);
                                    return Task.FromResult(true);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.AddLog(e, true);
                }
                Thread.Sleep(1000);
            }
            return Task.FromResult(false);
        }

        private void PinggerThread()
        {
            Logger.AddLog(this, "PinggerThread", true);
            while (Connected)
            {
                Thread.Sleep(2000);
            }
            Disconnect();
        }
        /// <summary>
        /// Binds UDP on DefaultTCPPort with broadcast enabled and waits up to 30 s for one
        /// datagram. Its bytes become an ASCII name and its sender becomes the IP. An empty
        /// datagram yields a Scanner with empty fields, and a timeout or any other error yields
        /// null.
        /// </summary>
        public static Scanner? Discover()
        {
            Logger.AddLog(null, "Running discover", true);
            var client = new UdpClient(DefaultTCPPort) { EnableBroadcast = true };
            udp = client;
            using (client)
            {
                udp.Client.ReceiveTimeout = 30000;
                try
                {
                    var data = udp.Receive(ref ReceiveEP);
                    var name = string.Empty;
                    var ip = string.Empty;
                    if (data.Length != 0)
                    {
                        name = Encoding.ASCII.GetString(data);
                        ip = ReceiveEP.Address.ToString();
                    }
                    return new Scanner { Name = name, IP = ip };
                }
                catch
                {
                    // ignored
                }
                return null;
            }
        }

        /// <summary>
        /// Shortens the receive timeout of the client held in udp to 1 ms. Errors are ignored,
        /// including the case where no Discover has run.
        /// </summary>
        public static void StopDiscover()
        {
            Logger.AddLog(null, "Stopping discover", true);
            try { udp!.Client.ReceiveTimeout = 1; } catch {}
        }

        /// <summary>
        /// LingerTime 0 turns lingering off, SendTimeout 0 means no send timeout, and the receive
        /// buffer is set to 64 KiB.
        /// </summary>
        internal static void SetTcpConnectionOptions(TcpClient tcpClient)
        {
            tcpClient.NoDelay = TcpNoDelay;
            tcpClient.LingerState = new LingerOption(LingerTime > 0, LingerTime);
            tcpClient.SendTimeout = SendTimeout;
            tcpClient.ReceiveBufferSize = 65536;
        }

        /// <summary>
        /// Looks for an OS TCP table entry whose local and remote endpoints match this client's
        /// socket. It returns true only if the first match is Established. Any exception, including
        /// a null client inside the filter, is logged and gives false.
        /// </summary>
        public bool IsConnected()
        {
            var retVal = false;
            IPGlobalProperties? gp = null;
            TcpConnectionInformation[]? connections = null;
            try
            {
                gp = IPGlobalProperties.GetIPGlobalProperties();
                try
                {
                    connections = gp.GetActiveTcpConnections()
                               .Where(x => x.LocalEndPoint.Equals(tcp!.Client.LocalEndPoint) && x.RemoteEndPoint.Equals(tcp.Client.RemoteEndPoint))
                               .ToArray();
                }
                catch (Exception ex)
                {
                    Logger.AddLog($"GetActiveTcpConnections exception: {ex}", true);
                }
            }
            catch (Exception ex)
            {
                Logger.AddLog($"GetIPGlobalProperties exception: {ex}", true);
            }

            if (connections != null && connections.Length != 0 && connections.First().State == TcpState.Established)
            {
                // Connection is OK!
                retVal = true;
            }
            return retVal;
        }
        /// <summary>
        /// StatusChanged(false) is raised before the stream and client are disposed, and disposal
        /// errors are ignored. Failed Connect attempts also call this, so listeners can see it
        /// several times during one Connect.
        /// </summary>
        public void Disconnect()
        {
            Logger.AddLog(this, $"Disconnecting!", true);
            if(bUseEnhancedMode)
            {
                enhancedModeComms.OnDisconnect();
            }
            StatusChanged?.Invoke(this, new StatusChangedEventArgs(false));
            connection = false;
            try
            {
                stream?.Dispose();
            }
            catch
            {
                // ignored
            }
            try
            {
                tcp?.Dispose();
            }
            catch
            {
                // ignored
            }
            stream = null;
            tcp = null;
        }
        /// <summary>
        /// SendLock serialises writes. Any failure, including a null stream, is logged and tears
        /// the connection down.
        /// </summary>
        public void SendBytes(byte[] buffer)
        {
            try
            {
                lock (SendLock)
                {
                    stream!.Write(buffer, 0, buffer.Length);
                }
            }
            catch (Exception e)
            {
                Logger.AddLog(this, e, true);
                Disconnect();
            }
        }
        /// <summary>
        /// Probes with a zero-byte send and a 10 ms (10000 µs) writability poll. A failed send, a
        /// failed poll or any exception reads as disconnected; otherwise the socket's own Connected
        /// flag decides.
        /// </summary>
        public bool Connected
        {
            get
            {
                if (!this.connection) return false;

                try
                {
                    tcp!.Client.Send(ZeroByte, 0, 0, SocketFlags.None, out var error);
                    if (error != SocketError.Success) return false;
                    if (!tcp!.Client.Poll(10000, SelectMode.SelectWrite)) return false;

                }
                catch
                {
                    return false;
                }
                return tcp!.Connected;
            }
        }

        public bool IsAdaptorAvailable => throw new NotImplementedException();
    }

    public class WifiSettings
    {
        public byte[] mode = { 0xAA, 0x11, 0xAA, 0x11 };
        public string link_name = "";
        public string ip_address = "";
        public string sec_key = "";
        public int version;

        public const int Size = 88;

        /// <summary>
        /// Packs the settings into an 88-byte block: mode at 0-3, link_name at 4-35, ip_address at
        /// 36-51, sec_key at 52-83, and version at 84-87 in machine byte order. Strings are UTF-8
        /// and cut at their field's byte length, and unused bytes stay zero.
        /// </summary>
        public static explicit operator byte[](WifiSettings data)
        {
            byte[] retdata = new byte[WifiSettings.Size];
            System.Array.Copy(data.mode, 0, retdata, 0, 4);
            System.Array.Copy(System.Text.Encoding.UTF8.GetBytes(data.link_name), 0, retdata, 4, System.Math.Min(System.Text.Encoding.UTF8.GetByteCount(data.link_name), 32));
            System.Array.Copy(System.Text.Encoding.UTF8.GetBytes(data.ip_address), 0, retdata, 36, System.Math.Min(System.Text.Encoding.UTF8.GetByteCount(data.ip_address), 16));
            System.Array.Copy(System.Text.Encoding.UTF8.GetBytes(data.sec_key), 0, retdata, 52, System.Math.Min(System.Text.Encoding.UTF8.GetByteCount(data.sec_key), 32));
            System.Array.Copy(System.BitConverter.GetBytes(data.version), 0, retdata, 84, 4);
            return retdata;
        }

    }
    public class WifiSettingsV2
    {
        public byte[] mode = { 0x11, 0xAA, 0x11, 0xAA };
        public string link_name = "";
        public string ip_address = "";
        public string sec_key = "";
        public string sec_key_v2 = "";
        public int version;

        public const int Size = 152;

        /// <summary>
        /// The first 88 bytes use the same layout as WifiSettings, with sec_key_v2 added at 88-151,
        /// giving 152 bytes.
        /// </summary>
        public static explicit operator byte[](WifiSettingsV2 data)
        {
            byte[] retdata = new byte[WifiSettingsV2.Size];
            System.Array.Copy(data.mode, 0, retdata, 0, 4);
            System.Array.Copy(System.Text.Encoding.UTF8.GetBytes(data.link_name), 0, retdata, 4, System.Math.Min(System.Text.Encoding.UTF8.GetByteCount(data.link_name), 32));
            System.Array.Copy(System.Text.Encoding.UTF8.GetBytes(data.ip_address), 0, retdata, 36, System.Math.Min(System.Text.Encoding.UTF8.GetByteCount(data.ip_address), 16));
            System.Array.Copy(System.Text.Encoding.UTF8.GetBytes(data.sec_key), 0, retdata, 52, System.Math.Min(System.Text.Encoding.UTF8.GetByteCount(data.sec_key), 32));
            System.Array.Copy(System.BitConverter.GetBytes(data.version), 0, retdata, 84, 4);
            System.Array.Copy(System.Text.Encoding.UTF8.GetBytes(data.sec_key_v2), 0, retdata, 88, System.Math.Min(System.Text.Encoding.UTF8.GetByteCount(data.sec_key_v2), 64));
            return retdata;
        }

    }

}
