/*
 * Runs a background loop that calls the remote service one function at a time and reports each
 * outcome to subscribers through the DataAvailable event. Callers enqueue EnqueueInfo items, and
 * ProcessFunctionQueue wakes every second, takes at most one item and runs it, awaiting it only
 * when Wait is set. Each function picks its own successor: a failed registration check retries
 * after 5 seconds, the first success triggers a message poll, and later successes recheck
 * registration hourly. Start seeds the queue and launches the loop, while End only clears the flag
 * the loop tests.
 */
using Rocks.RocksServices;

namespace Rocks.BL
{
    public class CloudIntegration : ICloudIntegration
    {
        public class CloudIntegrationEventArgs : EventArgs
        {
            public CloudIntegrationEventArgs(CloudIntegrationData data)
            {
                this.Data = data;
            }

            public CloudIntegrationData Data { get; }
        }

        /// <summary>
        /// Handlers return a Task so that OnDataAvailable can await the notification before the
        /// calling function returns its result.
        /// </summary>
        public delegate Task CloudIntegrationHandler(object sender, CloudIntegrationEventArgs e);


        public event CloudIntegrationHandler DataAvailable;


        /// <summary>
        /// Does nothing when there are no subscribers. With several handlers, invoking the
        /// multicast delegate yields only the last handler's Task, so only that one is awaited.
        /// </summary>
        protected async Task OnDataAvailable(CloudIntegrationData data)
        {
            if (this.DataAvailable != null)
            {
                await DataAvailable(this, new CloudIntegrationEventArgs(data));
            }
        }

        public enum FunctionTypes { Ping, CheckRegistration, BroadcastMessages }

        /// <summary>
        /// FIFO of pending calls. Every access goes through the lock below because functions
        /// enqueue their successors while running alongside the loop.
        /// </summary>
        private Queue<CloudIntegration.EnqueueInfo> _FunctionsQueue = null;

        private Functions Functions { get; set; }
        public CloudIntegration()
        {
            Functions = new Functions();
            this._FunctionsQueue = new Queue<CloudIntegration.EnqueueInfo>();
        }

        public void EnqueueFunctions(EnqueueInfo enqueueInfo)
        {
            lock (_QueueLockObject)
            {
                this._FunctionsQueue.Enqueue(enqueueInfo);
            }
        }

        private bool IsPeekFunction()
        {
            lock (_QueueLockObject)
            {
                return this._FunctionsQueue.Count > 0;
            }
        }

        private EnqueueInfo DequeueFunction()
        {
            lock (_QueueLockObject)
            {
                return this._FunctionsQueue.Dequeue();
            }
        }

        /// <summary>
        /// Static, so every CloudIntegration instance shares this one lock.
        /// </summary>
        private static object _QueueLockObject = new object();

        /// <summary>
        /// Set once a message poll succeeds. It steers CheckRegistration toward hourly rechecks
        /// instead of another poll, and Start resets it.
        /// </summary>
        private bool IsMessagesReceived { get; set; }

        private bool IsProcessing { get; set; }

        public class EnqueueInfo
        {
            public CloudIntegration.FunctionTypes FunctionType { get; set; }

            /// <summary>
            /// Applied inside ExecuteFunction before the call. When Wait is false the delay runs
            /// outside the loop, so later items are not held back.
            /// </summary>
            public TimeSpan? Delay { get; set; }

            /// <summary>
            /// When true, the loop awaits the whole call, including its Delay, before taking the
            /// next item.
            /// </summary>
            public bool Wait { get; set; }
        }

        public async Task Start()
        {


            this.IsMessagesReceived = false;
            this.IsProcessing = true;
            this.EnqueueFunctions(new EnqueueInfo { FunctionType = FunctionTypes.CheckRegistration, Wait = true });
            // Not awaited, so Start returns at once while the loop keeps running on its own.
            ProcessFunctionQueue();
        }

        public async Task End()
        {
            // The loop notices this only at its next while check, after the current one-second
            // wait and any awaited call. Queued items stay in the queue.
            this.IsProcessing = false;
        }
        private async Task ProcessFunctionQueue()
        {
            var interval = new TimeSpan(0, 0, 1);
            while (this.IsProcessing)
            {
                // One item per tick: for example, three queued items take about three seconds
                // before all have started.
                await Task.Delay(interval);
                try
                {
                    if (this.IsPeekFunction())
                    {
                        EnqueueInfo info = this.DequeueFunction();
                        if (info.Wait == true)
                        {
                            await this.ExecuteFunction(info);
                        }
                        else
                        {
                            // Not awaited, so the call and its Delay run alongside the loop, and
                            // exceptions from it do not reach the catch below.
                            this.ExecuteFunction(info);
                        }
                    }
                }
                catch
                {
                    
                }
            }
        }

        private async Task ExecuteFunction(EnqueueInfo info)
        {
            // A null item is ignored.
            if (info == null)
            {
                return;
            }

            if (info.Delay.HasValue == true)
            {
                await Task.Delay(info.Delay.Value);
            }

            switch (info.FunctionType)
            {
                case FunctionTypes.Ping:
                    await this.Ping();
                    break;
                case FunctionTypes.CheckRegistration:
                    await this.CheckRegistration();
                    break;
                case FunctionTypes.BroadcastMessages:
                    await this.PollMessages();
                    break;
            }
        }

        /// <summary>
        /// Any exception, whether from reading the access code or from the service, counts as
        /// failure. The result is still published, with IsWorkingConnection false and
        /// RegistrationInfo null.
        /// </summary>
        private async Task<bool> CheckRegistration()
        {
            bool returnValue = false;
            CloudIntegrationData result = new CloudIntegrationData();
            result.Function = FunctionTypes.CheckRegistration;
            try
            {
                var accessCode = WorkingSession.Current.Registration.GetAccessCode();
                var functionResult = await this.Functions.CheckRegistration(new Functions.CheckRegistrationRequest() { AccessCode = accessCode });


                result.IsWorkingConnection = true;
                // A null service result yields false for both flags.
                result.RegistrationInfo = new CloudIntegrationData.RegistrationData { UserRegistered = functionResult?.IsUserRegistered == true, isEmailWaitingToBeConfirmed= functionResult?.isEmailWaitingToBeConfirmed ==true};
                returnValue = true;
            }
            catch
            { }

            // Schedules the successor before notifying. On failure it retries in 5 seconds; on the
            // first success it polls messages on a later tick; on later successes it rechecks in
            // one hour.
            if (returnValue == false)
            {
                this.EnqueueFunctions(new EnqueueInfo { FunctionType = FunctionTypes.CheckRegistration, Delay = new TimeSpan(0, 0, 5) });
            }
            else if (this.IsMessagesReceived == false)
            {
                this.EnqueueFunctions(new EnqueueInfo { FunctionType = FunctionTypes.BroadcastMessages });
            }
            else
            {
                this.EnqueueFunctions(new EnqueueInfo { FunctionType = FunctionTypes.CheckRegistration, Delay = new TimeSpan(1, 0, 0) });
            }

            await OnDataAvailable(result);

            return returnValue;

        }

        /// <summary>
        /// On failure it retries in 10 seconds. On success it marks messages as received and hands
        /// back to hourly registration checks, so messages are polled once per Start unless polling
        /// fails.
        /// </summary>
        private async Task<bool> PollMessages()
        {
            bool returnValue = false;
            CloudIntegrationData result = new CloudIntegrationData();
            result.Function = FunctionTypes.BroadcastMessages;
            try
            {

                var functionResult = await this.Functions.BroadcastMessages(new Functions.BroadcastMessagesRequest
                {
                    Version = "1"
                });
                result.IsWorkingConnection = true;
                // Messages is null when the service returns no result or no list.
                result.BroadcastingInfo = new CloudIntegrationData.BroadcastingData { Messages = functionResult?.Messages?.ToArray() };
                returnValue = true;
            }
            catch
            {

            }

            if (returnValue == false)
            {
                this.EnqueueFunctions(new EnqueueInfo { FunctionType = FunctionTypes.BroadcastMessages, Delay = new TimeSpan(0, 0, 10) });
            }
            else
            {
                this.IsMessagesReceived = true;
                this.EnqueueFunctions(new EnqueueInfo { FunctionType = FunctionTypes.CheckRegistration, Delay = new TimeSpan(1, 0, 0) });
            }

            await OnDataAvailable(result);
            return returnValue;
        }


        /// <summary>
        /// Uses a fresh Functions instance and schedules nothing afterwards, so a ping runs only
        /// when enqueued from outside.
        /// </summary>
        private async Task<bool> Ping()
        {
            bool returnValue = false;
            CloudIntegrationData result = new CloudIntegrationData();
            result.Function = FunctionTypes.Ping;
            try
            {
                await new RocksServices.Functions().Ping();
                result.IsWorkingConnection = true;
                returnValue = true;
            }
            catch
            { }

            await OnDataAvailable(result);

            return returnValue;

        }







    }
}
