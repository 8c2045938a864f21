/*
 * Runs a console host that logs a terminal on to a vCloud server with either the V1 or the V2
 * builder, taking the server, account and feature list from the command line. One ConnectionInfo,
 * built once, feeds both paths. After a successful logon each feature is fetched with GetFeature
 * and handed to a Use method that returns at once when it gets null. Scan uploads report through
 * ScanDataChanged, which WatchScanData turns into a ManualResetEventSlim that the caller waits on
 * with a timeout. UseUpgrade serves both versions through delegates, and the terminal is
 * disconnected once every feature has run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Alsaren.vCloud.Common.FIS;
using Alsaren.vCloud.Common.FIS.AfterSales;
using Alsaren.vCloud.Common.FIS.Consultation;
using Alsaren.vCloud.Common.FIS.LiveVideos;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.Common.FIS.Upgraders;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Common.Vid2;
using Alsaren.vCloud.Protocol.Messages.Upgrade;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using SkiaSharp;

namespace Example
{
    /// <summary>
    /// The host's part: dotnet run --project example -- v1|v2 &lt;host:port&gt; &lt;terminal name&gt; &lt;password&gt; [feature ...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit codes are 2 for bad arguments, 1 when logon fails and 0 after the features ran.
            if (args.Length < 4 || (args[0] != "v1" && args[0] != "v2"))
            {
                Console.Error.WriteLine("usage: v1|v2 <host:port> <terminal name> <password> [feature ...]");
                return 2;
            }
            // Every argument after the password names a TerminalFeatureType, matched
            // case-insensitively, so "remedical upgrade" gives Remedical and Upgrade; an unknown
            // name makes Enum.Parse throw before any connection is made.
            var features = args.Skip(4).Select(f => Enum.Parse<TerminalFeatureType>(f, true)).ToArray();
            // Scan files, the after-sales log and upgrade packages all go under this one temp
            // folder; CreateDirectory does nothing if it already exists.
            var folder = Path.Combine(Path.GetTempPath(), "vCloudExample");
            Directory.CreateDirectory(folder);
            var connectionInfo = new ConnectionInfo
            {
                ServerUrl = args[1],
                Account = new AccountInfo { Name = args[2], Password = args[3] },
                DeviceMode = "Example",
                SerialNumber = "EX-0001",
                SoftwareVersion = "1.0.0",
                FISFolder = folder,
                EnabledFeatures = features,
                USScreenWidth = 640,
                USScreenHeight = 480
            };

            if (args[0] == "v2")
            {
                // The V2 path marks the account as user-defined, sets the device type and copies
                // the serial number into the CommonParameter singleton, all before Connect runs.
                connectionInfo.Account.IsUserDefined = true;
                connectionInfo.DeviceType = "US";
                CommonParameter.Instance.MachineId = connectionInfo.SerialNumber;
                var terminalV2 = new vCloudTerminalBuilderV2().Connect(connectionInfo, false, false, "", "");
                // The handler is attached after Connect returns, so only later status changes are
                // printed; the status reached during Connect is printed on the next line.
                terminalV2.StatusChanged += (s, e) => Console.WriteLine($"status: {terminalV2.Status}");
                Console.WriteLine($"status: {terminalV2.Status}, device code: {terminalV2.DeviceCode}, unique id: {terminalV2.UniqueId}");
                // Any status other than Logon ends the V2 run with exit code 1, after the terminal
                // is disposed.
                if (terminalV2.Status != TerminalStatus.Logon)
                {
                    terminalV2.Dispose();
                    return 1;
                }
                Console.WriteLine($"organization: {terminalV2.GetOrganizationName()}");
                UseRemedicalV2(terminalV2.GetFeature<IRemedicalV2>(TerminalFeatureType.Remedical), folder);
                UseLiveVideoV2(terminalV2.GetFeature<ILiveVideoV2>(TerminalFeatureType.LiveVideo));
                var upgradersV2 = terminalV2.GetFeature<IUpgradersV2>(TerminalFeatureType.Upgrade);
                if (upgradersV2 != null)
                {
                    // The lambdas adapt IUpgradersV2 to UseUpgrade's delegates, asking for a
                    // Windows FIS package newer than SoftwareVersion "1.0.0" and saving it as
                    // upgrade-v2.pkg.
                    UseUpgrade(v => upgradersV2.IsHasNewPackage(UpgradePlatform.Windows, UpgradeType.FIS, v),
                        (path, info, progress) => upgradersV2.DownloadPackage(path, info, progress), Path.Combine(folder, "upgrade-v2.pkg"), connectionInfo.SoftwareVersion);
                }
                terminalV2.Disconnect();
                return 0;
            }

            // The V1 initializer runs before the V1 builder is created; the V2 branch has already
            // returned by this point.
            vCloudTerminalInitializer.Initialize();
            var terminal = new vCloudTerminalBuilder().Connect(connectionInfo);
            terminal.StatusChanged += (s, e) => Console.WriteLine($"status: {terminal.Status}");
            Console.WriteLine($"status: {terminal.Status}, device code: {terminal.DeviceCode}, unique id: {terminal.UniqueId}");
            if (terminal.Status != TerminalStatus.Logon)
            {
                return 1;
            }
            Console.WriteLine($"organization: {terminal.GetOrganizationName()}");
            // V1 features run in this order: remedical upload, after-sales file, upgrade, live
            // video, then consultation.
            UseRemedical(terminal.GetFeature<IRemedical>(TerminalFeatureType.Remedical), folder);
            UseAfterSales(terminal.GetFeature<IAfterSales>(TerminalFeatureType.AfterSales), folder);
            var upgraders = terminal.GetFeature<IUpgraders>(TerminalFeatureType.Upgrade);
            if (upgraders != null)
            {
                UseUpgrade(v => upgraders.IsHasNewPackage(UpgradePlatform.Windows, UpgradeType.FIS, v),
                    (path, info, progress) => upgraders.DownloadPackage(path, info, progress), Path.Combine(folder, "upgrade.pkg"), connectionInfo.SoftwareVersion);
            }
            UseLiveVideo(terminal.GetFeature<ILiveVideo>(TerminalFeatureType.LiveVideo));
            UseConsultation(terminal.GetFeature<IConsultation>(TerminalFeatureType.Consultation));
            terminal.Disconnect();
            return 0;
        }

        /// <summary>Uploads a one-frame scan (a .vid written through Vid2) to a new V2 exam of a patient.</summary>
        private static void UseRemedicalV2(IRemedicalV2 remedical, string folder)
        {
            if (remedical == null)
            {
                return;
            }
            var vid = Path.Combine(folder, "example-v2.vid");
            // Both the Vid2 image and the bitmap are disposed when this block ends, before the
            // file path is handed to CreateScanData.
            using (var image = new AlsarenImageData(vid, OperationMode.CreateMode))
            using (var frame = new SKBitmap(160, 120))
            {
                image.AddProbe(new AlsarenProbe("L10", AlsarenProbeType.Sampling, new AlsarenApplication("Carotid", "1", "Vascular", "2", false), 30));
                // The 160x120 bitmap is encoded as JPEG at quality 90 and stored as the single
                // frame of the file.
                image.AddImage(new AlsarenImage(0, 160, 120, frame.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray()));
            }
            // The watcher is subscribed before the upload so that no change raised by
            // UploadScanData is missed.
            var done = WatchScanData(handler => remedical.ScanDataChanged += handler);
            var patient = new PatientScanInfo { PatientId = "EX-P1", FirstName = "Example" };
            // The tick count suffix gives each run its own exam id.
            var data = remedical.CreateScanData(patient.PatientId, $"EX-E{DateTime.Now.Ticks}", "EX-W1", vid, VidType.Scan, "Example", patient, UploadStatus.Idle);
            remedical.UploadScanData(data);
            // Waits at most 30000 ms; false means neither a removal nor a failed status was seen
            // in that time.
            Console.WriteLine(done.Wait(30000) ? $"scan data sent to exam {data.ExamRecordId}" : "scan data: upload timed out");
        }

        /// <summary>Reports the US screen and a camera to the server and previews the camera; the server may now start a push.</summary>
        private static void UseLiveVideoV2(ILiveVideoV2 live)
        {
            if (live == null)
            {
                return;
            }
            // Set by the first preview size change; the method waits on it for at most 5 s and
            // returns either way.
            var preview = new ManualResetEventSlim();
            live.LiveNotification += (s, e) => Console.WriteLine(e.IsLive ? $"live: pushing {e.Width}x{e.Height}" : "live: stopped");
            live.CameraPreviewImageSizeChanged += (s, e) =>
            {
                Console.WriteLine($"live: camera preview {e.Width}x{e.Height}");
                preview.Set();
            };
            live.ChangeCameraSettings(true, "camera0", "mic0", true, true, false);
            Console.WriteLine($"live: brands [{string.Join(", ", live.GetBrandList())}], speed test {live.StartSpeedTest()}");
            preview.Wait(5000);
        }

        /// <summary>Uploads a small scan file to an exam of a patient.</summary>
        private static void UseRemedical(IRemedical remedical, string folder)
        {
            if (remedical == null)
            {
                return;
            }
            var vid = Path.Combine(folder, "example.vid");
            // The V1 path uploads a plain text file under a .vid name rather than a Vid2 image.
            File.WriteAllText(vid, "example scan");
            var done = WatchScanData(handler => remedical.ScanDataChanged += handler);
            var patient = new PatientScanInfo { PatientId = "EX-P1", FirstName = "Example" };
            var data = remedical.CreateScanData($"EX-E{DateTime.Now.Ticks}", "EX-W1", vid, VidType.Scan, "Example", patient, UploadStatus.Idle);
            remedical.UploadScanData(data);
            Console.WriteLine(done.Wait(30000) ? $"scan data sent to exam record {data.ExamRecordId}" : "scan data: upload timed out");
        }

        /// <summary>Logs on the doctor given as EXAMPLE_DOCTOR=name:password, lists the experts and records, logs off.</summary>
        private static void UseConsultation(IConsultation consultation)
        {
            // EXAMPLE_DOCTOR must split on ':' into exactly two parts: "dr:pw" logs on as dr with
            // password pw, while an unset variable or "dr:p:w" (three parts) skips consultation.
            var doctor = Environment.GetEnvironmentVariable("EXAMPLE_DOCTOR")?.Split(':');
            if (consultation == null || doctor?.Length != 2)
            {
                return;
            }
            consultation.UserStatusChanged += (s, e) => Console.WriteLine($"doctor {e.AccountName}: {e.Status}");
            consultation.Login(doctor[0], doctor[1], false);
            var hospital = consultation.GetHospitalInfo();
            // Only the first superior hospital is used; if the hospital or its list is missing,
            // GetExperts gets a null id.
            var superior = hospital?.SuperiorHospitals?.FirstOrDefault();
            Console.WriteLine($"hospital: {hospital?.Name}, experts at {superior?.Name}: " +
                string.Join(", ", consultation.GetExperts(superior?.Id).Select(x => x.Name)));
            Console.WriteLine($"consultation records listed: {consultation.GetConsultationRecordList(0, 10, null)}");
            consultation.LogOff();
            // The QR code for scan login is requested after LogOff.
            Console.WriteLine($"QR code to log on with: {consultation.GetQRCodeInfoForScanLogin()}");
        }

        /// <summary>Uploads a small log file for the after-sales engineer and reads it back.</summary>
        private static void UseAfterSales(IAfterSales afterSales, string folder)
        {
            if (afterSales == null)
            {
                return;
            }
            var log = Path.Combine(folder, "aftersales.log");
            File.WriteAllText(log, $"example log {DateTime.Now:O}");
            // The returned token is passed to GetFile, which writes the file back next to the
            // original with a .back suffix.
            var token = afterSales.UploadFile(log);
            Console.WriteLine($"after-sales upload: {token}");
            afterSales.GetFile(token, log + ".back");
            Console.WriteLine($"after-sales file back: {File.ReadAllText(log + ".back")}");
        }

        /// <summary>Prints each change of a scan data; the event is set when it is removed or its upload failed.</summary>
        private static ManualResetEventSlim WatchScanData(Action<EventHandler<ScanDataChangedEventArgs>> subscribe)
        {
            var done = new ManualResetEventSlim();
            // Subscribing through a delegate lets one watcher serve both IRemedical and
            // IRemedicalV2, whose ScanDataChanged events cannot be passed as values; the handler
            // is never removed, so it keeps printing after the wait ends.
            subscribe((s, e) =>
            {
                Console.WriteLine($"scan data {e.ChangeType}: {e.ScanData.Status}");
                if (e.ChangeType == ScanDataChangeType.Removed || e.ScanData.Status == UploadStatus.Fail)
                {
                    done.Set();
                }
            });
            return done;
        }

        /// <summary>Asks for a newer FIS package (V1 or V2 upgraders) and downloads it to the package path when there is one.</summary>
        private static void UseUpgrade(Func<string, UpgradeInfo> isHasNewPackage, Action<string, UpgradeInfo, Action<double>> download,
            string package, string version)
        {
            var upgrade = isHasNewPackage(version);
            // An empty UpgradeUrl means there is no newer package; any other value leads to the
            // download.
            Console.WriteLine(upgrade.UpgradeUrl == "" ? $"upgrade: nothing newer than {version}" : $"upgrade: a newer package at {upgrade.UpgradeUrl}");
            if (upgrade.UpgradeUrl != "")
            {
                // Progress fractions print as whole percentages, e.g. 0.5 prints as 50 percent;
                // the file length is read right after download returns.
                download(package, upgrade, p => Console.WriteLine($"upgrade: {p:P0}"));
                Console.WriteLine($"upgrade: {new FileInfo(package).Length} bytes in {package}");
            }
        }

        /// <summary>Switches the live on and waits for the server (e.g. its console's push lines) to start and close a live.</summary>
        private static void UseLiveVideo(ILiveVideo live)
        {
            if (live == null)
            {
                return;
            }
            // frames counts preview images captured while waiting; stopped is set by the first
            // notification with IsLive false.
            var frames = 0;
            var stopped = new ManualResetEventSlim();
            live.PreviewCameraCaptured += (s, e) => frames++;
            live.LiveNotification += (s, e) =>
            {
                Console.WriteLine(e.IsLive ? $"live: pushing {e.Width}x{e.Height}" : "live: stopped");
                if (!e.IsLive)
                {
                    stopped.Set();
                }
            };
            live.ChangeCameraSettings(true, "camera0", "mic0", true, true, false);
            Console.WriteLine($"live speed test: {live.StartSpeedTest()}");
            Console.WriteLine("live: waiting up to 30 s for the server to start and close a live");
            // The wait result is ignored, so the method goes on after 30 s even if no live
            // stopped.
            stopped.Wait(TimeSpan.FromSeconds(30));
            Console.WriteLine($"live: camera preview frames: {frames}");
        }
    }
}
