/*
 * Base class for the vCloud test items. Subclasses implement Execute and run each check through
 * TimeoutExecute. TimeoutExecute starts the check on a background thread and waits up to a time
 * limit. It maps a thrown exception to Failed and an overrun to Timeout, while VCloudServiceTest
 * sets and resets Status between runs.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using Alsaren.IUS.Common.Log;
using Alsaren.IUS.Common.Network.Leaf;
using Alsaren.IUS.Common.Network.Tcp;

namespace Alsaren.vCloud.Common.Terminal.Test
{
    public abstract class VCloudTestItem
    {
        /// <summary>
        /// Error key shared by all subclasses for results whose check reported Timeout.
        /// </summary>
        protected static readonly string TimeoutError = "VCloudTestTimeoutError";

        protected VCloudServiceTest VCloudServiceTest;

        protected VCloudTestItem(string id, VCloudServiceTest vCloudServiceTest)
        {
            VCloudServiceTest = vCloudServiceTest;
            Id = id;
            // Set only here, so every item reports enabled.
            IsEnabled = true;
        }

        /// <summary>
        /// Execute test
        /// </summary>
        public abstract VCloudServiceTestResult Execute();

        /// <summary>
        /// Written by VCloudServiceTest from each result and reset to None before a full run;
        /// RunTest uses it to decide which items to pass over.
        /// </summary>
        public VCloudTestItemStatus Status { get; set; }

        public string Id { get; }

        public bool IsEnabled { get; }

        /// <summary>
        /// Timeout execute the function. If timeout, returns Timeout.
        /// </summary>
        protected VCloudSubItemTestStatus TimeoutExecute(Func<VCloudSubItemTestStatus> func, int timeout = 5000)
        {
            // Starts as Failed, so a check that throws returns Failed. The worker's assignment is
            // read after Join.
            VCloudSubItemTestStatus result = VCloudSubItemTestStatus.Failed;

            Thread thread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    result = func();
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"VCloudServiceTest - Exetute test [{Id}] ex:{ex}");
                }
            }));

            thread.IsBackground = true;
            thread.Start();

            // Example: with the default 5000 ms, a check that takes 6 s returns Timeout, even
            // though its thread may still finish later.
            if (!thread.Join(timeout))
            {
                try
                {
                    // Thread.Abort is not supported on .NET Core and later and throws
                    // PlatformNotSupportedException, which is caught here. In that case the worker
                    // thread keeps running in the background, where it does not keep the process
                    // alive.
                    thread.Abort();
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"VCloudServiceTest - Exetute test [{Id}] - Abort thread failed.{ex}");
                }

                Logger.WriteLineError($"VCloudServiceTest - Exetute test [{Id}] timeout.");
                result = VCloudSubItemTestStatus.Timeout;
            }

            return result;
        }

        /// <summary>
        /// Timeout execute the function. If timeout, returns Timeout.
        /// </summary>
        protected VCloudSubItemTestStatus TimeoutExecute(Func<string, VCloudSubItemTestStatus> func, string parameter , int timeout = 5000)
        {
            // Same as the overload above, but passes parameter to the check.
            VCloudSubItemTestStatus result = VCloudSubItemTestStatus.Failed;

            Thread thread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    result = func(parameter);
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"VCloudServiceTest - Exetute test [{Id}] ex:{ex}");
                }
            }));

            thread.IsBackground = true;
            thread.Start();

            // Timeout handling matches the overload above, including the Abort attempt.
            if (!thread.Join(timeout))
            {
                try
                {
                    thread.Abort();
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"VCloudServiceTest - Exetute test [{Id}] - Abort thread failed.{ex}");
                }

                Logger.WriteLineError($"VCloudServiceTest - Exetute test [{Id}] timeout.");
                result = VCloudSubItemTestStatus.Timeout;
            }

            return result;
        }
    }
}
