/*
 * TerminalInfo is a settable description of a terminal's live-consultation setup, including sizes,
 * URLs, room IDs and pull channels. TerminalLiveDataBytes splits one combined frame of 4 bytes per
 * pixel into two reusable buffers. The top terminalHeight rows, cropped to terminalWidth, go to
 * TerminalData, and a camera region goes to CameraData. Each buffer is allocated on first use and
 * resized only when the requested byte count changes, so later calls overwrite the exposed arrays
 * in place.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    public class TerminalInfo
    {
        /// <summary>
        /// 终端
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// 摄像头id
        /// </summary>
        public string CameraId { get; set; }
        /// <summary>
        /// 终端证书是否过期
        /// </summary>
        public bool TerminalLiveEnabled { get; set; }
        /// <summary>
        /// Camera证书是否过期
        /// </summary>
        public bool CameraLiveEnabled { get; set; }
        /// <summary>
        /// 终端会诊时是否开启双流合一
        /// </summary>
        public bool IsMergeChannel { get; set; }
        /// <summary>
        /// 终端会诊Push宽度
        /// </summary>
        public int TerminalWidth { get; set; }
        /// <summary>
        /// 终端会诊Push高度
        /// </summary>
        public int TerminalHeight { get; set; }
        /// <summary>
        /// 摄像头会诊Push宽度
        /// </summary>
        public int CameraWidth { get; set; }
        /// <summary>
        /// 摄像头会诊Push高度
        /// </summary>
        public int CameraHeight { get; set; }
        /// <summary>
        /// 终端名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 终端型号
        /// </summary>
        public string Model { get; set; }
        /// <summary>
        /// 是否安装了实时通讯插件
        /// </summary>
        public bool IsSupportRtc { get; set; }

        /// <summary>
        /// 操作状态
        /// </summary>
        public ClientMessageOperationType OperationType { get; set; }

        /// <summary>
        /// 会诊ID
        /// </summary>
        public string TerminalRoomId { get; set; }
        public int IntegerRoomId { get; set; }
        public LiveProtocol TerminalLiveProtocol { get; set; }
        public LiveStates State { get; set; }
        public string TerminalUrl { get; set; }
        public string CameraUrl { get; set; }
        public int TerminalIntegerRoomId { get; set; }
        public bool IsMultiChannels { get; set; }
        public LiveDataMode PullDataMode { get; set; }
        /// <summary>
        /// Nothing here initialises the list, so it stays null until a caller assigns it.
        /// </summary>
        public List<PullChannnelUrl> Channels { get; set; }
    }

    public class TerminalLiveDataBytes
    {
        private  byte[] _terminalData;
        private  byte[] _cameraData;

        /// <summary>
        /// Returns the internal array itself, so its contents change on the next Update or UpdateV2
        /// call.
        /// </summary>
        public byte[] TerminalData => _terminalData;

        public byte[] CameraData => _cameraData;
        /// <summary>
        /// Every offset assumes 4 bytes per pixel and a source stride of realWidth pixels. The
        /// buffers, sized by terminalBytes and cameraBytes, must hold every row written, and the
        /// source must hold every row read, otherwise Array.Copy throws.
        /// </summary>
        public void Update(byte[] source, Int32 terminalBytes, Int32 cameraBytes, Int32 terminalWidth, Int32 terminalHeight, Int32 realWidth,
            EnumClientOSType osType)
        {
            // Only Win and Mac are handled; any other OS type leaves both buffers unchanged.
            switch (osType)
            {
                case EnumClientOSType.Win:
                {
                    // Array.Resize keeps the existing bytes up to the new length, and the row
                    // copies below then overwrite them.
                    if (_terminalData == null)
                    {
                        _terminalData = new byte[terminalBytes];
                    }
                    else if (terminalBytes != _terminalData.Length)
                    {
                        Array.Resize(ref _terminalData, terminalBytes);
                    }

                    var options = new ParallelOptions { MaxDegreeOfParallelism = 10 };
                    // Each row copies terminalWidth*4 bytes from the start of its source row. For
                    // example, with realWidth 2560 and terminalWidth 1920, row 2 reads from source
                    // offset 20480 and writes to destination offset 15360, copying 7680 bytes.
                    // Each iteration writes its own destination row.
                    Parallel.For(0, terminalHeight, options, (row) =>
                    {
                        Array.Copy(source, row * realWidth * 4, _terminalData, row * terminalWidth * 4, terminalWidth * 4);
                    });

                    if (_cameraData == null)
                    {
                        _cameraData = new byte[cameraBytes];
                    }
                    else if (cameraBytes != _cameraData.Length)
                    {
                        Array.Resize(ref _cameraData, cameraBytes);
                    }

                    // A source wider than 1920 pixels gives 160 rows of 7680 bytes each, starting
                    // at the first source row after the terminal area and packed into the
                    // destination at a stride of 1920*4 bytes. A narrower source is copied from
                    // that same offset as one contiguous block of cameraBytes.
                    if (realWidth > 1920)
                    {
                        options = new ParallelOptions { MaxDegreeOfParallelism = 10 };
                        Parallel.For(0, 160, options, (row) =>
                        {
                            Array.Copy(source, terminalHeight * realWidth * 4 + row * realWidth * 4, _cameraData, row * 1920 * 4, 7680);
                        });
                    }
                    else
                    {
                        Array.Copy(source, realWidth * terminalHeight * 4, _cameraData, 0, cameraBytes);
                    }
                   
                    break;
                }
                case EnumClientOSType.Mac:
                {
                    if (_terminalData == null)
                    {
                        _terminalData = new byte[terminalBytes];
                    }
                    else if (terminalBytes != _terminalData.Length)
                    {
                        Array.Resize(ref _terminalData, terminalBytes);
                    }

                    // Same row copy as the Win branch, done sequentially.
                    for (var i = 0; i < terminalHeight; i++)
                    {
                        Array.Copy(source, i * realWidth * 4, _terminalData, i * terminalWidth * 4, terminalWidth * 4);
                    }

                    if (_cameraData == null)
                    {
                        _cameraData = new byte[cameraBytes];
                    }
                    else if (cameraBytes != _cameraData.Length)
                    {
                        Array.Resize(ref _cameraData, cameraBytes);
                    }

                    // Same camera split as the Win branch, including the strict greater-than test
                    // on realWidth.
                    if(realWidth > 1920)
                    {
                        for (var j = 0; j < 160; j++)
                        {
                            Array.Copy(source, terminalHeight * realWidth * 4 + j * realWidth * 4, _cameraData, j * 1920 * 4, 7680);
                        }
                    }
                    else
                    {
                        Array.Copy(source, realWidth * terminalHeight * 4, _cameraData, 0, cameraBytes);
                    }

                    break;
                }
            }
        }

        //获取终端视频和摄像头数据逻辑优化方案，截取时需要隔行分别截取终端和摄像头数据,起始地址为行索引值*图像总宽度，结束地址为：上一行起始地址+图像宽度
        public void UpdateV2(byte[] source, Int32 terminalBytes, Int32 cameraBytes, Int32 terminalWidth
            , Int32 terminalHeight, Int32 cameraWidth, Int32 cameraHeight, Int32 realWidth, EnumClientOSType osType)
        {
            // Unlike Update, only Win is handled here; Mac and any other OS type leave the buffers
            // as they were.
            switch (osType)
            {
                case EnumClientOSType.Win:
                {
                    if (_terminalData == null)
                    {
                            _terminalData = new byte[terminalBytes];
                            
                    }
                    else if (terminalBytes != _terminalData.Length)
                    {
                        Array.Resize(ref _terminalData, terminalBytes);
                    }

                    var options = new ParallelOptions { MaxDegreeOfParallelism = 10 };
                    // Terminal rows are copied exactly as in Update.
                    Parallel.For(0, terminalHeight, options, (row) =>
                    {
                        Array.Copy(source, row * realWidth * 4, _terminalData, row * terminalWidth * 4, terminalWidth * 4);
                    });

                    if (_cameraData == null)
                    {
                        _cameraData = new byte[cameraBytes];
                    }
                    else if (cameraBytes != _cameraData.Length)
                    {
                         Array.Resize(ref _cameraData, cameraBytes);
                    }
                    // Here the test includes 1920 itself, unlike Update. Each of the cameraHeight
                    // rows starts 5120 bytes into source row r, counted from the top of the frame
                    // rather than after the terminal area. For example, with realWidth 1920, row 3
                    // reads from 3*7680+5120 = 28160.
                    if (realWidth >= 1920)
                    {
                        options = new ParallelOptions { MaxDegreeOfParallelism = 10 };
                        Parallel.For(0, cameraHeight, options, (row) =>
                        {
                          Array.Copy(source, row * realWidth * 4 + 5120, _cameraData, row * cameraWidth * 4, cameraWidth * 4);
                        });
                    }
                    else
                    {
                        options = new ParallelOptions { MaxDegreeOfParallelism = 10 };
                        // Narrower sources fill the camera buffer in two halves. For each r below
                        // cameraHeight/2, source row 540+r is read at byte 0 into destination row
                        // r, and at byte 2560 into destination row r+180. With cameraHeight 360, r
                        // runs from 0 to 179 and the second half fills rows 180 to 359.
                        Parallel.For(0, cameraHeight / 2, options, (row) =>
                        {
                            Array.Copy(source, (540 + row) * realWidth * 4, _cameraData, row * cameraWidth * 4, cameraWidth * 4);
                            Array.Copy(source, (540 + row) * realWidth * 4 + 2560, _cameraData, (row + 180) * cameraWidth * 4, cameraWidth * 4);
                        });
                    }
                    break;
                }
            }
        }
    }
}
