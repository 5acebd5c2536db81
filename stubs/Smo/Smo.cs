// Stand-in for the SMO members this project calls (Microsoft.SqlServer.Management.Smo):
// the served SMO packages take Microsoft.Data.SqlClient connections and do not run under Mono.
// Only the members the code calls, doing the work over the System.Data.SqlClient connection.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        public Server(ServerConnection serverConnection)
        {
            ConnectionContext = serverConnection;
        }

        public ServerConnection ConnectionContext { get; private set; }
    }

    public enum BackupActionType { Database }

    public enum DeviceType { File }

    public class SmoException : Exception
    {
        public SmoException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class BackupDeviceList : List<KeyValuePair<string, DeviceType>>
    {
        public void AddDevice(string name, DeviceType deviceType)
        {
            Add(new KeyValuePair<string, DeviceType>(name, deviceType));
        }
    }

    public class Backup
    {
        public Backup()
        {
            Devices = new BackupDeviceList();
        }

        public BackupActionType Action { get; set; }
        public string Database { get; set; }
        public BackupDeviceList Devices { get; private set; }
        public bool FormatMedia { get; set; }
        public bool Incremental { get; set; }
        public bool Initialize { get; set; }
        public int RetainDays { get; set; }

        public event ServerMessageEventHandler Information;
        public event ServerMessageEventHandler Complete;

        /// <summary>
        /// Sends BACKUP DATABASE with the options set; each informational server message is raised
        /// as Information, Complete follows a success, and a server error, one at the open too, is
        /// thrown as SmoException holding the SqlException, as ADO.NET raises no InfoMessage for errors.
        /// </summary>
        public void SqlBackup(Server srv)
        {
            StringBuilder sql = new StringBuilder("BACKUP DATABASE " + QuoteName(Database) + " TO ");
            for (int i = 0; i < Devices.Count; i++)
                sql.Append((i > 0 ? ", " : "") + "DISK = N'" + Devices[i].Key.Replace("'", "''") + "'");
            sql.Append(" WITH " + (Initialize ? "INIT" : "NOINIT") + ", RETAINDAYS = " + RetainDays);

            SqlConnection connection = srv.ConnectionContext.SqlConnectionObject;
            SqlInfoMessageEventHandler onInfo = (s, e) => Raise(Information, e.Errors);
            connection.InfoMessage += onInfo;
            try
            {
                srv.ConnectionContext.Open();
                using (SqlCommand command = new SqlCommand(sql.ToString(), connection))
                {
                    command.CommandTimeout = 0;
                    command.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                throw new SmoException("Backup failed for Server '" + connection.DataSource + "'.", ex);
            }
            finally
            {
                connection.InfoMessage -= onInfo;
            }
            if (Complete != null)
                Complete(this, new ServerMessageEventArgs(null));
        }

        void Raise(ServerMessageEventHandler handler, SqlErrorCollection errors)
        {
            if (handler == null)
                return;
            foreach (SqlError error in errors)
                handler(this, new ServerMessageEventArgs(error));
        }

        static string QuoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }
    }

    public static class SmoApplication
    {
        /// <summary>
        /// Asks the SQL Browser (SSRP over UDP) of the host and port in the appSettings
        /// SqlBrowserHost/SqlBrowserPort (127.0.0.1:1434 by default) for its instances.
        /// </summary>
        public static DataTable EnumAvailableSqlServers()
        {
            DataTable table = new DataTable("SqlServers");
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Version", typeof(string));

            string host = ConfigurationManager.AppSettings["SqlBrowserHost"] ?? "127.0.0.1";
            int port = int.Parse(ConfigurationManager.AppSettings["SqlBrowserPort"] ?? "1434");
            string answer;
            using (UdpClient udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = 2000;
                udp.Send(new byte[] { 0x03 }, 1, host, port);
                IPEndPoint from = null;
                byte[] reply;
                try
                {
                    reply = udp.Receive(ref from);
                }
                catch (SocketException)
                {
                    return table;
                }
                // SVR_RESP: 0x05, the length in two bytes, then the instances' text.
                if (reply.Length < 3 || reply[0] != 0x05)
                    return table;
                answer = Encoding.ASCII.GetString(reply, 3, reply.Length - 3);
            }

            // Each instance is "key;value;...;;".
            foreach (string instanceText in answer.Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
            {
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string[] parts = instanceText.Split(';');
                for (int i = 0; i + 1 < parts.Length; i += 2)
                    values[parts[i]] = parts[i + 1];
                string version, tcp;
                values.TryGetValue("Version", out version);
                values.TryGetValue("tcp", out tcp);
                // The name is given with the address asked, so a connection by it reaches the same
                // host: on another port than 1433 as host,port.
                string name = host;
                if (!string.IsNullOrEmpty(tcp) && tcp != "1433")
                    name += "," + tcp;
                table.Rows.Add(name, version ?? "");
            }
            return table;
        }
    }
}
