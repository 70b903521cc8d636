// Stand-in for the phone's FTD service (MMO.FTD): the types its callers name. See
// NetworkDataServiceClient.cs.
namespace MMO.FTD
{
    /// <summary>
    /// Why the last call failed; FTD_OK when it didn't.
    /// </summary>
    public enum FtdFailReason
    {
        FTD_OK = 0,
        PENDING = 1,
        FTD_SERVICE_INIT_FAILED,
        FTD_RPC_CALL_FAIL,
        FTD_NOT_READY,
        FTD_NO_DATA,
        SERVICENOTINITED,
        SERVICEPROXYFAILED,
        CLIENTFAILURE,
        CARDNOTINITED,
        FAIL,
        RuntimeError,
        FtdOtherUnknownError,
        InternalErrors,
        EHMI_EXCEPTION,
        EHMI_UNKNOWN
    }

    /// <summary>
    /// The modem's network mode. AUTOMATIC must stay 0.
    /// </summary>
    public enum FtdNetworkMode
    {
        AUTOMATIC = 0,
        GSM_ONLY,
        WCDMA_ONLY,
        LTE_ONLY,
        GSM_AND_WCDMA,
        GSM_AND_LTE,
        WCDMA_AND_LTE
    }

    /// <summary>
    /// One name/value row of a reading.
    /// </summary>
    public class FtdViewItem
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
