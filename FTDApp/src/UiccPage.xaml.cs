/*
 * Shows a live list of name/value monitoring entries for one monitor source, chosen by the
 * navigation parameter, by polling a data monitor once a second until a read succeeds or gives up.
 * LoadState resolves the view-model item and the data monitor, shows a "Loading..." placeholder,
 * creates the static DispatcherTimer, runs one update and starts the timer. Each update checks
 * service start-up and RPC status, reads the items and reconciles the bound MonitoringDataItems
 * collection in place. The static FTD_BUSY flag skips overlapping reads, and the static
 * ReloadCounter ends polling after five failed reads in a row. Leaving the page stops the timer,
 * drops the resume handler and uninitializes the monitor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.ApplicationModel.Activation;
using Windows.Security.Authentication.Web;
using Windows.ApplicationModel.Resources;
using FTDApp.Data;
using FTDApp.Common;
using MMO.FTD;
using Lumia.TracingLib;

// The Basic Page item template is documented at http://go.microsoft.com/fwlink/?LinkID=390556

namespace FTDApp
{
    /// <summary>
    /// A basic page that provides characteristics common to most applications.
    /// </summary>
    public sealed partial class UiccPage : Page
    {
        #region SetupWindowsPhoneRingPage for WP
        private readonly ResourceLoader resourceLoader = ResourceLoader.GetForCurrentView("Resources");
        private readonly NavigationHelper navigationHelper;
        /// <summary>
        /// Set in LoadState and fetched again by UpdateNetworkDataAsync when it is null; the data
        /// monitor is always obtained through it.
        /// </summary>
        public FTDApp.Data.PhoneRuntimeDataSource DefaultFtdDataSource { set; get; }
        private readonly ObservableDictionary defaultViewModel = new ObservableDictionary();
        /// <summary>
        /// Obtained for MonitorSourceName in LoadState, or lazily on the next update if LoadState
        /// could not get one; uninitialized when the page is left.
        /// </summary>
        private MonitoringBase dataMonitor = null;
        /// <summary>
        /// Static, so it is shared by every instance of the page; each LoadState replaces it with a
        /// new timer whose Tick is bound to that instance.
        /// </summary>
        private static DispatcherTimer timer = null;
        #endregion

        /// <summary>
        /// Counts consecutive reads that returned nothing or found the service inactive. A non-empty
        /// result or a new visit to the page resets it.
        /// </summary>
        private static int ReloadCounter = 0;
        /// <summary>
        /// Stays true for the whole update, across its awaits, so a tick arriving while a read is
        /// suspended is skipped instead of starting a second read.
        /// </summary>
        private static bool FTD_BUSY = false;

        public UiccPage()
        {
            Tracer.Enter("UiccPage()");
            this.InitializeComponent();

            // Setup the navigation helper
            this.navigationHelper = new NavigationHelper(this);
            this.navigationHelper.LoadState += this.NavigationHelper_LoadState;
            this.navigationHelper.SaveState += this.NavigationHelper_SaveState;
            // Restarts polling on every app resume while this page is shown, even when a
            // successful read had already stopped it.
            Application.Current.Resuming += new EventHandler<Object>(this.AppResuming);
            Tracer.Exit("UiccPage()");
        }
      
        /// <summary>
        /// StartTimer does nothing until LoadState has created the timer, so a resume before the
        /// first load has no effect.
        /// </summary>
        private void AppResuming(Object sender, Object e)
        {
            Tracer.Enter("UiccPage.AppResuming()");
            StartTimer();
            Tracer.Exit("UiccPage.AppResuming()");
        }

        /// <summary>
        /// Async void: callers cannot await it, and they only learn it is running through FTD_BUSY.
        /// If service start-up failed or the RPC check fails, the tick ends quietly with the
        /// counter unchanged and the timer still running.
        /// </summary>
        private async void UpdateNetworkDataAsync()
        {
            Tracer.Enter("UiccPage.UpdateNetworkDataAsync()");
            if (!FTD_BUSY)
            {
                FTD_BUSY = true;
                try
                {
                    bool service_was_active = true;
                    ICollection<FtdViewItem> nwData = null;
                    // The cast throws if LoadState has not stored an item; the outer catch logs
                    // this, and the flag is still cleared.
                    FtdAppDataItem item = (FtdAppDataItem)this.DefaultViewModel["Item"];
                    FTDApp.Data.PhoneRuntimeDataSource ftdAppService = this.DefaultFtdDataSource;
                    bool rpcApiCallWasOkay = false;
                    if (ftdAppService != null)
                    {
                        // Null when LoadState found no data source; by this point a data source
                        // has been fetched by an earlier tick.
                        if (this.dataMonitor == null)
                            this.dataMonitor = this.DefaultFtdDataSource.GetDataMonitorSource(this.MonitorSourceName);
                        if (ftdAppService.FtdServiceInitDuringAppStartSucceeded)
                        {
                            // The RPC interface is checked before every read, not only once, so a
                            // later outage just skips ticks until it recovers.
                            rpcApiCallWasOkay = await this.dataMonitor.GetRpcInterfaceStatusAsync();

                            if (rpcApiCallWasOkay)
                            {
                                Tracer.Print("RPC init and call succeeded");
                                try
                                {
                                    // False means the service is inactive; that case is handled
                                    // like an empty read further down.
                                    service_was_active = await this.dataMonitor.UpdateMonitoringDataAsync();
                                    if (service_was_active)
                                    {
                                        nwData = this.dataMonitor.GetMonitoringDataItems();

                                        // The displayed collection is resized to match the new
                                        // data rather than replaced. For example, 3 shown and 5
                                        // read updates 3 entries and appends 2; 5 shown and 2 read
                                        // removes 3 from the end and updates 2.
                                        if (nwData != null && nwData.Count > 0)
                                        {
                                            // there were no displayed items -> create as many items as there are needed
                                            if (item.MonitoringDataItems.Count == 0) 
                                            {
                                                foreach (FtdViewItem obj in nwData)
                                                {
                                                    if (item != null)
                                                    {
                                                        item.MonitoringDataItems.Add(new NetworkDataViewItem() { Name = obj.Name, ItemValue = obj.Value });
                                                    }
                                                }
                                            }
                                            // same amount of items exist -> update them only
                                            else if (nwData.Count == item.MonitoringDataItems.Count) 
                                            {
                                                // Same count: entries are overwritten by position,
                                                // so the order of nwData decides which row shows
                                                // which value.
                                                int i = 0;
                                                foreach (FtdViewItem obj in nwData)
                                                {
                                                    item.MonitoringDataItems[i].Name = obj.Name;
                                                    item.MonitoringDataItems[i].ItemValue = obj.Value;
                                                    i++;
                                                }
                                            }
                                            // there were more items before, remove some of them that are not needed anymore
                                            else if (nwData.Count < item.MonitoringDataItems.Count) 
                                            {
                                                int i = 0;
                                                // Removes from the end until the counts match, e.g.
                                                // 5 shown and 2 read takes three passes, so the
                                                // surviving entries keep their positions.
                                                while (item.MonitoringDataItems.Count - nwData.Count > 0)
                                                {
                                                    item.MonitoringDataItems.RemoveAt(item.MonitoringDataItems.Count - 1);
                                                }

                                                i = 0;
                                                foreach (FtdViewItem obj in nwData)
                                                {
                                                    item.MonitoringDataItems[i].Name = obj.Name;
                                                    item.MonitoringDataItems[i].ItemValue = obj.Value;
                                                    i++;
                                                }
                                            }
                                            // there were less items befor, add extra items
                                            else if (nwData.Count > item.MonitoringDataItems.Count) 
                                            {
                                                // This is also the path taken by the first
                                                // successful read after LoadState: the single
                                                // "Loading..." placeholder counts as one entry, so
                                                // it is overwritten by the first value and the rest
                                                // are appended.
                                                int i = 0;
                                                // Captured before any Add, so the i < count test
                                                // still tells existing entries from new ones while
                                                // the loop grows the collection.
                                                int count = item.MonitoringDataItems.Count();
                                                foreach (FtdViewItem obj in nwData)
                                                {
                                                    if (i < count)
                                                    {
                                                        item.MonitoringDataItems[i].Name = obj.Name;
                                                        item.MonitoringDataItems[i].ItemValue = obj.Value;
                                                    }
                                                    else
                                                    {
                                                        item.MonitoringDataItems.Add(new NetworkDataViewItem() { Name = obj.Name, ItemValue = obj.Value });
                                                    }
                                                    i++;
                                                }
                                            }
                                            // A successful read resets the failure count and stops
                                            // polling; only an app resume or a new visit starts
                                            // the timer again.
                                            UiccPage.ReloadCounter = 0;
                                            this.StopTimer();
                                        }
                                        else
                                        {
                                            // Empty read: the list is cleared, then after a
                                            // half-second pause either a placeholder or the final
                                            // message is added. FTD_BUSY stays set during the
                                            // pause, so the 1-second ticks that fall inside it are
                                            // skipped.
                                            item.MonitoringDataItems.Clear();
                                            await Task.Delay(TimeSpan.FromSeconds(0.5));
                                            ReloadCounter++;
                                            // The counter is 5 on the fifth failure in a row,
                                            // which shows the final message and stops the timer;
                                            // counts 1 to 4 show "Loading..." and leave polling
                                            // on.
                                            if (UiccPage.ReloadCounter > 4)
                                            {
                                                item.MonitoringDataItems.Clear();
                                                item.MonitoringDataItems.Add(new NetworkDataViewItem() { Name = "No uicc data available", ItemValue = "" });
                                                this.StopTimer();
                                            }
                                            else
                                            {
                                                Tracer.Print("UiccPage: UpdateMonitoringDataAsync() -- Reloading... Count:" + UiccPage.ReloadCounter.ToString());
                                                item.MonitoringDataItems.Add(new NetworkDataViewItem() { Name = "Loading...", ItemValue = "" });
                                            }
                                        }
                                        if (nwData != null) nwData.Clear();
                                    }
                                    else
                                    {
                                        // Inactive service uses the same counter as an empty read,
                                        // so a mix of both kinds of failure also stops polling
                                        // after five in a row.
                                        item.MonitoringDataItems.Clear();
                                        await Task.Delay(TimeSpan.FromSeconds(0.5));
                                        ReloadCounter++;

                                        if (UiccPage.ReloadCounter > 4)
                                        {
                                            item.MonitoringDataItems.Add(new NetworkDataViewItem() { Name = "No uicc data available", ItemValue = "" });
                                            this.StopTimer();
                                        }
                                        else
                                        {
                                            Tracer.Print("UiccPage: UpdateMonitoringDataAsync() -- Reloading... Count:" + UiccPage.ReloadCounter.ToString());
                                            item.MonitoringDataItems.Add(new NetworkDataViewItem() { Name = "Loading...", ItemValue = "" });
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Tracer.Print("UiccPage: Exception happened when reading data from service!!!");
                                    Tracer.Error(ex);
                                }
                            }
                        }
                    }
                    // app service was not running and we should restart it
                    else
                    {
                        // With no data source, the singleton is fetched now so that the next tick
                        // can use it and obtain the data monitor.
                        this.DefaultFtdDataSource = PhoneRuntimeDataSource.GetInstance();
                    }
                }
                catch (Exception e)
                {
                    Tracer.Print("UiccPage: UpdateMonitoringDataAsync() -- exception happened");
                    Tracer.Error(e);
                }
                // Cleared after both catch blocks, so an exception anywhere in the update cannot
                // leave later ticks permanently skipped.
                FTD_BUSY = false;
            }
            Tracer.Exit("UiccPage.UpdateNetworkDataAsync()");
        }

        /// <summary>
        /// NavigationHelper is used on each page to aid in navigation and 
        /// process lifetime management
        /// </summary>
        public NavigationHelper NavigationHelper
        {
            get { return this.navigationHelper; }
        }

        /// <summary>
        /// This can be changed to a strongly typed view model.
        /// </summary>
        public ObservableDictionary DefaultViewModel
        {
            get { return this.defaultViewModel; }
        }
        /// <summary>
        /// Taken from the navigation parameter; it names both the view-model item and the data
        /// monitor.
        /// </summary>
        private string MonitorSourceName { get; set; }

        /// Populates the page with content passed during navigation. Any saved state is also
        /// provided when recreating a page from a prior session.

        private async void NavigationHelper_LoadState(object sender, LoadStateEventArgs e)
        {
            Tracer.Enter("UiccPage.NavigationHelper_LoadState()");
            try
            {
                FTDApp.Data.PhoneRuntimeDataSource ftdAppService = PhoneRuntimeDataSource.GetInstance();

                // A parameter that is not a string makes this cast throw, and the outer catch
                // skips the rest of the setup.
                this.MonitorSourceName = (string)e.NavigationParameter; 
                UiccPage.ReloadCounter = 0;
                FtdAppDataItem item = await FtdAppDataSource.GetItemAsync(this.MonitorSourceName);
                this.DefaultViewModel["Item"] = item;

                // Whatever entries the item already holds are replaced by one placeholder, which
                // the first successful read overwrites in place.
                item.MonitoringDataItems.Clear();
                item.MonitoringDataItems.Add(new NetworkDataViewItem() { Name = "Loading...", ItemValue = "" });
                if (ftdAppService != null)
                {
                    this.DefaultFtdDataSource = PhoneRuntimeDataSource.GetInstance();
                    this.dataMonitor = this.DefaultFtdDataSource.GetDataMonitorSource(this.MonitorSourceName);
                }
                try
                {
                    //Initializing timer
                    timer = new DispatcherTimer();
                    timer.Tick += new System.EventHandler<object>(this.Timer_Tick);
                }
                catch (Exception)
                {
                    Tracer.Print("Exception happened when executing UpdateNetworkDataAsync");
                }
                // Not awaited; the timer starts right away, and its first tick a second later is
                // skipped if this first update is still busy.
                this.UpdateNetworkDataAsync();
                this.StartTimer();
            }
            catch (Exception ex)
            {
                Tracer.Print("UiccPage: NavigationHelper_LoadState() -- exception happened");
                Tracer.Error(ex);
            }
            Tracer.Exit("UiccPage.NavigationHelper_LoadState()");
        }

        private void Timer_Tick(object sender, object e)
        {
            // Checked here and again inside UpdateNetworkDataAsync; this check only adds a trace
            // line for skipped ticks.
            if (!UiccPage.FTD_BUSY)
            {
                this.UpdateNetworkDataAsync();
            }
            else
                Tracer.Print("Busy for reading! Continue!");
        }

        /// <summary>
        /// Stopping before setting the interval and starting again restarts the 1-second countdown,
        /// also when the timer was already running.
        /// </summary>
        private void StartTimer()
        {
            Tracer.Enter("UiccPage.StartTimer()");
            if (timer != null)
            {
                FtdAppDataItem item = (FtdAppDataItem)this.DefaultViewModel["Item"];
                timer.Stop();
                timer.Interval = TimeSpan.FromSeconds(1);
                timer.Start();
            }
            Tracer.Exit("UiccPage.StartTimer()");
        }
        private void StopTimer()
        {
            Tracer.Enter("UiccPage.StopTimer()");
            if (timer != null)
            {
                timer.Stop();
            }
            Tracer.Exit("UiccPage.StopTimer()");
        }

        /// <summary>
        /// Preserves state associated with this page in case the application is suspended or the
        /// page is discarded from the navigation cache.  Values must conform to the serialization
        /// requirements of <see cref="SuspensionManager.SessionState"/>.
        /// </summary>
        private void NavigationHelper_SaveState(object sender, SaveStateEventArgs e)
        {
            Tracer.Enter("UiccPage.NavigationHelper_SaveState()");
            Tracer.Exit("UiccPage.NavigationHelper_SaveState()");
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
            // NavigationHelper raises LoadState from here, which starts the loading and polling
            // for this visit.
            Tracer.Enter("UiccPage.OnNavigatedTo()");
            this.navigationHelper.OnNavigatedTo(e);
            Tracer.Exit("UiccPage.OnNavigatedTo()");
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            Tracer.Enter("UiccPage.OnNavigatedFrom()");
            // Stopping first means no further tick starts a read on the monitor that is
            // uninitialized below.
            this.StopTimer();
            // A page that was left no longer restarts the shared timer when the app resumes.
            Application.Current.Resuming -= this.AppResuming;
            if (dataMonitor != null)
                dataMonitor.UninitializeAsync();
            this.navigationHelper.OnNavigatedFrom(e);
            Tracer.Exit("UiccPage.OnNavigatedFrom()");
        }

        #endregion
    }
}
