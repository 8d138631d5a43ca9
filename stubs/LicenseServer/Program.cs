// Starts the licence server stand-in: dotnet run --project stubs/LicenseServer [-- <port>] (default 5080).
using LicenseServer;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
using var server = new LicenseServerStandIn(port);
Console.WriteLine($"Licence server stand-in refusing every call at {server.BaseUrl} (Enter to stop)");
Console.ReadLine();
