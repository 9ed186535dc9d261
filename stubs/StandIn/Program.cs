// Stand-in for SQL Server (and host of the web-services stand-in), not the project's code.
// dotnet run --project stubs/StandIn -c Release -- [--reset]
// Builds stubs/StandIn/data/shop.db from the T-SQL files when it is missing (or with --reset), then serves TDS on
// 127.0.0.1:1433 (env TDS_PORT), starts the web services, prints "ready" and runs until killed.
using Microsoft.Data.Sqlite;

var dir = new DirectoryInfo(AppContext.BaseDirectory);
while (dir != null && !File.Exists(Path.Combine(dir.FullName, "StandIn.csproj"))) dir = dir.Parent;
if (dir == null) { Console.Error.WriteLine("StandIn.csproj not found above " + AppContext.BaseDirectory); return 1; }
var root = dir.Parent.Parent.FullName;
Directory.CreateDirectory(Path.Combine(dir.FullName, "data"));
var dbPath = Path.Combine(dir.FullName, "data", "shop.db");
void Delete() { foreach (var f in new[] { "", "-wal", "-shm" }) File.Delete(dbPath + f); }
if (args.Contains("--reset")) Delete();
bool build = !File.Exists(dbPath);
var scripts = new[] { "stubs/Database/accounting.sql", "IxteLin/src/IxteLin/App_Data/Schema.sql", "stubs/Database/services.sql", "stubs/Database/sample-data.sql" };
using (var db = TdsServer.Open(dbPath))
    foreach (var rel in scripts.Where(f => File.Exists(Path.Combine(root, f))))
    {
        var stmts = TSql.Translate(File.ReadAllText(Path.Combine(root, rel)));   // also learns the file's functions
        if (!build) continue;
        TdsServer.Command(db, "BEGIN", null).ExecuteNonQuery();
        foreach (var s in stmts)
            try
            {
                if (TdsServer.Check(db, s, null)) using (var c = TdsServer.Command(db, s.Sql, null)) c.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{rel}: {e.Message}\n  in: {s.Sql}");
                db.Close();
                Delete();
                return 1;
            }
        TdsServer.Command(db, "COMMIT", null).ExecuteNonQuery();
    }
TdsServer.Start(int.TryParse(Environment.GetEnvironmentVariable("TDS_PORT"), out var port) ? port : 1433, dbPath);
WebServices.Start(dbPath);
Console.WriteLine("ready");
Thread.Sleep(Timeout.Infinite);
return 0;
