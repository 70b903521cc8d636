using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using FTDApp.Common;
using FTDApp.Data;
using MMO.FTD;
using Windows.ApplicationModel.Resources;
using Windows.ApplicationModel.Email;
using Windows.ApplicationModel.Background;
using Windows.Devices.Geolocation;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics.Display;
using Windows.Phone.UI.Input;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.System;
using Windows.Storage;
using Windows.Networking.Connectivity;
using Lumia.TracingLib;
using System.Runtime.CompilerServices;

// The Hub Page item template is documented at http://go.microsoft.com/fwlink/?LinkId=234238

namespace FTDApp
{
    /// <summary>
    /// A page that displays a collection of item previews.  In the Split Application this page
    /// is used to display and select one of the available groups.
    /// </summary>
    public sealed partial class HubPage : Page
    {
        private readonly NavigationHelper navigationHelper;
        private readonly ObservableDictionary defaultViewModel = new ObservableDictionary();
        /// <summary>
        /// GetForCurrentView ties the loader to the view the page is created on, so the page must
        /// be constructed on a UI thread.
        /// </summary>
        private readonly ResourceLoader resourceLoader = ResourceLoader.GetForCurrentView("Resources");
        public PhoneRuntimeDataSource DefaultFtdDataSource { get; set; }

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

        public HubPage()
        {
            Tracer.Enter("HubPage()");

            this.InitializeComponent();

            // The trace from HubPage() above is written before this name is set.
            Tracer.AppName = "FieldTest";

            DefaultFtdDataSource = PhoneRuntimeDataSource.GetInstance();

            // The preference applies to the whole app, not just to this page.
            DisplayInformation.AutoRotationPreferences = DisplayOrientations.Portrait;

            // Required keeps this page instance across navigations. The constructor and the two
            // handler subscriptions below run once, while LoadState reloads the groups each time.
            this.NavigationCacheMode = NavigationCacheMode.Required;

            this.navigationHelper = new NavigationHelper(this);
            // Both handlers are attached here, before any OnNavigatedTo forward can raise them.
            this.navigationHelper.LoadState += this.NavigationHelper_LoadState;
            this.navigationHelper.SaveState += this.NavigationHelper_SaveState;

            Tracer.Exit("HubPage()");
        }

        /// <summary>
        /// Populates the page with content passed during navigation. Any saved state is also
        /// provided when recreating a page from a prior session.
        /// </summary>
        /// <param name="sender">
        /// The source of the event; typically <see cref="NavigationHelper"/>
        /// </param>
        /// <param name="e">Event data that provides both the navigation parameter passed to
        /// <see cref="Frame.Navigate(Type, Object)"/> when this page was initially requested and
        /// a dictionary of state preserved by this page during an earlier
        /// session.  The state will be null the first time a page is visited.</param>
        /// 

        async private void NavigationHelper_LoadState(object sender, LoadStateEventArgs e)
        {
            Tracer.Enter("NavigationHelper_LoadState()");
            // The hub stays empty until this await completes. The XAML binds the first three
            // sections to Groups[0], Groups[1] and Groups[2] and the last one to the whole list.
            // The order of the returned groups therefore decides which section shows which group,
            // and with fewer than three groups the missing sections show nothing.
            var sampleDataGroups = await FtdAppDataSource.GetGroupsAsync();
            this.DefaultViewModel["Groups"] = sampleDataGroups;
            Tracer.Exit("NavigationHelper_LoadState()");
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
            // Nothing is saved here. The groups are fetched again from FtdAppDataSource on the
            // next LoadState.
            Tracer.Enter("NavigationHelper_SaveState()");
            Tracer.Exit("NavigationHelper_SaveState()");
        }

        #region Navigation

        /// <summary>
        /// Invoked when a group header is clicked.
        /// </summary>
        /// <param name="sender">The Button used as a group header for the selected group.</param>
        /// <param name="e">Event data that describes how the click was initiated.</param>
        void GroupSection_ItemClick(object sender, ItemClickEventArgs e)
        {
            Tracer.Enter("GroupSection_ItemClick()");
            // Navigate to the appropriate destination page, configuring the new page
            // by passing required information as a navigation parameter
            var uniqueId = ((FtdAppDataGroup)e.ClickedItem).UniqueId;
            // Only the last hub section, which is bound to the group list, uses this handler, so
            // the clicked item is a FtdAppDataGroup. A refused navigation is traced and then
            // thrown as an unhandled exception.
            if (!Frame.Navigate(typeof(SectionPage), uniqueId))
            {
                Tracer.CriticalPrint(resourceLoader.GetString("NavigationFailedExceptionMessage"));
                throw new Exception(this.resourceLoader.GetString("NavigationFailedExceptionMessage"));
            }
            Tracer.Exit("GroupSection_ItemClick()");
        }

        /// <summary>
        /// Invoked when an item within a group is clicked.
        /// </summary>
        /// <param name="sender">The GridView (or ListView when the application is snapped)
        /// displaying the item clicked.</param>
        /// <param name="e">Event data that describes the item clicked.</param>
        void ItemView_ItemClick(object sender, ItemClickEventArgs e)
        {
            Tracer.Enter("ItemView_ItemClick()");
            // Navigate to the appropriate destination page, configuring the new page
            // by passing required information as a navigation parameter
            var itemId = ((FtdAppDataItem)e.ClickedItem).UniqueId;
            // Ids are matched exactly and case-sensitively. "General", "BandLocking" and "About"
            // all open SettingsPage with the id as the parameter, "Uiccdata" opens UiccPage and
            // "Test" opens TestPage. Any other id, including ones not listed here, opens ItemPage.
            if (itemId == "Uiccdata")
            {
                if (!Frame.Navigate(typeof(UiccPage), itemId))
                {
                    // This uses the same "Resources" map as the field. Each failing branch traces
                    // the message and then throws it.
                    var resourceLoader = ResourceLoader.GetForCurrentView("Resources");
                    Tracer.CriticalPrint(resourceLoader.GetString("NavigationFailedExceptionMessage"));
                    throw new Exception(resourceLoader.GetString("NavigationFailedExceptionMessage"));
                }
            }
            else if (itemId == "General")
            {
                if (!Frame.Navigate(typeof(SettingsPage), itemId))
                {
                    var resourceLoader = ResourceLoader.GetForCurrentView("Resources");
                    Tracer.CriticalPrint(resourceLoader.GetString("NavigationFailedExceptionMessage"));
                    throw new Exception(resourceLoader.GetString("NavigationFailedExceptionMessage"));
                }
            }
            else if (itemId == "BandLocking")
            {
                if (!Frame.Navigate(typeof(SettingsPage), itemId))
                {
                    var resourceLoader = ResourceLoader.GetForCurrentView("Resources");
                    Tracer.CriticalPrint(resourceLoader.GetString("NavigationFailedExceptionMessage"));
                    throw new Exception(resourceLoader.GetString("NavigationFailedExceptionMessage"));
                }
            }
            else if (itemId == "About")
            {
                if (!Frame.Navigate(typeof(SettingsPage), itemId))
                {
                    var resourceLoader = ResourceLoader.GetForCurrentView("Resources");
                    Tracer.CriticalPrint(resourceLoader.GetString("NavigationFailedExceptionMessage"));
                    throw new Exception(resourceLoader.GetString("NavigationFailedExceptionMessage"));
                }
            }
            else
            {
                if (!Frame.Navigate(itemId == "Test" ? typeof(TestPage) : typeof(ItemPage), itemId))
                {
                    var resourceLoader = ResourceLoader.GetForCurrentView("Resources");
                    Tracer.CriticalPrint(resourceLoader.GetString("NavigationFailedExceptionMessage"));
                    throw new Exception(resourceLoader.GetString("NavigationFailedExceptionMessage"));
                }
            }
            Tracer.Exit("ItemView_ItemClick()");
        }
        #endregion

        #region NavigationHelper registration

        /// <summary>
        /// The methods provided in this section are simply used to allow
        /// NavigationHelper to respond to the page's navigation methods.
        /// <para>
        /// Page specific logic should be placed in event handlers for the  
        /// <see cref="NavigationHelper.LoadState"/>
        /// and <see cref="NavigationHelper.SaveState"/>.
        /// The navigation parameter is available in the LoadState method 
        /// in addition to page state preserved during an earlier session.
        /// </para>
        /// </summary>
        /// <param name="e">Provides data for navigation methods and event
        /// handlers that cannot cancel the navigation request.</param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            Tracer.Enter("OnNavigatedTo()");

            // This forward is what lets NavigationHelper raise LoadState. Without it Groups stays
            // unset and the hub stays empty.
            navigationHelper.OnNavigatedTo(e);

            Tracer.Exit("OnNavigatedTo()");
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            Tracer.Enter("OnNavigatedFrom()");

            // This forward lets the helper raise SaveState when leaving the page.
            navigationHelper.OnNavigatedFrom(e);

            Tracer.Exit("OnNavigatedFrom()");
        }

        #endregion
    }
}
