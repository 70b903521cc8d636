/*
 * Refreshes the GprsEgprs monitoring item through the network data service client, allowing only
 * one update at a time through the FTD_BUSY flag inherited from MonitoringBase. A call writes
 * PENDING to DataMonitorStatus and returns false if the flag is set. Otherwise it sets the flag,
 * obtains the client with NetworkDataServiceClient.InstanceInit, runs InitAsync, and then calls
 * GetGprsEgprsDataAsync. DataMonitorStatus ends as FTD_OK, the runtime's last fail reason,
 * FtdOtherUnknownError, or still PENDING when the request was never sent. The flag is cleared
 * before returning.
 */
using System;
using System.Runtime.Serialization.Json; 
using System.Threading.Tasks;
using Lumia.TracingLib;
using MMO.FTD;

namespace FTDApp
{
    class GprsMonitor : MonitoringBase
    {
        public GprsMonitor()
        {
            Tracer.Enter("GprsMonitor()");
            // Assigns GprsEgprs to the inherited item identifier.
            this.itemId = "GprsEgprs";
            Tracer.Exit("GprsMonitor()");
        }

        public override async Task<bool> UpdateMonitoringDataAsync()
        {
            Tracer.Enter("GprsMonitor: UpdateMonitoringDataAsync()");
            bool bRetval = true;
            // Set before the busy check, so a rejected call shows PENDING instead of a previous
            // result.
            this.DataMonitorStatus = FtdFailReason.PENDING;
            if (!FTD_BUSY)
            {
                // The flag is set ahead of the awaits, so a concurrent call arriving while this
                // one waits reports busy and returns false.
                FTD_BUSY = true;
                try
                {
                    NetworkDataServiceClient liveClient = NetworkDataServiceClient.InstanceInit();
                    if (liveClient != null)
                    {
                        // InitAsync runs before every data request. Its result decides, through
                        // bStatus, whether the request is sent at all.
                        bool bStatus = await this.InitAsync();
                        if (!bStatus)
                        {
                            Tracer.Print("GprsMonitor: UpdateMonitoringData() -- InitFtdRuntime() failed");
                            bRetval = false;
                        }
                        // This is a separate test rather than an else. After a failed init it is
                        // false, so no request is made and the status stays PENDING.
                        if (bStatus)
                        {
                            try
                            {
                                bStatus = await liveClient.GetGprsEgprsDataAsync();
                                if (!bStatus)
                                {
                                    Tracer.Print("GprsMonitor: UpdateMonitoringData() -- GetGprsEgprsDataAsync() failed");
                                    // A false result records the runtime's fail reason in the
                                    // status but does not clear bRetval, so the method returns
                                    // true in this case.
                                    this.DataMonitorStatus = GetLastRuntimeFailReason();
                                }
                                else
                                {
                                    Tracer.Print("GprsMonitor: UpdateMonitoringData() -- GetGprsEgprsDataAsync() succeeded");
                                    this.DataMonitorStatus = FtdFailReason.FTD_OK;
                                }
                            }
                            catch (Exception e)
                            {
                                Tracer.Print("GprsMonitor: UpdateMonitoringData() -- Exception happened when calling GetGprsEgprsDataAsync");
                                Tracer.Error(e);
                                bRetval = false;
                                // An exception from the request sets both a false return and
                                // FtdOtherUnknownError, unlike a plain false result.
                                this.DataMonitorStatus = FtdFailReason.FtdOtherUnknownError;
                            }
                        }
                    }
                    else
                    {
                        Tracer.Print("GprsMonitor: NetworkDataServiceClient.InstanceInit() returned null ptr");
                        bRetval = false;
                    }
                }
                catch (Exception e)
                {
                    // This catches exceptions from InstanceInit or InitAsync. The status is left
                    // at PENDING and only the return value reports the failure.
                    Tracer.Print("GprsMonitor: UpdateMonitoringDataAsync() -- Exception happened");
                    Tracer.Error(e);
                    bRetval = false;
                }
                // This line is reached after the try completes or its catch runs, so the flag is
                // cleared on every path through the busy branch.
                FTD_BUSY = false;
            }
            else
            {
                Tracer.Print("GprsMonitor: FTD runtime is busy.");
                bRetval = false;
            }
            Tracer.Exit("GprsMonitor: UpdateMonitoringDataAsync()");
            return bRetval;
        }
    }
}
