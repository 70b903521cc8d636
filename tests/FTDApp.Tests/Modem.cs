using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using FTDApp.Data;
using Windows.Storage;

namespace FTDApp.Tests
{
    /// <summary>
    /// Writes a modem file for the FTD stand-in and points FTD_MODEM_FILE at it; starts the app's
    /// data source as the app does.
    /// </summary>
    static class Modem
    {
        public static readonly string[] ReadNames =
        {
            "NasCellLocationInfo", "AmrData", "GprsEgprsData", "GsmData", "3gDchStatus", "3gNeighborListStatus",
            "3gReselectionStatus", "QosUmtsData", "UiccData", "LteGsmNeighbors", "LteInterNeighbors",
            "LteIntraNeighbors", "LteData", "LteWcdmaNeighbors", "WcdmaData", "SystemInfo", "TxRxInfo"
        };

        public static JsonObject Default()
        {
            var reads = new JsonObject();
            foreach (string name in ReadNames)
            {
                reads[name] = new JsonArray(
                    new JsonObject { ["Name"] = name + " cell", ["Value"] = name.Length.ToString() },
                    new JsonObject { ["Name"] = name + " level", ["Value"] = "-" + name.Length + " dBm" });
            }

            return new JsonObject
            {
                ["ServiceVersion"] = "2.1.0",
                ["RadioSwVersion"] = "RM-1.0",
                ["SlotCount"] = 1,
                ["CardCount"] = 1,
                ["UmtsTunedBands"] = 0x400003L,
                ["UmtsLockedBands"] = 0x400001L,
                ["LteTunedBands"] = 0x5L,
                ["LteLockedBands"] = 0x4L,
                ["NetworkMode"] = 0,
                ["EnsMode"] = 0,
                ["CmasRmtStatus"] = 0,
                ["MessageMemoryLimited"] = false,
                ["NviVersion"] = 7,
                ["ModemMask"] = false,
                ["Reads"] = reads,
                ["TestCases"] = new JsonArray("loopback")
            };
        }

        public static string Path { get; private set; }

        /// <summary>
        /// Every write of the run goes to the same file, since the stand-in reads it anew on each call.
        /// </summary>
        public static void Write(JsonObject modem)
        {
            if (Path == null)
            {
                Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ftd-modem-" + Guid.NewGuid().ToString("N") + ".json");
            }
            File.WriteAllText(Path, modem.ToJsonString());
            Environment.SetEnvironmentVariable("FTD_MODEM_FILE", Path);
        }

        public static void Remove()
        {
            Environment.SetEnvironmentVariable("FTD_MODEM_FILE", null);
        }

        public static JsonObject Read()
        {
            return JsonNode.Parse(File.ReadAllText(Path)).AsObject();
        }

        /// <summary>
        /// A new data source, as at app start, once its start-up task has ended.
        /// </summary>
        public static async Task<PhoneRuntimeDataSource> StartAppAsync()
        {
            ApplicationData.Current.LocalSettings.Values.Clear();
            var source = new PhoneRuntimeDataSource();
            await PhoneRuntimeDataSource.FtdServiceInitAppStartTask;
            return source;
        }
    }
}
