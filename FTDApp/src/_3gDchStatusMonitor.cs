/*
 * Refreshes the "3gDchStatus" monitoring item by querying the network data service for 3G DCH
 * status. UpdateMonitoringDataAsync checks the inherited FTD_BUSY flag, gets the service client,
 * awaits the inherited InitAsync and only then calls Get3gDchStatusAsync. Unlike a monitor that
 * resets the status to PENDING first, this method sets DataMonitorStatus explicitly: FTD_OK on
 * success, the runtime fail reason on a false result, FAIL on a query exception and
 * SERVICENOTINITED when no client is returned. Paths that set none of these leave the status from
 * the previous call.
 */
using System;
using System.Threading.Tasks;
using MMO.FTD;

namespace FTDApp
{
    class _3gDchStatusMonitor : MonitoringBase
    {
        /// <summary>
        /// Default class Constructor
        /// </summary>
        public _3gDchStatusMonitor()
        {
            Lumia.TracingLib.Tracer.Enter("3gDchStatusMonitor()");

            // The item id is inherited from MonitoringBase and is the only value this constructor
            // assigns.
            itemId = "3gDchStatus";

            Lumia.TracingLib.Tracer.Exit("3gDchStatusMonitor()");
        }

        // <summary>
        /// Overrides MonitoringBase::UpdatMonitoringData()
        /// </summary>
        /// <returns></returns>
        public async override Task<bool> UpdateMonitoringDataAsync()
        {
            Lumia.TracingLib.Tracer.Enter("3gDchStatusMonitor: UpdateMonitoringDataAsync()");

            // The initial true is always overwritten before the method returns, either by an
            // awaited call or by an explicit false.
            bool result = true;
            // FTD_BUSY is set before the first await and cleared after both try blocks. A call
            // that finds it set returns false and leaves DataMonitorStatus as it was.
            if (!FTD_BUSY)
            {
                FTD_BUSY = true;

                try
                {
                    var nds = NetworkDataServiceClient.InstanceInit();
                    if (nds != null)
                    {
                        // If InitAsync returns false, the method returns false without querying
                        // the service. DataMonitorStatus is not updated on that path.
                        result = await InitAsync();
                        if (!result)
                        {
                            Lumia.TracingLib.Tracer.Print("3gDchStatusMonitor: UpdateMonitoringDataAsync() -- InitAsync() failed");
                        }
                        else
                        {
                            try
                            {
                                // The query's bool becomes the return value directly. For example,
                                // true gives FTD_OK and a true return, while false takes the
                                // status from GetLastRuntimeFailReason and returns false.
                                result = await nds.Get3gDchStatusAsync();
                                if (result)
                                {
                                    // Succeeded get network info data

                                    Lumia.TracingLib.Tracer.Print("3gDchStatusMonitor: UpdateMonitoringData() -- Get3gDchStatusAsync succeeded");
                                    DataMonitorStatus = FtdFailReason.FTD_OK;
                                }
                                else
                                {
                                    // failed get network info data

                                    Lumia.TracingLib.Tracer.Print("3gDchStatusMonitor: UpdateMonitoringData() -- Get3gDchStatusAsync failed");
                                    DataMonitorStatus = GetLastRuntimeFailReason();
                                }
                            }
                            catch (System.Exception ex)
                            {
                                Lumia.TracingLib.Tracer.Print("3gDchStatusMonitor: UpdateMonitoringDataAsync() -- Exception happened when calling Get3gDchStatus");
                                Lumia.TracingLib.Tracer.Error(ex);

                                // Only an exception from the query itself is reported as FAIL.
                                DataMonitorStatus = FtdFailReason.FAIL;
                                result = false;
                            }
                        }
                    }
                    else
                    {
                        Lumia.TracingLib.Tracer.Print("3gDchStatusMonitor: NetworkDataServiceClient.InstanceInit() returned null ptr");
                        // A missing client has its own status, distinct from FAIL, so callers can
                        // tell it apart from a failed query.
                        DataMonitorStatus = FtdFailReason.SERVICENOTINITED;
                        result = false;
                    }
                }
                catch (System.Exception ex)
                {
                    // This catches exceptions from InstanceInit or InitAsync. It sets no status
                    // and still reaches the line that clears FTD_BUSY.
                    Lumia.TracingLib.Tracer.Print("3gDchStatusMonitor: UpdateMonitoringDataAsync() -- Exception happened");
                    Lumia.TracingLib.Tracer.Error(ex);

                    result = false;
                }

                // This is reached after success, a false result or a caught exception, so the next
                // call is not refused as busy.
                FTD_BUSY = false;
            }
            else
            {
                Lumia.TracingLib.Tracer.Print("3gDchStatusMonitor: FTD runtime is busy.");
                result = false;
            }

            Lumia.TracingLib.Tracer.Exit("3gDchStatusMonitor: UpdateMonitoringDataAsync()");

            return result;
        }

    }
}
