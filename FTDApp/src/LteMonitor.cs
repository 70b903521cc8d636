/*
 * Fetches LTE serving data through the network data service client and sets DataMonitorStatus from
 * the outcome. UpdateMonitoringDataAsync claims the FTD_BUSY flag, obtains the client and runs
 * InitAsync. If those succeed, it awaits GetLteDataAsync, whose result becomes the return value.
 * The flag is cleared after the work, including when an exception was caught.
 */
using System;
using System.Threading.Tasks;
using Lumia.TracingLib;
using MMO.FTD;

namespace FTDApp
{
    class LteMonitor : MonitoringBase
    {
        public LteMonitor()
        {
            Tracer.Enter("LteMonitor()");

            this.itemId = "Lte";

            Tracer.Exit("LteMonitor()");
        }

        public async override Task<bool> UpdateMonitoringDataAsync()
        {
            Tracer.Enter("LteMonitor: UpdateMonitoringDataAsync()");

            var result = true;

                // A set flag yields false immediately with no status change. Because the flag is
                // set before any await, an overlapping call that reads the same flag is turned
                // away.
                if (!FTD_BUSY)
                {
                    // set the busy flag.
                    FTD_BUSY = true;

                    try
                    {
                        // A null client is recorded as SERVICENOTINITED and returned as false.
                        var dataServiceClient = NetworkDataServiceClient.InstanceInit();
                        if (dataServiceClient != null)
                        {
                            // InitAsync must succeed before GetLteDataAsync is called. On failure,
                            // its false is returned and this method leaves DataMonitorStatus as it
                            // was.
                            result = await InitAsync();
                            if (result)
                            {
                                try
                                {
                                    result = await dataServiceClient.GetLteDataAsync();

                                    if (result)
                                    {
                                        Tracer.Print("LteMonitor: UpdateMonitoringData() -- GetLteDataAsync succeeded");
                                        this.DataMonitorStatus = FtdFailReason.FTD_OK;
                                    }
                                    else
                                    {
                                        Tracer.Print("LteMonitor: UpdateMonitoringData() -- GetLteDataAsync failed");
                                        // A false from the service uses the runtime's last fail
                                        // reason, whereas an exception from the call is marked
                                        // RuntimeError below.
                                        this.DataMonitorStatus = GetLastRuntimeFailReason();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Tracer.Print("LteMonitor: UpdateMonitoringDataAsync() -- Exception happened when calling GetLteDataAsync");
                                    Tracer.Error(ex);

                                    // Exception indicates a failure in runtime, we got to flag it.
                                    this.DataMonitorStatus = FtdFailReason.RuntimeError;
                                    result = false;
                                }
                            }
                            else
                            {
                                Tracer.Print("LteMonitor: UpdateMonitoringDataAsync() -- InitAsync() failed");
                            }
                        }
                        else
                        {
                            Tracer.Print("LteMonitor: NetworkDataServiceClient.InstanceInit() returned null ptr");
                            this.DataMonitorStatus = FtdFailReason.SERVICENOTINITED;
                            result = false;
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Print("LteMonitor: UpdateMonitoringDataAsync() -- Exception happened");
                        Tracer.Error(e);
                        // This catch handles exceptions from InstanceInit or InitAsync. It sets
                        // only the result, so the status is unchanged and the flag is still
                        // cleared afterwards.
                        result = false;
                    }


                    // clear the busy flag.
                    FTD_BUSY = false;
                }
                else
                {
                    Tracer.Print("LteMonitor: FTD runtime is busy.");
                    result = false;
                }

            Tracer.Exit("LteMonitor: UpdateMonitoringDataAsync()");

            // True only when the client existed, InitAsync succeeded and GetLteDataAsync returned
            // true.
            return result;
        }
    }
}
