// Stand-in for the phone's FTD service (MMO.FTD): the types its callers name. See
// NetworkDataServiceClient.cs.
namespace MMO.FTD
{
    /// <summary>
    /// Why the last call failed. Names that stand for one outcome share its value: the success
    /// names, and the in-progress names.
    /// </summary>
    public enum FtdFailReason
    {
        FTD_OK = 0,
        FtdOk = FTD_OK,
        NoFailure = FTD_OK,
        PASS = FTD_OK,
        Success = FTD_OK,
        NO_ERROR = FTD_OK,
        None = FTD_OK,
        NONE = FTD_OK,
        PENDING = 1,
        FtdInProgress = PENDING,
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
