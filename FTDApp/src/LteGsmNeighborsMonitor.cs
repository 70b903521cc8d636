/*
 * Fetches LTE GSM neighbour data through the network data service client and records the outcome
 * in DataMonitorStatus. UpdateMonitoringDataAsync first claims the FTD_BUSY flag, then obtains the
 * client and runs InitAsync. Only after those succeed does it await GetLteGsmNeighborsAsync. It
 * returns true only when that call succeeds, and it clears the flag after the work, including when
 * an exception was caught.
 */
using System;
using System.Threading.Tasks;
using Lumia.TracingLib;
using MMO.FTD;

namespace FTDApp
{
    class LteGsmNeighborsMonitor : MonitoringBase
    {
        public LteGsmNeighborsMonitor()
        {
            Tracer.Enter("LteGsmNeighborsMonitor()");

            this.itemId = "LteGsmNeighbors";

            Tracer.Exit("LteGsmNeighborsMonitor()");
        }

        public async override Task<bool> UpdateMonitoringDataAsync()
        {
            Tracer.Enter("LteGsmNeighborsMonitor: UpdateMonitoringDataAsync()");

            var result = true;

                // If the flag is already set, the method returns false at once and leaves
                // DataMonitorStatus untouched. The flag is set before the first await, so a call
                // that reads the same flag while this one is suspended is turned away.
                if (!FTD_BUSY)
                {
                    // set the busy flag.
                    FTD_BUSY = true;

                    try
                    {
                        // A null client is reported as SERVICENOTINITED instead of being thrown.
                        var dataServiceClient = NetworkDataServiceClient.InstanceInit();
                        if (dataServiceClient != null)
                        {
                            // The data request runs only if InitAsync succeeds. Its false result
                            // becomes the return value, and this method sets no status on that
                            // path.
                            result = await InitAsync();
                            if (result)
                            {
                                try
                                {
                                    result = await dataServiceClient.GetLteGsmNeighborsAsync();

                                    if (result)
                                    {
                                        Tracer.Print("LteGsmNeighborsMonitor: UpdateMonitoringData() -- GetLteGsmNeighborsAsync succeeded");
                                        this.DataMonitorStatus = FtdFailReason.FTD_OK;
                                    }
                                    else
                                    {
                                        Tracer.Print("LteGsmNeighborsMonitor: UpdateMonitoringData() -- GetLteGsmNeighborsAsync failed");
                                        // A plain false from the service maps to the runtime's
                                        // last recorded fail reason, while a thrown exception,
                                        // handled below, is flagged as RuntimeError.
                                        this.DataMonitorStatus = GetLastRuntimeFailReason();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Tracer.Print("LteGsmNeighborsMonitor: UpdateMonitoringDataAsync() -- Exception happened when calling GetLteGsmNeighborsAsync");
                                    Tracer.Error(ex);

                                    // Exception indicates a failure in runtime, we got to flag it.
                                    this.DataMonitorStatus = FtdFailReason.RuntimeError;
                                    result = false;
                                }
                            }
                            else
                            {
                                Tracer.Print("LteGsmNeighborsMonitor: UpdateMonitoringDataAsync() -- InitAsync() failed");
                            }
                        }
                        else
                        {
                            Tracer.Print("LteGsmNeighborsMonitor: NetworkDataServiceClient.InstanceInit() returned null ptr");
                            this.DataMonitorStatus = FtdFailReason.SERVICENOTINITED;
                            result = false;
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Print("LteGsmNeighborsMonitor: UpdateMonitoringDataAsync() -- Exception happened");
                        Tracer.Error(e);
                        // Exceptions from InstanceInit or InitAsync end up here. The result
                        // becomes false but DataMonitorStatus is left as it was, and control still
                        // reaches the flag clear.
                        result = false;
                    }


                    // clear the busy flag.
                    FTD_BUSY = false;
                }
                else
                {
                    Tracer.Print("LteGsmNeighborsMonitor: FTD runtime is busy.");
                    result = false;
                }

            Tracer.Exit("LteGsmNeighborsMonitor: UpdateMonitoringDataAsync()");

            // True only when the client exists, InitAsync succeeded and GetLteGsmNeighborsAsync
            // returned true.
            return result;
        }
    }
}
