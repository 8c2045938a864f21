/*
 * Exercises the Remedical feature of V2 terminals against the shared server: uploading scan data
 * with thumbnails, listing, pairing and finishing exams, uploading a report and reading its images
 * back, and searching research projects. Connect adds the account only when the server does not
 * have it yet, so a test can connect the same device twice. WriteVid builds .vid inputs in the
 * fixture's work folder, and Read fetches what the server stored for an uploaded file from the
 * last segment of its URL. Results on the server side are checked through V2Exams, its HTTP
 * storage and its call log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.Common.Vid2;
using Alsaren.vCloud.Protocol.Infrastructures;
using SkiaSharp;
using WingInterfaceLibrary.Enum;
using Xunit;

namespace Alsaren.vCloud.Common.FIS.Tests
{
    /// <summary>
    /// Shares the server fixture with the other classes of the collection and runs one after
    /// another with them.
    /// </summary>
    [Collection("server")]
    public class V2RemedicalTests
    {
        private readonly ServerFixture _fixture;

        public V2RemedicalTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        private (IvCloudTerminalV2, IRemedicalV2) Connect(string name)
        {
            // The exams test connects the same name a second time, so the account is added on the
            // first connection only.
            if (!_fixture.Server.Accounts.ContainsKey(name))
            {
                _fixture.Server.AddAccount(name, "pw", "Clinic R2");
            }
            var terminal = _fixture.ConnectV2(_fixture.V2ConnectionInfo(name, "pw", TerminalFeatureType.Remedical));
            return (terminal, terminal.GetFeature<IRemedicalV2>(TerminalFeatureType.Remedical));
        }

        /// <summary>A .vid of one JPEG frame, written through the Vid2 library.</summary>
        private string WriteVid(string name, byte[] frame)
        {
            // The file is named after the caller's name inside the fixture's work folder, so each
            // test gets its own file.
            var path = Path.Combine(_fixture.WorkFolder, name + ".vid");
            using (var vid = new AlsarenImageData(path, OperationMode.CreateMode))
            {
                // One probe with a Carotid application in the Vascular category; these values
                // reappear on the server's exam data.
                vid.AddProbe(new AlsarenProbe("L10", AlsarenProbeType.Sampling, new AlsarenApplication("Carotid", "1", "Vascular", "2", false), 30));
                // One image of 160 by 120 holding the given encoded frame.
                vid.AddImage(new AlsarenImage(0, 160, 120, frame));
            }
            return path;
        }

        /// <summary>
        /// The last path segment is percent-decoded before the storage lookup, so a segment a%20b
        /// is read as a b.
        /// </summary>
        private byte[] Read(string url) => _fixture.Server.Http.ReadStorage(Uri.UnescapeDataString(url.Split('/').Last()));

        [Fact]
        public void UploadsScanDataWithThumbnailsAndRecreatesAnExamTheServerLost()
        {
            // Thumbnail upload is a server-wide switch, turned off again in the finally block.
            _fixture.Server.V2Config.IsUploadThumbnail = true;
            try
            {
                var (terminal, remedical) = Connect("v2-rem-scan");
                var changes = new List<string>();
                // Upload events arrive off the test thread, so each is recorded as id, change type
                // and status under a lock.
                remedical.ScanDataChanged += (s, e) => { lock (changes) { changes.Add($"{e.ScanData.Id} {e.ChangeType} {e.ScanData.Status}"); } };
                // Succeeds once exactly n removals have been recorded.
                Func<int, bool> removed = n => ServerFixture.WaitFor(() => { lock (changes) { return changes.Count(c => c.Contains("Removed")) == n; } }, 20);
                // A blank 160 by 120 bitmap encoded as JPEG at quality 90 serves as the frame and
                // as the expected cover image.
                using var bitmap = new SKBitmap(160, 120);
                var frame = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
                var patient = new PatientScanInfo { PatientId = "P1", FirstName = "Ann", IsMale = false, Height = 162.5f, Weight = 54.5f };
                // The two overloads take the exam either as a record object or as separate ids;
                // the first is a scan, the second a movie.
                var first = remedical.CreateScanData("P1", new vCloudExamRecord("", "E1", "W1"), WriteVid("v2-first", frame), VidType.Scan, "Carotid", patient, UploadStatus.Idle);
                var second = remedical.CreateScanData("P1", "E1", "W1", WriteVid("v2-second", frame), VidType.AlsarenVidMovie, "Carotid", patient, UploadStatus.Idle);
                // Creating the first scan data also writes a .sd file beside its .vid.
                var files = new[] { first.VidFilePath, second.VidFilePath, Path.ChangeExtension(first.VidFilePath, ".sd") };
                Assert.True(files.All(File.Exists));
                var vid = File.ReadAllBytes(first.VidFilePath);
                remedical.UploadScanData(first);
                remedical.UploadScanData(second);
                Assert.True(removed(2));
                // The first upload walks from Idle through Waiting, Uploading and Uploaded before
                // being removed.
                Assert.Equal(new[] { "Added Idle", "Update Waiting", "Update Uploading", "Update Uploaded", "Removed Uploaded" },
                    changes.Where(c => c.StartsWith(first.Id)).Select(c => c.Substring(first.Id.Length + 1)));
                // After the uploads every local file is deleted and the feature lists no scan
                // data.
                Assert.False(files.Any(File.Exists) || remedical.GetScanDatas().Any());
                var exam = _fixture.Server.V2Exams.Values.Single(e => e.Device == "v2-rem-scan");
                var datas = exam.Datas.ToArray();
                Assert.Equal(("E1", "Ann", "Carotid", "Vascular"), (exam.ExamId, exam.PatientName, datas[0].Application, datas[0].ApplicationCategory));
                // The scan is stored as a single file and the movie as a movie.
                Assert.Equal(new[] { RemedicalFileDataTypeEnum.AlsarenVidSingle, RemedicalFileDataTypeEnum.AlsarenVidMovie }, datas.Select(d => d.FileDataType));
                // The uploaded .vid is stored byte for byte, and the cover is the frame itself.
                Assert.Equal(vid, Read(datas[0].FileToken));
                Assert.Equal(frame, Read(datas[0].CoverImageToken));
                // The preview is stored 100 pixels high.
                Assert.Equal(100, SKBitmap.Decode(Read(datas[0].PreviewFileToken)).Height);
                var info = remedical.GetvCloudExamInfo(exam.Code).PatientScanInfo;
                // Height and weight survive the upload as given.
                Assert.Equal((162.5f, 54.5f), (info.Height, info.Weight));

                // the server lost the exam: the upload's error 4015 makes the code create it again under its code
                _fixture.Server.V2Exams.TryRemove(exam.Code, out _);
                remedical.UploadScanData(remedical.CreateScanData("P1", "E1", "W1", WriteVid("v2-third", frame), VidType.Scan, "Carotid", patient, UploadStatus.Idle));
                Assert.True(removed(3));
                // The recreated exam holds only the third file.
                Assert.Single(_fixture.Server.V2Exams[exam.Code].Datas);
                terminal.Disconnect();
            }
            finally
            {
                _fixture.Server.V2Config.IsUploadThumbnail = false;
            }
        }

        [Fact]
        public void ListsPairsAndFinishesExamsAndForgetsThemWhenTheCacheIsCleared()
        {
            var (terminal, remedical) = Connect("v2-rem-exams");
            // An exam the server issues to this device for a male patient named Bob.
            var issued = _fixture.Server.IssueV2Exam("v2-rem-exams", "Bob", "Male");
            // Asking for the collecting record code creates an exam on the server in Init status
            // for this device.
            var collecting = remedical.GetCollcetingRecordCode();
            Assert.Equal((RecordStatusEnum.Init, "v2-rem-exams"), (_fixture.Server.V2Exams[collecting].Status, _fixture.Server.V2Exams[collecting].Device));
            var list = remedical.GetvCloudExamList();
            // The issued exam is listed before the collecting one.
            Assert.Equal(new[] { issued, collecting }, list.Select(e => e.ExamPairInfo.ExamIdInServer));
            Assert.Equal(("Bob", true), (list[0].PatientScanInfo.LastName, list[0].PatientScanInfo.IsMale));
            // A second listing right after is empty: exams already listed are not returned again.
            Assert.Empty(remedical.GetvCloudExamList());
            Assert.Equal("Bob", remedical.GetvCloudExamInfo(issued).PatientScanInfo.LastName);
            // Pairs the local exam and patient ids with the issued exam, so the exam can be
            // finished by its local id.
            Assert.True(remedical.UpdateExamPairInfo(new List<ExamPairInfo> { new ExamPairInfo("E-local", "P-local", issued, list[0].ExamPairInfo.PatientIdInServer) }));
            Assert.True(remedical.FinishvCloudExam("E-local"));
            Assert.Equal(RecordStatusEnum.Finish, _fixture.Server.V2Exams[issued].Status);
            // A second finish of the same local id returns false.
            Assert.False(remedical.FinishvCloudExam("E-local"));
            remedical.ClearExamRecorderCache();
            terminal.Disconnect();

            // the next log on starts from the cleared cache: the exam still open is listed again
            (terminal, remedical) = Connect("v2-rem-exams");
            // Only the collecting exam is listed, as the issued one was finished.
            Assert.Equal(collecting, remedical.GetvCloudExamList().Single().ExamPairInfo.ExamIdInServer);
            terminal.Disconnect();
        }

        [Fact]
        public void UploadsAReportAndGetsItsImagesBack()
        {
            // The server's preview folder for report R-v2 gets two images, which come back below
            // in file order.
            var folder = Directory.CreateDirectory(_fixture.Server.ReportPreviewFolder("R-v2")).FullName;
            File.WriteAllBytes(Path.Combine(folder, "1.jpg"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(folder, "2.jpg"), new byte[] { 4, 5 });
            var json = Path.Combine(_fixture.WorkFolder, "report.json");
            // The report JSON carries the id R-v2, a template with one element and one text value;
            // the server keeps the template and the data as separate JSON.
            File.WriteAllText(json, "{\"Id\":\"R-v2\",\"Template\":{\"Blocks\":[{\"Elements\":[{\"Id\":\"el-1\",\"Tag\":{\"Id\":\"t1\",\"Name\":\"Finding\"}}]}]}," +
                "\"ElementValues\":[{\"Key\":{\"Id\":\"t1\",\"Name\":\"Finding\"},\"Value\":{\"Type\":\"TextElementValue\",\"Text\":\"normal\"}}],\"MeasureElementValues\":[]}");
            var pdf = Path.Combine(_fixture.WorkFolder, "report.pdf");
            File.WriteAllBytes(pdf, new byte[] { 37, 80, 68, 70 });
            var (terminal, remedical) = Connect("v2-rem-report");
            UploadReportResultEventArgs result = null;
            remedical.UploadReportResultChanged += (s, e) => result = e;
            // The result arrives later through UploadReportResultChanged, so the test waits for
            // it.
            remedical.UploadReport(new ReportInfoDTO("P3", "E3", null, pdf, json, default, default, "en-US", new PatientScanInfo { PatientId = "P3" }, null));
            Assert.True(ServerFixture.WaitFor(() => result != null, 20));
            Assert.Equal((true, "R-v2", "E3"), (result.IsSuccess, result.ReportId, result.ExamId));
            var report = _fixture.Server.V2Exams.Values.Single(e => e.Device == "v2-rem-report").Reports["R-v2"];
            Assert.Equal(("E3", "en-US"), (report.DeviceExamId, report.LanguageCode));
            Assert.Contains("\"Finding\"", report.ReportTemplateJson);
            Assert.Contains("el-1", report.ReportDatasJson);
            // The PDF is stored byte for byte, and its URL is also the share URL of the report
            // images.
            Assert.Equal(new byte[] { 37, 80, 68, 70 }, Read(report.ReportPDFUrl));
            var images = remedical.GetReportImagesByExamId("E3").Single();
            Assert.Equal(new[] { new byte[] { 1, 2, 3 }, new byte[] { 4, 5 } }, images.ReportImages);
            Assert.Equal(report.ReportPDFUrl, images.ShareUrl);
            terminal.Disconnect();
        }

        [Fact]
        public void ListsResearchProjectsByKeyword()
        {
            _fixture.Server.ResearchProjects["RP-liver"] = "Liver fibrosis study";
            _fixture.Server.ResearchProjects["RP-thyroid"] = "Thyroid nodule study";
            var (terminal, remedical) = Connect("v2-rem-research");
            // The keyword is given with surrounding spaces and still matches only the liver
            // project.
            Assert.Equal("RP-liver", remedical.GetResearchProjectList(" liver ").Single().ProjectCode);
            // A null keyword lists every project, in code order.
            Assert.Equal(new[] { "RP-liver", "RP-thyroid" }, remedical.GetResearchProjectList(null).Select(p => p.ProjectCode));
            terminal.Disconnect();
        }
    }
}
