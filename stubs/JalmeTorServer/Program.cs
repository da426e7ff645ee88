// Stands in for the JalmeTor Cloud server (the real one cannot be had here): in memory, one account.
// Start: dotnet run --project stubs/JalmeTorServer -- --urls http://127.0.0.1:5080
using JalmeTorServer;

await JalmeTorServerHost.Build(args).RunAsync();
