/*
 * Checks the Remedical feature of a V1 terminal. It covers exam records that are created, found
 * and cached, scan data files uploaded to storage and removed, and data left by one terminal found
 * at the next login. It also covers report images read by patient and a missing file that creates
 * no scan data. Connect adds the account only once, so a test can log in twice under one name and
 * see what the first login left. WriteVid writes each .vid into the fixture's work folder with its
 * own name as content, which the upload test compares with storage.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.Protocol.Infrastructures;
using Xunit;

namespace Alsaren.vCloud.Common.FIS.Tests
{
    [Collection("server")]
    public class V1RemedicalTests
    {
        private readonly ServerFixture _fixture;

        public V1RemedicalTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        private (IvCloudTerminal, IRemedical) Connect(string name)
        {
            // Checked first so a second Connect under the same name reuses the account.
            if (!_fixture.Server.Accounts.ContainsKey(name))
            {
                _fixture.Server.AddAccount(name, "pw", "Clinic R");
            }
            var terminal = new vCloudTerminalBuilder().Connect(_fixture.V1ConnectionInfo(name, "pw", null, false, TerminalFeatureType.Remedical));
            return (terminal, terminal.GetFeature<IRemedical>(TerminalFeatureType.Remedical));
        }

        private string WriteVid(string text)
        {
            var path = Path.Combine(_fixture.WorkFolder, text + ".vid");
            File.WriteAllText(path, text);
            return path;
        }

        private static PatientScanInfo Patient(string id) => new PatientScanInfo { PatientId = id, FirstName = "Ann", IsMale = false };

        [Fact]
        public void CreatesFindsAndCachesExamRecords()
        {
            var (terminal, remedical) = Connect("v1-rem-record");
            var patient = new PatientBasicInfo { Id = "P1", FirstName = "Ann", GenderType = GenderType.Female };
            var record = remedical.CreateExamRecord("E1", "W1", patient);
            var sent = _fixture.Server.ExamRecords[record.Id].Request;
            // The record sent carries the patient id, gender and this terminal's device code.
            Assert.Equal(("P1", GenderType.Female, terminal.DeviceCode), (sent.PatientId, sent.Gender, sent.TerminalId));
            // Creating again with the same exam and patient returns the cached record, and
            // GetExamRecord finds it by id.
            Assert.Equal(record.Id, remedical.CreateExamRecord("E1", "W1", patient).Id);
            Assert.Equal(record.Id, remedical.GetExamRecord(record.Id, "E1", "W1").Id);
            // An unknown record id gives null rather than an exception.
            Assert.Null(remedical.GetExamRecord("no-such-record", "E1", "W1"));
            remedical.ClearExamRecorderCache();
            // Once the cache is cleared, the same call creates a record with a new id.
            Assert.NotEqual(record.Id, remedical.CreateExamRecord("E1", "W1", patient).Id);
            terminal.Disconnect();
        }

        [Fact]
        public void UploadsScanDataOfBothKindsAndRemovesTheFiles()
        {
            var (terminal, remedical) = Connect("v1-rem-upload");
            var changes = new List<string>();
            // Changes are raised by the upload work, so the list is locked on every add and read.
            remedical.ScanDataChanged += (s, e) => { lock (changes) { changes.Add($"{e.ScanData.Id} {e.ChangeType} {e.ScanData.Status}"); } };
            var record = remedical.CreateExamRecord("E2", "W2", new PatientBasicInfo { Id = "P2" });
            var first = remedical.CreateScanData(record, WriteVid("first"), VidType.Scan, "Abdomen", Patient("P2"), UploadStatus.Idle);
            var second = remedical.CreateScanData("E3", "W3", WriteVid("second"), VidType.PostScan, "Heart", Patient("P3"), UploadStatus.Idle);
            // The .sd file beside the first .vid comes from CreateScanData; all three files must
            // exist before upload and none after.
            var files = new[] { first.VidFilePath, second.VidFilePath, Path.ChangeExtension(first.VidFilePath, ".sd") };
            Assert.True(files.All(File.Exists));
            remedical.UploadScanData(first);
            remedical.UploadScanData(second);
            Assert.True(ServerFixture.WaitFor(() => { lock (changes) { return changes.Count(c => c.Contains("Removed")) == 2; } }, 20));
            // The first scan data's history: added idle, then waiting, uploading, uploaded, and
            // finally removed still marked uploaded.
            Assert.Equal(new[] { "Added Idle", "Update Waiting", "Update Uploading", "Update Uploaded", "Removed Uploaded" },
                changes.Where(c => c.StartsWith(first.Id)).Select(c => c.Substring(first.Id.Length + 1)));
            Assert.False(files.Any(File.Exists) || remedical.GetScanDatas().Any());
            var data = _fixture.Server.ExamRecords[record.Id].Datas.Single();
            Assert.Equal((VidType.Scan, "Abdomen", "P2"), (data.DataType, data.Application, data.PatientInfo.PatientId));
            // The storage key is the token's last '/'-separated part, and the stored bytes are the
            // .vid text "first".
            Assert.Equal("first", System.Text.Encoding.UTF8.GetString(_fixture.Server.Http.ReadStorage(data.ImageFileToken.Split('/').Last())));
            var other = _fixture.Server.ExamRecords.Values.Single(r => r.Request.ExamId == "E3");
            // The second scan data named its own exam E3, so its upload made a separate record
            // whose data points back to the scan data's ExamRecordId.
            Assert.Equal(("P3", second.ExamRecordId), (other.Request.PatientId, other.Datas.Single().TerminalRecordId));
            terminal.Disconnect();
        }

        [Fact]
        public void ANewTerminalFindsAndUploadsScanDataLeftFromAnEarlierRun()
        {
            var (terminal, remedical) = Connect("v1-rem-left");
            var left = remedical.CreateScanData("E4", "W4", WriteVid("left"), VidType.Scan, "Left", Patient("P4"), UploadStatus.Idle);
            terminal.Disconnect();
            ((System.IDisposable)left).Dispose(); // as at the end of the earlier run's process
            var (again, found) = Connect("v1-rem-left");
            var data = found.GetScanDatas().Single(d => d.Id == left.Id);
            Assert.Equal(("E4", "P4", UploadStatus.Idle), (data.ExamId, data.PatientInfo.PatientId, data.Status));
            found.UploadScanData(data);
            // Once uploaded it drops out of GetScanDatas, and the server then holds exactly one
            // data for exam E4.
            Assert.True(ServerFixture.WaitFor(() => !found.GetScanDatas().Any(d => d.Id == left.Id), 20));
            Assert.Equal("P4", _fixture.Server.ExamRecords.Values.Single(r => r.Request.ExamId == "E4").Datas.Single().PatientInfo.PatientId);
            again.Disconnect();
        }

        [Fact]
        public void GetsTheReportImagesOfAPatient()
        {
            // Report images are the files in the server's folder for the patient, expected back in
            // the order 1.jpg, 2.jpg.
            var folder = Directory.CreateDirectory(_fixture.Server.ReportImageFolder("P5")).FullName;
            File.WriteAllBytes(Path.Combine(folder, "1.jpg"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(folder, "2.jpg"), new byte[] { 4, 5 });
            var (terminal, remedical) = Connect("v1-rem-report");
            Assert.Equal(new[] { new byte[] { 1, 2, 3 }, new byte[] { 4, 5 } }, remedical.GetReportImagesByPatientId("P5").Single().ReportImages);
            // A patient without a folder still yields one entry, holding no images.
            Assert.Empty(remedical.GetReportImagesByPatientId("P6").Single().ReportImages);
            terminal.Disconnect();
        }

        [Fact]
        public void AScanDataOfAMissingFileIsNotCreated()
        {
            var (terminal, remedical) = Connect("v1-rem-missing");
            // CreateScanData returns null when the .vid path does not exist, and nothing is listed
            // afterwards.
            Assert.Null(remedical.CreateScanData("E7", "W7", Path.Combine(_fixture.WorkFolder, "missing.vid"), VidType.Scan, "Missing", Patient("P7"), UploadStatus.Idle));
            Assert.Empty(remedical.GetScanDatas());
            terminal.Disconnect();
            // the half-built scan data saves its .sd when finalized: let that happen in this terminal's folder
            System.GC.Collect();
            // Collect and WaitForPendingFinalizers run that finalizer now, before the fixture
            // deletes the work folder.
            System.GC.WaitForPendingFinalizers();
        }
    }
}
