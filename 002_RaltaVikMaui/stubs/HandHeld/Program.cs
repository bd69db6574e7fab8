// Stand-in for the handheld tyre scanner (a device): a TCP server on 127.0.0.1:5000 that serves the library's demo
// handheld, RaltaVik.DummyDeviceCommunication, to the driver byte for byte, and announces the handheld's name to UDP port
// 5000 every second for TcpDeviceCommunication.Discover.
// Run: dotnet run --project 002_RaltaVikMaui/stubs/HandHeld -- [groove depths in mm, e.g. 8 6 4]
// then type p or b and Enter to press the power or the battery button.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RaltaVik;

namespace HandHeld;

public class HandHeldServer : IDisposable
{
    public DummyDeviceCommunication Device = new() { Firmware = "1100050.2.93" }; // the handheld the next connection reaches

    private readonly TcpListener listener = new(IPAddress.Loopback, 5000);
    private readonly object pumping = new();
    private volatile TcpClient current;
    private volatile bool stopped;

    public HandHeldServer Start()
    {
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        new Thread(Announce) { IsBackground = true }.Start();
        return this;
    }

    public void Dispose()
    {
        stopped = true;
        listener.Stop();
        current?.Close();
    }

    // the handheld talks to one phone: a new connection replaces the previous one
    private void Serve()
    {
        while (!stopped)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); } catch { return; }
            current?.Close();
            current = client;
            new Thread(() => Pump(client)) { IsBackground = true }.Start();
        }
    }

    // hands the phone's bytes to the device and the device's replies to the phone, until either side goes away
    private void Pump(TcpClient client)
    {
        lock (pumping)
        {
            var buffer = new byte[65536];
            DummyDeviceCommunication device = Device;
            device.Connect("").Wait();
            try
            {
                NetworkStream stream = client.GetStream();
                while (device.Connected && client == current && !stopped)
                {
                    bool idle = true;
                    if (client.Available > 0)
                    {
                        device.Write(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                        idle = false;
                    }
                    else if (client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0)
                        break; // readable with nothing to read: the phone closed the connection
                    int n = device.ReadCurrent(buffer, 0, buffer.Length);
                    if (n > 0)
                    {
                        stream.Write(buffer, 0, n);
                        idle = false;
                    }
                    if (idle)
                        Thread.Sleep(2);
                }
            }
            catch (Exception) { } // the connection was reset or replaced
            if (device.Connected)
                device.Disconnect();
            client.Close();
        }
    }

    private void Announce()
    {
        using var udp = new UdpClient();
        byte[] name = Encoding.ASCII.GetBytes(Device.Name);
        while (!stopped)
        {
            try { udp.Send(name, name.Length, "127.0.0.1", 5000); } catch (SocketException) { }
            Thread.Sleep(1000);
        }
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        using var server = new HandHeldServer();
        if (args.Length > 0)
            server.Device.Grooves = args.Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray();
        server.Start();
        Console.WriteLine($"{server.Device.Name} ({server.Device.Firmware}, grooves {string.Join(" ", server.Device.Grooves)} mm) on 127.0.0.1:5000");
        for (string line; (line = Console.ReadLine()) != null;)
            if (line == "p" || line == "b")
                server.Device.PressButton(line == "p");
        Thread.Sleep(Timeout.Infinite);
    }
}
