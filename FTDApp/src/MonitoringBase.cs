/*
 * Wraps the FTD network data runtime and its RPC service interface for monitoring views, turning
 * each step into a bool result plus a DataMonitorStatus reason. InitAsync is the entry point: it
 * gets the runtime instance, initializes the RPC interface, checks that interface's status and
 * then, unless already done, checks slot and card counts through GetCardStatusAsync. Subclasses
 * override UpdateMonitoringDataAsync and read items through GetMonitoringDataItems. The static
 * cardStatusAvailable flag is shared by every instance of every subclass, and
 * DeinitFtdRuntimeAsync clears it so the next InitAsync queries the card again. Most methods catch
 * exceptions, log them through Tracer and report failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MMO.FTD;
using Lumia.TracingLib;

namespace FTDApp
{
    /// <summary>
    /// No abstract members are declared here, so being abstract only prevents direct instantiation
    /// and leaves subclasses free to override UpdateMonitoringDataAsync and UninitializeAsync.
    /// </summary>
    public abstract class MonitoringBase
    {
        public static bool FTD_BUSY = false; 
        /// <summary>
        /// Static, so once any instance's card check succeeds, later InitAsync calls on any
        /// instance skip the slot and card query until DeinitFtdRuntimeAsync succeeds and sets it
        /// back to false.
        /// </summary>
        public static bool cardStatusAvailable = false;
        public string itemId { get; set; }
        /// <summary>
        /// Reason set by the last InitAsync or GetCardStatusAsync step that assigned it; read it
        /// when a call returns false, and also when GetCardStatusAsync returns true, since
        /// CARDNOTINITED comes with a true result.
        /// </summary>
        public FtdFailReason DataMonitorStatus { get; set; }

        // Methods and properties
        public MonitoringBase()
        { 
        }

        /// <summary>
        /// Steps run in a fixed order and each runs only if the previous one succeeded; for
        /// example, if InitRpcInterfaceAsync returns false, the status becomes SERVICEPROXYFAILED
        /// and neither the status check nor the card check runs.
        /// </summary>
        public async Task<bool> InitAsync()
        {
            Tracer.Enter("MonitoringBase: InitAsync()");
            bool ret = true;
            try
            {
                // The runtime instance is only tested for null here; the two RPC steps below go
                // through the ServiceClientInterface singleton, not this object.
                NetworkDataServiceClient ftdRuntime = NetworkDataServiceClient.InstanceInit();
                if (ftdRuntime != null)
                {                    
                    ret = await this.InitRpcInterfaceAsync();
                    if (ret)
                    {
                        ret = await GetRpcInterfaceStatusAsync();
                        if (!ret)
                        {
                            Tracer.Print("MonitoringBase: InitAsync() -- CheckRpcInterfaceStatus() failed");
                            DataMonitorStatus = FtdFailReason.CLIENTFAILURE;
                            ret = false;
                        }
                    }
                    else
                    {
                        Tracer.Print("MonitoringBase: InitAsync() -- InitRpcInterface() failed");
                        DataMonitorStatus = FtdFailReason.SERVICEPROXYFAILED;
                        ret = false;
                    }

                    // The card check happens only after both RPC steps succeed and only while the
                    // shared flag is false; a true result sets the flag even when
                    // GetCardStatusAsync reported CARDNOTINITED.
                    if (ret && !cardStatusAvailable)
                    {
                        ret = await GetCardStatusAsync();
                        if (!ret)
                        {
                            Tracer.Print("MonitoringBase: InitAsync() -- GetCardStatus() failed");
                            // Forces CLIENTFAILURE whatever value GetCardStatusAsync left,
                            // including after it caught an exception and kept its initial FTD_OK.
                            DataMonitorStatus = FtdFailReason.CLIENTFAILURE;
                            ret = false;
                        }
                        else
                        {
                            cardStatusAvailable = true;
                        }
                    }
                }
                else
                {
                    ret = false;
                    DataMonitorStatus = FtdFailReason.SERVICENOTINITED;
                    Tracer.Print("MonitoringBase: InitAsync() -- ftdRuntime null pointer");
                }
            }
            catch (Exception e)
            {
                // DataMonitorStatus is not assigned on this path, so it keeps whatever an earlier
                // step or call set.
                Tracer.Print("MonitoringBase: InitAsync() -- Exception happened");
                Tracer.Error(e);
                ret = false;
            }

            Tracer.Exit("MonitoringBase: InitAsync()");
            return ret;
        }

        /// <summary>
        /// Delegates to the ServiceClientInterface singleton; an exception counts as a failed init,
        /// so InitAsync sees false and reports SERVICEPROXYFAILED.
        /// </summary>
        public async Task<bool> InitRpcInterfaceAsync()
        {
            Tracer.Enter("MonitoringBase: InitRpcInterfaceAsync()");
            bool ret = false;

            try
            {
                ServiceClientInterface interfaceProvider = ServiceClientInterface.GetInstance();
                ret = await interfaceProvider.InitRpcInterfaceAsync();
            }
            catch (Exception e)
            {
                Tracer.Print("MonitoringBase: Exception happened with InitRpcInterfaceAsync()");
                Tracer.Error(e);
                ret = false;
            }

            Tracer.Exit("MonitoringBase: InitRpcInterfaceAsync()");
            return ret;
        }

        /// <summary>
        /// Same pattern as the init call: a false result from the provider or an exception both
        /// lead InitAsync to report CLIENTFAILURE.
        /// </summary>
        public async Task<bool> GetRpcInterfaceStatusAsync()
        {
            Tracer.Enter("MonitoringBase: GetRpcInterfaceStatusAsync()");
            bool ret = false;
            try
            {
                ServiceClientInterface interfaceProvider = ServiceClientInterface.GetInstance();
                ret = await interfaceProvider.GetRpcInterfaceStatusAsync();
            }
            catch (Exception e)
            {
                Tracer.Print("MonitoringBase: Exception happened with GetRpcInterfaceStatusAsync()");
                Tracer.Error(e);
            }

            Tracer.Exit("MonitoringBase: GetRpcInterfaceStatusAsync()");
            return ret;
        }

        // DataMonitorStatus will be set EXPLICITLY after double-checks
        // No implicit assignment any more, you gotta set it explicitly
        public async Task<bool> GetCardStatusAsync()
        {
            Tracer.Enter("MonitoringBase: GetCardStatusAsync()");
            bool ret = true;
            // Resetting the status up front keeps a reason from an earlier call from surviving a
            // successful check.
            DataMonitorStatus = FtdFailReason.FTD_OK;

            NetworkDataServiceClient ftdRuntime = NetworkDataServiceClient.InstanceInit();
            uint slotCount = 0;
            uint cardCount = 0;

            if (ftdRuntime != null)
            {
                try
                {
                    // GetSlotCount reports success through its return value and the count through
                    // the out value; a failed call and a zero count both end as CLIENTFAILURE but
                    // are logged differently.
                    if (ftdRuntime.GetSlotCount(out slotCount))
                    {
                        // slotCount is a uint, so this test matches only zero.
                        if (slotCount <= 0)
                        {
                            Tracer.Print("MonitoringBase: GetCardStatusAsync() -- ftdRuntime.GetSlotCount() failed for some reason");
                            DataMonitorStatus = FtdFailReason.CLIENTFAILURE;
                            ret = false;
                        }
                        else
                        {
                            // The card count is only requested once at least one slot has been
                            // reported.
                            ret = await ftdRuntime.GetCardCountAsync(out cardCount);
                            if (!ret)
                            {
                                Tracer.Print("MonitoringBase: GetCardStatusAsync() -- ftdRuntime.GetCardCountAsync() failed");
                                ret = false;
                                DataMonitorStatus = FtdFailReason.CLIENTFAILURE;
                            }
                            else if (cardCount == 0)
                            {
                                // A zero card count is not treated as a failure. ret stays true,
                                // so callers must read DataMonitorStatus to tell CARDNOTINITED
                                // apart from FTD_OK.
                                Tracer.Print("MonitoringBase: GetCardStatusAsync() -- Innoroute device not initialized yet.");
                                DataMonitorStatus = FtdFailReason.CARDNOTINITED;
                            }
                            else
                            {
                                DataMonitorStatus = FtdFailReason.FTD_OK;
                            }
                        }
                    }
                    else
                    {
                        Tracer.Print("MonitoringBase: GetCardStatusAsync() -- ftdRuntime.GetSlotCount() failed");
                        DataMonitorStatus = FtdFailReason.CLIENTFAILURE;
                        ret = false;
                    }
                }
                catch (Exception e)
                {
                    Tracer.Print("WcdmaMonitor: GetCardStatusAsync() -- Exception happened");
                    Tracer.Error(e);
                    ret = false;
                }
            }

            Tracer.Exit("MonitoringBase: GetCardStatusAsync()");
            return ret;
        }

        // Base class doesn't do any update, child classes do.
        public virtual async Task<bool> UpdateMonitoringDataAsync()
        {
            // Task.Delay(0) returns an already completed task, so the base version finishes
            // synchronously and reports success, letting callers treat a monitor without its own
            // update as succeeding.
            await Task.Delay(0);
            return true;
        }

        /// <summary>
        /// Returns the runtime's item list as it comes, or null when InstanceInit gives null or an
        /// exception is thrown, so callers must handle null.
        /// </summary>
        public IList<FtdViewItem> GetMonitoringDataItems()
        {            
            Tracer.Enter("MonitoringBase: GetMonitoringDataItems()");
            try
            {
                NetworkDataServiceClient ftdRuntime = NetworkDataServiceClient.InstanceInit();
                if (ftdRuntime != null)
                {
                    return ftdRuntime.GetNetworkInfoItems();
                }
                Tracer.Exit("MonitoringBase: GetMonitoringDataItems()");
                return null;
            }
            catch (Exception e)
            {
                Tracer.Print("MonitoringBase: GetMonitoringDataItems() -- Exception happened");
                Tracer.Error(e);
                return null;
            }
        }

        // Deinit FTD runtime and set cardStatusAvailable to false when the deinit succeeds.
        // FTD background runtime will always running, this method only make main part run it again afterwards
        public async Task<bool> DeinitFtdRuntimeAsync()
        {
            Tracer.Enter("MonitoringBase: DeinitFtdRuntimeAsync()");
            bool ret = false;
            try
            {
                ServiceClientInterface interfaceProvider = ServiceClientInterface.GetInstance();
                ret = await interfaceProvider.DeinitFtdRuntimeAsync();
                // Only a successful deinit clears the shared flag; after a false result or an
                // exception, the next InitAsync still skips the card check.
                if (ret)
                {
                    cardStatusAvailable = false;
                }
            }
            catch (Exception e)
            {
                Tracer.Print("MonitoringBase: Exception happened with DeinitFtdRuntimeAsync()");
                Tracer.Error(e);
            }
            Tracer.Exit("MonitoringBase: DeinitFtdRuntimeAsync()");
            return ret;
        }
        
        public FtdFailReason GetLastRuntimeFailReason()
        {
            Tracer.Enter("MonitoringBase: GetLastRuntimeFailReason()");
            // This default is what callers get when there is no runtime instance or the query
            // throws, so CLIENTFAILURE here does not by itself mean the runtime recorded that
            // failure.
            FtdFailReason reason = FtdFailReason.CLIENTFAILURE;
            try
            {
                NetworkDataServiceClient ftdRuntime = NetworkDataServiceClient.InstanceInit();
                if (ftdRuntime != null)
                {
                    reason = ftdRuntime.GetLastFtdFailure();
                }
            }
            catch (Exception e)
            {
                Tracer.Print("MonitoringBase: GetLastRuntimeFailReason() -- Exception happened");
                Tracer.Error(e);
            }
            Tracer.Exit("MonitoringBase: GetLastRuntimeFailReason()");
            return reason;
        }

        /// <summary>
        /// Being async void, callers cannot await completion or observe failure; errors inside the
        /// try blocks are only logged.
        /// </summary>
        public virtual async void UninitializeAsync()
        {
            // Reset FTD RPC interface each time when we exit
            Tracer.Enter("MonitoringBase: UninitializeAsync()");
            bool ret = false;
            try
            {
                NetworkDataServiceClient ftdRuntime = NetworkDataServiceClient.InstanceInit();
                // The short-circuit keeps RpcInitAsync from being called on a null instance, and
                // the deinit below runs only after the runtime's RPC layer initializes again.
                ret = ftdRuntime != null && await ftdRuntime.RpcInitAsync();
                if (ret)
                {
                    if (ftdRuntime != null)
                    {
                        try
                        {
                            // DeinitFtdRuntimeAsync catches its own exceptions and returns false,
                            // so a failed deinit leaves only its own trace lines and no success
                            // message here.
                            if (await DeinitFtdRuntimeAsync())
                            {
                                Tracer.Print("MonitoringBase: UninitializeAsync() -- Deinit FtdRuntime succeeded");
                            }
                        }
                        catch (Exception e)
                        {
                            Tracer.Print("MonitoringBase: UninitializeAsync() -- Exception happened during UninitializeAsync");
                            Tracer.Error(e);
                        }
                    }
                }
                else
                {
                    Tracer.Print("MonitoringBase: UninitializeAsync() -- Ftd runtime init failed.");
                }
            }
            catch (Exception e)
            {
                Tracer.Print("MonitoringBase: UninitializeAsync() -- Exception happened during UninitializeAsync");
                Tracer.Error(e);
            }
            Tracer.Exit("MonitoringBase: UninitializeAsync()");
        }
    }
}
