/*
 * Turns frames from the shared live video status checker into .vid files in a RealTimeCaptureCache
 * folder under the terminal working folder, and announces each finished file by its path. A single
 * capture encodes the current frame as one JPEG image with a frame rate of 1. A recording runs on
 * a background task that appends frames while the checker reports recording, drains what is still
 * buffered once it stops, then stores a frame rate computed from elapsed time. StartRecordVideo
 * and StopRecordVideo share the busy, timeout and idle-count fields, and ReUploadRestVid announces
 * again or deletes files left in the cache.
 */
using SkiaSharp;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Utilities;
using Alsaren.vCloud.Common.Vid2;
using Alsaren.vCloud.Common.Vid2.Visuals;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
	internal class RealTimeCaptureManager
	{
		public event EventHandler<string>? CaptureImageGenerated;

		public event EventHandler<string>? RecordVideoGenerated;

		private readonly string _storagePath;
		/// <summary>
		/// Set by StopRecordVideo; when true the frame rate is computed over a fixed 30000 ms
		/// instead of the measured time.
		/// </summary>
		private bool _isTimeOut;
		/// <summary>
		/// Keeps a second recording task from starting; set before the task is queued and cleared
		/// in its finally block, also when the task returns early.
		/// </summary>
		private bool _isBusy;
		/// <summary>
		/// Counts runs of 30 consecutive empty polls during a recording; each run stands for about
		/// 300 ms of sleeping (30 × 10 ms), which is taken out of the elapsed time.
		/// </summary>
		private int _freeTimes;

		public RealTimeCaptureManager()
		{
			_storagePath = Path.Combine(vCloudTerminalV2.WorkingFolder, "RealTimeCaptureCache");
			DirectoryHelper.CreateDirectory(_storagePath);
		}

		/// <summary>
		/// Walks every file in the cache folder once: non-.vid files are deleted, and .vid files
		/// are announced again while real-time capture is running or deleted otherwise; errors are
		/// logged, not thrown.
		/// </summary>
		public void ReUploadRestVid()
		{
			try
			{
				var vidFilePathList = Directory.GetFiles(_storagePath);
				if (vidFilePathList != null)
				{
					foreach (var vidFilePath in vidFilePathList)
					{
						if (vidFilePath.EndsWith(".vid") == false)
						{
							FileHelper.DeleteFile(vidFilePath);
							continue;
						}
                        if (LiveVideoStatusChecker.Instance.IsRealTimeCapturing)
                        {
	                        var isVideo = false;
	                        // The file is opened read-only just to count its images: more than one
	                        // is announced as a recorded video, while one or zero is announced as
	                        // a capture.
	                        using (var vidData = new AlsarenImageData(vidFilePath, OperationMode.ReadMode))
	                        {
		                        isVideo = vidData.ImageCount > 1;
	                        }
	                        if (isVideo)
	                        {
		                        RecordVideoGenerated?.Invoke(this, vidFilePath);
	                        }
	                        else
	                        {
		                        CaptureImageGenerated?.Invoke(this, vidFilePath);
	                        }
						}
						else
						{
							FileHelper.DeleteFile(vidFilePath); // 不在采图中了，删掉，等新产生的图片
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.WriteLineError($"RealTimeCaptureManager ReUploadRestVid Error:{ex}");
			}
		}

		/// <summary>
		/// Logs and raises no event when capture is not running or no frame is available; on
		/// success the file is named with a freshly generated id plus .vid.
		/// </summary>
		public void CaptureCurrentImage()
		{
			if (!LiveVideoStatusChecker.Instance.IsRealTimeCapturing)
			{
				Logger.WriteLineError("CaptureCurrentImage Error,RealTimeCapture is not start");
				return;
			}
			var currentImage = LiveVideoStatusChecker.Instance.GetCaptureImage();
			if (currentImage == null)
			{
				Logger.WriteLineError("CaptureCurrentImage Error,Current Capture Image is null");
				return;
			}
			var id = IdHelper.Generate<string>();
			var filePath = Path.Combine(_storagePath, id + ".vid");
			if (GenerateSingleFrameVid(filePath, currentImage))
			{
				CaptureImageGenerated?.Invoke(this, filePath);
			}
			else
			{
				Logger.WriteLineError("GenerateSingleFrameVid Failed");
			}
		}

		/// <summary>
		/// Writes one frame as image index 0 under a sampling probe with frame rate 1. Empty data
		/// or a non-positive width or height returns false. Success is judged by the file existing
		/// after the writer has been disposed; any exception is logged and yields false.
		/// </summary>
		private bool GenerateSingleFrameVid(string filePath,CPVideoFrameData image)
		{
			try
			{
				using (var alsarenImageData = new AlsarenImageData(filePath, OperationMode.CreateMode))
				{
					var samplingProbe = new AlsarenProbe("ThirdPart", AlsarenProbeType.Sampling, new AlsarenApplication("ThirdPart", string.Empty, "ThirdPart", "ThirdPart", false), 1);
					alsarenImageData.AddProbe(samplingProbe);
					if (image.Data == null || image.Data.Length == 0)
					{
						return false;
					}
					if (image.Width <= 0 || image.Height <= 0)
					{
						return false;
					}
					
					var vidImage = new AlsarenImage(0,image.Width, image.Height, GetImage(image.Width, image.Height, image.Data));
					var alsaren2DVisual = new Alsaren2DVisual();
					// Each image gets one 2D visual in B mode, with a linear physical coordinate
					// and a unit-rect logical coordinate in pixels for the ultrasound image area;
					// both recording loops build the same visual for each frame.
					alsaren2DVisual.Modes.Add(new AlsarenMode("HAR", "HAR", AlsarenModeType.B));
					alsaren2DVisual.ActiveModeType = AlsarenModeType.B;

					var linearTVTissuePhysicalCoordinate1 = new AlsarenLinearTVTissuePhysicalCoordinate(1, 0, 1, 0, 0);
					var logicalCoordinate1 = new AlsarenLogicalCoordinate(false, false, new AlsarenRect(0, 0, 1, 1),
						AlsarenUnit.Pixel, AlsarenUnit.Pixel);
					alsaren2DVisual.PhysicalCoordinates.Add(AlsarenVisualAreaType.UltraSoundImageArea,
						linearTVTissuePhysicalCoordinate1);
					alsaren2DVisual.LogicalCoordinates.Add(AlsarenVisualAreaType.UltraSoundImageArea, logicalCoordinate1);
					vidImage.Visuals.Add(alsaren2DVisual);
					alsarenImageData.AddImage(vidImage);
				}
				if (File.Exists(filePath))
				{
					return true;
				}
				else
				{
					Logger.WriteLineError($"GenerateSingleFrameVid Failed,{filePath} is not exist");
					return false;
				}
			}
			catch (Exception ex)
			{
				Logger.WriteLineError($"GenerateSingleFrameVid Error:{ex}");
				return false;
			}
		}

		/// <summary>
		/// Copies the raw frame into unmanaged memory, points a bitmap of the given size at it and
		/// encodes it as JPEG at quality 80. SetPixels takes no length, so data must cover a whole
		/// frame in the bitmap's default pixel layout.
		/// </summary>
		private byte[] GetImage(int width, int height, byte[] data)
		{
			
			var pData = Marshal.AllocHGlobal(data.Length);
			System.Runtime.InteropServices.Marshal.Copy(data, 0, pData, data.Length);

			using (var skBitmap = new SKBitmap(width, height, false))
			{
				skBitmap.SetPixels(pData);
				var bytes = skBitmap.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
				// The unmanaged buffer is freed only after encoding, because the bitmap reads its
				// pixels straight from it.
				Marshal.FreeHGlobal(pData);
				return bytes;
			}
		}

		/// <summary>
		/// Same conversion as GetImage, but returns the JPEG as a Base64 string together with the
		/// frame size and no failure reason.
		/// </summary>
		private CPBase64ImageData GetBase64Data(int width,int height, byte[] data)
		{
			var pData = Marshal.AllocHGlobal(data.Length);
			System.Runtime.InteropServices.Marshal.Copy(data, 0, pData, data.Length);

			using (var skBitmap = new SKBitmap(width, height, false))
			{
				skBitmap.SetPixels(pData);
				var bytes = skBitmap.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
				Marshal.FreeHGlobal(pData);
				var base64 = Convert.ToBase64String(bytes);
				return new CPBase64ImageData(width, height, base64, EnumFailReasonForNullBase64Data.None);
			}
		}

		/// <summary>
		/// Nothing happens unless the checker accepts StartRecord. The busy check comes after that
		/// call, so a call made while a recording task runs logs and returns with StartRecord
		/// already called.
		/// </summary>
		public void StartRecordVideo()
		{
			if (LiveVideoStatusChecker.Instance.StartRecord())
			{
				if (_isBusy)
				{
					Logger.WriteLineError($"RealTimeManager StartRecordVideo Fail, it is busy");
					return;
				}

				// Reset for each recording so that values from an earlier run do not enter this
				// run's frame-rate calculation.
				_isBusy = true;
				_isTimeOut = false;
				_freeTimes = 0;

				Task.Run(() =>
				{
					var sw = new Stopwatch();
					sw.Start();
					try
					{
						var id = IdHelper.Generate<string>();
						var filePath = Path.Combine(_storagePath, id + ".vid");
						using (var vidData = new AlsarenImageData(filePath, OperationMode.CreateMode))
						{
							var index = 0;
							var times = 0;
							// Polls frames until the checker stops reporting recording. A null,
							// empty or zero-sized frame sleeps 10 ms and adds one to _freeTimes
							// for every 30 in a row; a valid frame resets that count and is added
							// at the next index.
							while (LiveVideoStatusChecker.Instance.IsRecording)
							{
								var imageData = LiveVideoStatusChecker.Instance.GetRecordImage();
								if (imageData == null || imageData.Height <= 0 || imageData.Width <= 0 ||imageData.Data == null || imageData.Data.Length == 0)
								{
									times++;
									if (times >= 30)
									{
										_freeTimes++;
										times = 0;
									}
									Thread.Sleep(10);
								}
								else
								{
									times = 0;
									var vidImage = new AlsarenImage(index, imageData.Width, imageData.Height,
										GetImage(imageData.Width, imageData.Height, imageData.Data));
									var alsaren2DVisual = new Alsaren2DVisual();
									alsaren2DVisual.Modes.Add(new AlsarenMode("HAR", "HAR",  AlsarenModeType.B));
									alsaren2DVisual.ActiveModeType = AlsarenModeType.B;

									var linearTVTissuePhysicalCoordinate1 =
										new AlsarenLinearTVTissuePhysicalCoordinate(1, 0, 1, 0, 0);
									var logicalCoordinate1 = new AlsarenLogicalCoordinate(false, false,
										new AlsarenRect(0, 0, 1, 1), AlsarenUnit.Pixel, AlsarenUnit.Pixel);
									alsaren2DVisual.PhysicalCoordinates.Add(AlsarenVisualAreaType.UltraSoundImageArea,
										linearTVTissuePhysicalCoordinate1);
									alsaren2DVisual.LogicalCoordinates.Add(
										AlsarenVisualAreaType.UltraSoundImageArea, logicalCoordinate1);
									vidImage.Visuals.Add(alsaren2DVisual);
									vidData.AddImage(vidImage);
									index++;
								}
							}

							// The stopwatch stops before the drain, so time spent collecting
							// leftover frames is not counted.
							sw.Stop();
							
							var noMoreImages = false;
							// Collects frames still buffered after recording ended, stopping at
							// the first null, empty or zero-sized frame.
							while (!noMoreImages)
							{
								var imageData = LiveVideoStatusChecker.Instance.GetRecordImage();
								
								if (imageData !=null && imageData.Height > 0 && imageData.Width > 0 && imageData.Data != null && imageData.Data.Length != 0)
								{
									var vidImage = new AlsarenImage(index, imageData.Width, imageData.Height,
										GetImage(imageData.Width, imageData.Height, imageData.Data));
									var alsaren2DVisual = new Alsaren2DVisual();
									alsaren2DVisual.Modes.Add(new AlsarenMode("HAR", "HAR", AlsarenModeType.B));
									alsaren2DVisual.ActiveModeType = AlsarenModeType.B;

									var linearTVTissuePhysicalCoordinate1 =
										new AlsarenLinearTVTissuePhysicalCoordinate(1, 0, 1, 0, 0);
									var logicalCoordinate1 = new AlsarenLogicalCoordinate(false, false,
										new AlsarenRect(0, 0, 1, 1), AlsarenUnit.Pixel, AlsarenUnit.Pixel);
									alsaren2DVisual.PhysicalCoordinates.Add(AlsarenVisualAreaType.UltraSoundImageArea,
										linearTVTissuePhysicalCoordinate1);
									alsaren2DVisual.LogicalCoordinates.Add(
										AlsarenVisualAreaType.UltraSoundImageArea, logicalCoordinate1);
									vidImage.Visuals.Add(alsaren2DVisual);
									vidData.AddImage(vidImage);
									index++;
								}
								else
								{
									noMoreImages = true;
								}
							}

							// Without elapsed time or images no probe is written, nothing is
							// announced and the task returns; the finally block still clears
							// _isBusy.
							if (sw.ElapsedMilliseconds > 0 && vidData.ImageCount > 0)
							{
								// Frame rate is (index + 1) × 1000 divided by elapsed milliseconds
								// minus 300 per idle run. Example: index 299, 10600 ms elapsed and
								// _freeTimes 2 give 300 × 1000 / 10000 = 30.
								var frameRate =(double)(decimal)(index + 1) * 1000 /
								                (sw.ElapsedMilliseconds - _freeTimes * 300);
								
								if (_isTimeOut)
								{
									// After a timeout the measured time is replaced by 30000 ms,
									// minus the same idle allowance.
									frameRate = (double)(decimal)(index + 1) * 1000 / (30000 - _freeTimes * 300);
								}
				
								var samplingProbe = new AlsarenProbe("ThirdPart", AlsarenProbeType.Sampling,
									new AlsarenApplication("ThirdPart", string.Empty, "ThirdPart", "ThirdPart", false),
									frameRate);
								vidData.AddProbe(samplingProbe);
							}
							else
							{
								Logger.WriteLineError($"Generate Record Video Vid Failed:ImageCount:{vidData.ImageCount},Index:{index}");
								return;
							}
						}

						// The video event fires only after the writer has been disposed and the
						// file is found on disk.
						if (File.Exists(filePath))
						{
							RecordVideoGenerated?.Invoke(this, filePath);
						}
						else
						{
							Logger.WriteLineError($"GenerateVideoRecordVid Failed,{filePath} is not exist");
						}
					}
					catch (Exception ex)
					{
						Logger.WriteLineError($"Generate Record Video Vid Failed:{ex}");
						sw.Stop();
					}
					finally
					{
						_isBusy = false;
					}
				});
			}
		}

		/// <summary>
		/// The timeout flag is set before StopRecord, so it is already in place when the recording
		/// task leaves its loop and reads it.
		/// </summary>
		public void StopRecordVideo(bool isTimeOut)
		{
			_isTimeOut = isTimeOut;
			LiveVideoStatusChecker.Instance.StopRecord();
		}

		/// <summary>
		/// Returns a Base64 JPEG of the current frame, or an empty result with a reason:
		/// RealTimeCaptureNotStart when capture is off, ManagerReturnNull when the frame is
		/// missing, empty or has a non-positive size.
		/// </summary>
		public CPBase64ImageData GetCurrentCaptureFrame()
		{
			if (!LiveVideoStatusChecker.Instance.IsRealTimeCapturing)
			{
				Logger.WriteLineError($"CaptureCurrentImage Error,RealTimeCapture is not start");
				return new CPBase64ImageData(0, 0, "", EnumFailReasonForNullBase64Data.RealTimeCaptureNotStart);
			}

			var image = LiveVideoStatusChecker.Instance.GetCaptureImage();
			if (image == null || image.Data == null || image.Data.Length == 0 || image.Width <= 0 || image.Height <= 0)
			{
				return  new CPBase64ImageData(0, 0, "", EnumFailReasonForNullBase64Data.ManagerReturnNull);
			}

			return GetBase64Data(image.Width, image.Height, image.Data);
		}

		/// <summary>
		/// Only delegates to the shared checker; files in this class's cache folder are left as
		/// they are.
		/// </summary>
		public void ClearImageCache()
		{
			LiveVideoStatusChecker.Instance.ClearImageCache();
		}
	}
}
