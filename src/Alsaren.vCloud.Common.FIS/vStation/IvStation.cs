/*
 * Contract for a vStation endpoint. Callers set the address, port and timeout, test the
 * connection, create and load vid data items, upload them as a batch, and watch
 * vStationVidDataChanged.
 */
using System;
using System.Collections.Generic;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.Common.Storage.Upload;

namespace Alsaren.vCloud.Common.FIS.vStation
{
    public interface IvStation
    {
        string IpAddress { get; set; }

        /// <summary>
        /// Port is stored as a string, not a number.
        /// </summary>
        string Port { get; set; }

        int TimeOut { get; set; }

        bool TestConnection();

        /// <summary>
        /// Takes a sequence so that several files go in one call.
        /// </summary>
        void UploadFiles(IEnumerable<vStationVidData> vidData);

        vStationVidData CreatevStationVidData(string filePath, UploadStatus status);

        /// <summary>
        /// 过滤掉已经加载过的视频
        /// </summary>
        void LoadvStationVidData();

        IEnumerable<vStationVidData> GetvStationVidDatas();

        event EventHandler<vStationVidDataChangedEventArgs> vStationVidDataChanged;

        /// <summary>
        /// Dispose is declared here directly rather than inherited from IDisposable, so a using
        /// statement does not accept an IvStation; Dispose must be called explicitly.
        /// </summary>
        void Dispose();
    }
}
