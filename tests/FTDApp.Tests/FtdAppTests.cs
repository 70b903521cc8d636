/*
 * Checks the FTD app's data layer against a modem described in a JSON file. Each test writes that
 * file through Modem, starts a PhoneRuntimeDataSource, then compares band masks, stored settings
 * and monitor rows with the file. Clearing FTD_MODEM_FILE with Modem.Remove is how a test makes
 * the service unreachable. The tests share one file path, that environment variable, LocalSettings
 * and the data source's static start-up state, so the attribute below runs them one at a time, and
 * each writes its modem before starting the app.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using FTDApp.Data;
using MMO.FTD;
using Windows.Storage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FTDApp.Tests
{
    public class FtdAppTests
    {
        // Each monitor's itemId and the service reading it makes.
        public static IEnumerable<object[]> Readings()
        {
            // Order matters: the i-th id is paired with Modem.ReadNames[i], so "Amr" reads AmrData
            // and "Nas" reads QosUmtsData; both arrays hold 17 names.
            var ids = new[]
            {
                "ActiveNetwork", "Amr", "GprsEgprs", "Gsm", "3gDchStatus", "3gNeighborListStatus",
                "3gReselectionStatus", "Nas", "Uiccdata", "LteGsmNeighbors", "LteInterNeighbors",
                "LteIntraNeighbors", "Lte", "LteWcdmaNeighbors", "Wcdma", "SystemInfo", "RxTxInfo"
            };
            return ids.Select((id, i) => new object[] { id, Modem.ReadNames[i] });
        }

        /// <summary>
        /// Both helpers flatten rows to "Name=Value" strings in order, so they compare equal only
        /// when names, values and order all match; the first default GsmData row is "GsmData
        /// cell=7".
        /// </summary>
        static string[] Rows(IList<FtdViewItem> items)
        {
            return items.Select(row => row.Name + "=" + row.Value).ToArray();
        }

        static string[] FileRows(string readName)
        {
            // Reads the file back as written, so the expectation follows whatever the test last
            // wrote.
            return Modem.Read()["Reads"][readName].AsArray().Select(row => row["Name"] + "=" + row["Value"]).ToArray();
        }

        [Fact]
        public async Task StartUpReadsTheModemStoresDefaultsAndEnablesTheMask()
        {
            // Starts from empty settings, so the default masks and NVI version asserted below can
            // only come from this start.
            ApplicationData.Current.LocalSettings.Values.Clear();
            var modem = Modem.Default();
            modem.Remove("CmasRmtStatus");
            Modem.Write(modem);

            PhoneRuntimeDataSource source = PhoneRuntimeDataSource.GetInstance();
            // Polls GetInstance up to 100 times, 100 ms apart (about ten seconds), until it
            // returns a data source; the NotNull below fails if it never does.
            for (int i = 0; i < 100 && source == null; i++)
            {
                await Task.Delay(100);
                source = PhoneRuntimeDataSource.GetInstance();
            }

            Assert.NotNull(source);
            Assert.True(source.FtdServiceInitDuringAppStartSucceeded);
            Assert.True(source.InitDataSourcesDuringAppStartSucceeded);
            Assert.Equal(0x400003L, source.UMTSTunedBands);
            Assert.Equal(0x400001L, source.UMTSLockedBands);
            Assert.Equal(0x5L, source.LTETunedBands);
            Assert.Equal(0x4L, source.LTELockedBands);
            Assert.Equal((int)FtdNetworkMode.AUTOMATIC, source.NetworkMode);
            var settings = ApplicationData.Current.LocalSettings.Values;
            // With no stored defaults, the locked masks become the default masks in LocalSettings,
            // stored with the modem's NVI version 7.
            Assert.Equal(0x400001L, settings[RuntimeDataSource.KEY_UMTS_DEFAULT_BAND_MASK]);
            Assert.Equal(0x4L, settings[RuntimeDataSource.KEY_LTE_DEFAULT_BAND_MASK]);
            Assert.Equal(7L, settings[RuntimeDataSource.KEY_NVI_VERSION_INFO]);
            var file = Modem.Read();
            // ModemMask was written as false, so true here means start-up wrote it to the modem.
            Assert.True((bool)file["ModemMask"]);
            // A missing CMAS RMT entry is created as 0 on the first start.
            Assert.Equal(0u, (uint)file["CmasRmtStatus"]);
            Assert.False(source.CmasRmtStatus);
        }

        [Fact]
        public async Task DefaultMasksAreReplacedOnlyWhenTheNviVersionChanges()
        {
            Modem.Write(Modem.Default());
            PhoneRuntimeDataSource source = await Modem.StartAppAsync();
            Assert.Equal(0x400001L, source.UMTSDefaultBandMask);

            // New locked bands with the same NVI version 7: a re-init keeps the defaults stored at
            // start.
            var modem = Modem.Default();
            modem["UmtsLockedBands"] = 0x3L;
            modem["LteLockedBands"] = 0x1L;
            Modem.Write(modem);
            Assert.True(await source.InitDataSourcesAsync());
            Assert.Equal(0x400001L, source.UMTSDefaultBandMask);
            Assert.Equal(0x4L, source.LTEDefaultBandMask);

            // Raising NviVersion to 8 makes the next init take 0x3 and 0x1 as the new defaults and
            // store 8.
            modem["NviVersion"] = 8;
            Modem.Write(modem);
            Assert.True(await source.InitDataSourcesAsync());
            Assert.Equal(0x3L, source.UMTSDefaultBandMask);
            Assert.Equal(0x1L, source.LTEDefaultBandMask);
            Assert.Equal(8L, source.NVIStoredVersionInfo);

            // A failed version read, here with the service gone, keeps the stored defaults.
            Modem.Remove();
            Assert.False(await source.InitDataSourcesAsync());
            Assert.Equal(0x3L, source.UMTSDefaultBandMask);
            Assert.Equal(0x1L, source.LTEDefaultBandMask);
            Assert.Equal(8L, source.NVIStoredVersionInfo);
        }

        /// <summary>
        /// Shared by every case of the theory below, so the app starts once; each case still
        /// rewrites the default modem before reading.
        /// </summary>
        static PhoneRuntimeDataSource readingApp;

        [Theory]
        [MemberData(nameof(Readings))]
        public async Task EachMonitorReadsItsRows(string itemId, string readName)
        {
            Modem.Write(Modem.Default());
            if (readingApp == null)
            {
                readingApp = await Modem.StartAppAsync();
            }
            MonitoringBase monitor = readingApp.GetDataMonitorSource(itemId);

            // A successful read returns true, and the rows then match the paired read's array, two
            // rows per name in the default modem.
            Assert.True(await monitor.UpdateMonitoringDataAsync());
            Assert.Equal(FileRows(readName), Rows(monitor.GetMonitoringDataItems()));
        }

        [Fact]
        public async Task NextReadingFollowsTheFileAndMissingRowsGiveNoData()
        {
            var modem = Modem.Default();
            Modem.Write(modem);
            MonitoringBase monitor = (await Modem.StartAppAsync()).GetDataMonitorSource("Gsm");
            await monitor.UpdateMonitoringDataAsync();

            // The monitor reads the file again on each update, so the changed value shows in the
            // next reading.
            modem["Reads"]["GsmData"][0]["Value"] = "changed";
            Modem.Write(modem);
            await monitor.UpdateMonitoringDataAsync();
            Assert.Equal("changed", monitor.GetMonitoringDataItems()[0].Value);

            // With the GsmData array gone, the read finds nothing: the status is FTD_NO_DATA and
            // no rows remain from the earlier reading.
            modem["Reads"].AsObject().Remove("GsmData");
            Modem.Write(modem);
            await monitor.UpdateMonitoringDataAsync();
            Assert.Equal(FtdFailReason.FTD_NO_DATA, monitor.DataMonitorStatus);
            Assert.Empty(monitor.GetMonitoringDataItems());
        }

        [Fact]
        public async Task WithoutTheServiceInitFailsWithTheProxyFailure()
        {
            Modem.Write(Modem.Default());
            // A successful Gsm reading with the service present comes first, so there are earlier
            // rows that the last check must not show.
            await (await Modem.StartAppAsync()).GetDataMonitorSource("Gsm").UpdateMonitoringDataAsync();
            Modem.Remove();
            // A fresh start with no modem file named, so the service init at start-up fails.
            PhoneRuntimeDataSource source = await Modem.StartAppAsync();
            MonitoringBase monitor = source.GetDataMonitorSource("Gsm");

            Assert.False(source.FtdServiceInitDuringAppStartSucceeded);
            Assert.False(await monitor.InitAsync());
            // The monitor's own status is SERVICEPROXYFAILED, while its last runtime reason
            // records the failed start-up init.
            Assert.Equal(FtdFailReason.SERVICEPROXYFAILED, monitor.DataMonitorStatus);
            Assert.Equal(FtdFailReason.FTD_SERVICE_INIT_FAILED, monitor.GetLastRuntimeFailReason());
            // Every monitor reports the failed init as a failed reading.
            foreach (object[] reading in Readings())
            {
                Assert.False(await source.GetDataMonitorSource((string)reading[0]).UpdateMonitoringDataAsync());
            }
            // No rows of an earlier reading are handed on as if they were current.
            await monitor.UpdateMonitoringDataAsync();
            Assert.Empty(monitor.GetMonitoringDataItems());
        }

        /// <summary>
        /// Slot and card counts decide init: a slot with no card still inits but reports
        /// CARDNOTINITED, no slot fails with CLIENTFAILURE, and one of each gives FTD_OK.
        /// </summary>
        [Theory]
        [InlineData(1, 0, true, FtdFailReason.CARDNOTINITED)]
        [InlineData(0, 1, false, FtdFailReason.CLIENTFAILURE)]
        [InlineData(1, 1, true, FtdFailReason.FTD_OK)]
        public async Task CardCheckOnInit(int slots, int cards, bool initResult, FtdFailReason status)
        {
            var modem = Modem.Default();
            modem["SlotCount"] = slots;
            modem["CardCount"] = cards;
            Modem.Write(modem);
            MonitoringBase monitor = (await Modem.StartAppAsync()).GetDataMonitorSource("Lte");

            // Deinit clears the shared card flag, so the next init counts cards again.
            Assert.True(await monitor.DeinitFtdRuntimeAsync());
            Assert.Equal(initResult, await monitor.InitAsync());
            Assert.Equal(status, monitor.DataMonitorStatus);
        }

        [Theory]
        [InlineData("EnsMode", "EnsMode")]
        [InlineData("CmasRmtStatus", "CmasRmtStatus")]
        [InlineData("IsSMSStorageLimited", "MessageMemoryLimited")]
        public async Task SettingReachesTheModemAndNotifiesUnlessRefused(string property, string modemKey)
        {
            Modem.Write(Modem.Default());
            PhoneRuntimeDataSource source = await Modem.StartAppAsync();
            var changed = new List<string>();
            ((INotifyPropertyChanged)source).PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            // The property is set and read by reflection, so one body covers all three switches;
            // modemKey is the entry each lands in.
            var setting = typeof(PhoneRuntimeDataSource).GetProperty(property);

            setting.SetValue(source, true);
            Assert.True((bool)setting.GetValue(source));
            Assert.Equal(new[] { property }, changed);
            // The file holds the value as JSON: 1 for the integer entries EnsMode and
            // CmasRmtStatus, and true for the boolean MessageMemoryLimited.
            Assert.Contains(Modem.Read()[modemKey].ToJsonString(), new[] { "1", "true" });

            // With the service gone, the modem refuses: the value stays and nothing notifies.
            Modem.Remove();
            setting.SetValue(source, false);
            Assert.True((bool)setting.GetValue(source));
            // Only the notification from the first, accepted set is in the list.
            Assert.Single(changed);
        }

        [Fact]
        public async Task UmtsTunedBandsSplitIntoGsmAndWcdmaDefaults()
        {
            Modem.Write(Modem.Default());
            PhoneRuntimeDataSource source = await Modem.StartAppAsync();

            // The default modem tunes UMTS 0x400003, which splits into 0x3 for GSM and 0x400000
            // for WCDMA.
            Assert.Equal(0x3L, source.GSMDefaultBands);
            Assert.Equal(0x400000L, source.WCDMADefaultBands);

            // Bit 63 belongs to neither.
            source.UMTSTunedBands = unchecked((long)0x8000000000400003UL);
            Assert.Equal(0x3L, source.GSMDefaultBands);
            Assert.Equal(0x400000L, source.WCDMADefaultBands);
        }

        [Fact]
        public async Task DataSourceHasAnItemForEveryMonitorAndHandsOutTheSameObjects()
        {
            // This test writes no modem and starts no app; groups and items come from
            // FtdAppDataSource's static calls.
            var groups = (await FtdAppDataSource.GetGroupsAsync()).ToList();
            Assert.True(groups.Count >= 3);

            // Every monitor id plus four page ids must resolve, and asking twice gives the same
            // object, so items are kept rather than rebuilt.
            var ids = Readings().Select(row => (string)row[0]).Concat(new[] { "General", "BandLocking", "About", "Test" });
            foreach (string id in ids)
            {
                FtdAppDataItem item = await FtdAppDataSource.GetItemAsync(id);
                Assert.NotNull(item);
                Assert.Same(item, await FtdAppDataSource.GetItemAsync(id));
                Assert.True(item.PollingPeriod > 0);
                // Items start with no monitoring rows.
                Assert.Empty(item.MonitoringDataItems);
            }

            // Groups are also handed out as the same objects when looked up by UniqueId.
            Assert.Same(groups[1], await FtdAppDataSource.GetGroupAsync(groups[1].UniqueId));
        }
    }
}
