/*
 * Refreshes WCDMA data for the item with id "Wcdma". It guards the work with the shared FTD_BUSY
 * flag, gets the runtime client, runs InitAsync and then GetWcdmaDataAsync. It reports the outcome
 * both as the returned boolean and through DataMonitorStatus. A call made while FTD_BUSY is
 * already set returns false at once without touching the flag or the status.
 */
using System;
using System.Threading.Tasks;
using Lumia.TracingLib;
using MMO.FTD;

namespace FTDApp
{
    class WcdmaMonitor : MonitoringBase
    {
        public WcdmaMonitor()
        {
            Tracer.Enter("WcdmaMonitor()");
            itemId = "Wcdma";
            
            Tracer.Exit("WcdmaMonitor()");
        }

        public async override Task<Boolean> UpdateMonitoringDataAsync()
        {
            Tracer.Enter("WcdmaMonitor: UpdateMonitoringDataAsync()");
            var processingSuccess = true;
            // FTD_BUSY prevents overlapping runtime calls. Each path that sets it clears it again,
            // either in the null-client early return or in the reset after the outer try.
            if (!FTD_BUSY)
            {
                FTD_BUSY = true;

                try
                {
                    var ftdRuntime = NetworkDataServiceClient.InstanceInit();

                    if (ftdRuntime == null)
                    {
                        FTD_BUSY = false;
                        Tracer.Exit("WcdmaMonitor: UpdateMonitoringDataAsync()");
                        return false;
                    }

                    // If InitAsync reports failure, GetWcdmaDataAsync is skipped and
                    // DataMonitorStatus keeps its earlier value.
                    processingSuccess = await InitAsync();

                    if (!processingSuccess)
                    {
                        Tracer.Print("WcdmaMonitor: UpdateMonitoringDataAsync() -- InitAsync() failed");
                    }
                    else
                    {
                        try
                        {
                            processingSuccess = await ftdRuntime.GetWcdmaDataAsync();

                            if (processingSuccess)
                            {
                                Tracer.Print("WcdmaMonitor: UpdateMonitoringData() -- GetWcdmaDataAsync succeeded");
                                DataMonitorStatus = FtdFailReason.FTD_OK;
                            }
                            else
                            {
                                Tracer.Print("WcdmaMonitor: UpdateMonitoringData() -- GetWcdmaDataAsync failed");
                                // Records the runtime's own failure reason instead of a generic
                                // one.
                                DataMonitorStatus = GetLastRuntimeFailReason();
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // Exceptions from the data call map to InternalErrors. Exceptions from
                            // getting the client or from InitAsync reach the outer handler
                            // instead, which leaves DataMonitorStatus unchanged.
                            Tracer.Print("WcdmaMonitor: UpdateMonitoringDataAsync() -- Exception happened when calling GetWcdmaDataAsync");
                            Tracer.Error(ex);
                            DataMonitorStatus = FtdFailReason.InternalErrors;
                            processingSuccess = false;
                        }

                    }

                }
                catch (System.Exception ex)
                {
                    Tracer.Print("WcdmaMonitor: UpdateMonitoringDataAsync() -- Exception happened");
                    Tracer.Error(ex);
                    processingSuccess = false;
                }

                FTD_BUSY = false;
            }
            else
            {
                Tracer.Print("WcdmaMonitor: FTD runtime is busy.");
                processingSuccess = false;
            }

            Tracer.Exit("WcdmaMonitor: UpdateMonitoringDataAsync()");
            return processingSuccess;
        }
    }
}
