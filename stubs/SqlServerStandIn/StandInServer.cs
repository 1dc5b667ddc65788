// Stand-in for SQL Server: listens on 127.0.0.1 and serves one in-memory SQLite database to TDS clients.
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class StandInServer : IAsyncDisposable
{
    private readonly TcpListener listener;
    private readonly SqliteConnection keepAlive;
    private readonly CancellationTokenSource stop = new();

    private StandInServer(string database, TcpListener listener, SqliteConnection keepAlive)
    {
        Database = database;
        this.listener = listener;
        this.keepAlive = keepAlive;
    }

    public string Database { get; }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>
    /// One memdb database per name, shared by every connection of this process with normal locking.
    /// It keeps text as UTF-16LE, so CAST(text AS blob) gives the bytes SQL Server gives for nvarchar.
    /// </summary>
    internal string ConnectionString => ConnectionStringFor(Database);

    /// <summary>
    /// Loads the SQLite script into the database named <paramref name="database"/> and listens on
    /// 127.0.0.1; port 0 takes any free port.
    /// </summary>
    public static StandInServer Start(string database, string script, int port = 0)
    {
        var keepAlive = new SqliteConnection(ConnectionStringFor(database));
        keepAlive.Open();
        using (var command = keepAlive.CreateCommand())
        {
            command.CommandText = "PRAGMA encoding = 'UTF-16le';\nCREATE TABLE IF NOT EXISTS StandIn_Functions(Name TEXT PRIMARY KEY COLLATE NOCASE, Definition TEXT NOT NULL);\n" + script;
            command.ExecuteNonQuery();
        }

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var server = new StandInServer(database, listener, keepAlive);
        _ = server.AcceptAsync();
        return server;
    }

    private static string ConnectionStringFor(string database) => $"Data Source=file:/{database}?vfs=memdb;Pooling=False";

    private async Task AcceptAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await listener.AcceptSocketAsync(stop.Token);
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
                return;
            }

            _ = new TdsSession(socket, this).RunAsync(stop.Token);
        }
    }

    public ValueTask DisposeAsync()
    {
        stop.Cancel();
        listener.Stop();
        keepAlive.Dispose();
        return ValueTask.CompletedTask;
    }
}
