// Stand-in for SQL Server: starts the TDS listener over an in-memory SQLite database loaded from a script.
using SqlServerStandIn;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: SqlServerStandIn <database> <script.sql> [port]");
    return 2;
}

var port = args.Length > 2 ? int.Parse(args[2]) : 0;
await using var server = StandInServer.Start(args[0], File.ReadAllText(args[1]), port);
Console.WriteLine($"SQL Server stand-in: database {args[0]} on 127.0.0.1, port {server.Port}");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
return 0;
