// The stand-in server's answers to the V1 Remedical feature: exam records, the storage that scan data goes to, the scan data
// added to a record (its file must be in storage), and the report images of a patient, read from <data folder>/ReportImages/<patient id>/.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.Share;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminalDatas;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminialReords;

namespace VCloudServer
{
    /// <summary>An exam record as a terminal added it, with the scan data added to it.</summary>
    public class ExamRecord
    {
        public AddRecordRequest Request { get; set; }

        public ConcurrentQueue<AddRecordDataRequest1> Datas { get; } = new ConcurrentQueue<AddRecordDataRequest1>();
    }

    public partial class StandInServer
    {
        /// <summary>The exam records by their TerminalRecordId.</summary>
        public ConcurrentDictionary<string, ExamRecord> ExamRecords { get; } = new ConcurrentDictionary<string, ExamRecord>();

        /// <summary>The folder whose files are the report images of a patient.</summary>
        public string ReportImageFolder(string patientId) => Path.Combine(DataFolder, "ReportImages", Path.GetFileName(patientId ?? ""));

        partial void AddRemedicalHandlers()
        {
            V1.Handle<AddRecordRequest>((session, request) =>
            {
                var account = LoggedOn(request);
                if (account == null || account.Id != request.TerminalId)
                {
                    return Result(false);
                }
                var id = System.Guid.NewGuid().ToString("N");
                ExamRecords[id] = new ExamRecord { Request = request };
                return new AddRecordSuccess { TerminalRecordId = id };
            });
            V1.Handle<GetRecordRequest>((session, request) => LoggedOn(request) != null && ExamRecords.ContainsKey(request.TerminalRecordId ?? "")
                ? new GetRecordSuccess { TerminalRecordId = request.TerminalRecordId } : Result(false));
            V1.Handle<GetRemedicalStorageInfoRequest>((session, request) => LoggedOn(request) == null ? Result(false)
                : new GetServiceStorageInfoResult { StorageServerUrl = Http.BaseUrl + "/storage", StorageType = StorageType.Local });
            V1.Handle<AddRecordDataRequest1>((session, request) =>
            {
                var token = request.ImageFileToken ?? "";
                if (LoggedOn(request) == null || !ExamRecords.TryGetValue(request.TerminalRecordId ?? "", out var record)
                    || Http.ReadStorage(token.Substring(token.LastIndexOf('/') + 1)) == null)
                {
                    return Result(false);
                }
                record.Datas.Enqueue(request);
                return new AddRecordDataSuccess();
            });
            V1.Handle<GetShareReportImageByPatientIdRequest>((session, request) =>
            {
                var folder = ReportImageFolder(request.PatientId);
                return LoggedOn(request) == null ? Result(false) : new GetShareReportImageByPatientIdResult
                {
                    ReportImages = Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f)
                        .Select(f => new ByteBuffer { Data = File.ReadAllBytes(f) }).ToList() : new List<ByteBuffer>()
                };
            });
        }
    }
}
