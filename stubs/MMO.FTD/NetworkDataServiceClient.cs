// Stand-in for the phone's FTD (field test) service, MMO.FTD, and the modem behind it, which this
// machine lacks. The simulated modem is the JSON file named by the environment variable
// FTD_MODEM_FILE (format in README.md), read anew on every call. With no such file the service is
// unreachable. Set calls write the file back. Only the members the app calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace MMO.FTD
{
    public class NetworkDataServiceClient
    {
        public const string ModemFileVariable = "FTD_MODEM_FILE";

        private static readonly NetworkDataServiceClient instance = new NetworkDataServiceClient();
        private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
        private readonly object modemLock = new object();
        private bool rpcInitialized;
        private FtdFailReason lastFailure = FtdFailReason.FTD_OK;
        private List<FtdViewItem> networkInfoItems = new List<FtdViewItem>();

        /// <summary>
        /// The one client of the process.
        /// </summary>
        public static NetworkDataServiceClient InstanceInit()
        {
            return instance;
        }

        /// <summary>
        /// Reads the modem file, or records the service-init failure and gives null when there is none.
        /// </summary>
        private Modem Load()
        {
            lock (modemLock)
            {
                string path = Environment.GetEnvironmentVariable(ModemFileVariable);
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    lastFailure = FtdFailReason.FTD_SERVICE_INIT_FAILED;
                    return null;
                }

                return JsonSerializer.Deserialize<Modem>(File.ReadAllText(path), jsonOptions);
            }
        }

        /// <summary>
        /// Applies a change to the modem and writes the file back; false when the service is unreachable.
        /// </summary>
        private bool Change(Action<Modem> change)
        {
            lock (modemLock)
            {
                Modem modem = Load();
                if (modem == null)
                {
                    return false;
                }

                change(modem);
                File.WriteAllText(Environment.GetEnvironmentVariable(ModemFileVariable), JsonSerializer.Serialize(modem, jsonOptions));
                return true;
            }
        }

        /// <summary>
        /// Reads one value from the modem; false when the service is unreachable or the value is missing.
        /// </summary>
        private bool Read<T>(Func<Modem, T?> read, out T value) where T : struct
        {
            Modem modem = Load();

            T? found = modem == null ? null : read(modem);
            value = found.GetValueOrDefault();
            if (modem != null && !found.HasValue)
            {
                lastFailure = FtdFailReason.FTD_NO_DATA;
            }
            return found.HasValue;
        }

        /// <summary>
        /// Replaces the network info items with the named rows of the modem; false with the no-data
        /// failure when the file has none.
        /// </summary>
        private Task<bool> ReadRows(string name)
        {
            Modem modem = Load();

            List<FtdViewItem> rows = null;
            if (modem != null && (modem.Reads == null || !modem.Reads.TryGetValue(name, out rows) || rows.Count == 0))
            {
                lastFailure = FtdFailReason.FTD_NO_DATA;
                rows = null;
            }

            networkInfoItems = rows ?? new List<FtdViewItem>();
            return Task.FromResult(rows != null);
        }

        public Task<bool> RpcInitAsync()
        {
            Modem modem = Load();
            rpcInitialized = modem != null;
            return Task.FromResult(rpcInitialized);
        }

        /// <summary>
        /// True once RpcInitAsync has succeeded, while the service stays reachable.
        /// </summary>
        public Task<bool> GetRpcConnectionStatusAsync()
        {
            return Task.FromResult(Load() != null && rpcInitialized);
        }

        /// <summary>
        /// Ends the runtime's session: the last read's rows are dropped. The RPC link stays.
        /// </summary>
        public Task<bool> DeinitAsync()
        {
            networkInfoItems = new List<FtdViewItem>();
            return Task.FromResult(true);
        }

        /// <summary>
        /// The failure of the latest call that failed; FTD_OK while none has. A later success
        /// leaves it, since callers ask only after a call failed.
        /// </summary>
        public FtdFailReason GetLastFtdFailure()
        {
            return lastFailure;
        }

        /// <summary>
        /// The rows of the last read, in a list of the caller's own; none while the service is
        /// unreachable.
        /// </summary>
        public IList<FtdViewItem> GetNetworkInfoItems()
        {
            return Load() == null ? new List<FtdViewItem>() : new List<FtdViewItem>(networkInfoItems);
        }

        public Task<string> GetFtdServiceVersionAsync()
        {
            Modem modem = Load();
            return Task.FromResult(modem == null ? "" : modem.ServiceVersion ?? "");
        }

        public Task<string> GetRadioSwVersionAsync()
        {
            Modem modem = Load();
            return Task.FromResult(modem == null ? "" : modem.RadioSwVersion ?? "");
        }

        public bool GetSlotCount(out uint slotCount)
        {
            return Read(m => (uint?)m.SlotCount, out slotCount);
        }

        public Task<bool> GetCardCountAsync(out uint cardCount)
        {
            return Task.FromResult(Read(m => (uint?)m.CardCount, out cardCount));
        }

        public bool RunFtdServiceTest(string testCase)
        {
            Modem modem = Load();
            if (modem == null)
            {
                return false;
            }

            bool known = modem.TestCases != null && modem.TestCases.Contains(testCase);
            if (!known)
            {
                lastFailure = FtdFailReason.FAIL;
            }
            return known;
        }

        #region Readings
        public Task<bool> GetNasCellLocationInfoAsync() { return ReadRows("NasCellLocationInfo"); }
        public Task<bool> GetAmrDataAsync() { return ReadRows("AmrData"); }
        public Task<bool> GetGprsEgprsDataAsync() { return ReadRows("GprsEgprsData"); }
        public Task<bool> GetGsmDataAsync() { return ReadRows("GsmData"); }
        public Task<bool> Get3gDchStatusAsync() { return ReadRows("3gDchStatus"); }
        public Task<bool> Get3gNeighborListStatusAsync() { return ReadRows("3gNeighborListStatus"); }
        public Task<bool> Get3gReselectionStatusAsync() { return ReadRows("3gReselectionStatus"); }
        public Task<bool> GetQosUmtsDataAsync() { return ReadRows("QosUmtsData"); }
        public Task<bool> GetUiccDataAsync() { return ReadRows("UiccData"); }
        public Task<bool> GetLteGsmNeighborsAsync() { return ReadRows("LteGsmNeighbors"); }
        public Task<bool> GetLteInterNeighborsAsync() { return ReadRows("LteInterNeighbors"); }
        public Task<bool> GetLteIntraNeighborsAsync() { return ReadRows("LteIntraNeighbors"); }
        public Task<bool> GetLteDataAsync() { return ReadRows("LteData"); }
        public Task<bool> GetLteWcdmaNeighborsAsync() { return ReadRows("LteWcdmaNeighbors"); }
        public Task<bool> GetWcdmaDataAsync() { return ReadRows("WcdmaData"); }
        public Task<bool> GetSystemInfoAsync() { return ReadRows("SystemInfo"); }
        public Task<bool> GetTxRxInfoAsync() { return ReadRows("TxRxInfo"); }
        #endregion

        #region Modem settings (one set, whatever the subscription)
        public Task<bool> GetUmtsBandsTunedAsync(int subscription, out long bands)
        {
            return Task.FromResult(Read(m => (long?)m.UmtsTunedBands, out bands));
        }

        public Task<bool> GetLteBandsTunedAsync(int subscription, out long bands)
        {
            return Task.FromResult(Read(m => (long?)m.LteTunedBands, out bands));
        }

        public Task<bool> GetUmtsBandsAsync(int subscription, out long bands)
        {
            return Task.FromResult(Read(m => (long?)m.UmtsLockedBands, out bands));
        }

        public Task<bool> GetLteBandsAsync(int subscription, out long bands)
        {
            return Task.FromResult(Read(m => (long?)m.LteLockedBands, out bands));
        }

        public Task<bool> SetUmtsBandsAsync(int subscription, long bands)
        {
            return Task.FromResult(Change(m => m.UmtsLockedBands = bands));
        }

        public Task<bool> SetLteBandsAsync(int subscription, long bands)
        {
            return Task.FromResult(Change(m => m.LteLockedBands = bands));
        }

        public Task<bool> GetNetworkModeAsync(int subscription, out int mode)
        {
            return Task.FromResult(Read(m => (int?)m.NetworkMode, out mode));
        }

        public Task<bool> SetNetworkModeAsync(int subscription, int mode)
        {
            return Task.FromResult(Change(m => m.NetworkMode = mode));
        }

        public Task<bool> GetENSModeAsync(int subscription, out int mode)
        {
            return Task.FromResult(Read(m => (int?)m.EnsMode, out mode));
        }

        public bool SetENSMode(int subscription, int mode)
        {
            return Change(m => m.EnsMode = mode);
        }

        /// <summary>
        /// False with the no-data failure while the modem file has no CmasRmtStatus.
        /// </summary>
        public Task<bool> GetCmasRmtStatusAsync(int subscription, out uint status)
        {
            return Task.FromResult(Read(m => m.CmasRmtStatus, out status));
        }

        public bool SetCmasRmtStatus(int subscription, uint status)
        {
            return Change(m => m.CmasRmtStatus = status);
        }

        public Task<bool> SetCmasRmtStatusAsync(int subscription, uint status)
        {
            return Task.FromResult(SetCmasRmtStatus(subscription, status));
        }

        public bool SetMessageMemoryStatus(int subscription, bool limited)
        {
            return Change(m => m.MessageMemoryLimited = limited);
        }

        public Task<bool> GetNVIVersionInfoAsync(int subscription, out long version)
        {
            return Task.FromResult(Read(m => (long?)m.NviVersion, out version));
        }

        public Task<bool> SetModemMaskAsync(int subscription, bool enabled)
        {
            return Task.FromResult(Change(m => m.ModemMask = enabled));
        }
        #endregion

        /// <summary>
        /// The modem file's content.
        /// </summary>
        private class Modem
        {
            public string ServiceVersion { get; set; }
            public string RadioSwVersion { get; set; }
            public uint SlotCount { get; set; }
            public uint CardCount { get; set; }
            public long UmtsTunedBands { get; set; }
            public long UmtsLockedBands { get; set; }
            public long LteTunedBands { get; set; }
            public long LteLockedBands { get; set; }
            public int NetworkMode { get; set; }
            public int EnsMode { get; set; }
            public uint? CmasRmtStatus { get; set; }
            public bool MessageMemoryLimited { get; set; }
            public long NviVersion { get; set; }
            public bool ModemMask { get; set; }
            public Dictionary<string, List<FtdViewItem>> Reads { get; set; }
            public List<string> TestCases { get; set; }
        }
    }
}
