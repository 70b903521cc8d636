/*
 * Refreshes the "RxTxInfo" monitoring item by asking the network data service for transmit/receive
 * info. The flow matches the other monitors: check the inherited FTD_BUSY flag, get the service
 * client, run the inherited InitAsync, then make the single service query. Any failure becomes a
 * false return. DataMonitorStatus starts as PENDING and is replaced only when GetTxRxInfoAsync
 * returns false or throws; a successful query leaves it unchanged.
 */
using MMO.FTD;
using System;
using System.Threading.Tasks;

namespace FTDApp
{
    public class ActiveRxTxInfoMonitor : MonitoringBase
    {
        public ActiveRxTxInfoMonitor()
        {
            Lumia.TracingLib.Tracer.Enter("ActiveRxTxInfoMonitor()");

            // This key identifies the item to the MonitoringBase logic and is the constructor's
            // only assignment.
            itemId = "RxTxInfo";

            Lumia.TracingLib.Tracer.Exit("ActiveRxTxInfoMonitor()");
        }

        public override async Task<bool> UpdateMonitoringDataAsync()
        {
            Lumia.TracingLib.Tracer.Enter("ActiveRxTxInfoMonitor: UpdateMonitoringData()");

            bool result = true;

            // The status is set before the busy test, so every call, including a refused one,
            // first resets it to PENDING.
            DataMonitorStatus = FtdFailReason.PENDING;

            // The flag is raised before any await and lowered after both try blocks. A concurrent
            // call that sees it set returns false and does not touch the service.
            if (!FTD_BUSY)
            {
                FTD_BUSY = true;

                try
                {
                    var nds = NetworkDataServiceClient.InstanceInit();

                    if (nds != null)
                    {
                        // GetTxRxInfoAsync is called only after InitAsync returns true. An init
                        // failure returns false with the status still PENDING.
                        result = await InitAsync();
                        if (!result)
                        {
                            Lumia.TracingLib.Tracer.Print("ActiveRxTxInfoMonitor: UpdateMonitoringData() -- Init() failed");
                            result = false;
                        }
                        else
                        {
                            try
                            {
                                result = await nds.GetTxRxInfoAsync();
                                if (!result)
                                {
                                    Lumia.TracingLib.Tracer.Print("ActiveRxTxInfoMonitor: UpdateMonitoringData() -- GetTxRxInfoAsync() failed");
                                    result = false;

                                    // When the query returns false without throwing, the status
                                    // comes from GetLastRuntimeFailReason. An exception is mapped
                                    // to FAIL instead.
                                    DataMonitorStatus = GetLastRuntimeFailReason();
                                }

                            }
                            catch (Exception ex)
                            {
                                Lumia.TracingLib.Tracer.Print("ActiveRxTxInfoMonitor: Failed to get network preferences");
                                Lumia.TracingLib.Tracer.Error(ex);

                                DataMonitorStatus = FtdFailReason.FAIL;
                                result = false;
                            }
                        }
                    }
                    else
                    {
                        Lumia.TracingLib.Tracer.Print("ActiveRxTxInfoMonitor: NetworkDataServiceClient.InstanceInit() returned null ptr");
                        result = false;
                    }
                }
                catch (Exception ex)
                {
                    // This catches exceptions from InstanceInit or InitAsync. The status is not
                    // changed here, and execution continues to the line that clears FTD_BUSY.
                    Lumia.TracingLib.Tracer.Print("ActiveRxTxInfoMonitor: UpdateMonitoringDataAsync() -- Exception happened");
                    Lumia.TracingLib.Tracer.Error(ex);

                    result = false;
                }

                // This is reached on every path inside the busy branch, so the flag cannot stay
                // set after a caught exception.
                FTD_BUSY = false;
            }
            else
            {
                Lumia.TracingLib.Tracer.Print("ActiveRxTxInfoMonitor: FTD runtime is busy.");
                result = false;
            }

            Lumia.TracingLib.Tracer.Exit("ActiveRxTxInfoMonitor: UpdateMonitoringData()");

            return result;
        }

    }
}
