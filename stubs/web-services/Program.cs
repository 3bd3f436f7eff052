// Starts the local stand-in for the version manifest, Purpur and Modrinth web services.
// Usage: dotnet run --project stubs/web-services -- <port> [catalogueDir]
using WebServices;

if (args.Length < 1 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: WebServices <port> [catalogueDir]");
    return 2;
}
string catalogue = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "catalogue");

using var standIn = new WebServicesStandIn(catalogue, port);
Console.WriteLine($"Serving {Path.GetFullPath(catalogue)} at {standIn.BaseUrl}");
Console.WriteLine($"  VERSION_MANIFEST_URL={standIn.ManifestUrl}");
Console.WriteLine($"  PURPUR_API_URL={standIn.BaseUrl}");
Console.WriteLine($"  MODRINTH_API_URL={standIn.BaseUrl}");
Console.WriteLine("Press Ctrl+C to stop.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
