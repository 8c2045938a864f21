// The stand-in server's answers to the V2 Remedical feature: exams (created by a device, issued to it, or reserved as its
// collecting record), the storage that scan data, cover and preview images and report PDFs go to, the data and reports added to
// an exam, the exam list and finish, the report previews (images in <data folder>/ReportPreviews/<device report id>/) and the
// research projects it is given.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WingInterfaceLibrary.DTO.Report;
using WingInterfaceLibrary.DTO.Storage;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.Interface;
using WingInterfaceLibrary.Request;
using WingInterfaceLibrary.Request.Examine;
using WingInterfaceLibrary.Request.Report;
using WingInterfaceLibrary.Request.Storage;
using WingInterfaceLibrary.ResearchEdition;
using WingInterfaceLibrary.Result;
using WingInterfaceLibrary.Result.Examine;

namespace VCloudServer
{
    /// <summary>A V2 exam of a device, with the scan data and the reports (by device report id) added to it.</summary>
    public class V2Exam
    {
        public string Code { get; set; }

        /// <summary>The account name of the device it belongs to.</summary>
        public string Device { get; set; }

        /// <summary>The exam's id on the device (its patient info's ExamId).</summary>
        public string ExamId { get; set; }

        public string PatientCode { get; set; }

        public string PatientName { get; set; }

        public CreateExaminfoRequest Request { get; set; }

        public RecordStatusEnum Status { get; set; }

        public DateTime CreateTime { get; } = DateTime.UtcNow;

        public ConcurrentQueue<UploadExamDataRequest> Datas { get; } = new ConcurrentQueue<UploadExamDataRequest>();

        public ConcurrentDictionary<string, SaveUltrasonicReportRequest> Reports { get; } = new ConcurrentDictionary<string, SaveUltrasonicReportRequest>();
    }

    public partial class StandInServer
    {
        private readonly ConcurrentDictionary<string, string> _v2PatientCodes = new ConcurrentDictionary<string, string>();

        /// <summary>The V2 exams by their code.</summary>
        public ConcurrentDictionary<string, V2Exam> V2Exams { get; } = new ConcurrentDictionary<string, V2Exam>();

        /// <summary>The research projects devices may take part in: name by project code.</summary>
        public ConcurrentDictionary<string, string> ResearchProjects { get; } = new ConcurrentDictionary<string, string>();

        /// <summary>The folder whose images are the previews of a report, by the report's id on the device.</summary>
        public string ReportPreviewFolder(string reportId) => Path.Combine(DataFolder, "ReportPreviews", Path.GetFileName(reportId ?? ""));

        /// <summary>Issues an exam to a device, as a doctor does on the web; returns its code.</summary>
        public string IssueV2Exam(string terminalName, string patientName, string sex)
        {
            var request = new CreateExaminfoRequest { PatientInfo = new List<WingInterfaceLibrary.DTO.Common.DataItemDTO> { new() { Key = "Sex", Value = sex } } };
            var exam = NewExam(Accounts[terminalName], request, null);
            exam.PatientName = patientName;
            return exam.Code;
        }

        private V2Exam NewExam(Account account, CreateExaminfoRequest request, string code)
        {
            string Item(string key) => request.PatientInfo?.FirstOrDefault(i => i.Key == key)?.Value;
            var id = Item("ID") ?? Item("AnimalInfoID");
            var name = Item("Name") ?? Item("AnimalInfoName");
            var exam = new V2Exam
            {
                Code = string.IsNullOrEmpty(code) ? Guid.NewGuid().ToString("N") : code, Device = account.Name, ExamId = Item("ExamId"), Request = request,
                PatientCode = !string.IsNullOrEmpty(request.PatientCode) ? request.PatientCode
                    : _v2PatientCodes.GetOrAdd($"{account.Organization ?? account.Name}/{id ?? Guid.NewGuid().ToString()}", _ => Guid.NewGuid().ToString("N")),
                // devices send the name Base64-encoded (Base64CryptionHelper)
                PatientName = name == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(name))
            };
            return V2Exams.GetOrAdd(exam.Code, exam);
        }

        /// <summary>The exam of this code that the device of this token holds; null when none.</summary>
        private V2Exam ExamOf(string token, string code)
        {
            var account = V2Account(token);
            return V2Exams.TryGetValue(code ?? "", out var exam) && exam.Device == account.Name ? exam : null;
        }

        /// <summary>Whether storage holds the file of this URL (a StorageUrl it handed out).</summary>
        private bool Stored(string url) => Http.ReadStorage(Uri.UnescapeDataString(url.Substring(url.LastIndexOf('/') + 1))) != null;

        private static QueryExamInfoResult ExamInfo(V2Exam exam)
        {
            return exam == null ? null : new QueryExamInfoResult
            {
                ExamCode = exam.Code, PatientCode = exam.PatientCode, ExamStatus = exam.Status, CreateTime = exam.CreateTime, PatientName = exam.PatientName,
                PatientSex = exam.Request.PatientInfo?.FirstOrDefault(i => i.Key == "Sex" || i.Key == "AnimalInfoSex")?.Value,
                PatientAgeInfo = exam.Request.PatientInfo?.Where(i => i.Key.StartsWith("Age")).ToList(), PatientInfoExtList = exam.Request.PatientScanInfoList
            };
        }

        partial void AddV2RemedicalHandlers()
        {
            Http.Rpc<CreateExaminfoRequest>(nameof(IRemedicalService), "CreateExamInfoAsync", request =>
            {
                var exam = NewExam(V2Account(request.Token), request, request.ExamRecordCode);
                return new CreateExaminfoResult { ExamCode = exam.Code, PatientCode = exam.PatientCode };
            });
            Http.Rpc<FileServiceRequest>(nameof(IStorageService), "GetAuthorizationAsync", request =>
            {
                V2Account(request.Token);
                var name = request.IsRechristen ? Guid.NewGuid().ToString("N") + Path.GetExtension(request.FileName) : Path.GetFileName(request.FileName);
                return new StorageServiceSettingDTO { StorageUrl = Http.StorageUrl(name), ContentType = "application/octet-stream", Authorization = Authorization(name) };
            });
            Http.Rpc<UploadExamDataRequest>(nameof(IRemedicalService), "UploadExamDataAsync", request =>
            {
                var exam = ExamOf(request.Token, request.ExamCode) ?? throw new RpcError(4015, "exam not found");
                if (exam.Status == RecordStatusEnum.Done || exam.Status == RecordStatusEnum.Finish)
                {
                    throw new RpcError(4002, "exam finished");
                }
                var files = new[] { request.FileToken, request.CoverImageToken, request.PreviewFileToken }.Concat(request.ImgList?.Select(i => i.FileToken) ?? new string[0]);
                if (string.IsNullOrEmpty(request.FileToken) || !files.Where(f => !string.IsNullOrEmpty(f)).All(Stored))
                {
                    return false;
                }
                exam.Datas.Enqueue(request);
                exam.Status = RecordStatusEnum.InProgress;
                return true;
            });
            Http.Rpc<DeviceFinishExamRequest>(nameof(IRemedicalService), "DeviceFinishExamAsync", request =>
            {
                var exams = request.Records?.Select(code => ExamOf(request.Token, code)).ToList();
                if (exams == null || exams.Contains(null))
                {
                    return false;
                }
                exams.ForEach(e => e.Status = RecordStatusEnum.Finish);
                return true;
            });
            Http.Rpc<QueryExamListRequest>(nameof(IRemedicalService), "QueryExamListAsync", request =>
            {
                var account = V2Account(request.Token);
                var exams = V2Exams.Values.Where(e => e.Device == account.Name && (int)e.Status == (int)request.ExamStatus
                    && e.CreateTime >= request.StartTime.ToUniversalTime() && e.CreateTime <= request.EndTime.ToUniversalTime()).OrderBy(e => e.CreateTime).ToList();
                return new PageResult<QueryExamInfoResult>
                {
                    PageData = exams.Skip((request.PageIndex - 1) * request.PageSize).Take(request.PageSize).Select(ExamInfo).ToList(), TotalCount = exams.Count
                };
            });
            Http.Rpc<QueryExamInfoRequest>(nameof(IRemedicalService), "QueryExamInfoAsync", request => ExamInfo(ExamOf(request.Token, request.ExamCode)));
            // the record a device collects data into: a new exam of its own
            Http.Rpc<TokenRequest>(nameof(IRemedicalService), "GetCollcetingRecordCodeAsync", request => NewExam(V2Account(request.Token), new CreateExaminfoRequest(), null).Code);
            Http.Rpc<SaveUltrasonicReportRequest>(nameof(IReportService), "SaveUltrasonicReportAsync", request =>
            {
                var account = V2Account(request.Token);
                var exam = V2Exams.Values.Where(e => e.Device == account.Name && e.ExamId == request.DeviceExamId).OrderBy(e => e.CreateTime).LastOrDefault()
                    ?? throw new RpcError(4016, "exam not found");
                if (string.IsNullOrEmpty(request.DeviceReportId) || (!string.IsNullOrEmpty(request.ReportPDFUrl) && !Stored(request.ReportPDFUrl)))
                {
                    return false;
                }
                exam.Reports[request.DeviceReportId] = request;
                return true;
            });
            Http.Rpc<GetDeviceExamReportsRequest>(nameof(IReportService), "GetDeviceExamReportsAsync", request =>
                ExamOf(request.Token, request.RecordCode)?.Reports.Values.Select(r => new DeviceExamReportDTO { ShareUrl = r.ReportPDFUrl, ReportPreviewList = Previews(r) }).ToList()
                ?? new List<DeviceExamReportDTO>());
            Http.Rpc<GetDeviceResearchProjectListRequest>(nameof(IResearchEditionService), "GetDeviceResearchProjectListAsync", request =>
            {
                V2Account(request.Token);
                return ResearchProjects.Where(p => p.Value.Contains(request.Keyword ?? "", StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Key)
                    .Select(p => new ResearchProjectBaseDTO { ProjectCode = p.Key, ProjectName = p.Value }).ToList();
            });
        }

        /// <summary>A report's 2D preview: its images from the data folder, put in storage, their URLs joined by ';'.</summary>
        private List<ReportPreviewDTO> Previews(SaveUltrasonicReportRequest report)
        {
            var folder = ReportPreviewFolder(report.DeviceReportId);
            var urls = (Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f) : Enumerable.Empty<string>()).Select((f, i) =>
            {
                var name = $"{report.DeviceReportId}_{i}{Path.GetExtension(f)}";
                File.Copy(f, Path.Combine(DataFolder, "storage", name), true); // the storage folder of Http
                return Http.StorageUrl(name);
            }).ToList();
            return urls.Count == 0 ? new List<ReportPreviewDTO>()
                : new List<ReportPreviewDTO> { new ReportPreviewDTO { FileType = UploadFileTypeEnum.Report2d, FileToken = string.Join(";", urls) } };
        }
    }
}
