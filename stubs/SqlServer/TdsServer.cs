// Stand-in for SQL Server (a host program that can't run here), used for development and tests only.
// Command line / in-process entry: creates the SQLite databases from the db/ scripts and listens for TDS clients.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    public sealed class TdsServer : IDisposable
    {
        internal static int RoutineVersion;
        readonly TcpListener listener;
        readonly List<TcpClient> clients = new();
        readonly string dataDir;
        internal readonly List<string> DbNames = new();
        volatile bool stopped;

        public int Port { get; }

        static TdsServer()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            TdsValues.Ansi = Encoding.GetEncoding(1252);
        }

        TdsServer(int port, string data, List<(string name, string script)> dbs, Dictionary<string, string> seeds)
        {
            dataDir = Path.GetFullPath(data);
            Directory.CreateDirectory(dataDir);
            foreach (var d in dbs) if (!DbNames.Contains(d.name, StringComparer.OrdinalIgnoreCase)) DbNames.Add(d.name);
            foreach (var (name, script) in dbs)
            {
                string path = DbPath(name);
                if (File.Exists(path)) continue;
                try
                {
                    using var e = new Engine(this, name);
                    if (script != null) RunScript(e, script);
                    if (seeds.TryGetValue(name, out var seed)) RunScript(e, seed);
                }
                catch (Exception ex)
                {
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                    foreach (var f in new[] { path, path + "-wal", path + "-shm" }) try { File.Delete(f); } catch { }
                    throw new InvalidOperationException($"creating database {name} failed: {ex.Message}", ex);
                }
            }
            // Binds to the loopback address only. SQL Server can listen on other interfaces, but
            // here no client on another machine can connect.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "tds-accept" }.Start();
        }

        static void RunScript(Engine e, string file)
        {
            var text = File.ReadAllText(file);
            e.W = new TdsWriter();
            e.ExecBatch(text, null, false, emit: false);
        }

        internal string DbPath(string name) => Path.Combine(dataDir, CanonicalDbName(name) + ".db");
        internal string CanonicalDbName(string name) => DbNames.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) ?? name;
        internal bool IsKnownDb(string name) => DbNames.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Starts the server with the same arguments as the command line (see README.md).</summary>
        public static TdsServer Start(string[] args)
        {
            // The default port is 14330, not SQL Server's usual 1433. Each database is a SQLite
            // file under ./data.
            int port = 14330; string data = "./data";
            var dbs = new List<(string, string)>(); var seeds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i], v = i + 1 < args.Length ? args[i + 1] : null;
                switch (a)
                {
                    case "--port": port = int.Parse(v); i++; break;
                    case "--data": data = v; i++; break;
                    case "--db": { var kv = v.Split('=', 2); dbs.Add((kv[0], kv.Length > 1 && kv[1] != "" ? kv[1] : null)); i++; break; }
                    case "--seed": { var kv = v.Split('=', 2); seeds[kv[0]] = kv[1]; i++; break; }
                    default: throw new ArgumentException("unknown argument " + a + " (use --port N --data DIR --db NAME[=script.sql] --seed NAME=script.sql)");
                }
            }
            return new TdsServer(port, data, dbs, seeds);
        }

        void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); } catch { if (stopped) return; continue; }
                c.NoDelay = true;
                lock (clients) clients.Add(c);
                new Thread(() =>
                {
                    try { new Session(this, c).Run(); }
                    catch (Exception ex) { if (!stopped) Console.Error.WriteLine("[sqlserver stand-in] session ended: " + ex.Message); }
                    finally { lock (clients) clients.Remove(c); try { c.Dispose(); } catch { } }
                }) { IsBackground = true, Name = "tds-session" }.Start();
            }
        }

        public void Dispose()
        {
            stopped = true;
            try { listener.Stop(); } catch { }
            lock (clients) { foreach (var c in clients) try { c.Dispose(); } catch { } clients.Clear(); }
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                using var s = TdsServer.Start(args);
                Console.WriteLine($"listening on 127.0.0.1:{s.Port}");
                Console.Out.Flush();
                Thread.Sleep(Timeout.Infinite);
                return 0;
            }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
        }
    }
}
