/*
 * Exercises the V1 terminal's Upgrade, Log and Teaching features against the server held by
 * ServerFixture. Each test adds its own account and logs on through vCloudTerminalBuilder with
 * only the feature it needs. It drives that feature, checks both what the terminal returned and
 * what the server recorded or stored, and disconnects at the end. Packages are random bytes
 * written under the server's data folder before logon, so downloads can be compared byte for byte
 * with the source. Pushes from the server arrive asynchronously, so the tests poll for their
 * effects with ServerFixture.WaitFor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Alsaren.IUS.Common;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.FIS.Log;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.Common.FIS.Teaching;
using Alsaren.vCloud.Common.FIS.Upgraders;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminialLog;
using Alsaren.vCloud.Protocol.Messages.Upgrade;
using Xunit;

namespace Alsaren.vCloud.Common.FIS.Tests
{
    /// <summary>
    /// The collection name ties this class to ServerCollection, so xUnit hands it the same
    /// ServerFixture instance as the other classes in that collection and does not run those
    /// classes in parallel with each other.
    /// </summary>
    [Collection("server")]
    public class V1UpgradeLogTeachingTests
    {
        /// <summary>
        /// The fixture and its server are shared by every test, which is why each test uses its own
        /// account name and its own package paths.
        /// </summary>
        private readonly ServerFixture _fixture;

        public V1UpgradeLogTeachingTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Registers the account with password "pw" in organization "Clinic U" before logging on,
        /// and fails the test unless the status is Logon, so callers can fetch features from the
        /// returned terminal straight away.
        /// </summary>
        private IvCloudTerminal Connect(string name, TerminalFeatureType feature)
        {
            _fixture.Server.AddAccount(name, "pw", "Clinic U");
            var terminal = new vCloudTerminalBuilder().Connect(_fixture.V1ConnectionInfo(name, "pw", null, false, feature));
            Assert.Equal(TerminalStatus.Logon, terminal.Status);
            return terminal;
        }

        /// <summary>Puts a package of random bytes in the server's data folder.</summary>
        private byte[] Package(string path, int size)
        {
            // The bytes are returned so a test can compare a downloaded file against exactly what
            // was written.
            var bytes = RandomNumberGenerator.GetBytes(size);
            path = Path.Combine(_fixture.Server.DataFolder, path);
            // Creates the nested version folders, for example upgrades/Linux/Sonopost/2.1.0, that
            // the package path names.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return bytes;
        }

        /// <summary>
        /// Local download targets go in the fixture's work folder, which the fixture's Dispose
        /// deletes recursively.
        /// </summary>
        private string Local(string name) => Path.Combine(_fixture.WorkFolder, name);

        [Fact]
        public void OffersAndDownloadsTheNewestUpgradePackage()
        {
            // Two versions of the same type are written: 2.1.0 must be the one reported, and the
            // older 1.5.0 checks that the newest is chosen.
            var bytes = Package("upgrades/Linux/Sonopost/2.1.0/setup.bin", 150000);
            Package("upgrades/Linux/Sonopost/1.5.0/old.bin", 10);
            var terminal = Connect("v1-upgrade", TerminalFeatureType.Upgrade);
            var upgraders = terminal.GetFeature<IUpgraders>(TerminalFeatureType.Upgrade);
            // Asking with the current version 2.1.0 gives an empty UpgradeUrl, so no newer
            // package; asking with 2.0.0 gives the V1 server URL instead.
            Assert.Equal("", upgraders.IsHasNewPackage(UpgradePlatform.Linux, UpgradeType.Sonopost, "2.1.0").UpgradeUrl);
            var info = upgraders.IsHasNewPackage(UpgradePlatform.Linux, UpgradeType.Sonopost, "2.0.0");
            Assert.Equal(_fixture.Server.V1Url, info.UpgradeUrl);
            var package = upgraders.GetUpgradeVersion(UpgradePlatform.Linux, UpgradeType.Sonopost);
            Assert.Equal(new Version(2, 1, 0), package.Version);
            // The reported MD5 must equal the hash of the written bytes, so a download can be
            // checked against it.
            Assert.Equal(MD5.HashData(bytes), package.FileMD5);

            File.WriteAllBytes(Local("streamed.bin"), new byte[10]); // an earlier download
            // The download must replace the 10-byte file completely; the compare fails if old
            // bytes were kept or new ones appended.
            upgraders.DownloadPackage(package.Url, Local("streamed.bin"), UpgradePlatform.Linux, UpgradeType.Sonopost);
            Assert.Equal(bytes, File.ReadAllBytes(Local("streamed.bin")));
            var progress = new List<double>();
            // The overload taking the offer info reports progress as fractions; for this
            // 150000-byte package the test expects exactly three reports, the last being 1.0.
            upgraders.DownloadPackage(Local("resumable.bin"), info, progress.Add);
            Assert.Equal(bytes, File.ReadAllBytes(Local("resumable.bin")));
            Assert.Equal(3, progress.Count);
            Assert.Equal(1.0, progress.Last());
            info.UpgradeType = UpgradeType.FIS; // the server has no Linux FIS package and answers no result
            // The call runs on a task bounded to 30 seconds, so a download that never gets an
            // answer fails the test instead of hanging it, and no file may be left behind.
            Assert.True(Task.Run(() => upgraders.DownloadPackage(Local("missing.bin"), info)).Wait(TimeSpan.FromSeconds(30)));
            Assert.False(File.Exists(Local("missing.bin")));
            terminal.Disconnect();
        }

        [Fact]
        public void ResumesAPackageFromThePartAlreadyDownloaded()
        {
            var bytes = Package("upgrades/Windows/FIS/3.0.0/setup.bin", 150000);
            // The local file holds the first 70000 of the 150000 bytes, as if an earlier download
            // had stopped part way.
            File.WriteAllBytes(Local("resumed.bin"), bytes[..70000]);
            var terminal = Connect("v1-resume", TerminalFeatureType.Upgrade);
            var upgraders = terminal.GetFeature<IUpgraders>(TerminalFeatureType.Upgrade);
            var package = upgraders.GetUpgradeVersion(UpgradePlatform.Windows, UpgradeType.FIS);
            // Resuming must ask only for what is missing: the server records a breakpoint request
            // at FilePosition 70000, and the finished file must still equal the whole package.
            upgraders.ResumeDownloadPackage(package.Url, Local("resumed.bin"), UpgradePlatform.Windows, UpgradeType.FIS);
            Assert.Equal(bytes, File.ReadAllBytes(Local("resumed.bin")));
            // Filtered on the Windows platform and taking the first match, since the server's
            // received list is shared with every other test.
            var asked = _fixture.Server.V1.Received.OfType<BreakpointDownloadUpgradeFileDataRequest>().First(r => r.Platform == UpgradePlatform.Windows);
            Assert.Equal(70000, asked.FilePosition);
            terminal.Disconnect();
        }

        [Fact]
        public void FindsAMachinePackageAndForcesAPatch()
        {
            var package = Package("packages/US-7/3.0.2/machine.pkg", 5000);
            var patch = Package("patches/0/0/1.0.7/fix.patch", 3000);
            var terminal = Connect("v1-patch", TerminalFeatureType.Upgrade);
            var upgraders = terminal.GetFeature<IUpgraders>(TerminalFeatureType.Upgrade);
            var info = upgraders.GetUltrasoundMachineLatestPackageInfo("US-7");
            // The package was written with 5000 bytes, so PackageSize must read 5000.
            Assert.Equal(("machine.pkg", "3.0.2", 5000L), (info.PackageName, info.Version, info.PackageSize));
            // Machine packages are fetched by the PackageToken from the info rather than by a URL.
            upgraders.DownloadPackage(info.PackageToken, Local("machine.pkg"));
            Assert.Equal(package, File.ReadAllBytes(Local("machine.pkg")));

            var latest = upgraders.GetLatestFISPatch(default, default);
            Assert.Equal("1.0.7", latest.Version);
            UpgradePatchInfo forced = null;
            // The handler is attached before the push, so the ForceUpgraded event raised by the
            // notification cannot be missed.
            upgraders.ForceUpgraded += (s, e) => forced = e;
            // PushFISPatch only reports the send; the event reaches the terminal later, hence the
            // wait.
            Assert.True(_fixture.Server.PushFISPatch("v1-patch", default, default));
            Assert.True(ServerFixture.WaitFor(() => forced != null, 10));
            // The forced patch must name the same version and file URL as GetLatestFISPatch, so
            // its FileUrl downloads the same file.
            Assert.Equal((latest.Version, latest.FileUrl), (forced.Version, forced.FileUrl));
            upgraders.DownloadPackage(forced.FileUrl, Local("fix.patch"));
            Assert.Equal(patch, File.ReadAllBytes(Local("fix.patch")));
            terminal.Disconnect();
        }

        [Fact]
        public void FollowsTheUploadLogRuleUploadsLogsAndWritesTheLogFile()
        {
            var terminal = Connect("v1-log", TerminalFeatureType.Log);
            var log = terminal.GetFeature<ILog>(TerminalFeatureType.Log);
            // A freshly added account starts with log uploading turned off.
            Assert.False(log.GetUploadLogRule().UploadLogStatus);
            UploadLogRule changed = null;
            log.UploadLogRuleChanged += (s, e) => changed = e;
            // Logger.Engine and CommonParameters.DataFolder are process-wide, so they are saved
            // here and restored in finally even when the wait fails, leaving other tests their own
            // logger and folder.
            var (engine, dataFolder) = (Logger.Engine, CommonParameters.DataFolder);
            try
            {
                // Both are set before the rule is pushed so that the notification's log line is
                // written to a file under this test's folder.
                CommonParameters.DataFolder = Local("log-data");
                Logger.Engine = new FISLogEngine();
                // Turns uploading on with rule type 2 and two categories; the terminal raises
                // UploadLogRuleChanged when the notification arrives.
                _fixture.Server.SetUploadLogRule("v1-log", true, 2, (DeviceLogCategory)1, (DeviceLogCategory)3);
                Assert.True(ServerFixture.WaitFor(() => changed != null, 10));
            }
            finally
            {
                (Logger.Engine, CommonParameters.DataFolder) = (engine, dataFolder);
            }
            // FileShare.ReadWrite lets the file be read while the log engine may still hold it
            // open for writing; Single fails if more than one log file was made.
            using (var reader = new StreamReader(new FileStream(Directory.GetFiles(Local("log-data"), "FISLog_*.log").Single(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains("-I ; UploadLogNotification Arrived", reader.ReadToEnd());
            }
            // The rule read back from the terminal must carry the status, type and categories the
            // server set, in the same order as the pushed event.
            var rule = log.GetUploadLogRule();
            Assert.Equal((true, 2), (rule.UploadLogStatus, rule.RuleType));
            Assert.Equal(new[] { (DeviceLogCategory)1, (DeviceLogCategory)3 }, rule.LogCategories);
            Assert.Equal(rule.LogCategories, changed.LogCategories);

            // The server must then hold one stored log from this terminal with the uploaded
            // content.
            Assert.True(log.UploadDeviceLogs(default, new[] { new TerminalDeviceLogMessage { LogTime = DateTime.Now, LogContent = "probe warm" } }));
            Assert.Contains(_fixture.Server.DeviceLogs, l => l.Terminal == "v1-log" && l.Log.LogContent == "probe warm");
            terminal.Disconnect();
        }

        [Fact]
        public void LogsAStudentOnUploadsACaptureAndLogsOff()
        {
            // AddStudent returns the server's student record, whose Id and Terminal let the test
            // check logon and logoff from the server side.
            var student = _fixture.Server.AddStudent("student-a", "pw");
            var terminal = Connect("v1-teach", TerminalFeatureType.Teaching);
            var teaching = terminal.GetFeature<ITeaching>(TerminalFeatureType.Teaching);
            // A wrong password gives WrongPassword without logging on; the right one connects, and
            // StudentId then takes the server's id.
            Assert.Equal(StudentAccountState.WrongPassword, teaching.StudentLogin("student-a", "bad"));
            Assert.Equal(StudentAccountState.Connected, teaching.StudentLogin("student-a", "pw"));
            Assert.Equal(student.Id, teaching.StudentId);

            var bytes = RandomNumberGenerator.GetBytes(4000);
            File.WriteAllBytes(Local("capture.vid"), bytes);
            var changes = new List<ScanDataChangeType>();
            // The event can be raised on another thread, so the list is locked both when adding
            // and when reading it.
            teaching.CaptureDataChanged += (s, e) => { lock (changes) { changes.Add(e.ChangeType); } };
            teaching.UploadCaptureData(teaching.CreateCaptureData(Local("capture.vid"), UploadStatus.Idle));
            // The test treats the Removed change as the end of the upload and only then checks the
            // server's teaching record, waiting up to 20 seconds.
            Assert.True(ServerFixture.WaitFor(() => { lock (changes) { return changes.Contains(ScanDataChangeType.Removed); } }, 20));
            var record = _fixture.Server.TeachingRecords.Single(r => r.StudentId == student.Id);
            Assert.Equal("capture", record.Application);
            // The last segment of the image token names the stored file, whose bytes must equal
            // the local capture.
            Assert.Equal(bytes, _fixture.Server.Http.ReadStorage(Path.GetFileName(record.ImageFileToken)));

            // Logging off sets the terminal's state to DisConnected and clears the server's link
            // from the student to a terminal.
            teaching.StudentLogOff();
            Assert.Equal(StudentAccountState.DisConnected, teaching.StudentState);
            Assert.Null(student.Terminal);
            terminal.Disconnect();
        }

        [Fact]
        public void LogsAStudentOnByScanUntilReplacedElsewhere()
        {
            _fixture.Server.AddStudent("student-b", "pw");
            var first = Connect("v1-teach-scan", TerminalFeatureType.Teaching);
            var second = Connect("v1-teach-other", TerminalFeatureType.Teaching);
            var teaching = first.GetFeature<ITeaching>(TerminalFeatureType.Teaching);
            // The server logs the student on at the terminal whose unique code was scanned and
            // tells it by notification, so the state is polled.
            Assert.True(_fixture.Server.ScanTeachingCode(teaching.GetUniqueCode(), "student-b", "pw"));
            Assert.True(ServerFixture.WaitFor(() => teaching.StudentState == StudentAccountState.Connected, 10));
            Assert.Equal("student-b", teaching.StudentName);

            // Logging the same student on at the second terminal succeeds there and must move the
            // first terminal to Replaced.
            Assert.Equal(StudentAccountState.Connected, second.GetFeature<ITeaching>(TerminalFeatureType.Teaching).StudentLogin("student-b", "pw"));
            Assert.True(ServerFixture.WaitFor(() => teaching.StudentState == StudentAccountState.Replaced, 10));
            first.Disconnect();
            second.Disconnect();
        }
    }
}
