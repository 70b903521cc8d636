using System;
using System.Linq;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.ApplicationModel.Resources;
using FTDApp.Common;
using FTDApp.Data;
using Lumia.TracingLib;

namespace FTDApp
{
    /// <summary>
    /// A page that displays a list of items within a group.
    /// </summary>
    public sealed partial class SectionPage : Page
    {
        /// <summary>
        /// Lists the items of one group and opens a page chosen by the clicked item's UniqueId.
        /// </summary>
        private readonly NavigationHelper navigationHelper;
        private readonly ObservableDictionary defaultViewModel = new ObservableDictionary();

        public SectionPage()
        {
            Tracer.Enter("SectionPage()");
            this.InitializeComponent();
            this.navigationHelper = new NavigationHelper(this);
            // Subscribed in the constructor so the handlers are attached before the first
            // OnNavigatedTo raises LoadState.
            this.navigationHelper.LoadState += this.NavigationHelper_LoadState;
            this.navigationHelper.SaveState += this.NavigationHelper_SaveState;
            Tracer.Exit("SectionPage()");
        }

        /// <summary>
        /// Gets the <see cref="NavigationHelper"/> associated with this <see cref="Page"/>.
        /// </summary>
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
        private async void NavigationHelper_LoadState(object sender, LoadStateEventArgs e)
        {
            Tracer.Enter("SectionPage.NavigationHelper_LoadState()");

            // The navigation parameter must be the group id as a string; any other type makes the
            // cast throw.
            var group = await FtdAppDataSource.GetGroupAsync((String)e.NavigationParameter);
            // The key must stay "Group", because the list in the XAML binds to Group.Items.
            this.DefaultViewModel["Group"] = group;

            Tracer.Exit("SectionPage.NavigationHelper_LoadState()");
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
            // Nothing is saved, so a restored page reloads its group from the navigation parameter
            // alone.
            Tracer.Enter("SectionPage.NavigationHelper_SaveState()");

            Tracer.Exit("SectionPage.NavigationHelper_SaveState()");
        }

        #region Navigation

        /// <summary>
        /// Invoked when an item is clicked.
        /// </summary>
        /// <param name="sender">The ListView displaying the item clicked.</param>
        /// <param name="e">Event data that describes the item clicked.</param>
        void ItemView_ItemClick(object sender, ItemClickEventArgs e)
        {
            Tracer.Enter("SectionPage.ItemView_ItemClick()");

            // Navigate to the appropriate destination page, configuring the new page
            // by passing required information as a navigation parameter
            String sectionName = ((FtdAppDataItem)e.ClickedItem).UniqueId; // Unique Id stores section Name;
            // Case-sensitive match on UniqueId. "Uiccdata" opens the SIM-card page. "General",
            // "BandLocking" and "About" all open SettingsPage, which gets the name to pick its
            // section. "Test" opens TestPage. Any other id opens ItemPage.
            if (sectionName == "Uiccdata")
            {
                if (!Frame.Navigate(typeof(UiccPage), sectionName))
                {
                    var resourceLoader = ResourceLoader.GetForCurrentView("Resources");
                    // A refused navigation throws with the localized message from the "Resources"
                    // map, and the exit trace below is skipped.
                    throw new Exception(resourceLoader.GetString("NavigationFailedExceptionMessage"));
                }
            }
            else if (sectionName == "General")
            {
                if (!Frame.Navigate(typeof(SettingsPage), sectionName))
                {
                    var resourceLoader = ResourceLoader.GetForCurrentView("Resources");
                    throw new Exception(resourceLoader.GetString("NavigationFailedExceptionMessage"));
                }
            }
            else if (sectionName == "BandLocking")
            {
                if (!Frame.Navigate(typeof(SettingsPage), sectionName))
                {
                    var resourceLoader = ResourceLoader.GetForCurrentView("Resources");
                    throw new Exception(resourceLoader.GetString("NavigationFailedExceptionMessage"));
                }
            }
            else if (sectionName == "About")
            {
                if (!Frame.Navigate(typeof(SettingsPage), sectionName))
                {
                    var resourceLoader = ResourceLoader.GetForCurrentView("Resources");
                    throw new Exception(resourceLoader.GetString("NavigationFailedExceptionMessage"));
                }
            }
            else
            {
                if (!Frame.Navigate(sectionName == "Test" ? typeof(TestPage) : typeof(ItemPage), sectionName))
                {
                    var resourceLoader = ResourceLoader.GetForCurrentView("Resources");
                    throw new Exception(resourceLoader.GetString("NavigationFailedExceptionMessage"));
                }
            }

            Tracer.Exit("SectionPage.ItemView_ItemClick()");
        }

        #endregion
        #region Region Navigation support

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            Tracer.Enter("SectionPage.OnNavigatedTo()");

            // This forwarding is what makes the helper raise LoadState; without it the list stays
            // empty.
            this.navigationHelper.OnNavigatedTo(e);

            Tracer.Exit("SectionPage.OnNavigatedTo()");
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            Tracer.Enter("SectionPage.OnNavigatedFrom()");

            // This forwarding is what makes the helper raise SaveState when leaving the page.
            this.navigationHelper.OnNavigatedFrom(e);

            Tracer.Exit("SectionPage.OnNavigatedFrom()");
        }

        #endregion
    }
}
