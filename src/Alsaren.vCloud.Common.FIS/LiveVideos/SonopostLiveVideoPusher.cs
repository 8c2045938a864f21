/*
 * Adds state notifications around the base live video pusher: Preparing is raised before starting
 * or stopping and Prepared after, except that a paused stop raises only Preparing.
 */
using System;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo;
using Alsaren.vCloud.FIS.CrossPlatform.Common.LiveVideo.Interface;

namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
	public class SonopostLiveVideoPusher : LiveVideoPusher
	{
		public event EventHandler<PusherState>? PusherStateChanged; 

		/// <summary>
		/// Exposes the base class's pusher, typed for Sonopost use.
		/// </summary>
		public ILiveVideoPusherForSonopost LivePusher => _pusher;

		public SonopostLiveVideoPusher(ClientLeaf leaf,string terminalId,string terminalName):base(leaf,terminalId,terminalName)
		{
		}

		protected override void StartPusher(IExtendedData pushParams)
		{
			PusherStateChanged?.Invoke(this, PusherState.Preparing);
			base.StartPusher(pushParams);
			PusherStateChanged?.Invoke(this, PusherState.Prepared);
		}

		protected override void StopPusher(bool isPaused)
		{
			PusherStateChanged?.Invoke(this,PusherState.Preparing);
			base.StopPusher(isPaused);
			if (!isPaused)
			{
				PusherStateChanged?.Invoke(this,PusherState.Prepared);
			}
		}
	}
}
