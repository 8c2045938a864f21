/*
 * Polls a leaf connection on a background task. Every connectionCheckCycle seconds it calls Echo
 * and raises Offlined when the echo returns false, logging any exception instead. Stop sets the
 * wait event, and since the event is never reset, a later Start's loop also ends at once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;

namespace Alsaren.vCloud.Common.FIS
{
    internal class ConnectionChecker
    {
        private readonly ClientLeaf _leaf;

        private readonly int _connectionCheckCycle;

        private readonly ManualResetEvent _waitEvent = new ManualResetEvent(false);

        public event EventHandler Offlined;

        public ConnectionChecker(ClientLeaf clientLeaf, int connectionCheckCycle)
        {
            this._leaf = clientLeaf;
            _connectionCheckCycle = connectionCheckCycle;
        }

        public void Start()
        {
            Task.Run(() =>
            {
                // WaitOne returns false on timeout, so the loop checks once per cycle and leaves
                // as soon as Stop signals.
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
                if (!this._leaf.Echo())
                {
                    this.OnOfflined();
                }
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"Connection Checker do check failed:{e}");
            }
        }

        private void OnOfflined()
        {
            this.Offlined?.Invoke(this, EventArgs.Empty);
        }
    }
}
