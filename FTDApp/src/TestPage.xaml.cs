using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

using FTDApp.Common;
using FTDApp.Data;

using MMO.FTD;
using MMO.FTD.ServiceHelpers.Common;

using Lumia.TracingLib;

// The Basic Page item template is documented at http://go.microsoft.com/fwlink/?LinkID=390556
namespace FTDApp
{
    /// <summary>
    /// A basic page that provides characteristics common to most applications.
    /// </summary>
    public sealed partial class TestPage : Page
    {
        private NavigationHelper navigationHelper;
        private ObservableDictionary defaultViewModel = new ObservableDictionary();
        PhoneRuntimeDataSource defaultFtdDataSource;

        /// <summary>
        /// Load and save handlers are attached here; NavigationHelper raises them through the
        /// OnNavigatedTo and OnNavigatedFrom forwards below, so those forwards must stay.
        /// </summary>
        public TestPage()
        {
            Tracer.Enter("TestPage()");
            this.InitializeComponent();

            this.navigationHelper = new NavigationHelper(this);
            this.navigationHelper.LoadState += this.NavigationHelper_LoadState;
            this.navigationHelper.SaveState += this.NavigationHelper_SaveState;
            Tracer.Exit("TestPage()");
        }

        /// <summary>
        /// Gets the <see cref="NavigationHelper"/> associated with this <see cref="Page"/>.
        /// </summary>
        public NavigationHelper NavigationHelper
        {
            get { return navigationHelper; }
        }

        public ObservableDictionary DefaultViewModel
        {
            get { return this.defaultViewModel; }
        }

        public PhoneRuntimeDataSource DefaultFtdDataSource
        {
            get { return this.defaultFtdDataSource; }
            set { this.defaultFtdDataSource = value; }
        }


        /// <summary>
        /// Populates the page with content passed during navigation.  Any saved state is also
        /// provided when recreating a page from a prior session.
        /// </summary>
        /// <param name="sender">
        /// The source of the event; typically <see cref="NavigationHelper"/>
        /// </param>
        /// <param name="e">Event data that provides both the navigation parameter passed to
        /// <see cref="Page.Frame.Navigate(Type, Object)"/> when this page was initially requested and
        /// a dictionary of state preserved by this page during an earlier
        /// session.  The state will be null the first time a page is visited.</param>
        private async void NavigationHelper_LoadState(object sender, Common.LoadStateEventArgs e)
        {
            // Because this is async void, the page can appear before the item arrives, and an
            // exception after the await cannot be caught by the caller.
            Tracer.Enter("TestPage.NavigationHelper_LoadState()");
            // The navigation parameter must be a string item id; any other type makes this cast
            // throw.
            var testCase = (String)e.NavigationParameter;

            var item = await FtdAppDataSource.GetItemAsync(testCase);
            this.DefaultViewModel["Item"] = item;

            DefaultFtdDataSource = PhoneRuntimeDataSource.GetInstance();
            if (DefaultFtdDataSource != null)
            {
                // Runtime data is attached only when GetInstance returns an instance; otherwise
                // the item keeps its existing RuntimeData.
                item.RuntimeData = DefaultFtdDataSource;
            }
            Tracer.Exit("TestPage.NavigationHelper_LoadState()");
        }

        /// <summary>
        /// Preserves state associated with this page in case the application is suspended or the
        /// page is discarded from the navigation cache.  Values must conform to the serialization
        /// requirements of <see cref="SuspensionManager.SessionState"/>.
        /// </summary>
        /// <param name="sender">The source of the event; typically <see cref="NavigationHelper"/></param>
        /// <param name="e">Event data that provides an empty dictionary to be populated with
        /// serializable state.</param>
        private void NavigationHelper_SaveState(object sender, Common.SaveStateEventArgs e)
        {
            // Nothing is saved, so a restored page is rebuilt from the navigation parameter alone.
            Tracer.Enter("TestPage.NavigationHelper_SaveState()");
            Tracer.Exit("TestPage.NavigationHelper_SaveState()");
        }

        /// <summary>
        /// Called by the framework when the user navigates to the page, for example 
        /// by pressing the hardware back button.
        /// </summary>
        /// <param name="e">Provides data for navigation events.</param>
        protected override void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            this.navigationHelper.OnNavigatedTo(e);
        }
        /// <summary>
        /// Called by the framework when the user leaves the page, for example 
        /// by pressing the hardware back button.
        /// </summary>
        /// <param name="e">Provides data for navigation events.</param>
        protected override void OnNavigatedFrom(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            this.navigationHelper.OnNavigatedFrom(e);
        }


        private void RunTest_Button_Click(object sender, RoutedEventArgs e)
        {
            Tracer.Enter("TestPage.RunTest_Button_Click()");
            var ret = false;
            // The case name is passed exactly as typed, including an empty string.
            var testCase = Case_TextBox.Text;

            // Every exception is shown in Result_TextBlock, so the click handler itself does not
            // throw.
            try
            {
                // Runs synchronously on the UI thread, so the page does not respond until
                // RunFtdServiceTest returns.
                NetworkDataServiceClient ftdServiceClient = NetworkDataServiceClient.InstanceInit();
                ret = ftdServiceClient.RunFtdServiceTest(testCase);
                
                if (ret)
                {
                    Result_TextBlock.Text = "FTD service call succeeded";
                }
                else
                {
                    Result_TextBlock.Text = "FTD service call failed for some reason";
                }
            }
            catch(Exception ex)
            {
                // Concatenation uses the exception's ToString, so the text holds the type, message
                // and stack trace.
                Result_TextBlock.Text = "Exception happened for some reason. Error:" + ex;
            }
            
            Tracer.Exit("TestPage.RunTest_Button_Click()");
        }
    }
}
