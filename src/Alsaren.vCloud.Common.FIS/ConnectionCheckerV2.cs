/*
 * Watches a JSON-RPC server connection on a background task and raises Offlined when a check
 * fails. Start copies its argument into two flags: _defaultStatus decides whether a cycle probes
 * at all, and _checkLoginStatus makes Check look at the shared device status before echoing. When
 * Start is given false, every cycle raises Offlined without contacting the server. Check is
 * public, so callers can also probe on demand. It returns false on a logout status, on failed
 * echoes or on any exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.FIS.CrossPlatform.Common;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Enum;
using Alsaren.vCloud.Common.FIS.Helper;
using WingInterfaceLibrary.Interface;

namespace Alsaren.vCloud.Common.FIS
{
    internal class ConnectionCheckerV2
    {
        private readonly IAlsarenServerService _alsarenServerService;

        private readonly int _connectionCheckCycle;

        private readonly ManualResetEvent _waitEvent = new ManualResetEvent(false);

        private bool _defaultStatus;

        private bool _checkLoginStatus;

        public event EventHandler Offlined;

        public ConnectionCheckerV2(IAlsarenServerService alsarenServerService, int connectionCheckCycle)
        {
            this._alsarenServerService = alsarenServerService;
            _connectionCheckCycle = connectionCheckCycle;
            _defaultStatus = false;
            _checkLoginStatus = false;
        }

        public void Start(bool defaultStatus)
        {
            // Both flags start from the same value, but only _checkLoginStatus is cleared later,
            // by Check, once the device has moved past the connecting phase.
            _defaultStatus = defaultStatus;
            _checkLoginStatus = defaultStatus;
            Task.Run(() =>
            {
                // Waits connectionCheckCycle seconds between checks. A timed-out WaitOne means
                // keep going, and a signalled one means Stop was called.
                while (!_waitEvent.WaitOne(TimeSpan.FromSeconds(this._connectionCheckCycle)))
                {
                    this.DoCheck();
                }
            });
        }

        public void Stop()
        {
            this._waitEvent.Set();
        }

        private void DoCheck()
        {
            try
            {
                if (this._defaultStatus)
                {
                    if (!Check())
                    {
                        this.OnOfflined();
                    }
                }
                else
                {
                    this.OnOfflined();
                }

            }
            catch (Exception e)
            {
                Logger.WriteLineError($"ConnectionCheckerV2 do check failed:{e}");
            }
        }

        /// <summary>
        /// 检查设备的在线状态
        /// </summary>
        /// <param name="doubleCheck">
        /// 失败的话,立即再检查一次,确保能准确判断设备真的离线了
        /// 例如后台代码从线程池获取worker线程执行调用时,如果出现connection reset,且一直重试会导致每个线程等待连接超时(30秒),会堵塞线程池
        /// 因此与其用WaitOne阻塞还不如重试,可以一定程度上缓解线程池的压力
        /// </param>
        public bool Check(bool doubleCheck = true)
        {
            try
            {
                //如果入会已经失败了,客户端再次修改状态为connecting,则_checkLoginStatus也将变为true,需要重新根据设备状态判断
                if (_checkLoginStatus)
                {
                    // While login state is still being watched, a logging-out or logged-out device
                    // counts as offline and no echo is sent.
                    if (CommonParameter.Instance.DeviceStatus == EnumDeviceStatus.Logouting ||
                        CommonParameter.Instance.DeviceStatus == EnumDeviceStatus.LogOut)
                    {
                        return false;
                    }
                    else if (CommonParameter.Instance.DeviceStatus != EnumDeviceStatus.Connecting &&
                             CommonParameter.Instance.DeviceStatus !=
                             EnumDeviceStatus.WaitForStart &&
                             CommonParameter.Instance.DeviceStatus != EnumDeviceStatus.FaildStop)
                    {
                        //没必要对登陆状态都判断,会降低检查离线的效率,只对关键路段判断登陆状态
                        _checkLoginStatus = false;
                    }
                }

                var echoResult = JsonRpcHelper.Echo(this._alsarenServerService);
                //返回空或者错误码不为成功,返回false
                if (echoResult?.Code != 0)
                {
                    //重试1次
                    if (doubleCheck)
                    {
                        echoResult = JsonRpcHelper.Echo(this._alsarenServerService);
                        if (echoResult?.Code != 0)
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"ConnectionCheckerV2 check error:{e}");
                return false;
            }
        }

        private void OnOfflined()
        {
            this.Offlined?.Invoke(this, EventArgs.Empty);
        }
    }
}
