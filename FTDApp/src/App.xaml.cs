using System;
using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

using Lumia.TracingLib;

namespace FTDApp
{
    /// <summary>
    /// The start of the app: on launch a Frame shows HubPage.
    /// </summary>
    public sealed partial class App : Application
    {
        public App()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Creates the frame on the first launch; a later launch only brings the app forward.
        /// </summary>
        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            Tracer.Enter("App.OnLaunched()");
            Frame rootFrame = Window.Current.Content as Frame;

            if (rootFrame == null)
            {
                rootFrame = new Frame();
                Window.Current.Content = rootFrame;
            }

            if (rootFrame.Content == null)
            {
                if (!rootFrame.Navigate(typeof(HubPage), e.Arguments))
                {
                    throw new Exception("Failed to create initial page");
                }
            }

            Window.Current.Activate();
            Tracer.Exit("App.OnLaunched()");
        }
    }
}
