using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Resources.Core;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Controls.Maps;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using MMO.FTD;
using Lumia.TracingLib;
using FTDApp.Common;
using FTDApp.Data;

// The Basic Page item template is documented at http://go.microsoft.com/fwlink/?LinkID=390556

namespace FTDApp
{
    /// <summary>
    /// Settings page for band locking, general settings and version information.
    /// </summary>
    public sealed partial class SettingsPage : Page
    {
        private NavigationHelper navigationHelper;
        FTDApp.Data.PhoneRuntimeDataSource _defaultFtdDataSource;
        private ObservableDictionary _defaultViewModel = new ObservableDictionary();
        private bool initSucceeded;
        /// <summary>
        /// Band indexes 1 to 22 (bits 0 to 21 of the UMTS mask) count as GSM everywhere on this
        /// page, and index 23 and above count as WCDMA. CreateBandViewList and GetNetworkMode must
        /// agree on this split, or a listed band is saved under a different network mode.
        /// </summary>
        private const int MAX_GSM_BAND = 22;
        /// <summary>
        /// Entry k names bit k of the UMTS band mask, so the band with 1-based index n is named by
        /// entry n - 1. The 64 entries cover every bit of a long. Entries 0 to 21 fall within
        /// MAX_GSM_BAND and are treated as GSM; entry 22 onwards are treated as WCDMA and other
        /// bands. Inserting or removing an entry shifts every later name onto the wrong bit.
        /// </summary>
        private string[] strUmtsBandNames = {
            "CLASS_0_A_SYSTEM",
            "CLASS_0_B_AB_GSM850",
            "CLASS_1_ALL_BLOCKS",
            "CLASS_2_PLACEHOLDER",
            "CLASS_3_A_SYSTEM",
            "CLASS_4_ALL_BLOCKS",
            "CLASS_5_ALL_BLOCKS",
            "GSM DCS 1800",
            "E GSM 900",
            "P GSM 900",
            "CLASS_6",
            "CLASS_7",
            "CLASS_8",
            "CLASS_9",
            "CLASS_10",
            "CLASS_11",
            "GSM 450",
            "GSM 480",
            "GSM 750",
            "GSM 850",
            "GSM_RAILWAYS_900",
            "GSM PCS 1900",
            "B1-WCDMA 2100",
			"B2-WCDMA 1900",
            "B3-WCDMA 1800",
            "B4-WCDMA US 1700",
            "B5-WCDMA US 850",
            "B6-WCDMA JAPAN 800",
            "CLASS_12",
            "CLASS_14",
            "Reserved_30",
            "CLASS_15",
            "WLAN US 2400",
            "WLAN ETSI 2400",
            "WLAN France 2400",
            "WLAN Spain 2400",
            "WLAN Japan 2400",
			"WLAN US 5000",
            "WLAN Europe 5000",
            "WLAN France 5000",
            "WLAN Spain 5000",
            "WLAN Japan 5000",
            "Reserved_42",
            "Reserved_43",
            "Reserved_44",
            "Reserved_45",
            "Reserved_46",
            "Reserved_47",
            "B7-WCDMA Eu 2600",
            "B8-WCDMA E/J 900",
            "Bx-WCDMA Jpn 1700",
            "Reserved_51",
            "Reserved_52",
            "Reserved_53",
            "Reserved_54",
            "Reserved_55",
            "class 16",  // 56
			"class 17",
            "class 18",
            "class 19",
            "Bx-WCDMA Japan 850",
            "Bx-WCDMA 1500",
            "Persistent value from NV",
            "FOR INTENAL USE OF CM ONLY!"};
        public SettingsPage()
        {
            Tracer.Enter("SettingsPage()");
            this.InitializeComponent();

            this.navigationHelper = new NavigationHelper(this);
            this.navigationHelper.LoadState += this.NavigationHelper_LoadState;
            this.navigationHelper.SaveState += this.NavigationHelper_SaveState;
            Tracer.Exit("SettingsPage()");
        }
        /// <summary>
        /// Gets the NavigationHelper used to aid in navigation and process lifetime management.
        /// </summary>
        public NavigationHelper NavigationHelper
        {
            get { return this.navigationHelper; }
        }

        /// <summary>
        /// Gets an implementation of <see cref="ObservableDictionary"/> designed to be
        /// used as a trivial view model.
        /// </summary>
        public ObservableDictionary DefaultViewModel
        {
            get { return this._defaultViewModel; }
            set { this._defaultViewModel = value; }
        }

        /// <summary>
        /// Gets /sets implementation of data source instance of PhoneRuntimeDataSource
        /// </summary>
        public FTDApp.Data.PhoneRuntimeDataSource DefaultFtdDataSource
        {
            get { return _defaultFtdDataSource; }
            set { _defaultFtdDataSource = value; }
        }

        /// <summary>
        /// Creates the band view list from the tuned and locked LTE and UMTS band masks
        /// of the runtime data source.
        /// </summary>
        /// <returns>true if the band list was created, otherwise false</returns>
        public bool CreateBandViewList()
        {
            // Rebuilds item.Bands from scratch. It reads item.RuntimeData, so OnNavigatedTo must
            // have set that first. Any exception or two zero tuned masks make it return false.
            Tracer.Enter("SettingsPage.CreateBandViewList()");
            int bandIndex = 0;
            long tunedBit = 0;
            long lockedBit = 0;
            string bandName = string.Empty;
            long umtsLockedBands = 0;
            bool result = true;

            try
            {
                FtdAppDataItem item = (FtdAppDataItem)DefaultViewModel["Item"];
                PhoneRuntimeDataSource runtimeData = (PhoneRuntimeDataSource)item.RuntimeData;

                // The list is cleared before the tuned masks are checked, so a false result leaves
                // the page with no bands at all rather than the previous ones.
                item.Bands.Clear();

                long lteTunedBands = runtimeData.LTETunedBands;
                long umtsTunedBands = runtimeData.UMTSTunedBands;

                // At least one tuned mask must be nonzero. A technology whose mask is 0 lists no
                // bands.
                if ((umtsTunedBands != 0) || (lteTunedBands != 0))
                {
                    long lteLockedBands = runtimeData.LTELockedBands;
                    int networkMode = runtimeData.NetworkMode;

                    // In a single-technology mode, only lock bits that also belong to that
                    // technology's default mask are shown as locked. In these modes the Set
                    // handler ORs the other technology's defaults into the stored mask, so the
                    // stored mask is not shown as it is.
                    if (networkMode == (int)FtdNetworkMode.GSM_ONLY)
                        umtsLockedBands = runtimeData.UMTSLockedBands & runtimeData.GSMDefaultBands;
                    else if (networkMode == (int)FtdNetworkMode.WCDMA_ONLY)
                        umtsLockedBands = runtimeData.UMTSLockedBands & runtimeData.WCDMADefaultBands;
                    else
                        umtsLockedBands = runtimeData.UMTSLockedBands;

                    // LTE bands
                    while (lteTunedBands > 0)
                    {
                        // bandIndex is incremented before the bit test, so bit 0 becomes band 1.
                        // Example: lteTunedBands 0b101 lists "LTE Band 1" and "LTE Band 3"; the
                        // Set handler maps them back with Id - 1.
                        bandIndex++;
                        tunedBit = (1 & lteTunedBands);
                        lockedBit = (1 & lteLockedBands);

                        if (tunedBit == 1)
                        {
                            bandName = "LTE Band " + bandIndex;
                            if (lockedBit == 1)
                            {
                                BandViewItem bandItem;
                                // A locked LTE band gets its first flag set only when the current
                                // mode can use LTE. In GSM_ONLY, GSM_AND_WCDMA and WCDMA_ONLY it
                                // gets the same flags as an unlocked band.
                                if ((networkMode == (int)FtdNetworkMode.GSM_ONLY) ||
                                    (networkMode == (int)FtdNetworkMode.GSM_AND_WCDMA) ||
                                    (networkMode == (int)FtdNetworkMode.WCDMA_ONLY))
                                    bandItem = new BandViewItem(bandName, bandIndex, false, true, FtdNetworkMode.LTE_ONLY);
                                else
                                    bandItem = new BandViewItem(bandName, bandIndex, true, true, FtdNetworkMode.LTE_ONLY);
                                item.Bands.Add(bandItem);
                            }
                            else
                            {
                                item.Bands.Add(new BandViewItem(bandName, bandIndex, false, true, FtdNetworkMode.LTE_ONLY));
                            }
                        }
                        // Both masks shift together, so bit i of the locked mask always lines up
                        // with bit i of the tuned mask. The loop ends once no higher tuned bit
                        // remains, so locked bits above the highest tuned bit are never read.
                        lteTunedBands >>= 1;
                        lteLockedBands >>= 1;
                    }

                    // GSM and WCDMA bands
                    bandIndex = 0;
                    // bandIndex restarts at 0 here, so UMTS indexes count from bit 0 of the UMTS
                    // mask, independent of the LTE count.
                    while (umtsTunedBands > 0)
                    {
                        bandIndex++;
                        tunedBit = (1 & umtsTunedBands);
                        lockedBit = (1 & umtsLockedBands);

                        if (tunedBit == 1)
                        {
                            bandName = strUmtsBandNames[bandIndex - 1];
                            if (lockedBit == 1)
                            {
                                BandViewItem bandItem;
                                // A locked GSM band is flagged only when the mode includes GSM,
                                // meaning not LTE_ONLY, WCDMA_ONLY or WCDMA_AND_LTE. A locked band
                                // above MAX_GSM_BAND is flagged only when the mode includes WCDMA,
                                // meaning not LTE_ONLY, GSM_ONLY or GSM_AND_LTE.
                                if (bandIndex <= MAX_GSM_BAND)
                                {
                                    if ((networkMode != (int)FtdNetworkMode.LTE_ONLY) &&
                                        (networkMode != (int)FtdNetworkMode.WCDMA_ONLY) &&
                                        (networkMode != (int)FtdNetworkMode.WCDMA_AND_LTE))
                                        bandItem = new BandViewItem(bandName, bandIndex, true, false, FtdNetworkMode.GSM_ONLY);
                                    else
                                        bandItem = new BandViewItem(bandName, bandIndex, false, false, FtdNetworkMode.GSM_ONLY);
                                }
                                else if ((networkMode != (int)FtdNetworkMode.LTE_ONLY) &&
                                         (networkMode != (int)FtdNetworkMode.GSM_ONLY) &&
                                         (networkMode != (int)FtdNetworkMode.GSM_AND_LTE))
                                {
                                    bandItem = new BandViewItem(bandName, bandIndex, true, false, FtdNetworkMode.WCDMA_ONLY);
                                }
                                else
                                {
                                    bandItem = new BandViewItem(bandName, bandIndex, false, false, FtdNetworkMode.WCDMA_ONLY);
                                }
                                item.Bands.Add(bandItem);
                            }
                            else if (bandIndex <= MAX_GSM_BAND)
                            {
                                // Unlocked UMTS bands always get both flags false. Only their Id
                                // and name matter when the selection is saved.
                                item.Bands.Add(new BandViewItem(bandName, bandIndex, false, false, FtdNetworkMode.GSM_ONLY));
                            }
                            else
                            {
                                item.Bands.Add(new BandViewItem(bandName, bandIndex, false, false, FtdNetworkMode.GSM_ONLY));
                            }
                        }
                        umtsTunedBands >>= 1;
                        umtsLockedBands >>= 1;
                    }
                }
                else
                {
                    Tracer.Print("SettingsPage: CreateBandViewList() -- umtsTunedBands == 0 && lteTunedBands == 0 for some reason");
                    result = false;
                }
            }
            catch (Exception ex)
            {
                Tracer.Print("SettingsPage: CreateBandViewList() -- Exception happened");
                Tracer.Error(ex);
                result = false;
            }
            Tracer.Exit("SettingsPage.CreateBandViewList()");
            return result;
        }

        /// <summary>
        /// Populates the page with content passed during navigation.  Any saved state is also
        /// provided when recreating a page from a prior session.
        /// </summary>
        /// <param name="sender">
        /// The source of the event; typically <see cref="NavigationHelper"/>
        /// </param>
        /// <param name="e">Event data that provides both the navigation parameter passed to
        /// <see cref="Frame.Navigate(Type, Object)"/> when this page was initially requested and
        /// a dictionary of state preserved by this page during an earlier
        /// session.  The state will be null the first time a page is visited.</param>
        async private void NavigationHelper_LoadState(object sender, LoadStateEventArgs e)
        {
            Tracer.Enter("SettingsPage.NavigationHelper_LoadState()");
            try
            {
                string groupName = (string)e.NavigationParameter;
                var ftdAppDataItem = await FtdAppDataSource.GetItemAsync(groupName);
                this.DefaultViewModel["Item"] = ftdAppDataItem;

                DefaultFtdDataSource = FTDApp.Data.PhoneRuntimeDataSource.GetInstance();

                // rather than waiting for callback to inform that ftd service init process ongoing
                // disable first all control at the start of the view creation 
                bandSelectionListView.IsEnabled = false;
                // Controls start disabled and are re-enabled only by SetSettingsViewControlStatus,
                // so nothing is usable until the init flags have been read.
                setBandMaskButton.IsEnabled = false;
                setDefaultBandMask.IsEnabled = false;
                initSucceeded = false;	// set to true below if init succeeded
                // The page does not await the startup init task; it only samples the task's
                // status. If the task is still running, the controls stay disabled for this visit.
                if (PhoneRuntimeDataSource.FtdServiceInitAppStartTask.Status == TaskStatus.RanToCompletion)
                {
                    // Any one of the three init flags is enough for initSucceeded. Which features
                    // get enabled is decided flag by flag in SetSettingsViewControlStatus.
                    // initSucceeded also gates the band list, the version query and the deinit
                    // when leaving.
                    initSucceeded = (DefaultFtdDataSource.BandLockInitStatus ||
                                     DefaultFtdDataSource.CmasRmtInitStatus ||
                                     DefaultFtdDataSource.EnsModeInitStatus);  // return true as long as one of the handle successful e.g. band lock, cmas, or ens mode

                    if (initSucceeded == true)
                    {
                        // Init succeded, so new UX variable and combobox selection values will be set
                        // for detected and requested FTD runtime behaviour changes
                        // doesn't check further status about which init was success since there is no
                        // any UX functionalities ongoing to be interrupted.
                        await DefaultFtdDataSource.InitDataSourcesAsync(); // all new pick ups from runtime parameters

                        // The status is read after InitDataSourcesAsync, so the enable state
                        // reflects the refreshed runtime values.
                        SetSettingsViewControlStatus();   // recheck again all parameters to be enabled
                    }
                    else
                    {
                        // Controls are set from the failed flags first. Nothing here re-reads the
                        // flags after the retry below.
                        SetSettingsViewControlStatus(); // recheck again all parameters to be disabled

                        // init has failed need to try it again
                        DefaultFtdDataSource.InitFtdService();
                    }
                }
                else  // if not yet done but the operation has been started then
                {
                    SetSettingsViewControlStatus();   // recheck again all parameters to be disabled
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading disables every control, including toggles such as SMS
                // storage that SetSettingsViewControlStatus would otherwise enable.
                bandSelectionListView.IsEnabled = false;
                headerTextBlock.Text = "Not ready. Close settings view and try again.";
                setBandMaskButton.IsEnabled = false;
                setDefaultBandMask.IsEnabled = false;
                ensToggleSwitch.IsEnabled = false;
                cmasRMTToggleSwitch.IsEnabled = false;
                smsStorageToggleSwitch.IsEnabled = false;

                Tracer.Print("SettingsPage: NavigationHelper_LoadState() -- Exception happened, disable controls");
                Tracer.Error(ex);
            }
            Tracer.Exit("SettingsPage.NavigationHelper_LoadState()");
        }

        /// <summary>
        /// Preserves state associated with this page in case the application is suspended or the
        /// page is discarded from the navigation cache.  Values must conform to the serialization
        /// requirements of <see cref="SuspensionManager.SessionState"/>.
        /// </summary>
        /// <param name="sender">The source of the event; typically <see cref="NavigationHelper"/></param>
        /// <param name="e">Event data that provides an empty dictionary to be populated with
        /// serializable state.</param>
        private void NavigationHelper_SaveState(object sender, SaveStateEventArgs e)
        {
            Tracer.Enter("SettingsPage.NavigationHelper_SaveState()");
            Tracer.Exit("SettingsPage.NavigationHelper_SaveState()");
        }

        #region NavigationHelper registration

        /// The methods provided in this section are simply used to allow
        /// NavigationHelper to respond to the page's navigation methods.
        /// 
        /// Page specific logic should be placed in event handlers for the  
        /// <see cref="GridCS.Common.NavigationHelper.LoadState"/>
        /// and <see cref="GridCS.Common.NavigationHelper.SaveState"/>.
        /// The navigation parameter is available in the LoadState method 
        /// in addition to page state preserved during an earlier session.

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            Tracer.Enter("SettingsPage.OnNavigatedTo()");
            this.navigationHelper.OnNavigatedTo(e);

            // The parameter selects which control group is visible. "BandLocking" shows the band
            // list, header and buttons; "General" shows the polling frequency and toggles; "About"
            // shows the version texts. Any other value leaves all three groups collapsed.
            string commandData = (string)e.Parameter;

            Visibility levelVisibility = Visibility.Collapsed;  // collapsed
            Visibility generalVisibility = Visibility.Collapsed;  // collapsed
            Visibility aboutVisibility = Visibility.Collapsed;  // collapsed


            // CreateBandViewList reads item.RuntimeData, so the item is pointed at the current
            // data-source instance before the list is built below. This relies on
            // DefaultViewModel["Item"] already being set.
            DefaultFtdDataSource = FTDApp.Data.PhoneRuntimeDataSource.GetInstance();
            if (DefaultFtdDataSource != null)
            {
                // sync up fresh start data source with existing group
                FtdAppDataItem item = (FtdAppDataItem)DefaultViewModel["Item"];
                item.RuntimeData = DefaultFtdDataSource;
            }

            if (commandData == "General")  // general settings are displayed
            {
                levelVisibility = Visibility.Collapsed;
                generalVisibility = Visibility.Visible;
                aboutVisibility = Visibility.Collapsed;
                Tracer.Print("General settings view selected");
            }
            else if (commandData == "BandLocking") // band lock settings are displayed
            {
                levelVisibility = Visibility.Visible;
                generalVisibility = Visibility.Collapsed;
                aboutVisibility = Visibility.Collapsed;
                Tracer.Print("Band lock settings view selected");
            }
            else if (commandData == "About") // about settings are displayed
            {
                levelVisibility = Visibility.Collapsed;
                generalVisibility = Visibility.Collapsed;
                aboutVisibility = Visibility.Visible;
                Tracer.Print("About settings view selected");
            }
            else
            {
                levelVisibility = Visibility.Collapsed;
                generalVisibility = Visibility.Collapsed;
                Tracer.Print("Unknown view selected!");
            }

            // based on the selection of settings level specific controls UX is displayed
            bandSelectionListView.Visibility = levelVisibility;
            headerTextBlock.Visibility = levelVisibility;
            setBandMaskButton.Visibility = levelVisibility;
            setDefaultBandMask.Visibility = levelVisibility;

            pollingFrequencyComboBox.Visibility = generalVisibility;
            smsStorageToggleSwitch.Visibility = generalVisibility;
            ensToggleSwitch.Visibility = generalVisibility;
            cmasRMTToggleSwitch.Visibility = generalVisibility;

            VersionHeaderTextBox.Visibility = aboutVisibility;
            FTDVersionHeaderTextBox.Visibility = aboutVisibility;
            FTDServiceVersionHeaderTextBox.Visibility = aboutVisibility;
            RadioVersionHeaderTextBox.Visibility = aboutVisibility;
            FTDAppVersion.Visibility = aboutVisibility;
            FTDServiceVersion.Visibility = aboutVisibility;
            RadioVersion.Visibility = aboutVisibility;


            GetFTDApplicationVersion();

            // The band list and the service and radio versions are queried only when init
            // succeeded. The application version comes from the package and is shown regardless.
            if (initSucceeded == true)
            {
                CreateBandViewList();
                // The bands the list marks selected start selected, so Set keeps them unless they
                // are cleared.
                foreach (BandViewItem band in ((FtdAppDataItem)DefaultViewModel["Item"]).Bands.Where(listed => listed.Selected))
                {
                    bandSelectionListView.SelectedItems.Add(band);
                }
                GetFTDVersionInfoAsync();
            }
            Tracer.Exit("SettingsPage.OnNavigatedTo()");
        }

        /// <summary>
        /// Set availability status for two-way feature controls such as setDefaultBandMask,
        /// setBandMaskButton and bandSelectionListView based on the init status of
        /// the runtime data source.
        /// </summary>
        public void SetSettingsViewControlStatus()
        {
            Tracer.Enter("SettingsPage.SetSettingsViewControlStatus()");
            // Each feature control follows its own init flag, so band locking, ENS mode and CMAS
            // RMT are enabled independently of one another.
            if(DefaultFtdDataSource.BandLockInitStatus == false)
            {
                bandSelectionListView.IsEnabled = false;
                headerTextBlock.Text = "Not ready. Close settings view and try again.";
                setBandMaskButton.IsEnabled = false;
                setDefaultBandMask.IsEnabled = false;
                Tracer.Print("Band lock view controls disabled");
            }
            else
            {
                bandSelectionListView.IsEnabled = true;
                setBandMaskButton.IsEnabled = true;
                setDefaultBandMask.IsEnabled = true;
                Tracer.Print("Band lock view controls enabled");
            }

            if(DefaultFtdDataSource.EnsModeInitStatus == false)
            {
                ensToggleSwitch.IsEnabled = false;
                Tracer.Print("ENS mode control disabled");
            }
            else
            {
                ensToggleSwitch.IsEnabled = true;
                Tracer.Print("ENS mode control enabled");
            }

            if (DefaultFtdDataSource.CmasRmtInitStatus == false)
            {
                cmasRMTToggleSwitch.IsEnabled = false;
                Tracer.Print("CMAS RMT mode control disabled");
            }
            else
            {
                cmasRMTToggleSwitch.IsEnabled = true;
                Tracer.Print("CMAS RMT mode control enabled");
            }

            // SMS storage has no init flag and is enabled whenever this method runs.
            smsStorageToggleSwitch.IsEnabled = true; // by default it is always available
            Tracer.Exit("SettingsPage.SetSettingsViewControlStatus()");
        }

        /// <summary>
        /// Deinitializes the FTD runtime when leaving the page.
        /// </summary>
        /// <param name="e"></param>
        async protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            Tracer.Enter("SettingsPage.OnNavigatedFrom()");
            this.navigationHelper.OnNavigatedFrom(e);

            // Deinit and cancellation run only when init was judged successful on this visit.
            // Deinit is awaited before the init monitoring is cancelled.
            if (initSucceeded == true)
            {
                // if side by side settings and ftd main view menu activity was started deinit processed by wrong order
                ServiceClientInterface ftd = ServiceClientInterface.GetInstance();
                await ftd.DeinitFtdRuntimeAsync();

                // If the startup init task has not finished, its timed monitoring is cancelled
                // through the data source's token.
                if (PhoneRuntimeDataSource.FtdServiceInitAppStartTask.Status != TaskStatus.RanToCompletion)
                {
                    // cancel timed monitoring process within ftd service init process because task
                    // was not completed yet.
                    DefaultFtdDataSource.FtdServiceInitCancelToken.Cancel();
                }
            }
            Tracer.Exit("SettingsPage.OnNavigatedFrom()");
        }

        /// <summary>
        /// All awaited work sits inside the try, because an exception escaping an async void
        /// handler reaches no caller that could catch it.
        /// </summary>
        async private void setBandMaskButton_Click(object sender, RoutedEventArgs e)
        {
            Tracer.Enter("SettingsPage.setBandMaskButton_Click()");
            try
            {
                MMO.FTD.NetworkDataServiceClient ftd = MMO.FTD.NetworkDataServiceClient.InstanceInit();

                FTDApp.Data.FtdAppDataItem item = (FTDApp.Data.FtdAppDataItem)DefaultViewModel["Item"];
                FTDApp.Data.PhoneRuntimeDataSource runtimeData = DefaultFtdDataSource;

                // rather than waiting for reply about to  band settings enabled status
                // do this now before waiting for reply
                // notice that ENS and CMAS locking cannot be disabled - others are two-way actual data transfer to
                // telephony stack only, if needed to changed UX variables can be set at CreateBandViewList 
                bandSelectionListView.IsEnabled = false;
                // Controls are disabled before any await, so a second tap cannot start an
                // overlapping sequence of modem calls. They are not re-enabled here: the page
                // leaves through Frame.GoBack, and after an exception they stay disabled.
                setBandMaskButton.IsEnabled = false;
                setDefaultBandMask.IsEnabled = false;

                // With no selection nothing is sent to the modem, but the handler still goes back
                // to the previous page.
                if ((bandSelectionListView != null) &&
                    (bandSelectionListView.SelectedIndex >= 0) && // if something was selected by toggle
                    (bandSelectionListView.SelectedItems != null) &&  // if something masked in the list
                    (runtimeData != null) && (item.Bands != null))
                {

                    long umtsMask = 0;
                    long lteMask = 0;
                    int networkMode = 0;
                    long wcdmaDefaultBandMask = 0;
                    long gsmDefaultBandMask = 0;


                    // Items are matched by reference, so SelectedItems must hold the very
                    // BandViewItem objects in item.Bands; an equal copy adds no bit.
                    foreach (var selBand in bandSelectionListView.SelectedItems)
                    {
                        foreach (var bandItem in item.Bands)
                        {
                            if (selBand == bandItem)  // check if reference is found, otherwise go for next pair of li
                            {
                                // Id is 1-based, so Id n sets bit n - 1. Example: selecting "LTE
                                // Band 3" gives lteMask |= 1 << 2, which is 4. A UMTS band named
                                // by entry 22 of strUmtsBandNames has Id 23 and sets bit 22.
                                if (bandItem.IsLteBand == false)
                                    umtsMask |= ((long)1 << (bandItem.Id - 1)); // bit 0 is alsways set thus decrease by one from index
                                else
                                    lteMask |= ((long)1 << (bandItem.Id - 1));// bit 0 is alsways set thus decrease by one from index
                            }
                        }
                    }

                    // should have umtsMask equal with the combined selection
                    // e.g. when LTE is failing and we had both GSM Default and selection
                    networkMode = GetNetworkMode(umtsMask, lteMask);

                    // Only modes that include LTE apply the selected LTE mask; any other mode
                    // releases the LTE lock by writing all tuned LTE bands. The order is fixed:
                    // LTE first, a 1 second pause, UMTS, a 3 second pause, then the network mode.
                    // A cached mask is updated only when its modem call returns true.
                    if ((networkMode == (int)FtdNetworkMode.AUTOMATIC) ||
                        (networkMode == (int)FtdNetworkMode.GSM_AND_LTE) ||
                        (networkMode == (int)FtdNetworkMode.LTE_ONLY) ||
                        (networkMode == (int)FtdNetworkMode.WCDMA_AND_LTE))
                    {
                        // Comparing with the cached lock mask skips the modem call when nothing
                        // changed. A failed call leaves the cache as it was, so the next Set
                        // compares against the old value again.
                        if (lteMask != runtimeData.LTELockedBands)  // if there was a change
                        {
                            // set up first LTE, since it is narrowest, LTE should be set off when NW mode is changed 
                            bool result1 = await ftd.SetLteBandsAsync(0, lteMask); // set up new band settings to modem (unlock)
                            if (result1)
                            {
                                Tracer.Print("SettingsPage: setBandMaskButton_Click() -- SetLteBandsAsync succeeded = " +
                                                          lteMask);
                                runtimeData.LTELockedBands = lteMask;  // update new locked band setting to runtime data
                            }
                        }
                    }
                    else
                    {
                        // restore back to default, since band locks are not valid when UE unlocked
                        bool result2 = await ftd.SetLteBandsAsync(0, runtimeData.LTETunedBands); // set up new band settings to modem (unlock)
                        if (result2)
                        {
                            Tracer.Print("SettingsPage: setBandMaskButton_Click() -- SetLteBandsAsync succeeded = " +
                                                      runtimeData.LTETunedBands);
                            runtimeData.LTELockedBands = runtimeData.LTETunedBands;  // update new band setting default to runtime data
                        }
                    }

                    // could wait some time before doing next operation due LTE and UMTS band setting might conflict with each other
                    await Task.Delay(TimeSpan.FromSeconds(1));

                    // AUTOMATIC, GSM_AND_WCDMA and WCDMA_AND_LTE write the UMTS selection exactly
                    // as chosen.
                    if ((networkMode == (int)FtdNetworkMode.AUTOMATIC) ||
                        (networkMode == (int)FtdNetworkMode.GSM_AND_WCDMA) ||
                        (networkMode == (int)FtdNetworkMode.WCDMA_AND_LTE))
                    {
                        if (umtsMask != runtimeData.UMTSLockedBands) // if there was a change
                        {
                            bool result1 = await ftd.SetUmtsBandsAsync(0, umtsMask); // set up new band settings to modem (unlock)
                            if (result1)
                            {
                                Tracer.Print("SettingsPage: setBandMaskButton_Click() -- SetUmtsBandsAsync succeeded (1) = " +
                                                          umtsMask);
                                runtimeData.UMTSLockedBands = umtsMask;  // update new locked band setting to runtime data
                            }
                        }
                    }
                    else if ((networkMode == (int)FtdNetworkMode.GSM_ONLY) ||
                             (networkMode == (int)FtdNetworkMode.GSM_AND_LTE))
                    {
                        // WCDMA default bands are added to the selection
                        wcdmaDefaultBandMask = runtimeData.WCDMADefaultBands;
                        // GSM-only modes still write the WCDMA default bands alongside the chosen
                        // GSM bands. Example: umtsMask 0x1 with WCDMADefaultBands D is sent as 0x1
                        // | D, and that combined value is what gets cached and compared next time.
                        if ((umtsMask | wcdmaDefaultBandMask) != runtimeData.UMTSLockedBands) // if there was a change
                        {
                            bool result1 = await ftd.SetUmtsBandsAsync(0, umtsMask | wcdmaDefaultBandMask); // set up new band settings to modem (unlock)
                            if (result1)
                            {
                                Tracer.Print("SettingsPage: setBandMaskButton_Click() -- SetUmtsBandsAsync succeeded (2) = " +
                                                          (umtsMask | wcdmaDefaultBandMask));
                                runtimeData.UMTSLockedBands = umtsMask | wcdmaDefaultBandMask;  // update new locked band setting to runtime data
                            }
                        }
                    }
                    else if (networkMode == (int)FtdNetworkMode.WCDMA_ONLY)
                    {
                        // GSM default bands are added to the selection
                        gsmDefaultBandMask = runtimeData.GSMDefaultBands;
                        // In WCDMA_ONLY the GSM default bands are added to the chosen WCDMA bands
                        // in the same way.
                        if ((umtsMask | gsmDefaultBandMask) != runtimeData.UMTSLockedBands) // if there was a change
                        {
                            bool result1 = await ftd.SetUmtsBandsAsync(0, umtsMask | gsmDefaultBandMask); // set up new band settings to modem (unlock)
                            if (result1)
                            {
                                Tracer.Print("SettingsPage: setBandMaskButton_Click() -- SetUmtsBandsAsync succeeded = (3) " +
                                                          (umtsMask | gsmDefaultBandMask));
                                runtimeData.UMTSLockedBands = umtsMask | gsmDefaultBandMask;  // update new locked band setting to runtime data
                            }
                        }
                    }
                    else
                    {
                        // restore back to default, since band locks are not valid when UE un
                        if (runtimeData.UMTSTunedBands != runtimeData.UMTSLockedBands) // if there was a change
                        {
                            // Every mode not handled above, LTE_ONLY among them, restores all
                            // tuned UMTS bands here.
                            bool result2 = await ftd.SetUmtsBandsAsync(0, runtimeData.UMTSTunedBands);
                            if (result2)
                            {
                                Tracer.Print("SettingsPage: setBandMaskButton_Click() -- SetUmtsBandsAsync succeeded (4) = " +
                                                          runtimeData.UMTSTunedBands);
                                runtimeData.UMTSLockedBands = runtimeData.UMTSTunedBands;  // update new band setting default to runtime data
                            }
                        }
                    }

                    // according to the scenario detection this should become before of both previous
                    await Task.Delay(TimeSpan.FromSeconds(3));

                    // set up new network mode 
                    bool result3 = await ftd.SetNetworkModeAsync(0, networkMode);
                    // The network mode is written last, after both band masks. The cached
                    // NetworkMode changes only if this call succeeds.
                    if (result3)
                    {
                        Tracer.Print("SettingsPage: setBandMaskButton_Click() -- SetNetworkModeAsync succeeded = " + networkMode);
                        runtimeData.NetworkMode = networkMode;
                    }
                }

                // come back to main view
                Frame.GoBack();
            }
            catch (Exception ex)
            {
                Tracer.Print("SettingsPage: setBandMaskButton_Click() -- Exception happened");
                Tracer.Error(ex);
            }
            Tracer.Exit("SettingsPage.setBandMaskButton_Click()");
        }

        /// <summary>
        /// Gets the network mode based on the UMTS band and LTE band masks
        /// based on the stored values
        /// Currently it is not guaranteed that user made band selection deviates
        /// the factory default UMTS band mask value.
        /// </summary>
        /// <param name="umtsBandsMask">UMTS band mask set up by the user selection</param>
        /// <param name="lteBandsMask">LTE band mask set up by the user selection</param>		
        /// <returns></returns>
        private int GetNetworkMode(long umtsBandsMask, long lteBandsMask)
        {
            Tracer.Enter("SettingsPage.GetNetworkMode()");
            int umtsNwMode = 0;
            int lteNwMode = 0;
            int returnNwMode = 0;
            int index = 0;
            bool gsmStarted = false;
            bool umtsStarted = false;
            long bandMaskBit = 0;

            try
            {
                FtdAppDataItem item = (FtdAppDataItem)DefaultViewModel["Item"];

                // Bits are read from the least significant end, so GSM bits (indexes 1 to 22) are
                // always met before WCDMA bits. This is what lets a later WCDMA bit turn GSM_ONLY
                // into GSM_AND_WCDMA.
                while (umtsBandsMask > 0)
                {

                    bandMaskBit = (0x0000000000000001 & umtsBandsMask); // mask LSB bit to read value 0 or 1

                    index++;

                    if (bandMaskBit == 1) // mask can have only binary 1s and 0s, 1 indicates that band is activated
                    {
                        // Only the first GSM bit and the first WCDMA bit change the mode; further
                        // bits of the same kind are ignored. Example: a mask with bits 0 and 22
                        // set gives GSM_ONLY at index 1, then GSM_AND_WCDMA at index 23.
                        if ((index <= MAX_GSM_BAND) && (gsmStarted == false)) // assume 22 first bits is GSM, if paging / hw differs the selection happens incorrectly
                        {
                            gsmStarted = true;
                            umtsNwMode = (int)FtdNetworkMode.GSM_ONLY; // GSM not yet used
                        }
                        else if ((index > MAX_GSM_BAND) && (umtsStarted == false))
                        {
                            umtsStarted = true; // check that WCDMA band starts, cannot detect c value 1 in previous selection
                            if (gsmStarted == true) // gsm selection has been set
                            {
                                // when both are selected
                                umtsNwMode = (int)FtdNetworkMode.GSM_AND_WCDMA;
                            }
                            else
                            {
                                // when only WCDMA bands selected
                                umtsNwMode = (int)FtdNetworkMode.WCDMA_ONLY;
                            }
                        }
                    }

                    umtsBandsMask >>= 1;
                }

                // Any LTE bit makes the LTE part LTE_ONLY. Combined results: no LTE keeps the UMTS
                // result; LTE with GSM only gives GSM_AND_LTE; LTE with WCDMA only gives
                // WCDMA_AND_LTE; LTE with both GSM and WCDMA falls to AUTOMATIC. With an empty
                // UMTS mask, umtsNwMode keeps its initial 0.
                if (lteBandsMask > 0) // 0 indicated that no LTE band settings is activated
                    lteNwMode = (int)FtdNetworkMode.LTE_ONLY;
                else
                    lteNwMode = (int)FtdNetworkMode.AUTOMATIC;

                // GSM Automatic Only not actually supported in UI since default GSM mask
                // must be included in GSM only mode.

                if (lteNwMode == (int)FtdNetworkMode.AUTOMATIC)
                    returnNwMode = umtsNwMode;
                else if (umtsNwMode == (int)FtdNetworkMode.AUTOMATIC)
                    returnNwMode = lteNwMode;
                else if (umtsNwMode == (int)FtdNetworkMode.GSM_ONLY)
                    returnNwMode = (int)FtdNetworkMode.GSM_AND_LTE;
                else if (umtsNwMode == (int)FtdNetworkMode.WCDMA_ONLY)
                    returnNwMode = (int)FtdNetworkMode.WCDMA_AND_LTE;
                else
                    returnNwMode = (int)FtdNetworkMode.AUTOMATIC;
            }
            catch (Exception ex)
            {
                // On an exception the method returns whatever returnNwMode held, which is 0 if no
                // mode had been assigned yet.
                Tracer.Print("SettingsPage: GetNetworkMode() -- Exception happened");
                Tracer.Error(ex);
            }
            Tracer.Exit("SettingsPage.GetNetworkMode()");
            return returnNwMode;
        }

        /// <summary>
        /// Event handler of button click from the user details view.
        /// Reset default band masks to runtime parameter ftd data source. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        async private void setDefaultBandMask_Click(object sender, RoutedEventArgs e)
        {
            Tracer.Enter("SettingsPage.setDefaultBandMask_Click()");
            try
            {
                MMO.FTD.NetworkDataServiceClient ftd = MMO.FTD.NetworkDataServiceClient.InstanceInit();
                FTDApp.Data.FtdAppDataItem item = (FTDApp.Data.FtdAppDataItem)DefaultViewModel["Item"];
                FTDApp.Data.PhoneRuntimeDataSource runtimeData = DefaultFtdDataSource;

                // rather than waiting for reply about to  band settings enabled status
                // do this now before waiting for reply
                // notice that ENS and CMAS locking cannot be disabled - others are two-way actual data transfer to
                // telephony stack only, if needed to changed UX variables can be set at CreateBandViewList 
                bandSelectionListView.IsEnabled = false;
                setBandMaskButton.IsEnabled = false;
                setDefaultBandMask.IsEnabled = false;

                // Restore runs in the opposite order from Set: UMTS first, a 1 second pause, LTE,
                // a 3 second pause, then AUTOMATIC mode. Without a data source nothing is sent,
                // and the page stays open with its controls disabled.
                if (runtimeData != null)
                {
                    // The default mask goes to the modem, but on success the cache records the
                    // tuned mask. As a result, every tuned band is listed as locked on the next
                    // visit.
                    bool result1 = await ftd.SetUmtsBandsAsync(0, runtimeData.UMTSDefaultBandMask); // set up default band settings to modem (unlock)
                    if (result1)
                    {
                        Tracer.Print("SettingsPage: setDefaultBandMask_Click() -- SetUmtsBandsAsync succeeded = " +
                                                  runtimeData.UMTSDefaultBandMask);
                        runtimeData.UMTSLockedBands = runtimeData.UMTSTunedBands;  // update new locked band setting to runtime data
                    }

                    await Task.Delay(TimeSpan.FromSeconds(1));

                    // notice that LTE Default might be not FFFFFFFFFFFFFFFF in the some of hw model configurations!
                    bool result2 = await ftd.SetLteBandsAsync(0, runtimeData.LTEDefaultBandMask); // set up default band settings to modem (unlock)
                    if (result2)
                    {
                        Tracer.Print("SettingsPage: setDefaultBandMask_Click() -- SetLteBandsAsync succeeded = " +
                                                  runtimeData.LTEDefaultBandMask);
                        runtimeData.LTELockedBands = runtimeData.LTETunedBands;  // update new locked band setting to runtime data
                    }

                    // according to the scenario detection this should become before of both previous
                    await Task.Delay(TimeSpan.FromSeconds(3));

                    // set up new network mode 
                    bool result3 = await ftd.SetNetworkModeAsync(0, (int)FtdNetworkMode.AUTOMATIC);
                    if (result3)
                    {
                        Tracer.Print("SettingsPage: setDefaultBandMask_Click() -- SetNetworkModeAsync succeeded = " + FtdNetworkMode.AUTOMATIC);
                        runtimeData.NetworkMode = (int)FtdNetworkMode.AUTOMATIC;
                    }

                    // come back to main view        
                    Frame.GoBack();
                }
            }
            catch (Exception ex)
            {
                Tracer.Print("SettingsPage: setDefaultBandMask_Click() -- Exception happened");
                Tracer.Error(ex);
            }
            Tracer.Exit("SettingsPage.setDefaultBandMask_Click()");
        }

        /// <summary>
        /// Sets the chosen period, in seconds, on every item, so that each item's page polls at it.
        /// </summary>
        async private void pollingFrequencyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Tracer.Enter("SettingsPage.pollingFrequencyComboBox_SelectionChanged()");
            if (pollingFrequencyComboBox.SelectedItem != null)
            {
                int period = (int)pollingFrequencyComboBox.SelectedItem;
                foreach (FtdAppDataGroup group in await FtdAppDataSource.GetGroupsAsync())
                {
                    foreach (FtdAppDataItem item in group.Items)
                    {
                        item.PollingPeriod = period;
                    }
                }
            }
            Tracer.Exit("SettingsPage.pollingFrequencyComboBox_SelectionChanged()");
        }

        /// <summary>
        /// Show current application version read from the package information.
        /// </summary>
        public void GetFTDApplicationVersion()
        {
            Tracer.Enter("SettingsPage.GetFTDApplicationVersion()");
            try
            {
                string systemVersion = string.Format("{0}.{1}.{2}.{3}",
                           Windows.ApplicationModel.Package.Current.Id.Version.Major, Windows.ApplicationModel.Package.Current.Id.Version.Minor,
                           Windows.ApplicationModel.Package.Current.Id.Version.Build, Windows.ApplicationModel.Package.Current.Id.Version.Revision);
                FTDAppVersion.Text = systemVersion;  // gets from package info
            }
            catch (Exception ex)
            {
                Tracer.Print("SettingsPage: GetFTDApplicationVersion() -- Exception happened");
                Tracer.Error(ex);
            }
            Tracer.Exit("SettingsPage.GetFTDApplicationVersion()");
        }

        /// <summary>
        /// Gets the FTD service version by querying it from service.
        /// </summary>
        public async void GetFTDVersionInfoAsync()
        {
            // This is called without await from OnNavigatedTo, so errors are caught and traced
            // here; an async void method gives the caller no task to observe.
            Tracer.Enter("SettingsPage.GetFTDVersionInfoAsync()");
            try
            {
                NetworkDataServiceClient ftd = NetworkDataServiceClient.InstanceInit();
                if (ftd != null)
                {
                    string serviceVersion;
                    serviceVersion = await ftd.GetFtdServiceVersionAsync();

                    // An empty reply is shown as "Not available" rather than as blank text.
                    if (serviceVersion != "")
                    {
                        // FTD ServiceVersion was available
                        FTDServiceVersion.Text = serviceVersion;
                    }
                    else
                    {
                        // FTD ServiceVersion was not available
                        FTDServiceVersion.Text = "Not available";
                    }

                    // The radio version is requested only after the service version reply arrives,
                    // and an empty reply is handled the same way.
                    string radioVersion = await ftd.GetRadioSwVersionAsync();

                    if (radioVersion != "")
                    {
                        // FTD Radio Sw Version was available
                        RadioVersion.Text = radioVersion;
                    }
                    else
                    {
                        // FTD Radio Sw Version was not available
                        RadioVersion.Text = "Not available";
                    }
                }
                else
                {
                    // FTD Service connection was not available, set no version info is available
                    FTDServiceVersion.Text = "Not available";
                    RadioVersion.Text = "Not available";
                }
            }
            catch (Exception ex)
            {
                Tracer.Print("SettingsPage: GetFTDVersionInfo() -- Exception happened");
                Tracer.Error(ex);
            }
            Tracer.Exit("SettingsPage.GetFTDVersionInfoAsync()");
        }
        #endregion
    }
}
