/*
 * Starts, probes and stops the RPC connection of a network data service client, reducing each
 * outcome to a bool and tracing entry and exit of every method. Each async method fetches the
 * client through NetworkDataServiceClient.InstanceInit, and exceptions raised inside its try block
 * become a false result. InitRpcInterfaceAsync runs the client's init in the background and checks
 * the connection status. If the service is not yet available, it waits up to 30 seconds for init,
 * then either checks again or cancels and calls DeinitFtdRuntimeAsync. Besides the shared
 * instance, the only state is a cancellation source, which Dispose releases.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using MMO.FTD;
using Lumia.TracingLib;

namespace FTDApp
{
    public class ServiceClientInterface : IDisposable
    {
        /// <summary>
        /// Shared object handed out by GetInstance. The public constructor can still create
        /// separate objects, and each of those has its own token source.
        /// </summary>
        static ServiceClientInterface Instance = null;
        /// <summary>
        /// Replaced on each InitRpcInterfaceAsync call and canceled there when init exceeds the
        /// 30-second wait. It stays null until the first such call, which is why Dispose checks for
        /// null.
        /// </summary>
        private CancellationTokenSource tokenSource;

        public ServiceClientInterface()
        {
            Tracer.Enter("ServiceClientInterface()");
            // nothing yet
            Tracer.Exit("ServiceClientInterface()");
        }

        /// <summary>
        /// The token source is the only thing released. Called with false, the method releases
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Tracer.Enter("ServiceClientInterface.Dispose");
            if (disposing && tokenSource != null)
            {
                tokenSource.Dispose();
            }

            Tracer.Exit("ServiceClientInterface.Dispose");
        }

        public void Dispose()
        {
            Tracer.Enter("ServiceClientInterface.Dispose 2");
            Dispose(true);
            GC.SuppressFinalize(this);
            Tracer.Exit("ServiceClientInterface.Dispose 2");
        }

        /// <summary>
        /// Creates the shared object on the first call; every later call returns that same object.
        /// </summary>
        public static ServiceClientInterface GetInstance()
        {
            Tracer.Enter("ServiceClientInterface.GetInstance");
            if (Instance == null)
            {
                Instance = new ServiceClientInterface();
            }
            Tracer.Exit("ServiceClientInterface.GetInstance");
            return Instance;
        }

        /// <summary>
        /// Awaits the client's RpcInitAsync directly, with no timeout or status check. The result
        /// is whatever RpcInitAsync returns, or false if any step throws.
        /// </summary>
        public async Task<bool> InitServiceTriggerStartUp()
        {
            Tracer.Enter("ServiceClientInterface.InitServiceTriggerStartUp()");
            bool bReturn = false;
            try
            {
                NetworkDataServiceClient ftdRuntime = NetworkDataServiceClient.InstanceInit();

                bReturn = await ftdRuntime.RpcInitAsync();
            }
            catch (Exception x)
            {
                Tracer.Print("ServiceClientInterface: Exception happened with InitServiceTriggerStartUp()");
                Tracer.Error(x);
                bReturn = false;
            }
            Tracer.Exit("ServiceClientInterface.InitServiceTriggerStartUp()");
            return bReturn;
        }

        async public Task<bool> InitRpcInterfaceAsync()
        {
            Tracer.Enter("ServiceClientInterface.InitRpcInterfaceAsync()");
            bool bReturn = false;
            try
            {
                NetworkDataServiceClient ftdRuntime = NetworkDataServiceClient.InstanceInit();

                // Each call replaces the source of the call before, disposing it first.
                if (tokenSource != null)
                {
                    tokenSource.Dispose();
                }
                // The new source is created before the init task starts, so the timeout path below
                // cancels the source belonging to this run.
                tokenSource = new CancellationTokenSource();

                CancellationToken token = tokenSource.Token;

                if (ftdRuntime != null)
                {
                    Tracer.Print("ServiceClientInterface: InitFtdRuntime() -- ftdRuntime.Init() thread started");
                    // Init runs on the thread pool and is not awaited here, so the status check on
                    // the next line can run while init is still in progress.
                    Task task = Task.Run(async () => { await ftdRuntime.RpcInitAsync(); }, token);

                    if (await ftdRuntime.GetRpcConnectionStatusAsync())
                    {
                        Tracer.Print("ServiceClientInterface: InitFtdRuntime() -- GetRpcConnectionStatusAsync succeeded -- FTD service is available");
                        bReturn = true;
                    }
                    else
                    {
                        Tracer.Print("ServiceClientInterface: InitFtdRuntime() -- GetRpcConnectionStatusAsync failed -- FTD service not available.");

                        // The 30-second wait happens only while the init task has not completed.
                        // The task is the proxy of an async lambda, so it never reports Running.
                        // Once it has completed, this branch is skipped and the result stays false.
                        if (!task.IsCompleted)
                        {
                            Tracer.Print("ServiceClientInterface: InitFtdRuntime() -- 2nd, still waiting for finishing ftdRuntime.Init()");
                            // Blocks the calling thread for at most 30000 ms. If init finishes
                            // after 12 s, the wait returns then. If the task faults during the
                            // wait, Wait throws, and the outer catch turns this into false.
                            task.Wait(30 * 1000);

                            if (!task.IsCompleted)
                            {
                                Tracer.Print("ServiceClientInterface: InitFtdRuntime() -- ftdRuntime.Init() not finished. Canceling the task!!!");
                                // After canceling, the runtime is torn down through
                                // DeinitFtdRuntimeAsync. Its result is ignored, and this call
                                // returns false.
                                tokenSource.Cancel();

                                await this.DeinitFtdRuntimeAsync();
                                bReturn = false;
                            }
                            else
                            {
                                // Init finished within the wait, so the connection status is
                                // queried a second time. That second answer is the final result.
                                if (await ftdRuntime.GetRpcConnectionStatusAsync())
                                {
                                    Tracer.Print("ServiceClientInterface: InitFtdRuntime() -- GetRpcConnectionStatusAsync succeeded -- Finally FTD service is available");
                                    bReturn = true;
                                }
                                else
                                {
                                    Tracer.Print("ServiceClientInterface: InitFtdRuntime() -- GetRpcConnectionStatus failed -- Still no FTD service available");
                                    bReturn = false;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Without a client there is nothing to start or wait on, so the call fails at
                    // once.
                    Tracer.Print("ServiceClientInterface: InitFtdRuntime(): NetworkDataServiceClient.InstanceInit() returned null ptr.");
                    bReturn = false;
                }
            }
            catch (Exception x)
            {
                Tracer.Print("ServiceClientInterface: Exception happened with InitFtdRuntime()");
                Tracer.Error(x);
                bReturn = false;
            }

            Tracer.Exit("ServiceClientInterface.InitRpcInterfaceAsync()");
            return bReturn;
        }

        /// <summary>
        /// Runs the client's init and then asks for the service version. The returned value is the
        /// RpcInitAsync result. The version string only decides which trace line is written.
        /// </summary>
        async public Task<bool> GetRpcInterfaceStatusAsync()
        {
            Tracer.Enter("ServiceClientInterface.GetRpcInterfaceStatusAsync()");
            bool bReturn = false;
            string str = "";

            // This call sits outside the try block, so an exception thrown here propagates to the
            // caller instead of becoming false.
            NetworkDataServiceClient ftdRuntime = NetworkDataServiceClient.InstanceInit();
            try
            {
                if (ftdRuntime != null)
                {
                    bReturn = await ftdRuntime.RpcInitAsync();
                    if (bReturn)
                    {
                        // Runs only when init reported success. The version is not queried after a
                        // failed init.
                        str = await ftdRuntime.GetFtdServiceVersionAsync();
                        if (str != "")
                        {
                            Tracer.Print("ServiceClientInterface: GetRpcInterfaceStatusAsync() -- ftdRuntime.GetFtdServiceVersionAsync() succeeded");
                            bReturn = true;
                        }
                        else
                        {
                            Tracer.Print("ServiceClientInterface: GetRpcInterfaceStatusAsync() -- ftdRuntime.GetFtdServiceVersionAsync() failed");
                        }
                    }
                }
                else
                {
                    Tracer.Print("ServiceClientInterface: GetRpcInterfaceStatusAsync() -- ftdRuntime null pointer");
                }
            }
            catch (Exception x)
            {
                Tracer.Print("ServiceClientInterface: GetRpcInterfaceStatusAsync() -- Exception happened");
                Tracer.Error(x);
                bReturn = false;
            }

            Tracer.Exit("ServiceClientInterface.GetRpcInterfaceStatusAsync()");
            return bReturn;
        }

        /// <summary>
        /// Returns the result of the client's DeinitAsync. It returns false when the client is null
        /// or when anything throws.
        /// </summary>
        public async Task<bool> DeinitFtdRuntimeAsync()
        {
            Tracer.Enter("ServiceClientInterface.DeinitFtdRuntimeAsync()");
            bool bReturn = false;

            try
            {
                NetworkDataServiceClient ftdRuntime = NetworkDataServiceClient.InstanceInit();

                if (ftdRuntime != null)
                {
                    Tracer.Print("ServiceClientInterface: DeinitFtdRuntime() -- Start ftdRuntime.DeinitAsync()");
                    bReturn = await ftdRuntime.DeinitAsync();
                }
                else
                {
                    bReturn = false;
                    // The trace text is logged whenever InstanceInit returns null.
                    Tracer.Print("ServiceClientInterface: DeinitFtdRuntime() -- FTD runtime is busy. Deinit skipped.");
                }
            }
            catch (Exception x)
            {
                Tracer.Print("ServiceClientInterface: DeinitFtdRuntime() -- Exception happened");
                Tracer.Error(x);
                bReturn = false;
            }

            Tracer.Exit("ServiceClientInterface.DeinitFtdRuntimeAsync()");
            return bReturn;
        }
    }
}
