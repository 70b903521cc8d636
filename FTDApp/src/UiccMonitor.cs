/*
 * Refreshes UICC data through the FTD runtime service client, as a MonitoringBase subclass whose
 * item id is "Uiccdata". An update checks the inherited FTD_BUSY flag, initializes the runtime
 * with InitAsync, then asks the client for UICC data. It records the outcome in DataMonitorStatus
 * and returns whether it succeeded. Callers must await the task before relying on the refreshed
 * data.
 */
using System;
using System.Threading.Tasks;
using MMO.FTD;
using Windows.Storage;


using Lumia.TracingLib;

namespace FTDApp
{
    class UiccMonitor : MonitoringBase
    {
        // Default constructor...
        public UiccMonitor() : base()
        {
            Tracer.Enter("UiccMonitor()");
            itemId = "Uiccdata";
            Tracer.Exit("UiccMonitor()");
        }

        // This method will ask FTD Runtime to update UICC data
        // Beware that it is an "async" method, so you will need to
        // wait for its completion
        public async override Task<bool> UpdateMonitoringDataAsync()
        {
            Tracer.Enter("UiccMonitor: UpdateMonitoringDataAsync()");
            bool ok = true;

            // Call GetUiccDataAsync only if it is
            // not busy with previous request
            if(FTD_BUSY == false)
            {
                // Set before any await, so a second call arriving while this one is suspended sees
                // the flag and returns false at once instead of issuing an overlapping request.
                FTD_BUSY = true;

                try
                {
                    NetworkDataServiceClient ftdServiceClient = NetworkDataServiceClient.InstanceInit();

                    // A null client skips runtime initialization entirely and reports
                    // SERVICENOTINITED.
                    if (ftdServiceClient != null)
                    {
                        // First we need to initialize FTD Runtime
                        ok = await InitAsync();
                        // An init failure returns false with the status InitAsync recorded; the
                        // query below sets it otherwise.
                        if (!ok)
                        {
                            Tracer.Print("UiccMonitor: UpdateMonitoringDataAsync() -- InitFtdRuntime() failed");
                        }
                        else
                        {
                            try
                            {
                                ok = await ftdServiceClient.GetUiccDataAsync();

                                if (ok)
                                {
                                    Tracer.Print("UiccMonitor: UpdateMonitoringData() -- GetUiccDataAsync succeeded");
                                    DataMonitorStatus = FtdFailReason.FTD_OK;
                                }
                                else
                                {
                                    Tracer.Print("UiccMonitor: UpdateMonitoringData() -- GetUiccDataAsync failed");
                                    DataMonitorStatus = FtdFailReason.RuntimeError;
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception from the query is handled like a failed query:
                                // RuntimeError status and a false result.
                                Tracer.Print("UiccMonitor: UpdateMonitoringDataAsync() -- Exception happened when calling GetUiccDataAsync");
                                Tracer.Error(ex);
                                ok = false;
                                DataMonitorStatus = FtdFailReason.RuntimeError;
                            }

                        }
                    }
                    else
                    {
                        Tracer.Print("UiccMonitor: NetworkDataServiceClient.InstanceInit() returned null ptr");
                        DataMonitorStatus = FtdFailReason.SERVICENOTINITED;
                        ok = false;
                    }
                }
                catch(Exception ex)
                {
                    // This outer catch returns false but leaves DataMonitorStatus as it was,
                    // unlike the other failure paths.
                    Tracer.Print("UiccMonitor: UpdateMonitoringDataAsync() -- Exception happened");
                    Tracer.Error(ex);
                    ok = false;
                }

                // Reached on every path through the try, since both catch blocks swallow their
                // exceptions, so the flag is cleared after success or failure alike.
                FTD_BUSY = false;
            }
            else
            {
                // A busy call returns false without changing DataMonitorStatus, so the return
                // value alone does not distinguish it from a failed query.
                Tracer.Print("UiccMonitor: FTD runtime is busy.");
                ok = false;
            }
            Tracer.Exit("UiccMonitor: UpdateMonitoringDataAsync()");
            return ok;
        }
    }
}
