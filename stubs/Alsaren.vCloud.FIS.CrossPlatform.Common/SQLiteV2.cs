// Stands in for the V2 exam-record cache of Alsaren.vCloud.FIS.CrossPlatform.Common.SQLite (not served by any registry): a SQLite
// file (Microsoft.Data.Sqlite) in the working folder; each row is one cache item as JSON, keyed by its type and its own key.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace Alsaren.vCloud.FIS.CrossPlatform.Common.SQLite
{
    public class ExamRecordCacheForIssuedCases
    {
        public ExamRecordCacheForIssuedCases(string examId, string examRecordId, string workOrderId, string patientIdInServer)
        {
            ExamId = examId;
            ExamRecordId = examRecordId;
            WorkOrderId = workOrderId;
            PatientIdInServer = patientIdInServer;
        }

        public string ExamId { get; set; }

        public string ExamRecordId { get; }

        public string WorkOrderId { get; }

        public string PatientIdInServer { get; }
    }

    public class ExamRecordCacheForResearch
    {
        public ExamRecordCacheForResearch(string examId, string examRecordId, string workOrderId, string projectCode)
        {
            ProjectCodeWithExamId = projectCode + "_" + examId;
            ExamRecordId = examRecordId;
            WorkOrderId = workOrderId;
        }

        public string ProjectCodeWithExamId { get; set; }

        public string ExamRecordId { get; set; }

        public string WorkOrderId { get; }
    }

    public class PatientRelationship
    {
        public PatientRelationship()
        {
        }

        public PatientRelationship(string patientIdInUSMachine, string patientIdInServer)
        {
            PatientIdInUSMachine = patientIdInUSMachine;
            PatientIdInServer = patientIdInServer;
        }

        public string PatientIdInUSMachine { get; set; }

        public string PatientIdInServer { get; set; }
    }

    public class PatientRelationshipForResearch
    {
        public PatientRelationshipForResearch(string patientIdInUSMachine, string patientIdInServer, string projectCode)
        {
            ProjectCodeWithPatientIdInUSMachine = projectCode + "_" + patientIdInUSMachine;
            PatientIdInServer = patientIdInServer;
        }

        public string ProjectCodeWithPatientIdInUSMachine { get; set; }

        public string PatientIdInServer { get; }
    }

    /// <summary>When the issued exams were last fetched.</summary>
    public class OperateTimeInfo
    {
        public OperateTimeInfo(DateTime lastOperateTime)
        {
            LastOperateTime = lastOperateTime;
        }

        public DateTime LastOperateTime { get; }
    }

    public class RemedicalSQLiteHelperV2
    {
        private readonly object _locker = new object();
        private string _connectionString;

        public static RemedicalSQLiteHelperV2 Instance { get; } = new RemedicalSQLiteHelperV2();

        /// <summary>Raised when a patient relationship is saved, so that every holder of the list learns it.</summary>
        public event EventHandler<PatientRelationship> PatientRelationshipCreatedOrUpdated;

        /// <summary>Opens (or creates) RemedicalCacheV2.db in the folder.</summary>
        public void Initialize(string folder)
        {
            Directory.CreateDirectory(folder);
            lock (_locker)
            {
                _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, "RemedicalCacheV2.db") }.ToString();
                Execute("CREATE TABLE IF NOT EXISTS Cache (Type TEXT NOT NULL, Key TEXT NOT NULL, Json TEXT NOT NULL, PRIMARY KEY (Type, Key))");
            }
        }

        public IList<T> GetAll<T>()
        {
            var items = new List<T>();
            lock (_locker)
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();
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

        public void CreateOrUpdateExamRecordCache(ExamRecordCache cache) => Save(cache.ExamId, cache);

        public void CreateOrUpdateExamRecordCacheForIssuedCases(ExamRecordCacheForIssuedCases cache) => Save(cache.ExamRecordId, cache);

        public void CreateOrUpdateExamRecordCacheForResearch(ExamRecordCacheForResearch cache) => Save(cache.ProjectCodeWithExamId, cache);

        public void CreateOrUpdatePatientRelationshipForResearch(PatientRelationshipForResearch relationship) => Save(relationship.PatientIdInServer, relationship);

        public void CreateOrUpdateOperateTimeInfo(OperateTimeInfo info) => Save(nameof(OperateTimeInfo), info);

        public void CreateOrUpdatePatientRelationship(PatientRelationship relationship)
        {
            Save(relationship.PatientIdInServer, relationship);
            PatientRelationshipCreatedOrUpdated?.Invoke(this, relationship);
        }

        public void Reset()
        {
            lock (_locker)
            {
                Execute("DELETE FROM Cache");
            }
        }

        private void Save(string key, object item)
        {
            lock (_locker)
            {
                Execute("INSERT OR REPLACE INTO Cache (Type, Key, Json) VALUES ($type, $key, $json)",
                    ("$type", item.GetType().Name), ("$key", key), ("$json", JsonConvert.SerializeObject(item)));
            }
        }

        private void Execute(string sql, params (string Name, string Value)[] parameters)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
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
