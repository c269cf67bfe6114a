/*
 * Finds a SQL Server instance by name on the network, opens one SQL-authenticated connection to
 * it, and runs queries and database switches over that connection. Calls must follow an order:
 * FindSqlServer fills _serverAddress, Authenticate needs that address and stores the connection in
 * _connection, and DoQuery, ListDatabases, ChangeDatabase and ListTables all require that
 * connection to be open. FindSqlServer and the two print methods swallow errors and only log them.
 * Authenticate reports failure as false, and the remaining methods log and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sql;
using Microsoft.Data.SqlClient;

namespace Cloud_Gateway_Assistant.Database
{
    public class DatabaseManager
    {
        /// <summary>
        /// Stays null until FindSqlServer finds a matching instance; a later search without a match
        /// keeps the previous value.
        /// </summary>
        private string _serverAddress;
        /// <summary>
        /// Shared by every query method; each Authenticate call that gets past the address check
        /// replaces it.
        /// </summary>
        private SqlConnection? _connection;
        private readonly Logger _logger = new Logger();

        /// <summary>
        /// Sucht nach einem SQL-Server (DATEV_DBENGINE) unter Verwendung von SqlDataSourceEnumerator.
        /// </summary>
        public void FindSqlServer()
        {
            _logger.WriteToFile("Starte SQL-Server-Suche via SqlDataSourceEnumerator.");
            try
            {
                // GetDataSources broadcasts on the network and blocks until instances answer. Each
                // row carries ServerName and InstanceName, and a default instance has an empty
                // InstanceName that never matches.
                foreach (DataRow row in SqlDataSourceEnumerator.Instance.GetDataSources().Rows)
                {
                    // ToString turns a DBNull cell into an empty string, so missing names never
                    // cause a null reference here.
                    string server = row["ServerName"].ToString();
                    string instance = row["InstanceName"].ToString();
                    _logger.WriteToFile($"Gefunden: {server}\\{instance}");
                    if (instance.Equals("DATEV_DBENGINE", StringComparison.OrdinalIgnoreCase))
                    {
                        // The first matching row wins; for example, server PC1 with the matching
                        // instance INSTANCE gives PC1\INSTANCE.
                        _serverAddress = server + "\\" + instance;
                        _logger.WriteToFile($"SQL-Server gefunden: {_serverAddress}");
                        return;
                    }
                }
                _logger.WriteToFile("SQL-Server mit Instanz DATEV_DBENGINE nicht gefunden.");
            }
            catch (Exception ex)
            {
                _logger.WriteToFile("Fehler beim Auflisten der SQL-Server: " + ex.Message);
            }
        }

        /// <summary>
        /// Authentifiziert den Benutzer auf dem gefundenen SQL-Server unter Verwendung von SQL-Authentifizierung.
        /// </summary>
        /// <param name="username">Benutzername.</param>
        /// <param name="password">Passwort.</param>
        /// <returns>true bei erfolgreicher Authentifizierung, sonst false.</returns>
        public bool Authenticate(string username, string password)
        {
            // Without a prior successful FindSqlServer there is no address, and the method returns
            // false without touching _connection.
            if (string.IsNullOrEmpty(_serverAddress))
            {
                _logger.WriteToFile("Authentifizierung fehlgeschlagen: Kein gültiger SQL-Server gefunden.");
                return false;
            }

            // A null username or password becomes an empty string instead of throwing here. The
            // initial database is master, so queries run there until ChangeDatabase is called.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = _serverAddress,
                InitialCatalog = "master",
                UserID = username ?? string.Empty,
                Password = password ?? string.Empty,
                TrustServerCertificate = true
            };
            string connectionString = builder.ConnectionString;
            try
            {
                _logger.WriteToFile($"Versuche Verbindung zu SQL-Server {_serverAddress} als Benutzer '{username}'.");
                // The connection is assigned before Open, so after a failed login _connection
                // holds a connection that is not open and the query methods refuse to run.
                _connection = new SqlConnection(connectionString);
                _connection.Open();
                _logger.WriteToFile("Verbindung erfolgreich aufgebaut.");
                return true;
            }
            catch (Exception ex)
            {
                _logger.WriteToFile("Authentifizierung fehlgeschlagen: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Führt eine SQL-Abfrage aus und gibt das Ergebnis als DataTable zurück.
        /// </summary>
        /// <param name="query">Die SQL-Abfrage.</param>
        /// <returns>DataTable mit dem Ergebnis.</returns>
        public DataTable DoQuery(string query)
        {
            // Refuses to run unless Authenticate opened the connection, throwing
            // InvalidOperationException rather than letting Fill open it implicitly.
            if (_connection == null || _connection.State != ConnectionState.Open)
            {
                string msg = "Abfrage fehlgeschlagen: Keine aktive Verbindung zum SQL-Server.";
                _logger.WriteToFile(msg);
                throw new InvalidOperationException(msg);
            }
            try
            {
                _logger.WriteToFile("Führe Query aus: " + query);
                // The query text is executed as given. The command and adapter are disposed while
                // the shared connection stays open for later calls.
                using (SqlCommand command = new SqlCommand(query, _connection))
                using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                {
                    DataTable table = new DataTable();
                    adapter.Fill(table);
                    _logger.WriteToFile("Query erfolgreich ausgeführt.");
                    return table;
                }
            }
            catch (Exception ex)
            {
                _logger.WriteToFile("Fehler bei DoQuery: " + ex.Message);
                // throw; rethrows with the original stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// Wechselt zu einer Datenbank, deren Name auf die Eingabe endet.
        /// </summary>
        /// <param name="inputDatabaseName">Eingabe, z.B. "smbdemo_01_ext".</param>
        public void ChangeDatabase(string inputDatabaseName)
        {
            try
            {
                if (_connection == null || _connection.State != ConnectionState.Open)
                {
                    string msg = "ChangeDatabase fehlgeschlagen: Keine aktive Verbindung zum SQL-Server.";
                    _logger.WriteToFile(msg);
                    throw new InvalidOperationException(msg);
                }
                var databases = ListDatabases();
                // The match is a case-insensitive suffix match, taking the first hit in the order
                // sys.databases returns rows. Input 01_ext matches both abc_01_ext and xyz_01_ext
                // and picks whichever comes first. An empty input matches the first database
                // because every string ends with the empty string, and a null input throws
                // ArgumentNullException.
                string matchingDatabase = databases.FirstOrDefault(db => db.EndsWith(inputDatabaseName, StringComparison.OrdinalIgnoreCase));
                if (string.IsNullOrEmpty(matchingDatabase))
                {
                    string msg = $"Keine Datenbank gefunden, die mit '{inputDatabaseName}' endet.";
                    _logger.WriteToFile(msg);
                    throw new InvalidOperationException(msg);
                }
                _logger.WriteToFile($"Wechsle zu Datenbank: {matchingDatabase} (Input: {inputDatabaseName})");
                // Switches the database of the shared connection, so later ListTables and DoQuery
                // calls run against it.
                _connection.ChangeDatabase(matchingDatabase);
                _logger.WriteToFile("Datenbankwechsel erfolgreich.");
            }
            catch (Exception ex)
            {
                // Errors thrown inside the try, including the two InvalidOperationExceptions
                // above, are logged a second time here and rethrown.
                _logger.WriteToFile("Fehler beim Wechseln der Datenbank: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Holt alle Tabellen aus der aktuell verwendeten Datenbank.
        /// </summary>
        /// <returns>Liste der Tabellennamen.</returns>
        public List<string> ListTables()
        {
            try
            {
                _logger.WriteToFile("Liste der Tabellen wird abgefragt.");
                // sys.tables is per database, so this lists the tables of the connection's current
                // database, which is master until ChangeDatabase succeeds.
                string query = "SELECT name FROM sys.tables";
                DataTable resultTable = DoQuery(query);
                List<string> tables = new List<string>();
                foreach (DataRow row in resultTable.Rows)
                {
                    tables.Add(row["name"].ToString());
                }
                _logger.WriteToFile($"Es wurden {tables.Count} Tabellen gefunden.");
                return tables;
            }
            catch (Exception ex)
            {
                _logger.WriteToFile("Fehler in ListTables: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Gibt alle Tabellen in der aktuellen Datenbank aus (für Debug-Zwecke).
        /// </summary>
        public void PrintTables()
        {
            try
            {
                // Unlike ListTables, this never throws: errors, including a closed connection,
                // only reach the log, and output goes to both log and console.
                List<string> tables = ListTables();
                if (tables.Count == 0)
                {
                    _logger.WriteToFile("Keine Tabellen gefunden.");
                    Console.WriteLine("Keine Tabellen gefunden.");
                }
                else
                {
                    _logger.WriteToFile("Gefundene Tabellen:");
                    Console.WriteLine("Gefundene Tabellen:");
                    foreach (var table in tables)
                    {
                        _logger.WriteToFile("- " + table);
                        Console.WriteLine("- " + table);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.WriteToFile("Fehler beim Ausgeben der Tabellen: " + ex.Message);
            }
        }

        /// <summary>
        /// Holt alle Datenbanken auf dem Server.
        /// </summary>
        /// <returns>Liste der Datenbanknamen.</returns>
        public List<string> ListDatabases()
        {
            try
            {
                _logger.WriteToFile("Liste der Datenbanken wird abgefragt.");
                // sys.databases covers the whole server, limited to the databases the login may
                // see.
                string query = "SELECT name FROM sys.databases";
                DataTable resultTable = DoQuery(query);
                List<string> databases = new List<string>();
                foreach (DataRow row in resultTable.Rows)
                {
                    databases.Add(row["name"].ToString());
                }
                _logger.WriteToFile($"Es wurden {databases.Count} Datenbanken gefunden.");
                return databases;
            }
            catch (Exception ex)
            {
                _logger.WriteToFile("Fehler in ListDatabases: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Gibt alle Datenbanken auf dem Server aus (für Debug-Zwecke).
        /// </summary>
        public void PrintDatabases()
        {
            try
            {
                // Like PrintTables, it swallows every error after logging it.
                List<string> databases = ListDatabases();
                if (databases.Count == 0)
                {
                    _logger.WriteToFile("Keine Datenbanken gefunden.");
                    Console.WriteLine("Keine Datenbanken gefunden.");
                }
                else
                {
                    _logger.WriteToFile("Gefundene Datenbanken:");
                    Console.WriteLine("Gefundene Datenbanken:");
                    foreach (var db in databases)
                    {
                        _logger.WriteToFile("- " + db);
                        Console.WriteLine("- " + db);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.WriteToFile("Fehler beim Ausgeben der Datenbanken: " + ex.Message);
            }
        }
    }
}
