// The stand-in server's answers to the V1 Upgrade, Log and Teaching features. Packages are files in the data folder:
// upgrades/<platform>/<type>/<version>/<file> (offered by IsHasNewPackage and GetUpgradeVersion; the chunked downloads come
// over their own link to the V1 port), packages/<unique code>/<version>/<file> (a machine's package) and
// patches/<patch type>/<OS type>/<version>/<file> (FIS patches); the last two are handed out through storage. The newest
// version folder wins. Log rules, device logs, students and teaching records are kept in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical;
using Alsaren.vCloud.Protocol.Messages.Terminal.Remedical.TerminialLog;
using Alsaren.vCloud.Protocol.Messages.Terminal.Teaching;
using Alsaren.vCloud.Protocol.Messages.Upgrade;

namespace VCloudServer
{
    public class TeachingStudent
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");

        public string Name { get; set; }

        public string Password { get; set; }

        /// <summary>The terminal the student is logged on at, null when logged off.</summary>
        public string Terminal { get; set; }
    }

    public partial class StandInServer
    {
        private const int UpgradeChunkSize = 64 * 1024;

        /// <summary>Teaching unique codes handed out, and the terminal of each.</summary>
        private readonly ConcurrentDictionary<string, string> _teachingCodes = new ConcurrentDictionary<string, string>();

        /// <summary>The upload-log rule of each terminal (by name).</summary>
        public ConcurrentDictionary<string, UploadLogNotification> UploadLogRules { get; } = new ConcurrentDictionary<string, UploadLogNotification>();

        /// <summary>Every device log line uploaded, with its terminal's name and channel.</summary>
        public ConcurrentQueue<(string Terminal, LogChannel Channel, TerminalDeviceLogMessage Log)> DeviceLogs { get; } =
            new ConcurrentQueue<(string, LogChannel, TerminalDeviceLogMessage)>();

        public ConcurrentDictionary<string, TeachingStudent> Students { get; } = new ConcurrentDictionary<string, TeachingStudent>();

        /// <summary>Every teaching record added (its file is in storage).</summary>
        public ConcurrentQueue<AddTeachingRecordDatasRequest> TeachingRecords { get; } = new ConcurrentQueue<AddTeachingRecordDatasRequest>();

        public TeachingStudent AddStudent(string name, string password)
        {
            return Students[name] = new TeachingStudent { Name = name, Password = password };
        }

        /// <summary>Sets a terminal's upload-log rule and tells its connections (UploadLogNotification).</summary>
        public void SetUploadLogRule(string terminalName, bool status, int ruleType, params DeviceLogCategory[] categories)
        {
            var rule = UploadLogRules[terminalName] = new UploadLogNotification { UploadLogStatus = status, RuleType = ruleType, LogCategorys = categories.ToList() };
            foreach (var session in V1.SessionsOf(terminalName))
            {
                session.Push(rule);
            }
        }

        /// <summary>Pushes the newest patch of this type and OS to the terminal as a forced one (ModifyFISNotification).</summary>
        public bool PushFISPatch(string terminalName, DevicePatchType patchType, ClientOSType osType)
        {
            var patch = FISPatch(patchType, osType);
            var sessions = V1.SessionsOf(terminalName).ToList();
            foreach (var session in patch == null ? new List<V1Session>() : sessions)
            {
                session.Push(new ModifyFISNotification { PatchType = patch.PatchType, Version = patch.Version, FileUrl = patch.FileUrl, Description = patch.Description });
            }
            return patch != null && sessions.Count > 0;
        }

        /// <summary>A student's app scanned a terminal's unique code (its QR code) and logs on with it; the terminal is told
        /// (TeachingScanSuccessNotification). False when no terminal was given the code.</summary>
        public bool ScanTeachingCode(string uniqueCode, string studentName, string password)
        {
            if (!_teachingCodes.TryGetValue(uniqueCode, out var terminal))
            {
                return false;
            }
            var status = StudentLogOn(terminal, studentName, password, out var student);
            foreach (var session in V1.SessionsOf(terminal))
            {
                session.Push(new TeachingScanSuccessNotification { UniqueCode = uniqueCode, Status = status, AccountId = student?.Id, AccountName = studentName });
            }
            return true;
        }

        /// <summary>The newest version folder under the data folder's path and its file; nulls when there is none.</summary>
        private (string Version, string File) LatestPackage(params string[] path)
        {
            var folder = Path.Combine(new[] { DataFolder }.Concat(path).ToArray());
            return !Directory.Exists(folder) ? default : Directory.GetDirectories(folder)
                .Select(d => (Version: Path.GetFileName(d), File: Directory.GetFiles(d).FirstOrDefault()))
                .Where(p => p.File != null && Version.TryParse(p.Version, out _))
                .OrderByDescending(p => Version.Parse(p.Version)).FirstOrDefault();
        }

        private string UpgradeFile(UpgradePlatform platform, UpgradeType type) => LatestPackage("upgrades", platform.ToString(), type.ToString()).File;

        private static ByteBuffer Chunk(byte[] bytes, int position)
        {
            position = Math.Min(Math.Max(position, 0), bytes.Length);
            return new ByteBuffer { Data = bytes[position..Math.Min(bytes.Length, position + UpgradeChunkSize)] };
        }

        private IEnumerable<Message> UpgradeFileChunks(UpgradePlatform platform, UpgradeType type)
        {
            var file = UpgradeFile(platform, type);
            var bytes = file == null ? Array.Empty<byte>() : File.ReadAllBytes(file);
            for (var position = 0; position < bytes.Length; position += UpgradeChunkSize)
            {
                yield return new GetUpgradeFileDataResult { FileData = Chunk(bytes, position) };
            }
            yield return Result(file != null);
        }

        /// <summary>Puts a package file in storage (once) and gives its URL.</summary>
        private string PublishPackage(string file)
        {
            var name = Path.GetRelativePath(DataFolder, file).Replace(Path.DirectorySeparatorChar, '-');
            var stored = Path.Combine(DataFolder, "storage", name);
            if (!File.Exists(stored))
            {
                File.Copy(file, stored);
            }
            return Http.StorageUrl(name);
        }

        private GetPatchFISResult FISPatch(DevicePatchType patchType, ClientOSType osType)
        {
            var (version, file) = LatestPackage("patches", patchType.ToString(), osType.ToString());
            return file == null ? null : new GetPatchFISResult { PatchType = patchType, Version = version, FileUrl = PublishPackage(file) };
        }

        /// <summary>Logs a student on at a terminal; a student logged on at another terminal is taken from it
        /// (TeachingAccountReplacedNotification).</summary>
        private LoginStatus StudentLogOn(string terminal, string name, string password, out TeachingStudent student)
        {
            if (terminal == null || !Students.TryGetValue(name ?? "", out student))
            {
                student = null;
                return LoginStatus.WrongAccount;
            }
            if (student.Password != password)
            {
                return LoginStatus.WrongPassword;
            }
            foreach (var session in student.Terminal == terminal ? new List<V1Session>() : V1.SessionsOf(student.Terminal).ToList())
            {
                session.Push(new TeachingAccountReplacedNotification { AccountId = student.Id });
            }
            student.Terminal = terminal;
            return LoginStatus.OK;
        }

        partial void AddUpgradeLogTeachingHandlers()
        {
            V1.Handle<GetUpgradeInfoRequest>((session, request) =>
            {
                var (version, file) = LatestPackage("upgrades", request.Platform.ToString(), request.Type.ToString());
                var newer = file != null && (!Version.TryParse(request.CurrentVersion, out var current) || Version.Parse(version) > current);
                return new GetUpgradeInfoResult
                {
                    NewVersion = version, UpgadeType = newer ? UpgradeTypeEnum.Normal : UpgradeTypeEnum.None, UpgradeUrl = newer ? V1Url : "", StorageType = StorageType.Local
                };
            });
            V1.Handle<GetUpgradeVersionRequest>((session, request) =>
            {
                var (version, file) = LatestPackage("upgrades", request.Platform.ToString(), request.Type.ToString());
                return file == null ? Result(false) : new GetUpgradeVersionResult
                {
                    UpgradeUrl = V1Url, Version = Version.Parse(version), FileMD5 = new ByteBuffer { Data = MD5.HashData(File.ReadAllBytes(file)) }
                };
            });
            V1.HandleStream<GetUpgradeFileDataRequest>((session, request) => UpgradeFileChunks(request.Platform, request.Type));
            V1.Handle<BreakpointDownloadUpgradeFileDataRequest>((session, request) =>
            {
                var file = UpgradeFile(request.Platform, request.Type);
                var bytes = file == null ? null : File.ReadAllBytes(file);
                return bytes == null ? Result(false) : new BreakpointDownloadUpgradeFileDataResult { FileData = Chunk(bytes, request.FilePosition), FileSize = bytes.Length };
            });
            V1.Handle<QueryLatestPackageRequest>((session, request) =>
            {
                var (version, file) = LatestPackage("packages", Path.GetFileName(request.UniquedCode ?? ""));
                return file == null ? Result(false) : new GetPackageResult
                {
                    FileName = Path.GetFileName(file), FileSize = (int)new FileInfo(file).Length, FileToken = (int)StorageType.Local + "!U$" + PublishPackage(file),
                    UpdateTime = File.GetLastWriteTime(file), Version = version
                };
            });
            V1.Handle<GetPatchFISRequest>((session, request) => (Message)FISPatch(request.PatchType, request.FitPlatform) ?? Result(false));

            V1.Handle<GetUploadLogRuleRequest>((session, request) =>
            {
                var account = LoggedOn(request);
                var rule = account == null ? null : UploadLogRules.GetValueOrDefault(account.Name) ?? new UploadLogNotification { LogCategorys = new List<DeviceLogCategory>() };
                return rule == null ? Result(false) : new GetUploadLogRuleResult
                {
                    UploadLogStatus = rule.UploadLogStatus, RuleType = rule.RuleType,
                    LogCategorys = rule.LogCategorys.Select(c => new DeviceUploadLogSubCategoryMessage { Name = c.ToString() }).ToList()
                };
            });
            V1.Handle<UploadDeviceLogsRequest>((session, request) =>
            {
                var account = LoggedOn(request);
                foreach (var log in account == null ? new List<TerminalDeviceLogMessage>() : request.DeviceLogs ?? new List<TerminalDeviceLogMessage>())
                {
                    DeviceLogs.Enqueue((account.Name, request.DeviceLogPlatform, log));
                }
                return new UploadDeviceLogsResult { IsSuccess = account != null };
            });

            V1.Handle<TerminalTeachingLoginRequest>((session, request) => new TerminalTeachingLoginResult
            {
                Status = StudentLogOn(LoggedOn(request)?.Name, request.Name, request.Password, out var student), AccountId = student?.Id
            });
            V1.Handle<TerminalTeachingLogoffRequest>((session, request) =>
            {
                var terminal = LoggedOn(request)?.Name;
                var student = Students.Values.FirstOrDefault(s => s.Id == request.AccountId && s.Terminal != null && s.Terminal == terminal);
                if (student != null)
                {
                    student.Terminal = null;
                }
                return new TerminalTeachingLogoffResult { Status = student != null ? LogoffStatus.OK : LogoffStatus.WrongAccount };
            });
            V1.Handle<GetTeachingUniqueCodeRequest>((session, request) =>
            {
                var account = LoggedOn(request);
                var code = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
                if (account != null)
                {
                    _teachingCodes[code] = account.Name;
                }
                return account == null ? Result(false) : new GetTeachingUniqueCodeResult { UniqueCode = code };
            });
            V1.Handle<GetTerminalTeachingStorageInfoRequest2>((session, request) => LoggedOn(request) == null ? Result(false)
                : new GetServiceStorageInfoResult { StorageServerUrl = Http.BaseUrl + "/storage", StorageType = StorageType.Local });
            V1.Handle<AddTeachingRecordDatasRequest>((session, request) =>
            {
                var terminal = LoggedOn(request)?.Name;
                var ok = terminal != null && Students.Values.Any(s => s.Id == request.StudentId && s.Terminal == terminal)
                    && Http.ReadStorage(Uri.UnescapeDataString(Path.GetFileName(request.ImageFileToken ?? ""))) != null;
                if (ok)
                {
                    TeachingRecords.Enqueue(request);
                }
                return ok ? new AddTeachingRecordDataSuccess() : Result(false);
            });
        }
    }
}
