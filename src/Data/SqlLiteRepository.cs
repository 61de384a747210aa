/*
 * Stores application settings, gateways with their nodes, groups and floorplans in a SQLite file,
 * and builds that file from an embedded SQL script when it does not exist yet. Every query runs on
 * a connection created inside the method that issues it, and each batch of statements runs as one
 * command. When a method calls another, as SaveGateway does with SaveNode, the calls commit
 * separately. Objects with Id 0 count as not yet stored, so the matching Create method inserts a
 * row and writes the new rowid back into the object. Gateways and nodes are hidden by setting
 * State to 0, while groups and floorplans are deleted outright.
 */
using Rentador.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Drawing;
using Microsoft.Data.Sqlite;

namespace Rentador.Data
{
    /// <summary>
    /// Repository with one method per read or write, all built on the connection string fixed by
    /// the constructor. The only state kept between calls is that string and the logger.
    /// </summary>
    public class SqlLiteRepository
    {

        #region PRIVATE
        private string connectionString;

        /// <summary>
        /// Class logger. Methods that catch exceptions send the message here and return normally or
        /// return a default.
        /// </summary>
        NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion

        #region PUBLIC

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="databaseFile">File to store in SQLLite database</param>
        public SqlLiteRepository(string databaseFile)
        {
            // The template runs only when the file is absent. An existing file is opened as it is,
            // and no tables are created or checked.
            if (!System.IO.File.Exists(databaseFile))
            {
                // Either the database gets created here or the process ends inside CreateDatabase,
                // so the assignment below runs only when creation succeeded or was not needed.
                CreateDatabase(databaseFile);
            }
                
            // Set after creation because CreateDatabase builds its own connection string from the
            // path. For "app.db" this gives "Data Source=app.db;".
            connectionString = "Data Source=" + databaseFile + ";";
        }

        /// <summary>
        /// Get database template from embedded resource file
        /// </summary>
        private string GetDbTemplate()
        {
            // Returns the whole embedded script as one string, so CreateDatabase can run it as a
            // single command text.
            string dbTemplate = "";

            var assembly = Assembly.GetExecutingAssembly();
            // If no resource has this name, GetManifestResourceStream returns null and the
            // StreamReader constructor throws. Inside CreateDatabase that failure leads to the
            // delete-and-kill path.
            using var stream = new StreamReader(assembly.GetManifestResourceStream("Rentador.Data.DbTemplate.sqlite"));
            dbTemplate = stream.ReadToEnd();
            
            return dbTemplate;
        }

        /// <summary>
        /// Creates new database file and tables
        /// </summary>
        /// <param name="databaseFile">File to store in SQLLite database</param>
        private void CreateDatabase(string databaseFile)
        {
            try
            {
                // Debug trace of the path about to be created.
                logger.Debug("ConnectionString: Data Source =" + databaseFile + "; Version = 3; ");

                // Opening a Microsoft.Data.Sqlite connection with default settings creates the
                // file when it is missing, so the tables from the template land in a new, empty
                // file.
                using (SqliteConnection connection = new SqliteConnection("Data Source=" + databaseFile + ";"))
                {
                    connection.Open();
                    using (SqliteCommand cmd = new SqliteCommand("", connection))
                    {
                        // The template may hold several statements. Microsoft.Data.Sqlite runs all
                        // statements of one command text in order during ExecuteNonQuery.
                        cmd.CommandText = GetDbTemplate();
                        cmd.ExecuteNonQuery();
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening or running the template ends up here, including a
                // missing resource. The message is logged before the process goes away.
                logger.Fatal("Cannot load database template: " + ex.Message + " - shutting down ...");

                // Removes the partly built file, so the next start sees no file and runs the
                // template again instead of opening an incomplete database.
                if (System.IO.File.Exists(databaseFile))
                    System.IO.File.Delete(databaseFile);

                // Kills the current process immediately. The constructor never returns on this
                // path, and the caller receives no exception to handle.
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Runs caller-supplied SQL text as is, with no parameters. Errors are only logged, so the
        /// caller cannot tell whether the statement succeeded.
        /// </summary>
        public void UpdateDatabase(string query)
        {
            try
            {
                using (SqliteConnection connection = new SqliteConnection(connectionString))
                {
                    using (SqliteCommand cmd = new SqliteCommand("", connection))
                    {
                        cmd.CommandText = query;
                        connection.Open();
                        cmd.ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("SqlLiteRepository.UpdateDatabase(): " + ex.Message);
            }
        }

        /// <summary>
        /// Load application settings
        /// </summary>
        public Settings LoadSettings()
        {
            // Created before the try block, so a Settings object is returned even when the query
            // fails. Fields not read keep whatever defaults the Settings type gives them.
            var settings = new Settings();
            try
            {
                using (SqliteConnection connection = new SqliteConnection(connectionString))
                {
                    using (SqliteCommand cmd = new SqliteCommand("select * from [Settings]", connection))
                    {
                        connection.Open();
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            // The table is read as name/value pairs, one setting per row. A
                            // failing conversion in one row jumps to the catch, and later rows are
                            // not read.
                            while (reader.Read())
                            {
                                // Rows whose Name matches no case are skipped. The upserts in
                                // SaveSettings use ON CONFLICT(Name), which SQLite accepts only
                                // with a unique constraint on Name, so each name appears at most
                                // once.
                                switch (reader["Name"].ToString())
                                {
                                    case "Version":
                                        settings.Version = reader["Value"].ToString();
                                        break;
                                    case "StartupPage":
                                        settings.StartupPage = reader["Value"].ToString();
                                        break;
                                    case "StartupObj":
                                        settings.StartupObj = reader["Value"].ToString();
                                        break;
                                    case "ScadaON":
                                        // SaveSettings stores booleans as the text "True" or
                                        // "False". Convert.ToBoolean parses that text back, so
                                        // 'True' becomes true. Text such as '1' throws
                                        // FormatException and ends the load.
                                        settings.ScadaON = Convert.ToBoolean(reader["Value"]);
                                        break;
                                    case "ScadaIP":
                                        settings.ScadaIP = reader["Value"].ToString();
                                        break;
                                    case "ScadaUnit":
                                        settings.ScadaUnit = reader["Value"].ToString();
                                        break;
                                    case "ScadaTimeout":
                                        settings.ScadaTimeout = reader["Value"].ToString();
                                        break;
                                    case "ScadaHeartbeatAddress":
                                        // Stored as text by SaveSettings, for example '5'.
                                        // Convert.ToInt32 parses it back to 5.
                                        settings.ScadaHeartbeatAddress = Convert.ToInt32(reader["Value"]);
                                        break;
                                    case "BlockGatewaysCommunication":
                                        settings.BlockGatewaysCommunication = Convert.ToBoolean(reader["Value"]);
                                        break;
                                    case "ServiceMode":
                                        settings.ServiceMode = Convert.ToBoolean(reader["Value"]);
                                        break;
                                    case "PauseAutoRegulation":
                                        settings.PauseAutoRegulation = Convert.ToBoolean(reader["Value"]);
                                        break;

                                }
                            }
                        }
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("SqlLiteRepository.LoadSettings(): " + ex.Message);
            }
                
            return settings;
        }

        /// <summary>
        /// Writes all eleven settings in one command of upsert statements. Each one inserts the row
        /// or, if the Name already exists, replaces its Value. Errors are logged and not thrown.
        /// </summary>
        public void SaveSettings(Settings settings)
        {
            try
            {
                using (SqliteConnection connection = new SqliteConnection(connectionString))
                {
                    using (SqliteCommand cmd = new SqliteCommand("", connection))
                    {
                        // Text settings go in as parameters. Each parameter is used twice, once in
                        // VALUES for a new row and once in DO UPDATE for an existing one.
                        cmd.CommandText += "INSERT INTO [Settings] (Name,Value) VALUES('Version',@Version) ON CONFLICT(Name) DO UPDATE SET Value=@Version;";
                        cmd.CommandText += "INSERT INTO [Settings] (Name,Value) VALUES('StartupPage',@StartupPage) ON CONFLICT(Name) DO UPDATE SET Value=@StartupPage;";
                        cmd.CommandText += "INSERT INTO [Settings] (Name,Value) VALUES('StartupObj',@StartupObj) ON CONFLICT(Name) DO UPDATE SET Value=@StartupObj;";
                        // The boolean is formatted into the SQL and quoted, so true is stored as
                        // the text 'True', which LoadSettings reads with Convert.ToBoolean.
                        cmd.CommandText += String.Format("INSERT INTO [Settings] (Name,Value) VALUES('ScadaON','{0}') ON CONFLICT(Name) DO UPDATE SET Value='{1}';", settings.ScadaON, settings.ScadaON);
                        cmd.CommandText += "INSERT INTO [Settings] (Name,Value) VALUES('ScadaIP',@ScadaIP) ON CONFLICT(Name) DO UPDATE SET Value=@ScadaIP;";
                        cmd.CommandText += "INSERT INTO [Settings] (Name,Value) VALUES('ScadaUnit',@ScadaUnit) ON CONFLICT(Name) DO UPDATE SET Value=@ScadaUnit;";
                        cmd.CommandText += "INSERT INTO [Settings] (Name,Value) VALUES('ScadaTimeout',@ScadaTimeout) ON CONFLICT(Name) DO UPDATE SET Value=@ScadaTimeout;";
                        // The integer is formatted into the SQL as quoted text. An address of 5
                        // becomes '5', which LoadSettings reads back with Convert.ToInt32.
                        cmd.CommandText += String.Format("INSERT INTO [Settings] (Name,Value) VALUES('ScadaHeartbeatAddress','{0}') ON CONFLICT(Name) DO UPDATE SET Value='{1}';", settings.ScadaHeartbeatAddress, settings.ScadaHeartbeatAddress);
                        cmd.CommandText += String.Format( "INSERT INTO [Settings] (Name,Value) VALUES('BlockGatewaysCommunication','{0}') ON CONFLICT(Name) DO UPDATE SET Value='{1}';", settings.BlockGatewaysCommunication, settings.BlockGatewaysCommunication);
                        cmd.CommandText += String.Format("INSERT INTO [Settings] (Name,Value) VALUES('ServiceMode','{0}') ON CONFLICT(Name) DO UPDATE SET Value='{1}';", settings.ServiceMode, settings.ServiceMode);
                        cmd.CommandText += String.Format("INSERT INTO [Settings] (Name,Value) VALUES('PauseAutoRegulation','{0}') ON CONFLICT(Name) DO UPDATE SET Value='{1}';", settings.PauseAutoRegulation, settings.PauseAutoRegulation);

                        // Null text settings are replaced with an empty string, so a null value is
                        // stored as '' and loads back as "".
                        cmd.Parameters.AddWithValue("Version", settings.Version ?? "");
                        cmd.Parameters.AddWithValue("StartupPage", settings.StartupPage ?? "");
                        cmd.Parameters.AddWithValue("StartupObj", settings.StartupObj ?? "");
                        cmd.Parameters.AddWithValue("ScadaIP", settings.ScadaIP ?? "");
                        cmd.Parameters.AddWithValue("ScadaUnit", settings.ScadaUnit ?? "");
                        cmd.Parameters.AddWithValue("ScadaTimeout", settings.ScadaTimeout ?? "");

                        // All eleven statements run in this one call. No explicit transaction is
                        // opened, so SQLite commits each one separately, and statements before a
                        // failing one remain written.
                        connection.Open();
                        cmd.ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("SqlLiteRepository.SaveSettings(): " + ex.Message);
            }
        }

        /// <summary>
        /// Async form of GetNodes with the same query and mapping. Failures are logged, and the
        /// nodes read before the failure are returned.
        /// </summary>
        public async Task<List<Node>> GetNodesAsync(Gateway gateway)
        {
            List<Node> result = new List<Node>();

            try
            {
                using (SqliteConnection connection = new SqliteConnection(connectionString))
                {
                    // A node is returned only when its gateway matches both the name and the Id
                    // and the node's State is 1. The left join keeps nodes that have no
                    // LuxmeterExtension row and gives them NULL extension columns. The name is
                    // bound as a parameter, and the Id is formatted into the SQL.
                    string query = "select n.*,l.*  "
                                                                  + "from Node n "
                                                                  + "join Gateway g on n.IdGateway=g.IdGateway "
                                                                  + "left join LuxmeterExtension l on n.IdNode=l.IdNode"
                                                                  + String.Format(" where g.Name=@GatewayName and g.IdGateway={0} and n.State=1", gateway.Id);
                    using (SqliteCommand cmd = new SqliteCommand(query, connection))
                    {
                        cmd.Parameters.AddWithValue("GatewayName", gateway.Name ?? "");
                        await connection.OpenAsync();
                        using (SqliteDataReader reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {                              
                                // Every node receives the same gateway object that was passed in.
                                // Integer columns Type, ConnectedDevice and Power are cast
                                // straight to their enums.
                                result.Add(
                                    new Node(
                                        Convert.ToInt32(reader["IdNode"]),
                                        reader["HWPID"].ToString(),
                                        (NodeType)Convert.ToInt32(reader["Type"]),
                                        reader["Name"].ToString(),
                                        Convert.ToInt32(reader["Number"]),
                                        gateway,
                                        reader["Description"].ToString(),
                                        Convert.ToInt32(reader["ConnectionTimeout"]),
                                        (Device)Convert.ToInt32(reader["ConnectedDevice"]),
                                        Convert.ToInt32(reader["Value"]))
                                    {
                                        Power = (PowerState)Convert.ToInt32(reader["Power"]),
                                        RealMin = string.IsNullOrEmpty(reader["RealMin"].ToString()) ? -1 : Convert.ToInt32(reader["RealMin"]),
                                        RealMax = string.IsNullOrEmpty(reader["RealMax"].ToString()) ? -1 : Convert.ToInt32(reader["RealMax"]),
                                        CalibratedMin = string.IsNullOrEmpty(reader["CalibratedMin"].ToString()) ? -1 : Convert.ToInt32(reader["CalibratedMin"]),
                                        CalibratedMax = string.IsNullOrEmpty(reader["CalibratedMax"].ToString()) ? -1 : Convert.ToInt32(reader["CalibratedMax"]),
                                    });
                            }                                                        
                        }
                        // Disposal would also close the connection. The explicit close comes
                        // before the reader is used again in any way.
                        await connection.CloseAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches errors from the whole load, including a conversion failure in one row,
                // and returns the partial list.
                logger.Error("SqlLiteRepository.GetNodesAsync(): " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Get all nodes associated with given gateway
        /// </summary>
        /// <param name="gateway">Gateway</param>
        /// <returns>List of nodes</returns>
        public List<Node> GetNodes(Gateway gateway)
        {
            // Same result as GetNodesAsync, but read synchronously.
            List<Node>  result = new List<Node>();

            try
            {
                // The ?? "" means a null connection string reaches the provider as an empty
                // string.
                using (SqliteConnection connection = new SqliteConnection(connectionString??""))
                {
                    string query = "select n.*,l.*  "
                                                                  + "from Node n "
                                                                  + "join Gateway g on n.IdGateway=g.IdGateway "
                                                                  + "left join LuxmeterExtension l on n.IdNode=l.IdNode"
                                                                  + String.Format(" where g.Name=@GatewayName and g.IdGateway={0} and n.State=1", gateway.Id);
                    using (SqliteCommand cmd = new SqliteCommand(query, connection))
                    {
                        cmd.Parameters.AddWithValue("GatewayName", gateway.Name ?? "");
                        connection.Open();
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Extension columns that are NULL from the left join turn into ""
                                // through DBNull.ToString, and the ternaries map that to -1. For
                                // example, a power switch with no LuxmeterExtension row gets
                                // RealMin = RealMax = CalibratedMin = CalibratedMax = -1.
                                result.Add(
                                    new Node(
                                        Convert.ToInt32(reader["IdNode"]),
                                        reader["HWPID"].ToString(),
                                        (NodeType)Convert.ToInt32(reader["Type"]),
                                        reader["Name"].ToString(),
                                        Convert.ToInt32(reader["Number"]),
                                        gateway,
                                        reader["Description"].ToString(),
                                        Convert.ToInt32(reader["ConnectionTimeout"]),
                                        (Device) Convert.ToInt32(reader["ConnectedDevice"]),
                                        Convert.ToInt32(reader["Value"]))
                                    {
                                        Power = (PowerState)Convert.ToInt32(reader["Power"]),
                                        RealMin = string.IsNullOrEmpty(reader["RealMin"].ToString())?-1: Convert.ToInt32(reader["RealMin"]),
                                        RealMax = string.IsNullOrEmpty(reader["RealMax"].ToString()) ? -1 : Convert.ToInt32(reader["RealMax"]),
                                        CalibratedMin = string.IsNullOrEmpty(reader["CalibratedMin"].ToString()) ? -1 : Convert.ToInt32(reader["CalibratedMin"]),
                                        CalibratedMax = string.IsNullOrEmpty(reader["CalibratedMax"].ToString()) ? -1 : Convert.ToInt32(reader["CalibratedMax"]),
                                    });
                            }
                        }
                        connection.Close();
                    }
                }
            }
            catch(Exception ex)
            {
                // Like the async version, it logs and returns what was read so far.
                logger.Error("SqlLiteRepository.GetNodes(): " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Loads gateways with State 1 in no defined order, then fills each one's nodes. There is
        /// no try/catch here, so a failing gateway query or a bad IP text reaches the caller. Node
        /// query failures are logged inside GetNodesAsync.
        /// </summary>
        public async Task<List<Gateway>> GetGatewaysAsync()
        {
            List<Gateway> result = new List<Gateway>();

            using (SqliteConnection connection = new SqliteConnection(connectionString ?? ""))
            {
                string query = "select * from Gateway where State=1";
                using (SqliteCommand cmd = new SqliteCommand(query, connection))
                {
                    await connection.OpenAsync();
                    using (SqliteDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            result.Add(
                                new Gateway(
                                    Convert.ToInt32(reader["IdGateway"]),
                                    reader["Name"].ToString(),
                                    (GatewayType)Convert.ToInt32(reader["Type"]),
                                    Convert.ToInt32(reader["Channel"]),
                                    IPAddress.Parse(reader["IPAddress"].ToString()),
                                    Convert.ToInt32(reader["ConnectionTimeout"]),
                                    Convert.ToInt32(reader["ErrorTimeout"]),
                                    Convert.ToInt32(reader["RefreshTimeout"])));
                        }
                    }
                    await connection.CloseAsync();
                }
            }
            // Nodes are fetched only after the gateway reader and its connection are disposed.
            // Each gateway takes one more query on a new connection, so N gateways cost N + 1
            // queries.
            foreach (var g in result)
            {
                g.Nodes.AddRange(await GetNodesAsync(g));
            }

            return result;
        }

        /// <summary>
        /// Synchronous counterpart of GetGatewaysAsync with the same rules. The only difference is
        /// that gateways come back sorted by Name.
        /// </summary>
        public List<Gateway> GetGateways()
        {
            List<Gateway> gateways = new List<Gateway>();

            using (SqliteConnection connection = new SqliteConnection(connectionString ?? ""))
            {
                string query = "select * from Gateway where State=1 order by Name";
                using (SqliteCommand cmd = new SqliteCommand(query, connection))
                {
                    connection.Open();
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            gateways.Add(
                                new Gateway(
                                    Convert.ToInt32(reader["IdGateway"]),
                                    reader["Name"].ToString(),
                                    (GatewayType)Convert.ToInt32(reader["Type"]),
                                    Convert.ToInt32(reader["Channel"]),
                                    IPAddress.Parse(reader["IPAddress"].ToString()),
                                    Convert.ToInt32(reader["ConnectionTimeout"]),
                                    Convert.ToInt32(reader["ErrorTimeout"]),
                                    Convert.ToInt32(reader["RefreshTimeout"])));
                        }
                    }
                    connection.Close();
                }
            }
            foreach (var g in gateways)
            {
                // AddRange appends to the Nodes list. Loading into an object that already has
                // nodes would keep the old entries as well.
                g.Nodes.AddRange(GetNodes(g));
            }

            return gateways;
        }

        /// <summary>
        /// Inserts the node when Id is 0, otherwise updates it. For Ralrorex_Luxmeter nodes it also
        /// inserts or updates the LuxmeterExtension row. There is no try/catch, so errors reach the
        /// caller.
        /// </summary>
        public void SaveNode(Node node)
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                // On the create path the connection from the line above is never opened.
                // CreateNode uses its own connection.
                if (node.Id == 0)
                {
                    CreateNode(node);
                }
                else
                {
                    using (SqliteCommand cmd = new SqliteCommand("", connection))
                    {
                        // Numeric and enum fields are formatted into the SQL, and text fields are
                        // bound as parameters. The IdGateway value comes from node.Gateway.Id, so
                        // the gateway must already be stored. A gateway still at Id 0 would write
                        // IdGateway 0.
                        cmd.CommandText = String.Format(
                            "update Node set Type={0}, HWPID=@HWPID, Name=@Name, Description=@Description, Number={1}, Power={2}, Value={3},IdGateway={4},ConnectedDevice={5},ConnectionTimeout={6} where IdNode={7}",
                             (int)node.Type, node.Number, (int)node.Power, node.Value, node.Gateway.Id, (int)node.ConnectedDevice, node.ConnectionTimeout, node.Id);

                        cmd.Parameters.AddWithValue("Name", node.Name);
                        cmd.Parameters.AddWithValue("Description", node.Description);
                        // HWPID bytes are stored as the text built by HAL.HexConverter. GetNodes
                        // hands that text back to the Node constructor as it is.
                        cmd.Parameters.AddWithValue("HWPID", String.Join(".", HAL.HexConverter.ByteArrayToHexString(node.HWPID)));
                        connection.Open();
                        cmd.ExecuteNonQuery();
                        // Only luxmeter nodes write extension values. Other types leave any
                        // existing extension row unchanged.
                        if (node.Type == NodeType.Ralrorex_Luxmeter)
                        {
                            // Reuses the same command and open connection. The upsert inserts the
                            // calibration row the first time and updates the four values after
                            // that, keyed on IdNode. For IdNode 7 with RealMin 0 and RealMax 1000,
                            // the same numbers appear in both the VALUES and the SET parts.
                            cmd.CommandText = String.Format("insert into LuxmeterExtension(IdNode,RealMin,RealMax,CalibratedMin,CalibratedMax) values ({0},{1},{2},{3},{4}) " +
                                "on conflict(IdNode) do update set RealMin={5},RealMax={6},CalibratedMin={7},CalibratedMax={8} where IdNode={9}",
                            node.Id, node.RealMin, node.RealMax, node.CalibratedMin, node.CalibratedMax, node.RealMin, node.RealMax, node.CalibratedMin, node.CalibratedMax, node.Id);
                            cmd.ExecuteNonQuery();
                        }
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a node with State 1 and stores the new rowid in node.Id, so the next SaveNode
        /// for this object takes the update path.
        /// </summary>
        private void CreateNode(Node node)
        {            
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                using (SqliteCommand cmd = new SqliteCommand("", connection))
                {
                    cmd.CommandText = String.Format(
                        "insert into Node (Type, HWPID, Name, Description, Number, Power, Value, IdGateway, ConnectedDevice, ConnectionTimeout, State) values({0} ,@HWPID, @Name, @Description, {1}, {2}, {3}, {4}, {5}, {6}, 1); ", 
                        (int)node.Type, node.Number, (int)node.Power, node.Value, node.Gateway.Id, (int)node.ConnectedDevice, node.ConnectionTimeout);
                    // LAST_INSERT_ROWID is tracked per connection, so it is batched with the
                    // insert on the same connection. ExecuteScalar returns the value from this
                    // SELECT.
                    cmd.CommandText += "SELECT LAST_INSERT_ROWID();";
                    cmd.Parameters.AddWithValue("Name", node.Name);
                    cmd.Parameters.AddWithValue("Description", node.Description);
                    cmd.Parameters.AddWithValue("HWPID", String.Join(".", HAL.HexConverter.ByteArrayToHexString(node.HWPID)));
                    connection.Open();
                    node.Id = Convert.ToInt32(cmd.ExecuteScalar());
                    // The extension row needs the Id obtained above, so it can only be written
                    // after the insert.
                    if (node.Type == NodeType.Ralrorex_Luxmeter)
                    {                                                
                        cmd.CommandText = String.Format("insert into LuxmeterExtension (IdNode,RealMin,RealMax,CalibratedMin,CalibratedMax) values({0},{1},{2},{3},{4})",
                            node.Id, node.RealMin, node.RealMax, node.CalibratedMin, node.CalibratedMax);
                        cmd.ExecuteNonQuery();
                    }
                    connection.Close();
                }                   
            }
        }

        /// <summary>
        /// Creates or updates the gateway row, then saves each of its nodes in turn. Each save
        /// opens its own connection, and nothing wraps them in one transaction.
        /// </summary>
        public void SaveGateway(Gateway gateway)
        {
            if (gateway.Id == 0)
            {
                CreateGateway(gateway);
            }
            else
            {
                using (SqliteConnection connection = new SqliteConnection(connectionString))
                {
                    using (SqliteCommand cmd = new SqliteCommand("", connection))
                    {
                        // IPAddress is formatted into the SQL as quoted text through its ToString.
                        // GetGateways reads it back with IPAddress.Parse.
                        cmd.CommandText = String.Format(
                            "update Gateway set Name=@Name, Type={0}, Channel={1}, IPAddress='{2}', ConnectionTimeout={3}, RefreshTimeout={4}, ErrorTimeout={5} where IdGateway={6}",
                             (int)gateway.Type, gateway.Channel, gateway.IPAddress, gateway.ConnectionTimeout, gateway.RefreshTimeout, gateway.ErrorTimeout, gateway.Id);

                        cmd.Parameters.AddWithValue("Name", gateway.Name);

                        connection.Open();
                        cmd.ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }

            // Nodes are saved after the gateway, so a gateway created above already has its new Id
            // when each node writes node.Gateway.Id, as long as each node's Gateway is this same
            // object.
            foreach (Node node in gateway.Nodes)
            {
                SaveNode(node);
            }
        }

        /// <summary>
        /// Saves the gateway and its nodes, then adds one backup row when both backup arrays are
        /// present. OnBackupSavedToDB is raised whether or not a row was written.
        /// </summary>
        public void BackupGateway(Gateway gateway)
        {
            // Runs first so a new gateway gets its Id before the backup row uses gateway.Id.
            SaveGateway(gateway);

            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                using (SqliteCommand cmd = new SqliteCommand("", connection))
                {
                    // If either array is missing, the method writes nothing and only logs a
                    // warning.
                    if (gateway.DataBackup == null || gateway.TrModuleBackup == null)
                    {
                        logger.Warn("Tried save gateway (" + gateway.Name + ") backup, but data are not ready.");
                    }
                    else
                    {
                        // Each call adds a new row and keeps earlier backups. Both byte arrays are
                        // stored as quoted hex text from HAL.HexConverter.
                        cmd.CommandText = "insert into GatewayBackup(IdGateway   ,Data                                                                         ,TrModule) "
                                                + String.Format("values({0},'{1}','{2}')", gateway.Id,
                                                    String.Join(".", HAL.HexConverter.ByteArrayToHexString(gateway.DataBackup)),
                                                    String.Join(".", HAL.HexConverter.ByteArrayToHexString(gateway.TrModuleBackup))
                                                );
                        connection.Open();
                        cmd.ExecuteNonQuery();
                        connection.Close();
                    }                        
                }
            }

            // Raised after the if/else, so listeners are notified even when the data was not ready
            // and nothing was stored.
            gateway.OnBackupSavedToDB();
        }

        /// <summary>
        /// Loads the newest backup row for the gateway, by the Time column, into DataBackup and
        /// TrModuleBackup.
        /// </summary>
        public void RestoreGateway(Gateway gateway)
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                using (SqliteCommand cmd = new SqliteCommand(String.Format("select Data,TrModule from GatewayBackup where IdGateway={0} order by Time desc limit 1", gateway.Id), connection))
                {
                    connection.Open();
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        // With no backup row, both arrays keep their current values, and the event
                        // below is still raised.
                        if (reader.Read())
                        {
                            // Turns the stored hex text back into bytes, the reverse of the
                            // conversion in BackupGateway.
                            gateway.DataBackup = HAL.HexConverter.HexStringToByteArray(reader["Data"].ToString());
                            gateway.TrModuleBackup = HAL.HexConverter.HexStringToByteArray(reader["TrModule"].ToString());
                        }
                        
                    }
                    connection.Close();
                }
            }

            gateway.OnBackupLoadedFromDB();
        }

        /// <summary>
        /// Inserts the gateway with State 1 and writes the new rowid into gateway.Id, in the same
        /// way as CreateNode.
        /// </summary>
        private void CreateGateway(Gateway gateway)
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                using (SqliteCommand cmd = new SqliteCommand("", connection))
                {
                    cmd.CommandText = String.Format("insert into Gateway (Name, Type, Channel, IPAddress, ConnectionTimeout, RefreshTimeout, ErrorTimeout, State) values(@Name, {0}, {1}, '{2}', {3}, {4}, {5}, 1);",
                        (int)gateway.Type, gateway.Channel, gateway.IPAddress, gateway.ConnectionTimeout, gateway.RefreshTimeout, gateway.ErrorTimeout);
                    cmd.CommandText += "SELECT LAST_INSERT_ROWID();";
                    cmd.Parameters.AddWithValue("Name", gateway.Name);                    
                    connection.Open();
                    gateway.Id = Convert.ToInt32(cmd.ExecuteScalar());
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Hides the gateway and all its nodes by setting State to 0. The rows, group links and
        /// floorplan links stay in place, but the State filters in the load queries skip them.
        /// Errors are logged.
        /// </summary>
        public void DeleteGateway(Gateway gateway)
        {
            try
            {
                using (SqliteConnection connection = new SqliteConnection(connectionString))
                {
                    using (SqliteCommand cmd = new SqliteCommand("", connection))
                    {                        
                        // Nodes are marked before the gateway. Both statements run in the one
                        // command, but each is committed on its own.
                        cmd.CommandText = String.Format("update Node set State=0 where IdGateway={0};\r\n", gateway.Id);
                        cmd.CommandText += String.Format("update Gateway set State=0 where IdGateway={0};", gateway.Id);
                        connection.Open();
                        cmd.ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("SqlLiteRepository.DeleteGateway(): " + ex.Message);
            }
        }

        /// <summary>
        /// Hides a single node by setting State to 0. Group and floorplan links remain, but
        /// LoadNodeIds filters on State &gt; 0 and leaves the node out. There is no try/catch, so
        /// errors reach the caller.
        /// </summary>
        public void DeleteNode(Node node)
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                using (SqliteCommand cmd = new SqliteCommand("", connection))
                {
                    cmd.CommandText = String.Format("update Node set State=0 where IdNode={0};", node.Id);
                    connection.Open();
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }
        #endregion

        #region GROUP

        /// <summary>
        /// Inserts a group and writes its new rowid into group.Id. Name and Description are
        /// parameters, and the numeric fields are formatted into the SQL.
        /// </summary>
        private void CreateGroup(Group group)
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                using (SqliteCommand cmd = new SqliteCommand("", connection))
                {
                    cmd.CommandText = String.Format("insert into [Group](Name, Description, Power, Value, Auto, ScadaAddress, HysteresisMin, HysteresisMax) values(@Name, @Description, {0}, {1}, {2}, {3}, {4}, {5});",
                        (int)group.Power, group.Value, group.Auto, group.ScadaAddress, group.HysteresisMin, group.HysteresisMax);
                    cmd.CommandText += "SELECT LAST_INSERT_ROWID();";
                    cmd.Parameters.AddWithValue("Name", group.Name);                    
                    cmd.Parameters.AddWithValue("Description", group.Description);
                    connection.Open();
                    group.Id = Convert.ToInt32(cmd.ExecuteScalar());
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Creates a new group, or updates an existing one together with the Power and Value of its
        /// switchable member nodes. There is no try/catch, so errors reach the caller.
        /// </summary>
        public void SaveGroup(Group group)
        {
            if (group.Id == 0)
            {
                CreateGroup(group);
            }
            else
            {
                using (SqliteConnection connection = new SqliteConnection(connectionString))
                {
                    using (SqliteCommand cmd = new SqliteCommand("", connection))
                    {
                        cmd.CommandText = String.Format("update [Group] set Name=@Name, Description=@Description, Power={0},Value={1}, Auto={2}, ScadaAddress={3}, HysteresisMin={4}, HysteresisMax={5} where IdGroup={6};\r\n",
                             (int)group.Power, group.Value, group.Auto, group.ScadaAddress, group.HysteresisMin, group.HysteresisMax, group.Id);
                        // Only PowerSwitch and DaliBridge nodes get a statement. For a group
                        // holding two switches and one luxmeter, the batch is the group update
                        // plus two node updates.
                        foreach(Node node in group.Nodes.FindAll(n => n.Type==NodeType.Ralrorex_PowerSwitch || n.Type == NodeType.Microrisc_DaliBridge))
                        {
                            cmd.CommandText += String.Format("update Node set Power={0}, Value={1} where IdNode={2};\r\n",(int)node.Power, node.Value, node.Id);
                        }

                        cmd.Parameters.AddWithValue("Name", group.Name);                        
                        cmd.Parameters.AddWithValue("Description", group.Description);
                        connection.Open();
                        cmd.ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }
        }


        /// <summary>
        /// Same statements as SaveGroup. The create path runs synchronously. For the update path
        /// the method returns to the caller at the first await; the returned task completes, or
        /// holds the failure, when the write is done.
        /// </summary>
        public async Task SaveGroupAsync(Group group)
        {
            if (group.Id == 0)
            {
                CreateGroup(group);
            }
            else
            {
                using (SqliteConnection connection = new SqliteConnection(connectionString))
                {
                    using (SqliteCommand cmd = new SqliteCommand("", connection))
                    {
                        cmd.CommandText = String.Format("update [Group] set Name=@Name, Description=@Description, Power={0},Value={1}, Auto={2}, ScadaAddress={3}, HysteresisMin={4}, HysteresisMax={5} where IdGroup={6};\r\n",
                             (int)group.Power, group.Value, group.Auto, group.ScadaAddress, group.HysteresisMin, group.HysteresisMax, group.Id);
                        foreach (Node node in group.Nodes.FindAll(n => n.Type == NodeType.Ralrorex_PowerSwitch || n.Type == NodeType.Microrisc_DaliBridge))
                        {
                            cmd.CommandText += String.Format("update Node set Power={0}, Value={1} where IdNode={2};\r\n", (int)node.Power, node.Value, node.Id);
                        }

                        cmd.Parameters.AddWithValue("Name", group.Name);
                        cmd.Parameters.AddWithValue("Description", group.Description);
                        connection.Open();
                        await cmd.ExecuteNonQueryAsync();
                        connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Returns every group row with no State filter, because DeleteGroup removes group rows
        /// outright. Member nodes are not loaded here. LoadNodeIds supplies their Ids.
        /// </summary>
        public List<Group> LoadGroups()
        {
            List<Group> groups = new List<Group>();

            using (SqliteConnection connection = new SqliteConnection(connectionString??""))
            {
                string query = "select * from [Group];";
                using (SqliteCommand cmd = new SqliteCommand(query, connection))
                {
                    connection.Open();
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            groups.Add(
                                new Group(
                                    Convert.ToInt32(reader["IdGroup"]),
                                    reader["Name"].ToString(),
                                    reader["Description"].ToString(),
                                    (PowerState)Convert.ToInt32(reader["Power"]),
                                    Convert.ToInt32(reader["Value"]),
                                    Convert.ToInt32(reader["Auto"]),
                                    Convert.ToInt32(reader["ScadaAddress"]),
                                    Convert.ToInt32(reader["HysteresisMin"]),
                                    Convert.ToInt32(reader["HysteresisMax"]))
                                );
                        }
                    }
                    connection.Close();
                }
            }
            return groups;
        }

        /// <summary>
        /// Returns the Ids of the group's member nodes that have not been soft-deleted. Link rows
        /// for hidden nodes stay in GroupNode but are filtered out.
        /// </summary>
        public List<int> LoadNodeIds(Group group)
        {
            List<int> nodeIds = new List<int>();

            using (SqliteConnection connection = new SqliteConnection(connectionString??""))
            {
                string query = String.Format("select n.IdNode from GroupNode gn join Node n on gn.IdNode=n.IdNode where gn.IdGroup={0} and n.State>0", group.Id);
                using (SqliteCommand cmd = new SqliteCommand(query, connection))
                {
                    connection.Open();
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            nodeIds.Add(Convert.ToInt32(reader["IdNode"]));
                        }
                    }
                    connection.Close();
                }
            }
            return nodeIds;
        }

        /// <summary>
        /// Deletes the group outright. Link rows in GroupNode and FloorplanGroup are removed first
        /// so none refer to a missing group. Errors are logged.
        /// </summary>
        public void DeleteGroup(Group group)
        {
            try {
                using (SqliteConnection connection = new SqliteConnection(connectionString))
                {
                    using (SqliteCommand cmd = new SqliteCommand("", connection))
                    {
                        cmd.CommandText = String.Format("delete from GroupNode where IdGroup={0};\r\n", group.Id);
                        cmd.CommandText += String.Format("delete from FloorplanGroup where IdGroup={0};\r\n", group.Id);
                        cmd.CommandText += String.Format("delete from [Group] where IdGroup={0};", group.Id);
                        connection.Open();
                        cmd.ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }catch(Exception ex)
            {
                logger.Error("SqlLiteRepository.DeleteGroup(): " + ex.Message);
            }
        }

        /// <summary>
        /// Links a node to a group. A group with Id 0 is inserted first so the link row can use its
        /// new Id. The node's Id is used as given.
        /// </summary>
        public void AddToGroup(Group group, Node node)
        {
            if (group.Id == 0)
            {
                CreateGroup(group);
            }

            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                using (SqliteCommand cmd = new SqliteCommand("", connection))
                {
                    cmd.CommandText = String.Format("insert into GroupNode(IdNode,IdGroup) values({0},{1});",
                        node.Id, group.Id);
                    connection.Open();
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Removes only the link row. The group and the node remain.
        /// </summary>
        public void RemoveFromGroup(Group group, Node node)
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                using (SqliteCommand cmd = new SqliteCommand("", connection))
                {
                    cmd.CommandText = String.Format("delete from GroupNode where IdGroup={0} and IdNode={1};",
                        group.Id,node.Id);
                    connection.Open();
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        #endregion

        #region FLOORPLANS
        /// <summary>
        /// Returns all floorplans. The File column is passed to the constructor as text.
        /// </summary>
        public List<Floorplan> LoadFloorplans()
        {
            List<Floorplan> floorplans = new List<Floorplan>();

            using (SqliteConnection connection = new SqliteConnection(connectionString??""))
            {
                string query = "select * from [Floorplan];";
                using (SqliteCommand cmd = new SqliteCommand(query, connection))
                {
                    connection.Open();
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            floorplans.Add(
                                new Floorplan(
                                    Convert.ToInt32(reader["IdFloorplan"]),
                                    reader["Name"].ToString(),
                                    reader["Description"].ToString(),
                                    reader["File"].ToString()                                    
                                    )
                                );
                        }
                    }
                    connection.Close();
                }
            }
            return floorplans;
        }

        /// <summary>
        /// Returns nodes ids and coordinates of given floorplan
        /// </summary>
        /// <param name="floorplan">Floorplan</param>
        /// <returns>Dictionary in format {IdNode,PointF}</returns>
        public Dictionary<int,PointF> LoadNodeIds(Floorplan floorplan)
        {
            Dictionary<int, PointF> nodeIds = new Dictionary<int, PointF>();

            using (SqliteConnection connection = new SqliteConnection(connectionString??""))
            {
                string query = String.Format("select n.IdNode, X, Y from FloorplanNode fn join Node n on fn.IdNode=n.IdNode where fn.IdFloorplan={0} and n.State>0", floorplan.Id);
                using (SqliteCommand cmd = new SqliteCommand(query, connection))
                {
                    connection.Open();
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // X and Y are converted to float. Values stored with AddToFloorplan,
                            // such as 12.5, read back as 12.5f.
                            nodeIds.Add(Convert.ToInt32(reader["IdNode"]),new PointF(Convert.ToSingle(reader["X"]), Convert.ToSingle(reader["Y"])));
                        }
                    }
                    connection.Close();
                }
            }
            return nodeIds;
        }

        /// <summary>
        /// Returns groups ids and coordinates of given floorplan
        /// </summary>
        /// <param name="floorplan">Floorplan</param>
        /// <returns>Dictionary in format {IdGroup,PointF}</returns>
        public Dictionary<int, PointF> LoadGroupIds(Floorplan floorplan)
        {
            Dictionary<int, PointF> groupIds = new Dictionary<int, PointF>();

            using (SqliteConnection connection = new SqliteConnection(connectionString??""))
            {
                string query = String.Format("select IdGroup, X, Y from FloorplanGroup where IdFloorplan={0}", floorplan.Id);
                using (SqliteCommand cmd = new SqliteCommand(query, connection))
                {
                    connection.Open();
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            groupIds.Add(Convert.ToInt32(reader["IdGroup"]), new PointF(Convert.ToSingle(reader["X"]), Convert.ToSingle(reader["Y"])));
                        }
                    }
                    connection.Close();
                }
            }
            return groupIds;
        }

        /// <summary>
        /// Inserts a floorplan and writes the new rowid into floorplan.Id. All its fields are bound
        /// as parameters.
        /// </summary>
        private void CreateFloorplan(Floorplan floorplan)
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                using (SqliteCommand cmd = new SqliteCommand("", connection))
                {
                    cmd.CommandText = "insert into [Floorplan](Name, Description, File) values(@Name, @Description, @File); ";
                    cmd.CommandText += "SELECT LAST_INSERT_ROWID();";
                    cmd.Parameters.AddWithValue("Name", floorplan.Name);
                    cmd.Parameters.AddWithValue("Description", floorplan.Description);
                    cmd.Parameters.AddWithValue("File", floorplan.File);
                    connection.Open();
                    floorplan.Id = Convert.ToInt32(cmd.ExecuteScalar());
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Creates or updates the floorplan row, then writes the position of each node and group on
        /// it. Positions are only updated here. The placement rows themselves come from
        /// AddToFloorplan.
        /// </summary>
        public void SaveFloorplan(Floorplan floorplan)
        {
            if (floorplan.Id == 0)
            {
                CreateFloorplan(floorplan);
            }
            else
            {
                using (SqliteConnection connection = new SqliteConnection(connectionString))
                {
                    using (SqliteCommand cmd = new SqliteCommand("", connection))
                    {
                        cmd.CommandText = String.Format("update [Floorplan] set Name=@Name, Description=@Description, File=@File where IdFloorplan={0}",
                             floorplan.Id);

                        cmd.Parameters.AddWithValue("Name", floorplan.Name);
                        cmd.Parameters.AddWithValue("Description", floorplan.Description);
                        cmd.Parameters.AddWithValue("File", floorplan.File);
                        connection.Open();
                        cmd.ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }

            foreach (NodeLocation nl in floorplan.Nodes)
            {
                SaveNodeLocation(floorplan,nl);
            }

            foreach (GroupLocation gl in floorplan.Groups)
            {
                SaveGroupLocation(floorplan, gl);
            }
        }

        /// <summary>
        /// Updates an existing placement row. If no row exists for this node and floorplan, the
        /// UPDATE matches nothing and no position is stored.
        /// </summary>
        private void SaveNodeLocation(Floorplan floorplan,NodeLocation nodeLocation)
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                using (SqliteCommand cmd = new SqliteCommand("", connection))
                {
                    // Invariant culture keeps '.' as the decimal mark. A value of 12.5 becomes
                    // 12.5 in the SQL, instead of the 12,5 some cultures produce, which would
                    // split into two values.
                    cmd.CommandText = String.Format("update FloorplanNode set X={0}, Y={1} where IdNode={2} and IdFloorplan={3};",
                        nodeLocation.Location.X.ToString(System.Globalization.CultureInfo.InvariantCulture), nodeLocation.Location.Y.ToString(System.Globalization.CultureInfo.InvariantCulture), nodeLocation.Node.Id,floorplan.Id);
                    connection.Open();
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Group counterpart of SaveNodeLocation, with the same update-only rule and culture
        /// handling.
        /// </summary>
        private void SaveGroupLocation(Floorplan floorplan, GroupLocation groupLocation)
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                using (SqliteCommand cmd = new SqliteCommand("", connection))
                {
                    cmd.CommandText = String.Format("update FloorplanGroup set X={0}, Y={1} where IdGroup={2} and IdFloorplan={3};",
                        groupLocation.Location.X.ToString(System.Globalization.CultureInfo.InvariantCulture), groupLocation.Location.Y.ToString(System.Globalization.CultureInfo.InvariantCulture), groupLocation.Group.Id, floorplan.Id);
                    connection.Open();
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Deletes the floorplan and its node and group placements outright, placements first. On
        /// failure the log includes the SQL that was built.
        /// </summary>
        public void DeleteFloorplan(Floorplan floorplan)
        {
            string query = "";
            try {
                using (SqliteConnection connection = new SqliteConnection(connectionString))
                {
                    using (SqliteCommand cmd = new SqliteCommand("", connection))
                    {
                        cmd.CommandText = String.Format("delete from FloorplanNode where IdFloorplan={0};\r\n", floorplan.Id);
                        cmd.CommandText += String.Format("delete from FloorplanGroup where IdFloorplan={0};\r\n", floorplan.Id);
                        cmd.CommandText += String.Format("delete from Floorplan where IdFloorplan={0};", floorplan.Id);
                        // Copied out so the catch block can log the statements even though the
                        // command has been disposed.
                        query = cmd.CommandText;
                        connection.Open();
                        cmd.ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("SqlLiteRepository.DeleteFloorplan(): " + ex.Message + " - query:" + query);
            }
        }

        /// <summary>
        /// Places a node on a floorplan. A floorplan with Id 0 is inserted first so the placement
        /// can use its new Id.
        /// </summary>
        public void AddToFloorplan(Floorplan floorplan, NodeLocation nodeLocation)
        {
            if (floorplan.Id == 0)
            {
                CreateFloorplan(floorplan);
            }
            
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                using (SqliteCommand cmd = new SqliteCommand("", connection))
                {
                    // Coordinates are formatted with invariant culture for the same reason as in
                    // SaveNodeLocation.
                    cmd.CommandText = String.Format("insert into FloorplanNode(IdNode,IdFloorplan,X,Y) values({0},{1},{2},{3});",
                        nodeLocation.Node.Id, floorplan.Id,nodeLocation.Location.X.ToString(System.Globalization.CultureInfo.InvariantCulture), nodeLocation.Location.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    connection.Open();
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Places a group on a floorplan, creating the floorplan first if its Id is 0.
        /// </summary>
        public void AddToFloorplan(Floorplan floorplan, GroupLocation groupLocation)
        {
            if (floorplan.Id == 0)
            {
                CreateFloorplan(floorplan);
            }

            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                using (SqliteCommand cmd = new SqliteCommand("", connection))
                {
                    cmd.CommandText = String.Format("insert into FloorplanGroup(IdGroup,IdFloorplan,X,Y) values({0},{1},{2},{3});",
                        groupLocation.Group.Id, floorplan.Id, groupLocation.Location.X.ToString(System.Globalization.CultureInfo.InvariantCulture), groupLocation.Location.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    cmd.CommandText += "SELECT LAST_INSERT_ROWID();";
                    connection.Open();
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Removes one node's placement. The node and the floorplan remain.
        /// </summary>
        public void RemoveFromFloorplan(Floorplan floorplan, NodeLocation nodeLocation)
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                using (SqliteCommand cmd = new SqliteCommand("", connection))
                {
                    cmd.CommandText = String.Format("delete from FloorplanNode where IdFloorplan={0} and IdNode={1};",
                        floorplan.Id, nodeLocation.Node.Id);
                    connection.Open();
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Removes one group's placement. The group and the floorplan remain.
        /// </summary>
        public void RemoveFromFloorplan(Floorplan floorplan, GroupLocation groupLocation)
        {
            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                using (SqliteCommand cmd = new SqliteCommand("", connection))
                {
                    cmd.CommandText = String.Format("delete from FloorplanGroup where IdFloorplan={0} and IdGroup={1};",
                        floorplan.Id, groupLocation.Group.Id);
                    connection.Open();
                    cmd.ExecuteNonQuery();
                    connection.Close();
                }
            }
        }
        #endregion
    }
}
