// Stand-in for SQL Server (none runs on these machines): listens on loopback at the port given
// on the command line, keeps each database as a SQLite file in the data folder given after it,
// and runs seed.sql through itself when that folder holds no database yet.
//   dotnet SqlServer.dll <port> <data folder>
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

var port = int.Parse(args[0]);
var dataFolder = Path.GetFullPath(args[1]);
Directory.CreateDirectory(dataFolder);

var databases = new DatabaseFolder(dataFolder);
if (databases.Names().Length == 0)
{
    databases.Create("master");
    using var seeding = new SqlSession(databases, "master");
    var script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql"));
    foreach (var batch in System.Text.RegularExpressions.Regex.Split(script, @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
    {
        if (string.IsNullOrWhiteSpace(batch))
            continue;
        var outcome = seeding.Execute(batch, new Dictionary<string, object>());
        if (outcome.Error != null)
            throw new InvalidOperationException($"seed.sql: {outcome.Error}{Environment.NewLine}{batch}");
    }
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{port} with data in {dataFolder}");
while (true)
{
    var client = listener.AcceptTcpClient();
    var connection = new TdsConnection(client, databases);
    new Thread(connection.Run) { IsBackground = true }.Start();
}
