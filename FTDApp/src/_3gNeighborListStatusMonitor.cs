/*
 * Refreshes the "3gNeighborListStatus" monitoring item through the network data service's 3G
 * neighbor list query. The single method follows a fixed order: check the inherited FTD_BUSY flag,
 * get the service client, await the inherited InitAsync, then call Get3gNeighborListStatusAsync.
 * DataMonitorStatus is assigned only on the query and missing-client paths: FTD_OK, the runtime
 * fail reason, FAIL or SERVICENOTINITED. When the runtime is busy, InitAsync fails or an outer
 * exception is caught, the value from an earlier call stays in place.
 */
using MMO.FTD;
using System;
using System.Threading.Tasks;

namespace FTDApp
{
    class _3gNeighborListStatusMonitor : MonitoringBase
    {
        public _3gNeighborListStatusMonitor()
        {
            Lumia.TracingLib.Tracer.Enter("3gNeighborListStatusMonitor()");

            // This key is inherited from MonitoringBase and is the only field the constructor
            // sets.
            itemId = "3gNeighborListStatus";

            Lumia.TracingLib.Tracer.Exit("3gNeighborListStatusMonitor()");
        }

        public override async Task<bool> UpdateMonitoringDataAsync()
        {
            Lumia.TracingLib.Tracer.Enter("3gNeighborListStatusMonitor.UpdateMonitoringDataAsync()");

            // Every path below assigns this before the method returns, so its starting value never
            // reaches the caller.
            bool result = true;
            // The flag is raised before any await and lowered after both try blocks. A call that
            // sees it already set returns false without touching the service or the status.
            if (!FTD_BUSY)
            {
                FTD_BUSY = true;
                try
                {
                    var nds = NetworkDataServiceClient.InstanceInit();
                    if (nds != null)
                    {
                        // The neighbor list query is skipped when InitAsync returns false. That
                        // result is returned as is, and no status is recorded.
                        result = await InitAsync();
                        if (!result)
                        {
                            Lumia.TracingLib.Tracer.Print("3gNeighborListStatusMonitor: UpdateMonitoringDataAsync() -- InitAsync() failed");
                        }
                        else
                        {
                            try
                            {
                                // The query result is returned directly. For example, true sets
                                // FTD_OK, while false copies GetLastRuntimeFailReason into the
                                // status and returns false.
                                result = await nds.Get3gNeighborListStatusAsync();
                                if (result)
                                {
                                    // Succeeded

                                    Lumia.TracingLib.Tracer.Print("3gNeighborListStatusMonitor: UpdateMonitoringData() -- Get3gNeighborListStatusAsync succeeded");
                                    DataMonitorStatus = FtdFailReason.FTD_OK;
                                }
                                else
                                {
                                    // failed

                                    Lumia.TracingLib.Tracer.Print("3gNeighborListStatusMonitor: UpdateMonitoringData() -- Get3gNeighborListStatusAsync failed");
                                    DataMonitorStatus = GetLastRuntimeFailReason();
                                }
                            }
                            catch (Exception ex)
                            {
                                Lumia.TracingLib.Tracer.Print("3gNeighborListStatusMonitor: UpdateMonitoringDataAsync() -- Exception happened when calling Get3gNeighborListStatusAsync");
                                Lumia.TracingLib.Tracer.Error(ex);

                                // Only an exception from the query itself maps to FAIL.
                                DataMonitorStatus = FtdFailReason.FAIL;
                                result = false;
                            }
                        }
                    }
                    else
                    {
                        Lumia.TracingLib.Tracer.Print("3gNeighborListStatusMonitor: NetworkDataServiceClient.InstanceInit() returned null ptr");
                        // A null client gets its own status, separate from a failed query.
                        DataMonitorStatus = FtdFailReason.SERVICENOTINITED;
                        result = false;
                    }
                }
                catch (Exception ex)
                {
                    // This handles exceptions from InstanceInit or InitAsync. It leaves the status
                    // unchanged and falls through to reset FTD_BUSY.
                    Lumia.TracingLib.Tracer.Print("3gNeighborListStatusMonitor: UpdateMonitoringDataAsync() -- Exception happened");
                    Lumia.TracingLib.Tracer.Error(ex);

                    result = false;
                }

                // Placing this after both try blocks clears the flag on every path inside the busy
                // branch, so the monitor can run again.
                FTD_BUSY = false;
            }
            else
            {
                Lumia.TracingLib.Tracer.Print("3gNeighborListStatusMonitor: FTD runtime is busy.");
                result = false;
            }

            Lumia.TracingLib.Tracer.Exit("3gNeighborListStatusMonitor.UpdateMonitoringDataAsync()");

            return result;
        }

    }
}
