using System;
using TouchTestLib;
using Windows.ApplicationModel.Activation;
using Windows.Networking;
using Windows.Networking.Connectivity;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace TouchTestApp
{
    /// <summary>
    /// The start of the app: a Frame showing MainPage. Holds the settings the pages share.
    /// </summary>
    public sealed partial class App : Application
    {
        private static readonly TouchTestLibrary touchTestLib = new TouchTestLibrary();

        public App()
        {
            this.InitializeComponent();
        }

        public static TouchTestLibrary TouchTestLib
        {
            get { return touchTestLib; }
        }

        /// <summary>
        /// Whether PointerPage draws the internal HID frames instead of the OS pointer events.
        /// </summary>
        public static bool UseCustomHid { get; set; }
        public static bool DumpToFile { get; set; }
        public static string BackgroundImageFileName { get; set; }

        /// <summary>
        /// The indicator switches MainPage sets and FingerVisualization reads: all indicators, the
        /// pointer trails, the finger legend and the hover indicator (the crosshair on each contact).
        /// </summary>
        public static bool DrawIndicatorsMaster { get; set; }
        public static bool DrawPointerTrails { get; set; }
        public static bool DrawFingerLegend { get; set; }
        public static bool DrawHoverIndicator { get; set; }

        /// <summary>
        /// The phone's first IPv4 address on a local network, or null when it has none.
        /// </summary>
        public static string LocalIP
        {
            get
            {
                foreach (HostName hostName in NetworkInformation.GetHostNames())
                {
                    if (hostName.Type == HostNameType.Ipv4 && hostName.IPInformation != null)
                    {
                        return hostName.CanonicalName;
                    }
                }
                return null;
            }
        }

        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            ShowMainPage();
            Window.Current.Activate();
        }

        /// <summary>
        /// The file picker's answer comes back as an activation; MainPage takes it.
        /// </summary>
        protected override void OnActivated(IActivatedEventArgs args)
        {
            MainPage page = ShowMainPage();
            FileOpenPickerContinuationEventArgs picked = args as FileOpenPickerContinuationEventArgs;
            if (picked != null && page != null)
            {
                page.ContinueFileOpenPicker(picked);
            }
            Window.Current.Activate();
        }

        /// <summary>
        /// Creates the frame and MainPage when the app isn't running yet; returns the page shown
        /// if it is MainPage.
        /// </summary>
        private static MainPage ShowMainPage()
        {
            Frame rootFrame = Window.Current.Content as Frame;
            if (rootFrame == null)
            {
                rootFrame = new Frame();
                Window.Current.Content = rootFrame;
            }
            if (rootFrame.Content == null)
            {
                if (!rootFrame.Navigate(typeof(MainPage)))
                {
                    throw new Exception("Failed to create initial page");
                }
            }
            return rootFrame.Content as MainPage;
        }
    }
}
