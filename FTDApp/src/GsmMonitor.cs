/*
 * Refreshes the Gsm monitoring item by requesting GSM data through the network data service
 * client, serialised by the FTD_BUSY flag inherited from MonitoringBase. A call sets
 * DataMonitorStatus to PENDING and returns false while the flag is set. Otherwise it raises the
 * flag, gets the client from NetworkDataServiceClient.InstanceInit, awaits InitAsync, and then
 * awaits GetGsmDataAsync. The request's outcome is stored in DataMonitorStatus as FTD_OK, the
 * runtime's fail reason, or FtdOtherUnknownError. The flag is lowered again before the method
 * returns.
 */
using System;
using System.Runtime.Serialization.Json; 
using System.Threading.Tasks;
using Lumia.TracingLib;
using MMO.FTD;

namespace FTDApp
{
    class GsmMonitor : MonitoringBase
    {
        public GsmMonitor()
        {
            Tracer.Enter("GsmMonitor()");
            // Gives the inherited item identifier the value Gsm.
            this.itemId = "Gsm";
            Tracer.Exit("GsmMonitor()");
        }
       
        public override async Task<bool> UpdateMonitoringDataAsync()
        {
            Tracer.Enter("GsmMonitor: UpdateMonitoringDataAsync()");
            bool bRetval = true;
            // Set before the busy check, so a call rejected as busy leaves PENDING and not an
            // earlier outcome.
            this.DataMonitorStatus = FtdFailReason.PENDING;
            if (!FTD_BUSY)
            {
                // The flag is raised before the first await, so another update started during the
                // awaits below finds it set and returns false.
                FTD_BUSY = true;
                try
                {
                    NetworkDataServiceClient liveClient = NetworkDataServiceClient.InstanceInit();
                    if (liveClient != null)
                    {
                        // A failed InitAsync makes bStatus false, so the GSM request below is
                        // skipped and the status stays PENDING.
                        bool bStatus = await this.InitAsync();
                        if (!bStatus)
                        {
                            Tracer.Print("GsmMonitor: UpdateMonitoringData() -- Init() failed");
                            bRetval = false;
                        }
                        if (bStatus)
                        {
                            try
                            {
                                bStatus = await liveClient.GetGsmDataAsync();
                                if (!bStatus)
                                {
                                    Tracer.Print("GsmMonitor: UpdateMonitoringData() -- GetGsmDataAsync() failed");
                                    // The status takes the runtime's last fail reason, but bRetval
                                    // stays true, so a false GetGsmDataAsync result still gives a
                                    // true return.
                                    this.DataMonitorStatus = GetLastRuntimeFailReason();
                                }
                                else
                                {
                                    Tracer.Print("GsmMonitor: UpdateMonitoringData() -- GetGsmDataAsync() succeeded");
                                    // Success replaces the PENDING value written at the start with
                                    // FTD_OK.
                                    this.DataMonitorStatus = FtdFailReason.FTD_OK;
                                }
                            }
                            catch (Exception e)
                            {
                                Tracer.Print("GsmMonitor: UpdateMonitoringData() -- Exception happened when calling GetGsmDataAsync");
                                Tracer.Error(e);
                                bRetval = false;
                                this.DataMonitorStatus = FtdFailReason.FtdOtherUnknownError;
                            }
                        }
                    }
                    else
                    {
                        Tracer.Print("GsmMonitor: NetworkDataServiceClient.InstanceInit() returned null ptr");
                        bRetval = false;
                    }
                }
                catch (Exception e)
                {
                    // This handles exceptions from InstanceInit or InitAsync. DataMonitorStatus is
                    // not changed, so callers see PENDING with a false return.
                    Tracer.Print("GsmMonitor: UpdateMonitoringData() -- Exception happened");
                    Tracer.Error(e);
                    bRetval = false;
                }
                // This runs after both normal completion and a caught exception, so the busy flag
                // is released on every path that raised it.
                FTD_BUSY = false;
            }
            else
            {
                Tracer.Print("GsmMonitor: FTD runtime is busy.");
                bRetval = false;
            }
            Tracer.Exit("GsmMonitor: UpdateMonitoringDataAsync()");
            return bRetval;
        }
    }
}
