/*
 * Refreshes the "ActiveNetwork" monitoring item by asking the network data service for NAS cell
 * location info. UpdateMonitoringDataAsync first checks the inherited FTD_BUSY flag and gets the
 * service client. It then runs the inherited InitAsync and only after that queries the service.
 * Every failure path ends in a false return. DataMonitorStatus is set to PENDING at the start and
 * changes only when the query returns false or throws.
 */
using MMO.FTD;
using System;
using System.Threading.Tasks;

namespace FTDApp
{
    public class ActiveNetworkMonitor : MonitoringBase
    {
        public ActiveNetworkMonitor()
        {
            Lumia.TracingLib.Tracer.Enter("ActiveNetworkMonitor()");

            // The item id is inherited state from MonitoringBase and is the only value this
            // constructor sets.
            itemId = "ActiveNetwork";

            Lumia.TracingLib.Tracer.Exit("ActiveNetworkMonitor()");
        }

        public override async Task<bool> UpdateMonitoringDataAsync()
        {
            Lumia.TracingLib.Tracer.Enter("ActiveNetworkMonitor: UpdateMonitoringData()");

            bool result = true;

            // This is set before the busy check, so a call turned away because the runtime is busy
            // still leaves the status at PENDING.
            DataMonitorStatus = FtdFailReason.PENDING;

            // FTD_BUSY is set before the first await and cleared after both try blocks. A call
            // that finds it set returns false at once without contacting the service.
            if (!FTD_BUSY)
            {
                FTD_BUSY = true;

                try
                {
                    var nds = NetworkDataServiceClient.InstanceInit();

                    if (nds != null)
                    {
                        // The query below runs only if InitAsync succeeds. If it fails, the method
                        // returns false and the status keeps the PENDING value set above.
                        result = await InitAsync();
                        if (!result)
                        {
                            Lumia.TracingLib.Tracer.Print("ActiveNetworkMonitor: UpdateMonitoringData() -- Init() failed");
                            result = false;
                        }
                        else
                        {
                            try
                            {
                                result = await nds.GetNasCellLocationInfoAsync();
                                if (!result)
                                {
                                    Lumia.TracingLib.Tracer.Print("ActiveNetworkMonitor: UpdateMonitoringData() -- GetNasCellLocationInfo() failed");
                                    result = false;

                                    // A plain false from the query takes its status from
                                    // GetLastRuntimeFailReason, while an exception from the query
                                    // is mapped to FAIL in the catch below.
                                    DataMonitorStatus = GetLastRuntimeFailReason();
                                }
                            }
                            catch (Exception ex)
                            {
                                Lumia.TracingLib.Tracer.Print("ActiveNetworkMonitor: Failed to get network preferences");
                                Lumia.TracingLib.Tracer.Error(ex);

                                DataMonitorStatus = FtdFailReason.FAIL;
                                result = false;
                            }
                        }
                    }
                    else
                    {
                        Lumia.TracingLib.Tracer.Print("ActiveNetworkMonitor: NetworkDataServiceClient.InstanceInit() returned null ptr");
                        result = false;
                    }
                }
                catch (Exception ex)
                {
                    // This outer catch handles exceptions from InstanceInit or InitAsync. It
                    // leaves DataMonitorStatus at PENDING and still falls through to clear
                    // FTD_BUSY.
                    Lumia.TracingLib.Tracer.Print("ActiveNetworkMonitor: UpdateMonitoringDataAsync() -- Exception happened");
                    Lumia.TracingLib.Tracer.Error(ex);

                    result = false;
                }

                // This line is reached after success, a false result or a caught exception, so a
                // later call is not refused as busy.
                FTD_BUSY = false;
            }
            else
            {
                Lumia.TracingLib.Tracer.Print("ActiveNetworkMonitor: FTD runtime is busy.");
                result = false;
            }

            Lumia.TracingLib.Tracer.Exit("ActiveNetworkMonitor: UpdateMonitoringData()");

            return result;
        }

    }
}
