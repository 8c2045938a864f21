// Stands in for Alsaren.vCloud.FIS.CrossPlatform.Common (not served by any registry): the types DTOConverter and the
// consultation data classes use, and the consultation-record cache, kept in a SQLite file (Microsoft.Data.Sqlite).
using System.IO;
using Microsoft.Data.Sqlite;

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.SQLite
{
    /// <summary>The cached link between a consultation record and its patient.</summary>
    public class ConsultationRecordCache
    {
        public string Id { get; set; }

        public string PatientUniqueKey { get; set; }
    }

    /// <summary>The consultation records made on this device, by Id, in ConsultationCache.db of the working folder.</summary>
    public class ConsultationSQLiteHelper
    {
        private readonly object _locker = new object();
        private string _connectionString;

        public static ConsultationSQLiteHelper Instance { get; } = new ConsultationSQLiteHelper();

        public void Initialize(string folder)
        {
            Directory.CreateDirectory(folder);
            lock (_locker)
            {
                _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, "ConsultationCache.db") }.ToString();
                Execute("CREATE TABLE IF NOT EXISTS ConsultationRecordCache (Id TEXT PRIMARY KEY, PatientUniqueKey TEXT)", null, null);
            }
        }

        public void CreateOrUpdateConsultationRecordCache(ConsultationRecordCache cache)
        {
            Execute("INSERT OR REPLACE INTO ConsultationRecordCache (Id, PatientUniqueKey) VALUES ($id, $key)", cache.Id, cache.PatientUniqueKey);
        }

        public void DeleteConsultationRecordCache(string id)
        {
            Execute("DELETE FROM ConsultationRecordCache WHERE Id = $id", id, null);
        }

        /// <summary>The patient key cached for the record; null when the record was not made here.</summary>
        public string GetPatientUniqueKey(string id)
        {
            return Execute("SELECT PatientUniqueKey FROM ConsultationRecordCache WHERE Id = $id", id, null) as string;
        }

        private object Execute(string sql, string id, string key)
        {
            lock (_locker)
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                command.Parameters.AddWithValue("$id", (object)id ?? System.DBNull.Value);
                command.Parameters.AddWithValue("$key", (object)key ?? System.DBNull.Value);
                return command.ExecuteScalar();
            }
        }
    }
}

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.Enum
{
    /// <summary>Windows (the consultation video's word) and Win (the terminal data's) are one.</summary>
    public enum EnumClientOSType
    {
        Win,
        Windows = Win,
        Mac
    }
}
