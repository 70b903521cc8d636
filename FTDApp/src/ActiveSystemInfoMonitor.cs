/*
 * Refreshes the SystemInfo monitoring item by requesting system information through the network
 * data service client. The FTD_BUSY flag, inherited from MonitoringBase, guards each update. A
 * call first marks DataMonitorStatus PENDING and returns false at once if the flag is already set.
 * Otherwise it sets the flag, gets the client from NetworkDataServiceClient.InstanceInit, runs
 * InitAsync, and only then calls GetSystemInfoAsync. Every failure is logged through Tracer and
 * makes the method return false, and the flag is cleared before returning.
 */
using System;
using System.Runtime.Serialization.Json; 
using System.Threading.Tasks;
using Lumia.TracingLib;
using MMO.FTD;

namespace FTDApp
{
    public class ActiveSystemInfoMonitor : MonitoringBase
    {
        public ActiveSystemInfoMonitor()
        {
            Tracer.Enter("ActiveSystemInfoMonitor()");
            // itemId is inherited from MonitoringBase; this constructor only gives it the value
            // SystemInfo.
            this.itemId = "SystemInfo";
            Tracer.Exit("ActiveSystemInfoMonitor()");
        }

        public override async Task<bool> UpdateMonitoringDataAsync()
        {
            Tracer.Enter("ActiveSystemInfoMonitor.UpdateMonitoringDataAsync()");
            bool bRetval = true;
            // Status is set before the busy check, so a call turned away as busy shows PENDING
            // and not a result left from an earlier run.
            DataMonitorStatus = FtdFailReason.PENDING;
            if (!FTD_BUSY)
            {
                // The flag is raised before the first await. A second update started while this
                // one is suspended then sees it set and returns false instead of running alongside
                // this one.
                FTD_BUSY = true;
                try
                {
                    NetworkDataServiceClient liveClient = NetworkDataServiceClient.InstanceInit();
                    if (liveClient != null)
                    {
                        // InitAsync must succeed before the data request is sent. When it returns
                        // false, the request is skipped and DataMonitorStatus keeps the PENDING
                        // value set above.
                        bool bStatus = await this.InitAsync();
                        if (!bStatus)
                        {
                            Tracer.Print("ActiveSystemInfoMonitor: UpdateMonitoringData() -- InitAsync() failed");
                            bRetval = false;
                        }
                        else
                        {
                            try
                            {
                                bStatus = await liveClient.GetSystemInfoAsync();
                                if (!bStatus)
                                {
                                    Tracer.Print("ActiveSystemInfoMonitor: UpdateMonitoringData() -- GetSystemInfoAsync() failed");
                                    bRetval = false;
                                    // The status takes the runtime's own failure code rather than
                                    // a generic value, so it shows why GetSystemInfoAsync returned
                                    // false.
                                    this.DataMonitorStatus = GetLastRuntimeFailReason();
                                }
                            }
                            catch (Exception e)
                            {
                                Tracer.Print("ActiveSystemInfoMonitor: Exception happened, error:");
                                Tracer.Error(e);
                                // An exception thrown by the request itself gets the catch-all
                                // FtdOtherUnknownError status, since the runtime supplied no
                                // reason.
                                this.DataMonitorStatus = FtdFailReason.FtdOtherUnknownError;
                                bRetval = false;
                            }
                        }   
                    }
                    else
                    {
                        Tracer.Print("ActiveSystemInfoMonitor: NetworkDataServiceClient.InstanceInit() returned null ptr");
                        bRetval = false;
                    }
                }
                catch (Exception e)
                {
                    // This catches exceptions raised outside the data request, such as from
                    // InstanceInit or InitAsync. DataMonitorStatus is not touched here, so it
                    // stays PENDING.
                    Tracer.Print("ActiveSystemInfoMonitor: UpdateMonitoringDataAsync() -- Exception happened, error:");
                    Tracer.Error(e);
                    bRetval = false;
                }
                // This line is reached after normal completion and after any exception caught
                // above, so the flag is cleared on every path that set it.
                FTD_BUSY = false;
            }
            else
            {
                Tracer.Print("ActiveSystemInfoMonitor: FTD runtime is busy.");
                bRetval = false;
            }
            Tracer.Exit("ActiveSystemInfoMonitor.UpdateMonitoringDataAsync()");
            return bRetval;
        }
    }
}
