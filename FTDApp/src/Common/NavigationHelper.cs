using System;
using Windows.Phone.UI.Input;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace FTDApp.Common
{
    public delegate void LoadStateEventHandler(object sender, LoadStateEventArgs e);
    public delegate void SaveStateEventHandler(object sender, SaveStateEventArgs e);

    /// <summary>
    /// Raises LoadState and SaveState from the page's OnNavigatedTo and OnNavigatedFrom, and takes
    /// the hardware Back button back while the page is shown and the frame can go back.
    /// </summary>
    public class NavigationHelper
    {
        private readonly Page page;

        public event LoadStateEventHandler LoadState;
        public event SaveStateEventHandler SaveState;

        public NavigationHelper(Page page)
        {
            this.page = page;
        }

        public void OnNavigatedTo(NavigationEventArgs e)
        {
            HardwareButtons.BackPressed += this.HardwareButtons_BackPressed;
            if (this.LoadState != null)
            {
                this.LoadState(this, new LoadStateEventArgs(e.Parameter));
            }
        }

        public void OnNavigatedFrom(NavigationEventArgs e)
        {
            HardwareButtons.BackPressed -= this.HardwareButtons_BackPressed;
            if (this.SaveState != null)
            {
                this.SaveState(this, new SaveStateEventArgs());
            }
        }

        /// <summary>
        /// Left unhandled when the frame can't go back, so the phone leaves the app.
        /// </summary>
        private void HardwareButtons_BackPressed(object sender, BackPressedEventArgs e)
        {
            Frame frame = this.page.Frame;
            if (frame != null && frame.CanGoBack)
            {
                e.Handled = true;
                frame.GoBack();
            }
        }
    }

    /// <summary>
    /// LoadState's data: the parameter the page was navigated to with.
    /// </summary>
    public class LoadStateEventArgs : EventArgs
    {
        public LoadStateEventArgs(object navigationParameter)
        {
            this.NavigationParameter = navigationParameter;
        }

        public object NavigationParameter { get; private set; }
    }

    /// <summary>
    /// SaveState's data; the pages save nothing.
    /// </summary>
    public class SaveStateEventArgs : EventArgs
    {
    }
}
