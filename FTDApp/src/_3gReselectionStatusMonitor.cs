/*
 * Refreshes the "3gReselectionStatus" monitoring item by asking the network data service for 3G
 * cell reselection status. UpdateMonitoringDataAsync checks the inherited FTD_BUSY flag, obtains
 * the service client, awaits the inherited InitAsync and only then calls
 * Get3gReselectionStatusAsync. It returns the query's bool, or false on any earlier failure.
 * DataMonitorStatus is set to FTD_OK, the runtime fail reason, FAIL or SERVICENOTINITED according
 * to the outcome. On a busy refusal, an InitAsync failure or an outer exception, the status keeps
 * its previous value.
 */
using System;
using System.Threading.Tasks;
using MMO.FTD;

namespace FTDApp
{
    class _3gReselectionStatusMonitor : MonitoringBase
    {
        /// <summary>
        /// Default class Constructor
        /// </summary>
        public _3gReselectionStatusMonitor()
        {
            Lumia.TracingLib.Tracer.Enter("3gReselectionStatusMonitor()");

            // The item id lives in MonitoringBase and is the only value this constructor assigns.
            itemId = "3gReselectionStatus";

            Lumia.TracingLib.Tracer.Exit("3gReselectionStatusMonitor()");
        }

        // <summary>
        /// Overrides MonitoringBase::UpdatMonitoringData()
        /// </summary>
        /// <returns></returns>
        public async override Task<bool> UpdateMonitoringDataAsync()
        {
            Lumia.TracingLib.Tracer.Enter("3gReselectionStatusMonitor: UpdateMonitoringDataAsync()");

            // Each branch below assigns this before the return, so the initial true is never
            // returned on its own.
            bool result = true;
            // FTD_BUSY is set before the first await and cleared after both try blocks. A second
            // call that finds it set returns false at once and does not change DataMonitorStatus.
            if (!FTD_BUSY)
            {
                FTD_BUSY = true;

                try
                {
                    var nds = NetworkDataServiceClient.InstanceInit();
                    if (nds != null)
                    {
                        // The reselection query runs only after InitAsync returns true. A false
                        // from InitAsync is returned directly, with no status change.
                        result = await InitAsync();
                        if (!result)
                        {
                            Lumia.TracingLib.Tracer.Print("3gReselectionStatusMonitor: UpdateMonitoringDataAsync() -- InitAsync() failed");
                        }
                        else
                        {
                            try
                            {
                                // The bool from the service becomes the method's result. For
                                // example, true records FTD_OK and returns true, while false
                                // records GetLastRuntimeFailReason and returns false.
                                result = await nds.Get3gReselectionStatusAsync();
                                if (result)
                                {
                                    // Succeeded get network info data

                                    Lumia.TracingLib.Tracer.Print("3gReselectionStatusMonitor: UpdateMonitoringData() -- Get3gReselectionStatusAsync succeeded");
                                    DataMonitorStatus = FtdFailReason.FTD_OK;
                                }
                                else
                                {
                                    // failed get network info data

                                    Lumia.TracingLib.Tracer.Print("3gReselectionStatusMonitor: UpdateMonitoringData() -- Get3gReselectionStatusAsync failed");
                                    DataMonitorStatus = GetLastRuntimeFailReason();
                                }
                            }
                            catch (System.Exception ex)
                            {
                                Lumia.TracingLib.Tracer.Print("3gReselectionStatusMonitor: UpdateMonitoringDataAsync() -- Exception happened when calling Get3gReselectionStatusAsync");
                                Lumia.TracingLib.Tracer.Error(ex);

                                // An exception thrown by the query is reported as FAIL and the
                                // method returns false, instead of the exception reaching the
                                // caller.
                                DataMonitorStatus = FtdFailReason.FAIL;
                                result = false;
                            }
                        }
                    }
                    else
                    {
                        Lumia.TracingLib.Tracer.Print("3gReselectionStatusMonitor: NetworkDataServiceClient.InstanceInit() returned null ptr");
                        // A null client is given its own status rather than FAIL, so callers can
                        // tell a missing service from a failed query.
                        DataMonitorStatus = FtdFailReason.SERVICENOTINITED;
                        result = false;
                    }
                }
                catch (System.Exception ex)
                {
                    // This catches exceptions from InstanceInit or InitAsync. No status is set,
                    // and control still reaches the line that clears FTD_BUSY.
                    Lumia.TracingLib.Tracer.Print("3gReselectionStatusMonitor: UpdateMonitoringDataAsync() -- Exception happened");
                    Lumia.TracingLib.Tracer.Error(ex);

                    result = false;
                }

                // This is reached after success, a false result or any caught exception, so the
                // monitor is never left marked busy by its own run.
                FTD_BUSY = false;
            }
            else
            {
                Lumia.TracingLib.Tracer.Print("3gReselectionStatusMonitor: FTD runtime is busy.");
                result = false;
            }

            Lumia.TracingLib.Tracer.Exit("3gReselectionStatusMonitor: UpdateMonitoringDataAsync()");

            return result;
        }

    }
}
