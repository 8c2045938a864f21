// Stands in for Alsaren.vCloud.FIS.CrossPlatform.Common.SQLite (not served by any registry): the exam-record cache, kept in a
// SQLite file (Microsoft.Data.Sqlite) in the working folder; each row is one cache item as JSON, keyed by its type and ExamId.
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.SQLite
{
    public class ExamRecordCache
    {
        public string ExamId { get; }

        public string ExamRecordId { get; set; }

        public string WorkOrderId { get; }

        public ExamRecordCache(string examId, string examRecordId, string workOrderId)
        {
            ExamId = examId;
            ExamRecordId = examRecordId;
            WorkOrderId = workOrderId;
        }
    }

    public class RemedicalSQLiteHelper
    {
        private readonly object _locker = new object();
        private string _connectionString;

        public static RemedicalSQLiteHelper Instance { get; } = new RemedicalSQLiteHelper();

        /// <summary>Opens (or creates) RemedicalCache.db in the folder.</summary>
        public void Initialize(string folder)
        {
            Directory.CreateDirectory(folder);
            lock (_locker)
            {
                _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, "RemedicalCache.db") }.ToString();
                Execute("CREATE TABLE IF NOT EXISTS Cache (Type TEXT NOT NULL, Key TEXT NOT NULL, Json TEXT NOT NULL, PRIMARY KEY (Type, Key))");
            }
        }

        public List<T> GetAll<T>()
        {
            var items = new List<T>();
            lock (_locker)
            {
                using var connection = Open();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT Json FROM Cache WHERE Type = $type";
                command.Parameters.AddWithValue("$type", typeof(T).Name);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    items.Add(JsonConvert.DeserializeObject<T>(reader.GetString(0)));
                }
            }
            return items;
        }

        public void CreateOrUpdateExamRecordCache(ExamRecordCache cache)
        {
            lock (_locker)
            {
                Execute("INSERT OR REPLACE INTO Cache (Type, Key, Json) VALUES ($type, $key, $json)",
                    ("$type", nameof(ExamRecordCache)), ("$key", cache.ExamId), ("$json", JsonConvert.SerializeObject(cache)));
            }
        }

        public void Reset()
        {
            lock (_locker)
            {
                Execute("DELETE FROM Cache");
            }
        }

        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            return connection;
        }

        private void Execute(string sql, params (string Name, string Value)[] parameters)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value ?? string.Empty);
            }
            command.ExecuteNonQuery();
        }
    }
}
