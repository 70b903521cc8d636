/*
 * Settings and control page for the touch test app. On first load it restores network and drawing
 * options from local settings, reports the HID status, and sets up the custom HID checkbox.
 * UpdateButtonStates then keeps the controls in step with the static App flags and the shared
 * TestOutput object. Settings are saved when leaving the page or pressing back, and reloaded on
 * each later return. Network sending starts asynchronously: the click handler configures
 * TestOutput and waits for NetworkSenderConnected. A background image is picked in two steps,
 * btnBgImage_Click and then ContinueFileOpenPicker.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.Phone.UI.Input;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;

namespace TouchTestApp
{
    /// <summary>
    /// An empty page that can be used on its own or navigated to within a Frame.
    /// </summary>
    public sealed partial class MainPage
    {
        /// <summary>
        /// Set by the first Loaded event and never cleared, so the one-time setup runs once and
        /// OnNavigatedTo reloads settings only on later visits.
        /// </summary>
        private bool m_initialized;

        void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (!m_initialized) // avoid handling OnNavigateTo as a subsequent reload
            {
                m_initialized = true;

                // Restores saved fields and App flags; it already ends with its own
                // UpdateButtonStates call.
                LoadAppSettings();
                UpdateButtonStates();

                // Not affected by OnNavigateTo
                Windows.Phone.UI.Input.HardwareButtons.BackPressed += HardwareButtons_BackPressed;

                // The protocol LoadAppSettings set from the saved choice, TCP when none was saved.
                btnTCP.IsChecked = App.TouchTestLib.TestOutput.UseTCP;
                if (App.LocalIP != null)
                {
                    string ip = App.LocalIP;
                    // Shows this device's address with the TestOutput incoming port, which a peer
                    // needs when incoming connections are used.
                    txtLocalIP.Text = ip + ":" + TouchTestLib.TestOutput.IncomingPort;

                    // Just initialize IP address to local ip by default, when no address was saved
                    if (ReadValue("networkAddress", null) == null)
                    {
                        txtIP.Text = ip.Substring(0, ip.LastIndexOf('.') + 1); // up to last segment separator
                        // This also replaces the "50000" default that LoadAppSettings wrote
                        // moments earlier, but only when no address was ever saved.
                        txtPort.Text = "5000";
                    }
                }
                else
                    txtLocalIP.Text = "N/A";

                // Update header msg to reflect availability of the HID interface
                switch (App.TouchTestLib.CustomHIDAvailable)
                {
                    case TouchTestLib.HidAvailability.Available:
                        txtOutput.Text += "Internal HID interface available, raw touch input will be used.\n";
                        break;
                    case TouchTestLib.HidAvailability.AvailableButDriverNotInRnDMode:
                        txtOutput.Text += "RnD mode in internal HID interface not available, falling back to OS provided pointer events.\n";
                        break;
                    case TouchTestLib.HidAvailability.Unknown:
                        txtOutput.Text += "Internal HID interface availability unknown, falling back to OS provided pointer events.\n";
                        break;
                    case TouchTestLib.HidAvailability.Unavailable:
                        txtOutput.Text += "Internal HID interface unavailable, falling back to OS provided pointer events.\n";
                        break;
                    default:
                        break;
                }
                // Only Available enables the option; Unknown and every other value disable the
                // checkbox and leave App.UseCustomHid as it was.
                if (App.TouchTestLib.CustomHIDAvailable != TouchTestLib.HidAvailability.Available)
                {
                    chkCustomHid.IsEnabled = false;
                }
                else
                {
                    // By default use the custom HID everytime if it's available
                    chkCustomHid.IsChecked = true;
                    App.UseCustomHid = true;
                }
            }
        }

        void HardwareButtons_BackPressed(object sender, BackPressedEventArgs e)
        {
            // Nothing necessary for back navigation
            SaveAppSettings();
            // Left unhandled so the platform's default back behavior still runs after saving.
            e.Handled = false;
        }

        protected override void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            // On first navigation this runs before Loaded, which loads the settings itself; later
            // returns, for example from PointerPage, reload what OnNavigatingFrom saved.
            if (m_initialized) // Avoid reloading on startup
                LoadAppSettings();
        }

        protected override void OnNavigatingFrom(Windows.UI.Xaml.Navigation.NavigatingCancelEventArgs e)
        {
            // Saves before leaving, so values changed here survive the trip to PointerPage and
            // come back through OnNavigatedTo.
            SaveAppSettings();
            base.OnNavigatingFrom(e);
        }

        private void btnPointerPage_Click(object sender, RoutedEventArgs e)
        {
            Frame.Navigate(typeof(PointerPage));
        }

        private void dumpButton_Click(object sender, RoutedEventArgs e)
        {
            App.DumpToFile = !App.DumpToFile;
            UpdateButtonStates();
            if(App.DumpToFile)
            {
                // Frame saving is prepared here, but the dump only starts when [Start] is pressed.
                App.TouchTestLib.TestOutput.InitFrameSaving();
                txtOutput.Text += "Press [Start] to begin dumping frames to file.\n";
                txtOutput.Text += "Frames will be saved to " + App.TouchTestLib.TestOutput.DumpFileName + ".\n";

            }
            else
            { 
                App.TouchTestLib.TestOutput.FrameSavingFinished();
            }
        }

        /// <summary>
        /// Pushes App flags and TestOutput state into the controls, and also forces UseTCP to true
        /// while incoming is checked. Almost every handler on this page ends with a call to it.
        /// </summary>
        void UpdateButtonStates()
        {
            // While a connection is pending, the "Waiting.." label stays until the connected
            // handler calls this again and shows "On" or "Off".
            wifiButton.Content = App.TouchTestLib.TestOutput.SendToNetwork ? "On" : "Off";
            if(chkIncoming.IsChecked == true)
            {
                App.TouchTestLib.TestOutput.UseTCP = true; // INcomng connections must be TCP
                btnUDP.IsEnabled = false;
                txtIP.IsEnabled = false;
                txtPort.IsEnabled = false;
            }
            else
            {
                btnUDP.IsEnabled = true;
                txtIP.IsEnabled = true;
                txtPort.IsEnabled = true;
            }

            chkPointerTrails.IsChecked = App.DrawPointerTrails;
            chkFingerLegend.IsChecked = App.DrawFingerLegend;
            chkHoverIndicator.IsChecked = App.DrawHoverIndicator;
            // The master switch only enables or disables the three indicator checkboxes; their
            // checked values still come from their own flags.
            chkPointerTrails.IsEnabled = App.DrawIndicatorsMaster;
            chkFingerLegend.IsEnabled = App.DrawIndicatorsMaster;
            chkHoverIndicator.IsEnabled = App.DrawIndicatorsMaster;
            btnIndicatorMaster.Background = new Windows.UI.Xaml.Media.SolidColorBrush(App.DrawIndicatorsMaster ? Windows.UI.Colors.Green : Windows.UI.Colors.Red);

            // Only selects TCP; when UseTCP is false the radio buttons are left as the user set
            // them.
            if (App.TouchTestLib.TestOutput.UseTCP)
            {
                btnTCP.IsChecked = true;
            }
        }

        private void wifiButton_Click(object sender, RoutedEventArgs e)
        {
            var testOutput = App.TouchTestLib.TestOutput;
            try
            {
                if (!testOutput.SendToNetwork)
                {
                    // Stays disabled until TestOutput_NetworkSenderConnected, or the failure below,
                    // re-enables it, so a second click can't start another connection attempt while
                    // one is pending.
                    wifiButton.IsEnabled = false;
                    // The radio choice is copied into TestOutput on each connect; address and port
                    // are passed on as raw text.
                    if (btnTCP.IsChecked == true)
                        testOutput.UseTCP = true;
                    else
                        testOutput.UseTCP = false;
                    testOutput.NetworkAddress = txtIP.Text;
                    testOutput.NetworkPort = txtPort.Text;
                    if (testOutput.ListenIncoming)
                        txtOutput.Text += "Waiting for incoming connection..\n";
                    else
                        txtOutput.Text += "Connecting to " + testOutput.NetworkAddress + ":" + testOutput.NetworkPort + "..\n";
                    wifiButton.Content = "Waiting..";
                    // Subscribing before setting SendToNetwork means a completion raised from
                    // inside that setter still reaches the handler.
                    testOutput.NetworkSenderConnected += TestOutput_NetworkSenderConnected;
                    testOutput.SendToNetwork = true;
                }
                else
                {
                    testOutput.SendToNetwork = false;
                    UpdateButtonStates();
                }
            }
            catch (Exception ex)
            {
                // Not waited for: the dialog needs this UI thread to complete.
                new MessageDialog("Error: " + ex.Message, "Network sender startup failed.").ShowAsync();
                // Any exception during setup turns sending back off and re-enables the button so
                // the user can retry.
                testOutput.SendToNetwork = false;
                UpdateButtonStates();
                wifiButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs the UI work on the page's dispatcher because it touches controls. It unsubscribes
        /// every time, so each connect click gets one notification.
        /// </summary>
        async void TestOutput_NetworkSenderConnected(AsyncStatus status, string error)
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate()
            {
                App.TouchTestLib.TestOutput.NetworkSenderConnected -= TestOutput_NetworkSenderConnected;
                UpdateButtonStates();
                wifiButton.IsEnabled = true;
                if(status != AsyncStatus.Completed)
                {
                    App.TouchTestLib.TestOutput.SendToNetwork = false;
                    // Needed because the UpdateButtonStates call above ran while SendToNetwork was
                    // still true and would have shown "On".
                    UpdateButtonStates();
                    txtOutput.Text += "Connection failed, error: " + error + "\n";
                }
                else
                    txtOutput.Text += "Connection established, press [Start] to begin sending data.\n";
            });
        }

        private void chkIncoming_Checked(object sender, RoutedEventArgs e)
        {
            // UpdateButtonStates then forces TCP and locks the UDP, IP and port fields, since
            // those only apply to outgoing connections.
            App.TouchTestLib.TestOutput.ListenIncoming = true;
            UpdateButtonStates();
        }

        private void chkIncoming_Unchecked(object sender, RoutedEventArgs e)
        {
            App.TouchTestLib.TestOutput.ListenIncoming = false;
            UpdateButtonStates();
        }

        private void btnIndicatorMaster_Click(object sender, RoutedEventArgs e)
        {
            App.DrawIndicatorsMaster = !App.DrawIndicatorsMaster;
            UpdateButtonStates();
        }

        private void chkPointerTrails_Checked(object sender, RoutedEventArgs e)
        {
            App.DrawPointerTrails = true;
            UpdateButtonStates();
        }

        private void chkPointerTrails_Unchecked(object sender, RoutedEventArgs e)
        {
            App.DrawPointerTrails = false;
            UpdateButtonStates();
        }

        private void chkFingerLegend_Checked(object sender, RoutedEventArgs e)
        {
            App.DrawFingerLegend = true;
            UpdateButtonStates();
        }

        private void chkFingerLegend_Unchecked(object sender, RoutedEventArgs e)
        {
            App.DrawFingerLegend = false;
            UpdateButtonStates();
        }

        private void chkHoverIndicator_Checked(object sender, RoutedEventArgs e)
        {
            App.DrawHoverIndicator = true;
            UpdateButtonStates();
        }

        private void chkHoverIndicator_Unchecked(object sender, RoutedEventArgs e)
        {
            App.DrawHoverIndicator = false;
            UpdateButtonStates();
        }

        private void chkCustomHid_Checked(object sender, RoutedEventArgs e)
        {
            App.UseCustomHid = true;
            UpdateButtonStates();
        }

        private void chkCustomHid_Unchecked(object sender, RoutedEventArgs e)
        {
            App.UseCustomHid = false;
            UpdateButtonStates();
        }

        private void btnBgImage_Click(object sender, RoutedEventArgs e)
        {
            var openPicker = new FileOpenPicker()
            {
                ViewMode = PickerViewMode.Thumbnail,
                SuggestedStartLocation = PickerLocationId.PicturesLibrary
            };
            openPicker.FileTypeFilter.Add(".jpg");
            openPicker.FileTypeFilter.Add(".jpeg");
            openPicker.FileTypeFilter.Add(".png");
            // On this platform the picker result does not come back to this method; it is
            // delivered later through ContinueFileOpenPicker.
            openPicker.PickSingleFileAndContinue();
        }

        /// <summary>
        /// Defaults when nothing is saved: address "100.100.100.", port "50000", TCP, incoming off,
        /// indicators master on, finger legend off, hover off, trails on.
        /// </summary>
        void LoadAppSettings()
        {
            txtIP.Text = ReadValue("networkAddress", "100.100.100.") as string;
            txtPort.Text = ReadValue("networkPort", "50000") as string;
            bool udp = Convert.ToBoolean(ReadValue("udp", false));
            if (udp)
                btnUDP.IsChecked = true;
            else
                btnTCP.IsChecked = true;
            // TestOutput is set directly so it matches the radio button chosen above.
            App.TouchTestLib.TestOutput.UseTCP = !udp;
            bool incoming = Convert.ToBoolean(ReadValue("incomingConnection", false));
            // Only ever checks the box; a false value leaves chkIncoming as it already was.
            if (incoming)
                chkIncoming.IsChecked = true;
            App.DrawIndicatorsMaster = Convert.ToBoolean(ReadValue("drawIndicatorsMaster", true));
            App.DrawFingerLegend = Convert.ToBoolean(ReadValue("fingerLegend", false));
            App.DrawHoverIndicator = Convert.ToBoolean(ReadValue("hoverIndicator", false));
            App.DrawPointerTrails = Convert.ToBoolean(ReadValue("pointerTrails", true));
            UpdateButtonStates();
        }

        /// <summary>
        /// A missing key reads as null here and yields defaultValue, so saved false values are
        /// returned as they are and are not replaced by the default.
        /// </summary>
        Object ReadValue(string key, Object defaultValue)
        {
            var s = ApplicationData.Current.LocalSettings;
            Object result = s.Values[key];
            if (result == null)
                return defaultValue;
            return result;
        }

        /// <summary>
        /// Custom HID and dump-to-file are not stored, so they start from their load-time values on
        /// each launch.
        /// </summary>
        void SaveAppSettings()
        {
            var s = ApplicationData.Current.LocalSettings;
            s.Values["networkAddress"] = txtIP.Text;
            s.Values["networkPort"] = txtPort.Text;
            // IsChecked is a nullable bool; LoadAppSettings reads it back through
            // Convert.ToBoolean.
            s.Values["udp"] = btnUDP.IsChecked;
            s.Values["pointerTrails"] = App.DrawPointerTrails;
            s.Values["incomingConnection"] = chkIncoming.IsChecked;
            s.Values["hoverIndicator"] = App.DrawHoverIndicator;
            s.Values["fingerLegend"] = App.DrawFingerLegend;
            s.Values["drawIndicatorsMaster"] = App.DrawIndicatorsMaster;
        }

        public async void ContinueFileOpenPicker(FileOpenPickerContinuationEventArgs fileOpenPickerContinuationEventArgs)
        {
            // A cancelled picker yields no files, and nothing is done; otherwise only the first
            // file is used.
            if (fileOpenPickerContinuationEventArgs.Files != null && fileOpenPickerContinuationEventArgs.Files.Count > 0)
            {
                string fileName = fileOpenPickerContinuationEventArgs.Files[0].Name;
                txtOutput.Text += "Loading " + fileName + "..\n";

                try
                {
                    // Disabled during the copy so PointerPage cannot be opened before
                    // BackgroundImageFileName points at the finished copy.
                    btnPointerPage.IsEnabled = false;
                    // Copy the image to a location this app can access (if not already there)
                    var file = await StorageFile.GetFileFromPathAsync(fileOpenPickerContinuationEventArgs.Files[0].Path);
                    // The copy goes to the temporary folder under the picked name, so picking a
                    // file with the same name replaces the earlier copy.
                    var outputFile = await ApplicationData.Current.TemporaryFolder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);
                    await file.CopyAndReplaceAsync(outputFile);
                    // Apply the image to the page
                    App.BackgroundImageFileName = outputFile.Path;
                    txtOutput.Text += fileName + " loaded.\n";
                }
                catch (Exception e)
                {
                    // Clears any earlier background, so a failed load leaves no image instead of a
                    // stale one.
                    App.BackgroundImageFileName = null;
                    txtOutput.Text += "Loading the image failed, error:" + e.Message + "\n";
                }
                finally
                {
                    // Re-enabled on both success and failure.
                    btnPointerPage.IsEnabled = true;
                }
            }
        }
    }
}
