// Stand-in for Microsoft SQL Server used by this project's runs and tests (the real server can't be had here).
// Start: dotnet run --project stubs/SqlServer -- --port P --data DIR --sa-password W [--browser-port B]
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

static class Program
{
    static int Main(string[] args)
    {
        int port = 1433, browserPort = 1434; string data = null, sa = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--browser-port": browserPort = int.Parse(args[i + 1]); break;
                case "--data": data = args[i + 1]; break;
                case "--sa-password": sa = args[i + 1]; break;
                default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
            }
        }
        if (data == null || sa == null) { Console.Error.WriteLine("usage: --port P --data DIR --sa-password W [--browser-port B]"); return 2; }
        var srv = new Server(Path.GetFullPath(data), sa);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        srv.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        StartBrowser(srv, browserPort);
        Console.Out.WriteLine($"listening on 127.0.0.1:{srv.Port}");
        Console.Out.Flush();
        while (true)
        {
            var tcp = listener.AcceptTcpClient();
            tcp.NoDelay = true;
            new Thread(() => new Conn(srv, tcp).Run()) { IsBackground = true }.Start();
        }
    }

    // SQL Server Browser (SSRP over UDP): tells clients the instance and its TCP port.
    static void StartBrowser(Server srv, int port)
    {
        UdpClient udp;
        try { udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)); }
        catch (Exception e) { Console.Error.WriteLine($"warning: SQL Browser port {port} not bound ({e.Message}); going on without it"); return; }
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var req = udp.Receive(ref from);
                    // CLNT_UCAST_EX (3), the request the SMO stand-in sends for the server list
                    if (req.Length != 1 || req[0] != 3) continue;
                    var text = $"ServerName;{Environment.MachineName};InstanceName;MSSQLSERVER;IsClustered;No;Version;16.0.1000.6;tcp;{srv.Port};;";
                    var body = Encoding.ASCII.GetBytes(text);
                    var resp = new byte[3 + body.Length];
                    resp[0] = 5; resp[1] = (byte)body.Length; resp[2] = (byte)(body.Length >> 8);
                    body.CopyTo(resp, 3);
                    udp.Send(resp, resp.Length, from);
                }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
            }
        }) { IsBackground = true }.Start();
    }
}
