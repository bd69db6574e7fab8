// Stand-in for the LanneVia cloud (see CloudServer.cs). Start it with
//   dotnet run --project 002_RaltaVikMaui/stubs/LanneVia -- [port, default 5080 or LANNEVIA_PORT] [data folder] [users table]
// and point the library at it with LANNEVIA_BASE_URL=http://127.0.0.1:<port>.
using LanneVia.StandIn;

int port = int.Parse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("LANNEVIA_PORT") ?? "5080");
string data = args.Length > 1 ? args[1] : Path.Combine(Environment.CurrentDirectory, "lannevia-data");

using var server = new CloudServer(port, data, args.Length > 2 ? File.ReadAllText(args[2]) : null);
server.Start();
Console.WriteLine($"LanneVia stand-in on http://127.0.0.1:{port}/, data in {data}. Ctrl+C stops it.");

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
