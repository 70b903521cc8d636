/*
 * Refreshes QoS data for the monitoring base class by asking the network data service client for
 * UMTS QoS data and recording the outcome in DataMonitorStatus. The shared FTD_BUSY flag lets only
 * one update use the FTD runtime at a time. An update proceeds in order: get the client instance,
 * run InitAsync, then request the QoS data. The boolean result reports success, and
 * DataMonitorStatus gives the reason for a failure.
 */
using System;
using System.Threading.Tasks;

using MMO.FTD;
using Lumia.TracingLib;

namespace FTDApp
{
    class QosMonitor : MonitoringBase
    {
        public QosMonitor()
        {
            Tracer.Enter("QosMonitor()");

            itemId = "Nas";

            Tracer.Exit("QosMonitor()");
        }

        override public async Task<bool> UpdateMonitoringDataAsync()
        {
            Tracer.Enter("QosMonitor: UpdateMonitoringDataAsync()");

            bool result = false;

            // This status stays in place when the client is null, when InitAsync fails, or when
            // the outer catch runs, because only the inner branches overwrite it.
            DataMonitorStatus = FtdFailReason.EHMI_EXCEPTION;

            // While another update holds the runtime, the call returns false at once and never
            // touches the service.
            if (!FTD_BUSY)
            {
                FTD_BUSY = true;
                try
                {
                    var network_data_service = NetworkDataServiceClient.InstanceInit();
                    if (null != network_data_service)
                    {
                        // The QoS request is made only after InitAsync returns true.
                        result = await InitAsync();

                        if (!result)
                        {
                            Tracer.Print("QosMonitor: UpdateMonitoringData() -- Init() failed");
                        }

                        if (result)
                        {
                            try
                            {
                                result = await network_data_service.GetQosUmtsDataAsync();

                                if (!result)
                                {
                                    Tracer.Print("QosMonitor: UpdateMonitoringData() -- GetQosUmtsDataAsync() failed");

                                    // A false return with no exception takes its status from the
                                    // runtime's last fail reason.
                                    DataMonitorStatus = GetLastRuntimeFailReason();
                                }
                                else
                                {
                                    Tracer.Print("QosMonitor: UpdateMonitoringData() -- GetQosUmtsDataAsync() succeeded");

                                    DataMonitorStatus = FtdFailReason.FTD_OK;
                                }
                            }
                            catch (Exception excp)
                            {
                                Tracer.Print("QosMonitor: UpdateMonitoringData() -- Exception happened when calling GetQosUmtsDataAsync");
                                Tracer.Error(excp);

                                result = false;

                                // EHMI_UNKNOWN marks a thrown exception, as distinct from a
                                // failure the runtime reported.
                                DataMonitorStatus = FtdFailReason.EHMI_UNKNOWN;
                            }
                        }
                    }
                    else
                    {
                        Tracer.Print("QosMonitor: NetworkDataServiceClient.InstanceInit() returned null ptr");

                        result = false;
                    }
                }
                catch (Exception excp)
                {
                    Tracer.Print("QosMonitor: UpdateMonitoringData() -- Exception happened");
                    Tracer.Error(excp);

                    result = false;
                }

                // The try body's exceptions are all caught, so control reaches this line and the
                // flag is cleared for the next caller.
                FTD_BUSY = false;
            }
            else
            {
                Tracer.Print("QosMonitor: FTD runtime is busy.");

                result = false;
            }

            Tracer.Exit("QosMonitor: UpdateMonitoringDataAsync()");

            return result;
        }
    }
}
