// Stand-in for the maker's report server, on loopback only.
// Usage: dotnet run --project stubs/ReportServer -- <port> <store folder> <product key> [<product key> ...]
using ReportServer;

if (args.Length < 3 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: ReportServer <port> <store folder> <product key> [<product key> ...]");
    return 2;
}

await using var host = await ReportServerHost.StartAsync(port, args[1], args[2..]);
Console.WriteLine($"Report server stand-in at {host.Endpoint} storing under {Path.GetFullPath(args[1])} (Ctrl+C stops it)");
await host.WaitForShutdownAsync();
return 0;
