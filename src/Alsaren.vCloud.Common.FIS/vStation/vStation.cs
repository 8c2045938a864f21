/*
 * Uploads video files to a vStation server over HTTP and tracks each pending file as a
 * vStationVidData, kept in a concurrent dictionary keyed by Id. UploadFiles registers the items,
 * opens a session with Connect (which obtains a token), posts each file through UploadFile and
 * always drops the HTTP client in Disconnect. Status changes on the items come back through
 * OnvStationVidDataStatusChanged. That handler forwards them as vStationVidDataChanged events and
 * removes items once they are uploaded or deleted. LoadvStationVidData restores records saved on
 * disk earlier, and Dispose cancels requests and saves what remains.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.FIS.Remedicals;

namespace Alsaren.vCloud.Common.FIS.vStation
{
    public class vStation:IvStation
    {
        #region  Private Members
        private HttpClient _httpClient;
        private string _token;
        private bool _disposed;

        /// <summary>
        /// Cancelled only in DoDispose and never recreated, so after disposal every request made by
        /// this instance is cancelled.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        private string _ipAddress;
        private string _port;
        /// <summary>
        /// Request timeout in seconds; it is read only when a new HttpClient is created.
        /// </summary>
        private int _timeOut;

        /// <summary>
        /// Static, so all instances share it and the last constructed vStation decides where every
        /// vStationVidData stores its record.
        /// </summary>
        internal static string FolderPath;
        #endregion
        #region Public Properties 
        public string IpAddress
        {
            get { return _ipAddress; }
            set
            {
                if (_ipAddress != value)
                {
                    _ipAddress = value;
                }
            }
        }

        public string Port
        {
            get { return _port; }
            set
            {
                if (_port != value)
                {
                    _port = value;
                }
            }
        }


        /// <summary>
        /// A changed timeout applies only once a new HttpClient is built. Connect always builds
        /// one, but TestConnection reuses an existing client.
        /// </summary>
        public int TimeOut
        {
            get { return _timeOut; }
            set
            {
                if (_timeOut != value)
                {
                    _timeOut = value;
                }
            }
        }
        /// <summary>
        /// Raised with Added, Update or Removed for items this instance tracks; handlers run on
        /// whichever thread changed the item.
        /// </summary>
        public event EventHandler<vStationVidDataChangedEventArgs> vStationVidDataChanged;

        #endregion

        #region Private Members

        /// <summary>
        /// Items still awaiting upload; an item leaves on Uploaded or Deleted, or when the instance
        /// is disposed.
        /// </summary>
        private readonly ConcurrentDictionary<string, vStationVidData> _uploadingvStationVidDatas = new ConcurrentDictionary<string, vStationVidData>();

        #endregion
        public vStation(string ipAddress, string port, int timeout,string folderPath=null)
        {
            _ipAddress = ipAddress;
            _port = port;
            _timeOut = timeout;
            if (string.IsNullOrEmpty(folderPath) == true)
            {
                FolderPath = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                FolderPath = folderPath;
            }
            _cancellationTokenSource = new CancellationTokenSource();
        }

        public System.Collections.Generic.IEnumerable<vStationVidData> GetvStationVidDatas()
        {
            return _uploadingvStationVidDatas.Values;
        }

        public vStationVidData CreatevStationVidData(string filePath, UploadStatus status)
        {
          // Ids are 32 uppercase hex digits without dashes; the new record is saved to disk at
          // once but is not tracked until it is passed to UploadFiles.
          return new vStationVidData(Guid.NewGuid().ToString("N").ToUpper(), filePath, status);
        }

        public void LoadvStationVidData()
        {
            // Only files in subfolders of the vStation folder are scanned, so records stored
            // directly in it, as Uploaded ones would be, are not reloaded.
            var vstationFolder = System.IO.Path.Combine(FolderPath, "vStation");
            if (System.IO.Directory.Exists(vstationFolder))
            {
                var folders = System.IO.Directory.GetDirectories(vstationFolder);
                foreach (var folder in folders)
                {
                    var files = System.IO.Directory.GetFiles(folder, "*.vd");
                    foreach (var file in files)
                    {
                        // Skips files whose name is only the .vd extension.
                        if (!string.IsNullOrEmpty(System.IO.Path.GetFileNameWithoutExtension(file)))
                        {
                            // Deserializing constructs a new object, which rewrites the record
                            // file for its status.
                            var vidData = vStationVidDataSerializer.Deserialize(file);
                            if (vidData != null)
                            {
                                _uploadingvStationVidDatas.AddOrUpdate(vidData.Id,
                                    s =>
                                    {
                                        OnvStationVidDataChanged(new vStationVidDataChangedEventArgs(vidData,
                                            ScanDataChangeType.Added));
                                        return vidData;
                                    }, (s, exist) =>
                                    {
                                        exist.StatusChanged -= OnvStationVidDataStatusChanged;
                                        exist.Dispose();
                                        OnvStationVidDataChanged(new vStationVidDataChangedEventArgs(vidData,ScanDataChangeType.Update));
                                        return vidData;
                                    });
                                vidData.StatusChanged += OnvStationVidDataStatusChanged;
                            }
                        }
                    }
                }
            }
        }

        private void OnvStationVidDataChanged(vStationVidDataChangedEventArgs e)
        {
            vStationVidDataChanged?.Invoke(this, e);
        }

        private void OnvStationVidDataStatusChanged(object sender, EventArgs e)
        {
            var vidData = (vStationVidData)sender;
            OnvStationVidDataChanged(new vStationVidDataChangedEventArgs(vidData,ScanDataChangeType.Update));
            // Update is raised first for every change. An Uploaded item is then dropped, announced
            // as Removed and disposed, which only marks it disposed because finished items are not
            // saved.
            if (vidData.Status == UploadStatus.Uploaded && _uploadingvStationVidDatas.TryRemove(vidData.Id, out var removedVidData))
            {
                removedVidData.StatusChanged -= OnvStationVidDataStatusChanged;
                OnvStationVidDataChanged(new vStationVidDataChangedEventArgs(removedVidData, ScanDataChangeType.Removed));
                removedVidData.Dispose();
            }
            // A Deleted item is removed and unhooked without a Removed event or disposal.
            if (vidData.Status == UploadStatus.Deleted && _uploadingvStationVidDatas.TryRemove(vidData.Id, out var deletedVidData))
            {
                deletedVidData.StatusChanged -= OnvStationVidDataStatusChanged;
            }
        }
        private bool Connect()
        {
            try
            {
                // Each session starts with a fresh client, so the current timeout applies.
                if (_httpClient != null)
                {
                    _httpClient.Dispose();
                    _httpClient = null;
                }

                // The plain text includes the local date in yyyyMMdd form, so the posted hash
                // differs from day to day.
                string plainText = "Connect" + DateTime.Now.ToString("yyyyMMdd");

                _httpClient = new HttpClient()
                {
                    Timeout = TimeSpan.FromSeconds(_timeOut)
                };

                // The body is Security.Hash over Security.Salt of the plain text; the Action
                // header names the operation.
                var content = new StringContent(Security.Hash(Security.Salt(plainText)));
                content.Headers.Add("Action", "Connect");

                // Task.Run moves the async post to the thread pool, and the caller blocks until it
                // completes or a timeout or cancellation throws.
                var response = Task.Run(() => _httpClient.PostAsync(new Uri($"http://{_ipAddress}:{_port}/"), content, _cancellationTokenSource.Token)).GetAwaiter().GetResult();

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string[] items = Task.Run(() => response.Content.ReadAsStringAsync()).GetAwaiter().GetResult().Split(new[] { ';' });

                    // Expects exactly "ConnectSuccess;<token>". For "ConnectSuccess;abc" the token
                    // is "abc"; a body with a second semicolon splits into three parts and fails.
                    if (items.Count() == 2 && items[0] == "ConnectSuccess")
                    {
                        _token = items[1];
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // On any error the client is dropped, so UploadFile finds no client and refuses to
                // post.
                _httpClient?.Dispose();
                _httpClient = null;

                Logger.WriteLineError($"Connect to vStation server error: {ex}");
            }
            return false;
        }
        private bool Disconnect()
        {
            try
            {
                _httpClient?.Dispose();
                _httpClient = null;

                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"DisConnect to vStation server error: {ex}");
            }
            return false;
        }

        /// <summary>
        /// Checks the server without starting a session: it reuses an existing client, and success
        /// means the body equals the hash of the salted success text.
        /// </summary>
        public bool TestConnection()
        {
            try
            {
                string plainText = "TestConnection" + DateTime.Now.ToString("yyyyMMdd");

                if (_httpClient == null)
                {
                    _httpClient = new HttpClient() {Timeout = TimeSpan.FromSeconds(_timeOut)};
                }

                var content = new StringContent(Security.Hash(Security.Salt(plainText)));
                content.Headers.Add("Action", "TestConnection");

                var response = Task.Run(() => _httpClient.PostAsync(new Uri($"http://{_ipAddress}:{_port}/"), content, _cancellationTokenSource.Token)).GetAwaiter().GetResult();

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string result= Task.Run(() => response.Content.ReadAsStringAsync()).GetAwaiter().GetResult();

                    if (!string.IsNullOrEmpty(result) && result== Security.Hash(Security.Salt("TestConnectionSuccess")))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _httpClient?.Dispose();
                _httpClient = null;

                Logger.WriteLineError($"Connect to vStation error: {ex}");
            }

            return false;
        }

        /// <summary>
        /// Each item is registered and raised as Added before connecting, so listeners see it even
        /// if the connection fails; vidDatas is enumerated up to three times.
        /// </summary>
        public void UploadFiles(System.Collections.Generic.IEnumerable<vStationVidData> vidDatas)
        {
            try
            {
                foreach (var vidData in vidDatas)
                {
                    _uploadingvStationVidDatas.AddOrUpdate(vidData.Id,
                        s => vidData, (s, exist) =>
                        {
                            exist.StatusChanged -= OnvStationVidDataStatusChanged;
                            // Passing the same object again only unhooks it before resubscribing;
                            // a different object with that Id is disposed, which saves its state.
                            if (!ReferenceEquals(exist, vidData))
                            {
                                exist.Dispose();
                            }
                            return vidData;
                        });
                    // Subscribing after the dictionary update means re-uploading the same object
                    // does not attach the handler twice.
                    vidData.StatusChanged += OnvStationVidDataStatusChanged;
                    OnvStationVidDataChanged(new vStationVidDataChangedEventArgs(vidData, ScanDataChangeType.Added));
                }
                if (Connect() == false)
                {
                    foreach (var vidData in vidDatas)
                    {
                        // Setting Fail moves each record into the Failed folder, and Update
                        // rewrites it there. A save error is logged per item, so the remaining
                        // items are still marked.
                        vidData.Status = UploadStatus.Fail;
                        try
                        {
                            vidData.Update();
                        }
                        catch (Exception updateEx)
                        {
                            Logger.WriteLineError(
                                $"update vStationVidData error, Id:{vidData.Id}, {updateEx}");
                        }
                    }
                    return;
                }

                foreach (var vidData in vidDatas)
                {
                    // Files are sent one after another over the session's client; UploadFile
                    // catches its own errors, so one failure does not stop the rest.
                    UploadFile(vidData);
                }

            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"upload vStationVidDatas error,{ex}");
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Relies on Connect having set _httpClient and _token; returns true only when CheckResult
        /// accepts the response.
        /// </summary>
        private bool UploadFile(vStationVidData vidData)
        {
            try
            {
                if (_httpClient == null)
                {
                    Logger.WriteLineWarn("Upload file to vStation error: the httpclient not started.");
                    return false;
                }

                // Each status step raises Update through OnvStationVidDataStatusChanged; Waiting
                // also moves a failed record back into the Upload folder.
                vidData.Status = UploadStatus.Waiting;

                // The whole video file is read into memory and sent as the request body, with the
                // session token in a header.
                var content = new ByteArrayContent(System.IO.File.ReadAllBytes(vidData.VidFilePath));
                content.Headers.Add("Token", _token);
                content.Headers.Add("Action", "UploadFile");

                vidData.Status = UploadStatus.Uploading;
                var response = Task.Run(() => _httpClient.PostAsync(new Uri($"http://{_ipAddress}:{_port}/"), content, _cancellationTokenSource.Token)).GetAwaiter().GetResult();

                var checkResult = CheckResult(response);
                if (checkResult == false)
                {
                    vidData.Status = UploadStatus.Fail;
                    try
                    {
                        vidData.Update();
                    }
                    catch (Exception updateEx)
                    {
                        Logger.WriteLineError(
                            $"update vStationVidData error, Id:{vidData.Id}, {updateEx}");
                    }
                }
                else
                {
                    // Uploaded deletes the record file, and the status handler then drops the item
                    // from tracking.
                    vidData.Status = UploadStatus.Uploaded;
                }

                return checkResult;
            }
            catch (Exception ex)
            {
                // A missing file, a timeout or a cancellation lands here and marks the item Fail,
                // the same as a rejected response.
                vidData.Status = UploadStatus.Fail;

                try
                {
                    vidData.Update();
                }
                catch (Exception updateEx)
                {
                    Logger.WriteLineError($"update vStationVidData error, Id:{vidData.Id}, {updateEx}");
                }
                Logger.WriteLineError($"Upload file to vStation error: {ex}");
            }
            return false;
        }

        /// <summary>
        /// Accepts only status 200 with a body equal to the hash of the salted text "200 - OK.";
        /// any other status or body counts as failure.
        /// </summary>
        private bool CheckResult(HttpResponseMessage response)
        {
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var result =
                    Task.Run(() => response.Content.ReadAsStringAsync()).GetAwaiter().GetResult();

                if (result == Security.Hash(Security.Salt("200 - OK.")))
                {
                    return true;
                }
            }

            return false;
        }

        private void DoDispose()
        {
            if (_disposed == false)
            {
                _cancellationTokenSource?.Cancel();
                // Iterates a copy so items can be removed inside the loop. Each item is unhooked,
                // disposed so pending ones are saved, then removed with a Removed event.
                foreach (var vidData in _uploadingvStationVidDatas.Values.ToArray())
                {
                    vidData.StatusChanged -= OnvStationVidDataStatusChanged;
                    vidData.Dispose();
                    if (_uploadingvStationVidDatas.TryRemove(vidData.Id, out vStationVidData removedVidData))
                    {
                        OnvStationVidDataChanged(new vStationVidDataChangedEventArgs(removedVidData, ScanDataChangeType.Removed));
                    }

                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }

    }
}
