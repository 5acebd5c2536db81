// Stand-in for Microsoft SQL Server used by this project's runs and tests (the real server can't be had here).
// The server catalog (databases, logins, server roles) kept in catalog.json, the SQLite files, and one TDS connection.
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

sealed class DbInfo { public string Name { get; set; } public int Id { get; set; } public DateTime Created { get; set; } public string Access { get; set; } = "MULTI_USER"; }
sealed class LoginInfo
{
    public string Name { get; set; } public string Password { get; set; } public string Sid { get; set; }
    public bool Sysadmin { get; set; } public DateTime Created { get; set; }
}
sealed class CatalogData { public int NextDbId { get; set; } = 5; public List<DbInfo> Dbs { get; set; } = new(); public List<LoginInfo> Logins { get; set; } = new(); }

sealed class Server
{
    public readonly string Data; public int Port;
    public readonly object Lock = new();
    public CatalogData Cat;
    public readonly List<Session> Sessions = new();
    int nextSpid = 51;
    string CatPath => Path.Combine(Data, "catalog.json");

    public Server(string data, string saPassword)
    {
        Data = data; Directory.CreateDirectory(data);
        Cat = File.Exists(CatPath) ? JsonSerializer.Deserialize<CatalogData>(File.ReadAllText(CatPath)) : new CatalogData();
        // Only master (id 1) is made; SQL Server also has tempdb, model and msdb with ids 2 to 4,
        // which do not exist here even though new ids start at 5.
        if (!Cat.Dbs.Any(d => d.Id == 1)) Cat.Dbs.Insert(0, new DbInfo { Name = "master", Id = 1, Created = DateTime.Now });
        var sa = Cat.Logins.FirstOrDefault(l => l.Name.Equals("sa", StringComparison.OrdinalIgnoreCase));
        if (sa == null) Cat.Logins.Insert(0, sa = new LoginInfo { Name = "sa", Sid = "01", Sysadmin = true, Created = DateTime.Now });
        // The sa password is replaced from the start argument on every run, whereas SQL Server
        // keeps it until a statement changes it.
        sa.Password = saPassword;
        if (!File.Exists(DbPath(1))) InitDbFile(1);
        Save();
    }

    public void Save() { lock (Lock) File.WriteAllText(CatPath, JsonSerializer.Serialize(Cat, new JsonSerializerOptions { WriteIndented = true })); }

    public DbInfo Db(string name) { lock (Lock) return Cat.Dbs.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); }
    public DbInfo Db(int id) { lock (Lock) return Cat.Dbs.FirstOrDefault(d => d.Id == id); }
    public LoginInfo Login(string name) { lock (Lock) return Cat.Logins.FirstOrDefault(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); }
    public string DbPath(int id) => Path.Combine(Data, $"db{id}.sqlite");

    public int NewSpid(Session s) { lock (Lock) { Sessions.Add(s); return nextSpid++; } }
    public void Gone(Session s) { lock (Lock) Sessions.Remove(s); }

    public SqliteConnection Open(int id)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath(id), Pooling = false, DefaultTimeout = 20, Mode = SqliteOpenMode.ReadWrite }.ToString());
        c.Open();
        Funcs.Register(c, this);
        SQLitePCL.raw.sqlite3_db_config(c.Handle, 1013, 0, out int _); // no "double-quoted" string literals
        SQLitePCL.raw.sqlite3_db_config(c.Handle, 1014, 0, out int _);
        using var cmd = c.CreateCommand(); cmd.CommandText = "PRAGMA busy_timeout=20000;"; cmd.ExecuteNonQuery();
        return c;
    }

    public void InitDbFile(int id)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath(id), Pooling = false }.ToString());
        c.Open(); Funcs.Register(c, this);
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "PRAGMA journal_mode=WAL;" +
                "CREATE TABLE IF NOT EXISTS __modules(name TEXT COLLATE CI PRIMARY KEY, kind TEXT, text TEXT, created TEXT);" +
                "CREATE TABLE IF NOT EXISTS __users(name TEXT COLLATE CI PRIMARY KEY, login TEXT COLLATE CI, roles TEXT, created TEXT);" +
                "CREATE TABLE IF NOT EXISTS __seq(tbl TEXT COLLATE CI PRIMARY KEY, col TEXT, val INTEGER, inc INTEGER);";
            cmd.ExecuteNonQuery();
        }
        c.Close();
    }
}

// One client connection: PRELOGIN, LOGIN7, then requests until the client goes.
sealed class Conn
{
    readonly Server srv; readonly TcpClient tcp; readonly NetworkStream ns; readonly TdsOut o; Session s;
    public Conn(Server srv, TcpClient tcp) { this.srv = srv; this.tcp = tcp; ns = tcp.GetStream(); o = new TdsOut(ns); }

    bool ReadFull(byte[] b, int n) { int off = 0; while (off < n) { int r = ns.Read(b, off, n - off); if (r <= 0) return false; off += r; } return true; }

    (byte type, byte status, byte[] data)? ReadMessage()
    {
        var ms = new MemoryStream(); var h = new byte[8]; byte type = 0, status0 = 0; bool first = true;
        while (true)
        {
            if (!ReadFull(h, 8)) return null;
            int len = h[2] << 8 | h[3];
            var body = new byte[len - 8];
            if (!ReadFull(body, body.Length)) return null;
            if (first) { type = h[0]; status0 = h[1]; first = false; }
            ms.Write(body);
            if ((h[1] & 1) != 0) return (type, status0, ms.ToArray());
        }
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var m = ReadMessage();
                if (m == null) break;
                var (type, status, data) = m.Value;
                if (type == 18) { PreLogin(); continue; }
                if (type == 16) { if (!Login(data)) break; continue; }
                if (s == null) break;
                if (type == 6) { o.Done(0xFD, TdsOut.Attn, 0, 0); o.Flush(); continue; }
                if ((status & 0x18) != 0 && type is 1 or 3 or 14) s.Reset();
                try
                {
                    var r = new Rd(data);
                    if (type == 1) { r.SkipAllHeaders(); s.Batch(r.Ucs((data.Length - r.P) / 2)); }
                    else if (type == 3) { r.SkipAllHeaders(); s.Rpc(r); }
                    else if (type == 14) { r.SkipAllHeaders(); s.Tm(r); }
                    else { o.Message(false, 4002, 16, "The incoming tabular data stream (TDS) protocol stream is incorrect.", Environment.MachineName); o.Done(0xFD, TdsOut.Error, 0, 0); }
                }
                catch (SqlErr e) { o.Message(false, e.Number, e.Class, e.Message, Environment.MachineName); o.Done(0xFD, TdsOut.Error, 0, 0); }
                o.Flush();
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Console.Error.WriteLine("connection failed: " + e); }
        finally { s?.Close(); tcp.Close(); }
    }

    void PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT (ok), THREADID, MARS (off)
        byte[] ver = { 16, 0, 0x03, 0xE8, 0, 0 }, enc = { 2 }, inst = { 0 }, thr = Array.Empty<byte>(), mars = { 0 };
        var opts = new[] { (0, ver), (1, enc), (2, inst), (3, thr), (4, mars) };
        int off = opts.Length * 5 + 1;
        foreach (var (tok, val) in opts) { o.B((byte)tok); o.B((byte)(off >> 8)); o.B((byte)off); o.B((byte)(val.Length >> 8)); o.B((byte)val.Length); off += val.Length; }
        o.B(0xFF);
        foreach (var (_, val) in opts) o.Raw(val);
        o.Flush(4);
    }

    bool Login(byte[] d)
    {
        var r = new Rd(d);
        string Str(int at) { int ib = d[at] | d[at + 1] << 8, cch = d[at + 2] | d[at + 3] << 8; return Encoding.Unicode.GetString(d, ib, cch * 2); }
        uint clientVer = BitConverter.ToUInt32(d, 4);
        int packet = BitConverter.ToInt32(d, 8);
        bool integrated = (d[25] & 0x80) != 0;
        string user = Str(40), db = Str(68);
        int pib = d[44] | d[45] << 8, pcch = d[46] | d[47] << 8;
        var pw = new byte[pcch * 2];
        for (int i = 0; i < pw.Length; i++) { int b = d[pib + i] ^ 0xA5; pw[i] = (byte)((b & 0x0F) << 4 | b >> 4); }
        string pass = Encoding.Unicode.GetString(pw);
        string server = Environment.MachineName;

        bool Fail(int number, string msg)
        {
            o.Message(false, number, 14, msg, server); o.Done(0xFD, TdsOut.Error, 0, 0); o.Flush(); return false;
        }
        // Windows (integrated) logins are always refused here; SQL Server accepts them when the
        // Windows identity maps to a login.
        if (integrated || user.Length == 0)
            return Fail(18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.");
        var login = srv.Login(user);
        if (login == null || login.Password != pass)
            return Fail(18456, $"Login failed for user '{user}'.");
        if (db.Length == 0) db = "master";
        var dbi = srv.Db(db);
        if (dbi == null)
            return Fail(4060, $"Cannot open database \"{db}\" requested by the login. The login failed.");

        if (packet >= 512 && packet <= 32767) o.PacketSize = packet;
        s = new Session(srv, o, login, dbi.Id);
        o.Spid = (ushort)s.Spid;
        uint ver = clientVer >= 0x74000004u ? 0x74000004u : clientVer >= 0x730B0003u ? 0x730B0003u : clientVer >= 0x730A0003u ? 0x730A0003u : 0x72090002u;
        o.EnvStr(1, dbi.Name, "master");
        o.Message(true, 5701, 0, $"Changed database context to '{dbi.Name}'.", server);
        o.EnvBin(7, Coll.Server, null);
        o.EnvStr(2, "us_english", "");
        o.Message(true, 5703, 0, "Changed language setting to us_english.", server);
        o.LoginAck(ver, "Microsoft SQL Server");
        o.EnvStr(4, o.PacketSize.ToString(), "4096");
        o.Done(0xFD, 0, 0, 0);
        o.Flush();
        return true;
    }
}
