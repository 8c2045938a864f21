/*
 * Base class for individual service checks: each subclass implements Execute, and the two
 * TimeoutExecute helpers run a sub-check on its own thread under a time limit. The result starts
 * as Failed, becomes whatever the delegate returns, or becomes Timeout when the thread does not
 * finish in time.
 */
using System;
using System.Threading;
using Alsaren.IUS.Common.Log;

namespace Alsaren.vCloud.Common.FIS.Test
{
    public abstract class VCloudTestItem
    {
        protected readonly string TimeoutError = "VCloudTestTimeoutError";
        protected VCloudServiceTest VCloudServiceTest;

        protected VCloudTestItem(string id, VCloudServiceTest vCloudServiceTest)
        {
            VCloudServiceTest = vCloudServiceTest;
            Id = id;
            // IsEnabled is getter-only, so subclasses cannot change it and every item stays
            // enabled.
            IsEnabled = true;
        }

        public abstract VCloudServiceTestResult Execute();

        public VCloudTestItemStatus Status { get; set; }
        public string Id { get; }
        public bool IsEnabled { get; }

        /// <summary>
        /// Runs func on a new thread and waits up to timeout milliseconds, 5000 by default;
        /// itemStatus is shared with that thread. An exception in func is logged and leaves Failed;
        /// if the wait expires the thread is asked to abort and Timeout is returned, e.g. a check
        /// taking 6 seconds under the default limit yields Timeout.
        /// </summary>
        protected VCloudSubItemTestStatus TimeoutExecute(Func<VCloudSubItemTestStatus> func, int timeout = 5000)
        {
            var itemStatus = VCloudSubItemTestStatus.Failed;
            var t = new Thread(() =>
            {
                try
                {
                    itemStatus = func.Invoke();
                }
                catch (Exception exp)
                {
                    Logger.WriteLineError($"VCloudServiceTest - Exetute test [{Id}] ex:{exp}");
                }
            });

            t.Start();

            if (!t.Join(timeout))
            {
                try
                {
                    // Abort failures are caught and logged so the Timeout result is still
                    // returned.
                    t.Abort();
                }
                catch (Exception exp)
                {
                    Logger.WriteLineError($"VCloudServiceTest - Exetute test [{Id}] - Abort thread failed.{exp}");
                }

                Logger.WriteLineError($"VCloudServiceTest - Exetute test [{Id}] timeout.");
                itemStatus = VCloudSubItemTestStatus.Timeout;
            }

            return itemStatus;
        }


        /// <summary>
        /// Same pattern as the overload above, with parameter passed through to func.
        /// </summary>
        protected VCloudSubItemTestStatus TimeoutExecute(Func<string, VCloudSubItemTestStatus> func,string parameter, int timeout = 5000)
        {
            var itemStatus = VCloudSubItemTestStatus.Failed;
            var t = new Thread(() =>
            {
                try
                {
                    itemStatus = func.Invoke(parameter);
                }
                catch (Exception exp)
                {
                    Logger.WriteLineError($"VCloudServiceTest - Exetute test [{Id}] ex:{exp}");
                }
            });

            t.Start();

            if (!t.Join(timeout))
            {
                try
                {
                    t.Abort();
                }
                catch (Exception exp)
                {
                    Logger.WriteLineError($"VCloudServiceTest - Exetute test [{Id}] - Abort thread failed.{exp}");
                }

                Logger.WriteLineError($"VCloudServiceTest - Exetute test [{Id}] timeout.");
                itemStatus = VCloudSubItemTestStatus.Timeout;
            }

            return itemStatus;
        }
    }
}
