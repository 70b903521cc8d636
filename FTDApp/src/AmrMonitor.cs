/*
 * Refreshes the Amr monitoring item by requesting AMR data through the network data service
 * client, guarded by the FTD_BUSY flag from MonitoringBase. Each call marks DataMonitorStatus
 * PENDING and returns false if the flag is set. Otherwise it sets the flag, gets the client from
 * NetworkDataServiceClient.InstanceInit, awaits InitAsync, then awaits GetAmrDataAsync. The
 * request's outcome goes into DataMonitorStatus: FTD_OK on success, the runtime's last fail reason
 * on a false result, or FtdOtherUnknownError on an exception. The flag is reset before the method
 * returns.
 */
using System;
using System.Runtime.Serialization.Json; 
using System.Threading.Tasks;
using Lumia.TracingLib;
using MMO.FTD;

namespace FTDApp
{
    class AmrMonitor : MonitoringBase
    {
        public AmrMonitor()
        {
            Tracer.Enter("AmrMonitor()");
            // Sets the inherited item identifier to Amr for this monitor.
            this.itemId = "Amr";
            Tracer.Exit("AmrMonitor()");
        }

        public override async Task<bool> UpdateMonitoringDataAsync()
        {
            Tracer.Enter("AmrMonitor: UpdateMonitoringDataAsync()");
            bool bRetval = true;
            // Set before the busy check, so a rejected call shows PENDING and not a stale
            // result.
            this.DataMonitorStatus = FtdFailReason.PENDING;
            if (!FTD_BUSY)
            {
                // The flag is set before any await, so an overlapping call made during the awaits
                // below is turned away as busy.
                FTD_BUSY = true;
                try
                {
                    NetworkDataServiceClient liveClient = NetworkDataServiceClient.InstanceInit();
                    if (liveClient != null)
                    {
                        // If init fails, no AMR request is made. The method returns false with
                        // DataMonitorStatus left at PENDING.
                        bool bStatus = await this.InitAsync();
                        if (!bStatus)
                        {
                            Tracer.Print("AmrMonitor: UpdateMonitoringData() -- Init() failed");
                            bRetval = false;
                        }
                        else if (bStatus)
                        {
                            try
                            {
                                bStatus = await liveClient.GetAmrDataAsync();
                                if (!bStatus)
                                {
                                    Tracer.Print("AmrMonitor: UpdateMonitoringData() -- GetAmrDataAsync() failed");
                                    // A false result stores the runtime's fail reason but leaves
                                    // bRetval true, so the method still returns true. Only an
                                    // exception from this call, a failed init, a null client or a
                                    // busy runtime returns false.
                                    this.DataMonitorStatus = GetLastRuntimeFailReason();
                                }
                                else
                                {
                                    Tracer.Print("AmrMonitor: UpdateMonitoringData() -- GetAmrDataAsync() succeeded");
                                    // Only this path sets FTD_OK, replacing the PENDING value
                                    // written at the start.
                                    this.DataMonitorStatus = FtdFailReason.FTD_OK;
                                }
                            }
                            catch (Exception e)
                            {
                                Tracer.Print("AmrMonitor: UpdateMonitoringData() -- Exception happened when calling GetAmrdataAsync");
                                Tracer.Error(e);
                                bRetval = false;
                                this.DataMonitorStatus = FtdFailReason.FtdOtherUnknownError;
                            }
                        }
                    }
                    else
                    {
                        Tracer.Print("AmrMonitor: NetworkDataServiceClient.InstanceInit() returned null ptr");
                        bRetval = false;
                    }
                }
                catch (Exception e)
                {
                    // Failures before the AMR request, from InstanceInit or InitAsync, land here.
                    // The status is not updated and remains PENDING.
                    Tracer.Print("AmrMonitor: UpdateMonitoringDataAsync() -- Exception happened");
                    Tracer.Error(e);
                    bRetval = false;
                }
                // This line follows the try and its catch, and that catch takes every exception,
                // so the busy flag is released whichever way the block ended.
                FTD_BUSY = false;
            }
            else
            {
                Tracer.Print("AmrMonitor: FTD runtime is busy.");
                bRetval = false;
            }
            Tracer.Exit("AmrMonitor: UpdateMonitoringDataAsync()");
            return bRetval;
        }
    }
}
