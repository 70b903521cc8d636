/*
 * Shows live field-test monitoring values for one item and keeps them fresh by polling. On
 * navigation, LoadState looks up the item named by the navigation parameter, stores it in
 * DefaultViewModel["Item"] with a "Loading..." row, binds a data monitor from the
 * PhoneRuntimeDataSource singleton and creates a DispatcherTimer whose period comes from the
 * item's PollingPeriod. Each tick runs UpdateNetworkDataAsync, which asks the monitor for fresh
 * values and reconciles them into the item's MonitoringDataItems list, or shows a status row and
 * retries when the service or its RPC interface fails. The timer, a busy flag and a failure
 * counter are static and so shared by every instance; Play, Pause, app resume and navigating away
 * start or stop that timer, and leaving the page also uninitializes the monitor.
 */
using FTDApp.Common;
using FTDApp.Data;
using MMO.FTD;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.Resources;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

using Lumia.TracingLib;

namespace FTDApp
{
    /// <summary>
    /// A page that displays details for a single item within a group.
    /// </summary>
    public sealed partial class ItemPage : Page
    {
        /// <summary>
        /// Supplies the localized message thrown when navigation to the settings page fails.
        /// </summary>
        private readonly ResourceLoader resourceLoader = ResourceLoader.GetForCurrentView("Resources");
        private readonly NavigationHelper navigationHelper;
        /// <summary>
        /// Backs DefaultViewModel; its "Item" key holds the FtdAppDataItem whose
        /// MonitoringDataItems list the page shows, and the methods below cast that entry back out.
        /// </summary>
        private readonly ObservableDictionary defaultViewModel = new ObservableDictionary();
        
        /// <summary>
        /// Static, so one polling timer is shared across instances; LoadState replaces it with a
        /// new one each time the page loads, and StartTimer and StopTimer do nothing while it is
        /// still null.
        /// </summary>
        private static DispatcherTimer timer;
        /// <summary>
        /// Counts consecutive polls that returned no items or failed the RPC status check; a poll
        /// with data resets it, LoadState resets it, and going past 10 triggers the fallbacks in
        /// UpdateNetworkDataAsync.
        /// </summary>
        private static int           ReloadCounter = 0; 
        /// <summary>
        /// Held for the whole run of UpdateNetworkDataAsync, including its awaited calls and
        /// delays, so timer ticks arriving meanwhile are skipped rather than starting a second
        /// overlapping update.
        /// </summary>
        private static bool          FTD_BUSY = false;

        /// <summary>
        /// Monitor for the source named by MonitorSourceName; bound in LoadState and, if still
        /// null, on the next update.
        /// </summary>
        private MonitoringBase dataMonitor;

        public ObservableCollection<string> HidedItemGroups { get; private set; }

		/// <summary>
		/// Constructor
		/// </summary>
		public ItemPage()
		{
            Tracer.Enter("ItemPage()");

            InitializeComponent();
            
            // Page content is built in LoadState; SaveState stores nothing.
            this.navigationHelper = new NavigationHelper(this);
            this.navigationHelper.LoadState += this.NavigationHelper_LoadState;
            this.navigationHelper.SaveState += this.NavigationHelper_SaveState;

            // Removed again in OnNavigatedFrom, so only the page currently shown restarts polling
            // on resume.
            Application.Current.Resuming += this.AppResuming;		

            Tracer.Exit("ItemPage()");
		}


        /// <summary>
        /// Restarts polling whenever the app resumes while this page is shown, even if the user had
        /// paused. The Play/Pause buttons are reset to match.
        /// </summary>
        void AppResuming(object sender, object e)
        {
            Tracer.Enter("ItemPage.AppResuming()");
            // StartTimer reapplies the item's PollingPeriod and does nothing if LoadState has not
            // yet created the timer.
            this.StartTimer();
            Tracer.Exit("ItemPage.AppResuming()");
        }


        /// <summary>
        /// Singleton data source; set in LoadState, or by UpdateNetworkDataAsync when it finds this
        /// still null, in which case that run reads nothing and the next tick uses it.
        /// </summary>
        public PhoneRuntimeDataSource DefaultFtdDataSource { get; set; }
		
        /// <summary>
        /// Runs one poll. When no update is in progress and a data source is present, it checks
        /// that the service started and that the RPC interface answers, then pulls the latest items
        /// and copies them into the item's MonitoringDataItems, reusing existing rows so entries
        /// update in place. Failures show a status row, and more than 10 failed polls in a row
        /// either show a final message or reinitialize the monitor. Being async void, it returns to
        /// its caller at the first await; callers rely on FTD_BUSY rather than awaiting it.
        /// </summary>
        private async void UpdateNetworkDataAsync()
        {
            Tracer.Enter("ItemPage.UpdateNetworkDataAsync()");

            bool success = false;

            // A call that lands while a previous run is still awaiting does nothing beyond the
            // trace calls.
            if ( !FTD_BUSY )
            {
                FTD_BUSY = true;

                ICollection<FtdViewItem> dataItems = null;
                FtdAppDataItem item = (FtdAppDataItem)this.DefaultViewModel["Item"];

                PhoneRuntimeDataSource dataSrc = this.DefaultFtdDataSource;

                bool rpcCallOk = false;

                if (dataSrc != null)
                {    
                    if ( dataMonitor == null)
                    {
                        // Covers a run where LoadState found no data source, so dataMonitor was
                        // never bound.
                        dataMonitor = this.DefaultFtdDataSource.GetDataMonitorSource(MonitorSourceName);
                    }

                    if (dataSrc.FtdServiceInitDuringAppStartSucceeded)
                    {
                        // Only a true status leads to reading data; false goes to the recovery
                        // branch further down.
                        rpcCallOk = await dataMonitor.GetRpcInterfaceStatusAsync();

                        if ( rpcCallOk )
                        {
                            Tracer.Print("RPC init and call succeeded");
                    
                            try
                            {
                                // The items are read and shown whatever this returns; success only
                                // decides whether the failure reason is traced below.
                                success = await dataMonitor.UpdateMonitoringDataAsync();
                        
                                // Get latest data items from monitoring data source    
                                dataItems = dataMonitor.GetMonitoringDataItems();

                                if ( dataItems != null && dataItems.Count > 0 )
                                {
                                    ReloadCounter = 0;
                                    
                                    // Initialize items
                                    if ( item.MonitoringDataItems.Count == 0  )
                                    {
                                        // Reached only when the list is empty; after LoadState the
                                        // list holds the Loading... row, so the first data
                                        // normally goes through one of the count-comparing
                                        // branches below instead.
                                        foreach ( FtdViewItem dataItem in dataItems )
                                        {
                                            if (item != null)
                                            {
                                                item.MonitoringDataItems.Add(
                                                    new NetworkDataViewItem()
                                                    {
                                                        Name = dataItem.Name,
                                                        ItemValue = dataItem.Value
                                                    });
                                            }
                                        }
                                    }
                                    else if ( dataItems.Count == item.MonitoringDataItems.Count )
                                    {
                                        // Data items count in the list equals to the count in the arrived data
                                        int index = 0;

                                        ReloadCounter = 0;

                                        // Rows are overwritten by position, so existing view items
                                        // stay in the list and only their Name and ItemValue
                                        // change.
                                        foreach (FtdViewItem dataItem in dataItems)
                                        {
                                            item.MonitoringDataItems[index].Name = dataItem.Name;
                                            item.MonitoringDataItems[index].ItemValue = dataItem.Value;
                                            index++;
                                        }    
                                    }
                                    else if (dataItems.Count < item.MonitoringDataItems.Count)
                                    {
                                        int index = 0;

                                        ReloadCounter = 0;

                                        // Trims rows from the end until the counts match, then
                                        // overwrites the rest by position; e.g. 5 rows and 3
                                        // arrived items removes the last two rows and overwrites
                                        // indices 0 to 2.
                                        while ( item.MonitoringDataItems.Count - dataItems.Count > 0 )
                                        {
                                            item.MonitoringDataItems.RemoveAt(item.MonitoringDataItems.Count - 1);
                                        }

                                        index = 0;

                                        // Update data on the list items according data
                                        foreach (FtdViewItem dataItem in dataItems)
                                        {
                                            item.MonitoringDataItems[index].Name = dataItem.Name;
                                            item.MonitoringDataItems[index].ItemValue = dataItem.Value;
                                            index++;
                                        }
                                    }
                                    else if (dataItems.Count > item.MonitoringDataItems.Count)
                                    {
                                        int index     = 0;
                                        // Captured before the loop because Add grows the list;
                                        // e.g. the single Loading... row and 4 arrived items
                                        // overwrites index 0 with the first item and appends the
                                        // other 3.
                                        int itemsCount  = item.MonitoringDataItems.Count();

                                        ReloadCounter = 0;

                                        foreach (FtdViewItem dataItem in dataItems)
                                        {
                                            if (index < itemsCount)
                                            {
                                                item.MonitoringDataItems[index].Name = dataItem.Name;
                                                item.MonitoringDataItems[index].ItemValue = dataItem.Value;
                                            }
                                            else
                                            {
                                                item.MonitoringDataItems.Add(
                                                    new NetworkDataViewItem()
                                                    {
                                                        Name = dataItem.Name,
                                                        ItemValue = dataItem.Value
                                                    });
                                            }
                                            index++;
                                        }
                                    }
                            
                                    // Reached only after items arrived; the reason is only traced,
                                    // except FTD_NOT_READY, which also holds the busy flag for 2
                                    // more seconds.
                                    if (!success) 
                                    {
                                        FtdFailReason reason = dataMonitor.DataMonitorStatus;
                            
                                        if (reason == FtdFailReason.FTD_OK)
                                        {
                                            Tracer.Print("FTD service init and RPC call succeeded");
                                        }
                                        else if ( reason == FtdFailReason.FTD_SERVICE_INIT_FAILED )
                                        {
                                            Tracer.Print("FTD service init failed, failure: FTD_SERVICE_INIT_FAILED");
                                        }
                                        else if (reason == FtdFailReason.FTD_RPC_CALL_FAIL)
                                        {
                                            Tracer.Print("RPC call to the service failed, failure: FTD_RPC_CALL_FAIL");
                                        }
                                        else if (reason == FtdFailReason.FTD_NOT_READY)
                                        {
                                            Tracer.Print("Data reading failed, FTD_NOT_READY");
                                            await Task.Delay(TimeSpan.FromSeconds(2.0)); // To reduce constant query for the data due to internal data structure update in daemon
                            
                                        }
                                        else if (reason == FtdFailReason.FTD_NO_DATA)
                                        {
                                            Tracer.Print("RPC call succeeded but some empty data buffer(s) received, failure: FTD_NO_DATA");
                                        }
                                        else
                                        {
                                            Tracer.Print("Reading of data failed for unknown reason");
                                        }
                                    }                               

                                    // Empties the returned collection once its values have been
                                    // copied into the view rows.
                                    dataItems.Clear();
                                }
                                else // no data items received
                                {
                                    // To reduce constant query for the data due to internal data structure update in daemon
                                    // increase delay for reading data 
                                    await Task.Delay(TimeSpan.FromSeconds(2.0)); 

                                    // Counts consecutive empty polls; the 11th in a row replaces
                                    // the list with a single no-data row, and since the counter is
                                    // not reset here, each further empty poll rebuilds that row
                                    // until data returns.
                                    ReloadCounter++;

                                    if (ReloadCounter > 10)
                                    {
                                        item.MonitoringDataItems.Clear();
                                        item.MonitoringDataItems.Add(
                                            new NetworkDataViewItem()
                                            {
                                                Name = "No network data available",
                                                ItemValue = ""
                                            });
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Exceptions from the update or from reconciling the list are only
                                // traced; FTD_BUSY is still cleared afterwards and the next tick
                                // tries again.
                                Tracer.Print("Exception happened when reading data from service!!!");
                                Tracer.Error(e);
                            }
                        }
                        else // FTD RPC interface status either not initialised or status rpcCallOk returned not true;
                        {                            
                            // The flag was true when checked above; it is read again after the
                            // awaited status call, so this branch runs only if it was cleared in
                            // the meantime.
                            if (!this.DefaultFtdDataSource.FtdServiceInitDuringAppStartSucceeded)
                            {
                                item.MonitoringDataItems.Clear();
                                
                                // The reason picks which single status row replaces the list.
                                FtdFailReason reason = dataMonitor.GetLastRuntimeFailReason();

                                if (reason == FtdFailReason.FTD_OK)
                                {
                                    Tracer.Print("FTD service init and RPC call succeeded. Should not be here.");
                                }
                                else if (reason == FtdFailReason.FTD_SERVICE_INIT_FAILED)
                                {
                                    item.MonitoringDataItems.Add(
                                            new NetworkDataViewItem()
                                            {
                                                Name = "Sorry. Service not available.",
                                                ItemValue = ""
                                            });
                                    Tracer.Print("First initialization of FTD service has failed, reason: FTD_SERVICE_INIT_FAILED");
                                }
                                else if (reason == FtdFailReason.FTD_RPC_CALL_FAIL)
                                {
                                    item.MonitoringDataItems.Add(
                                            new NetworkDataViewItem()
                                            {
                                                Name = "No response. Retrying...",
                                                ItemValue = ""
                                            });
                                    // Setting the flag back to true sends the next tick down the
                                    // RPC status path again instead of this branch, while the row
                                    // tells the user a retry is under way.
                                    Tracer.Print("First initialization of FTD service has failed, reason: FTD_RPC_CALL_FAIL");

                                    // Retry 
                                    this.DefaultFtdDataSource.FtdServiceInitDuringAppStartSucceeded = true; 
                                }
                                else
                                {
                                    item.MonitoringDataItems.Add(
                                            new NetworkDataViewItem()
                                            {
                                                Name = "Sorry. Field test service not available..",
                                                ItemValue = ""
                                            });

                                    Tracer.Print("First initialization of FTD service has  failed, reason: unknown");
                                }
                            }
                            else
                            {
                                // To reduce constant query for the data due to internal data structure update in daemon
                                // increase delay for reading data 
                                await Task.Delay(TimeSpan.FromSeconds(2.0));

                                // Counts consecutive failed status checks; on the 11th the monitor
                                // is torn down and reinitialized and the counter starts over, so a
                                // lasting fault retries about every 11 polls. The Reloading... row
                                // is appended to the rows already shown; a later poll with data
                                // reconciles it away.
                                ReloadCounter++;

                                // Try to reinit FTD service and RPC
                                if (ReloadCounter > 10)
                                {
                                    item.MonitoringDataItems.Add(
                                            new NetworkDataViewItem()
                                            {
                                                Name = "Reloading...",
                                                ItemValue = ""
                                            });

                                    Tracer.Print("Field test service lost for some reason. Deinit!!!!");

                                    // Deinit finishes before InitAsync starts, and both are
                                    // awaited while FTD_BUSY is held, so no tick polls in between.
                                    await dataMonitor.DeinitFtdRuntimeAsync();
                                    await dataMonitor.InitAsync();

                                    ReloadCounter = 0;
                                }
                            }
                        }                        
                    }                   
                    else // FTD service init failed during app init
                    {
                        // The whole list is replaced on each such tick, so repeated ticks keep
                        // showing one status row rather than adding more.
                        item.MonitoringDataItems.Clear();
                        item.MonitoringDataItems.Add(
                            new NetworkDataViewItem()
                            {
                                Name = "Service not available. Loading...",
                                ItemValue = ""
                            });
                        Tracer.Print("FTD Service init has failed!!!!");
                    }
                }
                else
                {
                    // No data is read on this run; the next tick finds the source set and
                    // proceeds.
                    this.DefaultFtdDataSource = PhoneRuntimeDataSource.GetInstance();
                }

                // Cleared once the run finishes, letting the next tick start a new update.
                FTD_BUSY = false;
            }

            Tracer.Exit("ItemPage.UpdateNetworkDataAsync()");
        }

        public NavigationHelper NavigationHelper
        {
            get { return this.navigationHelper; }
        }

        /// <summary>
        /// Gets the view model for this <see cref="Page"/>.
        /// This can be changed to a strongly typed view model.
        /// </summary>
        public ObservableDictionary DefaultViewModel
        {
            get { return this.defaultViewModel; }
        }

        /// <summary>
        /// Navigation parameter naming both the FtdAppDataItem to show and the monitor source to
        /// read.
        /// </summary>
        private string MonitorSourceName { get; set; }

        /// <summary>
        /// Populates the page with content passed during navigation.  Any saved state is also
        /// provided when recreating a page from a prior session.
        /// </summary>
        /// <param name="sender">
        /// The source of the event; typically <see cref="NavigationHelper"/>
        /// </param>
        /// <param name="e">Event data that provides the navigation parameter passed to
        /// <see cref="Frame.Navigate(Type, Object)"/> when this page was initially requested and
        /// a dictionary of state preserved by this page during an earlier
        /// session.  The state will be null the first time a page is visited.</param>
        private async void NavigationHelper_LoadState(object sender, LoadStateEventArgs e)
        {
            Tracer.Enter("ItemPage.NavigationHelper_LoadState()");

            // Fetched here only to test for null; the same singleton is fetched again below.
            PhoneRuntimeDataSource dataSrc = PhoneRuntimeDataSource.GetInstance();

            this.MonitorSourceName = (string)e.NavigationParameter;
            // Starts the count fresh so failures from a previous visit do not count toward this
            // visit's thresholds.
            ReloadCounter = 0;

            // Get only one data item
            FtdAppDataItem item = await FtdAppDataSource.GetItemAsync(MonitorSourceName);

            this.DefaultViewModel["Item"] = item;

            // The placeholder row keeps the list non-empty, so the first real data overwrites it
            // in place through the count-comparing branches of UpdateNetworkDataAsync.
            item.MonitoringDataItems.Clear();
            item.MonitoringDataItems.Add(
                     new NetworkDataViewItem()
                            {
                                Name = "Loading...",
                                ItemValue = ""
                            });

            if (dataSrc != null)
            {
                this.DefaultFtdDataSource = PhoneRuntimeDataSource.GetInstance();
                this.dataMonitor = this.DefaultFtdDataSource.GetDataMonitorSource(this.MonitorSourceName);
            }

            try
            {
                // Create timer for fetching new data
                timer = new DispatcherTimer();
                // A new timer is created on every load and replaces the static one; its handler
                // captures this page instance, and the busy check here matches the one inside
                // UpdateNetworkDataAsync.
                timer.Tick += new EventHandler<object>(delegate { if (!FTD_BUSY) this.UpdateNetworkDataAsync(); else Tracer.Print("Busy for reading! Continue!"); });
            }
            catch (Exception)
            {
                Tracer.Print("Exception happened when executing UpdateNetworkDataAsync");
            }

            // One poll runs at once so data need not wait a full PollingPeriod for the first tick;
            // it is not awaited, so StartTimer runs while that poll may still be pending.
            this.UpdateNetworkDataAsync();
            this.StartTimer();

            Tracer.Exit("ItemPage.NavigationHelper_LoadState()");
        }

        /// <summary>
        /// Stores nothing, so every return to the page rebuilds it from the navigation parameter in
        /// LoadState.
        /// </summary>
        private void NavigationHelper_SaveState(object sender, SaveStateEventArgs e)
        {
            Tracer.Enter("ItemPage.NavigationHelper_SaveState()");

            Tracer.Exit("ItemPage.NavigationHelper_SaveState()");
        }

        #region NavigationHelper registration

        /// The methods provided in this section are simply used to allow
        /// NavigationHelper to respond to the page's navigation methods.
        /// 
        /// Page specific logic should be placed in event handlers for the  
        /// <see cref="NavigationHelper.LoadState"/>
        /// and <see cref="NavigationHelper.SaveState"/>.
        /// The navigation parameter is available in the LoadState method 
        /// in addition to page state preserved during an earlier session.

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            Tracer.Enter("ItemPage.OnNavigatedTo()");
            // Lets NavigationHelper raise LoadState for this navigation.
            this.navigationHelper.OnNavigatedTo(e);
            Tracer.Exit("ItemPage.OnNavigatedTo()");
        }

        protected async override void OnNavigatedFrom(NavigationEventArgs e)
        {
            Tracer.Enter("ItemPage.OnNavigatedFrom()");

            this.navigationHelper.OnNavigatedFrom(e);

            // Stopping first means no new tick starts an update during the wait below; an update
            // already running keeps going.
            StopTimer();
            // A page that was left no longer restarts the shared timer when the app resumes.
            Application.Current.Resuming -= this.AppResuming;

            /// Give some time for dispatcher timer thread to detect that navigation is made out and avoid to call data update while transitioning out/in 
            await Task.Delay(TimeSpan.FromSeconds(3.0)); 

            // Runs only after the delay; the uninitialize call is not awaited, so this method
            // finishes without waiting for it.
            if (dataMonitor != null)
            {
                dataMonitor.UninitializeAsync();
            }

            Tracer.Exit("ItemPage.OnNavigatedFrom()");}

        #endregion

        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            Tracer.Enter("ItemPage.PlayButton_Click()");

            // Restarts polling with the item's PollingPeriod; StartTimer also disables Play and
            // enables Pause.
            this.StartTimer();

            Tracer.Exit("ItemPage.PlayButton_Click()");
        }

        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            Tracer.Enter("ItemPage.PauseButton_Click()");

            // Stops further ticks only; a poll already in flight still completes and updates the
            // list.
            this.StopTimer();

            PlayButton.IsEnabled = true;
            PauseButton.IsEnabled = false;

            Tracer.Exit("ItemPage.PauseButton_Click()");
        }

        /// <summary>
        /// Stopping before changing Interval restarts the count, so the first tick comes a full
        /// PollingPeriod later; e.g. a PollingPeriod of 5 gives a tick every 5 seconds.
        /// PollingPeriod is read on each call, so a changed value takes effect at the next start.
        /// </summary>
        private  void StartTimer()
        {
            Tracer.Enter("ItemPage.StartTimer()");

            if (timer != null)
            {
                var item = (FtdAppDataItem)this.DefaultViewModel["Item"];

                timer.Stop();
                timer.Interval = TimeSpan.FromSeconds(item.PollingPeriod);
                timer.Start();
                
                PlayButton.IsEnabled  = false;
                PauseButton.IsEnabled = true;
            }

            Tracer.Exit("ItemPage.StartTimer()");
        }

        /// <summary>
        /// Stops ticks and sets the buttons to allow Play; with no timer yet it leaves the buttons
        /// untouched.
        /// </summary>
        private void StopTimer()
        {
            Tracer.Enter("ItemPage.StopTimer()");

            if (timer != null)
            {
                timer.Stop();

                PlayButton.IsEnabled  = true;
                PauseButton.IsEnabled = false;
            }

            Tracer.Exit("ItemPage.StopTimer()");
        }

        private void BandLockingAppBarButton_Click(object sender, RoutedEventArgs e)
        {
            Tracer.Enter("ItemPage.BandLockingAppBarButton_Click()");
            
            // Navigating away raises OnNavigatedFrom, which stops polling; a false result from
            // Navigate becomes an exception carrying the localized message.
            if (!(Frame.Navigate(typeof(SettingsPage), "BandLocking")))
            {
                throw new Exception(this.resourceLoader.GetString("NavigationFailedExceptionMessage"));
            }
            
            Tracer.Exit("ItemPage.BandLockingAppBarButton_Click()");
        }

        private void GeneralSettingsAppBarButton_Click(object sender, RoutedEventArgs e)
        {
            Tracer.Enter("ItemPage.GeneralSettingsAppBarButton_Click()");
            
            // Works like the band-locking button, but passes "General" as the settings page
            // parameter.
            if (!(Frame.Navigate(typeof(SettingsPage), "General")))
            {
                throw new Exception(this.resourceLoader.GetString("NavigationFailedExceptionMessage"));
            }
            
            
            Tracer.Exit("ItemPage.GeneralSettingsAppBarButton_Click()");
        }
    }
}
