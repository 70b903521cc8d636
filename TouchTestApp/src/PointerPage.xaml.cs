/*
 * Draws touch contacts on touchPanel and writes one record per contact event to
 * App.TouchTestLib.TestOutput. Input takes one of two paths: the OS pointer handlers feed
 * OnPointer, or, when App.UseCustomHid is set, HID pen frames from App.TouchTestLib are moved onto
 * the UI thread and drawn point by point. The FingerVisualization is attached only once the panel
 * has loaded and its size is known. OnNavigatedTo hooks the Back button and the HID frames, and
 * OnNavigatedFrom unhooks both, so the page reacts to them only while it is shown.
 */
using System;
using TouchTestLib;
using Windows.Phone.UI.Input;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

namespace TouchTestApp
{
    /// <summary>
    /// The touch screen: draws each contact and hands its record to TestOutput. With
    /// App.UseCustomHid the internal HID frames are used instead of the OS pointer events.
    /// </summary>
    public sealed partial class PointerPage : Page
    {
        /// <summary>
        /// Handed to FingerVisualization as MaxFingerCount when the panel loads.
        /// </summary>
        private const int MaxFingers = 10;
        /// <summary>
        /// The driver's pen status bit for a pen in range.
        /// </summary>
        private const int PenInRange = 32;

        private readonly FingerVisualization fingers = new FingerVisualization();
        /// <summary>
        /// The first record's interval is measured from when the page was built.
        /// </summary>
        private DateTime lastRecordTime = DateTime.Now;

        public PointerPage()
        {
            this.InitializeComponent();
            // These colors are static, so every FingerVisualization uses them.
            FingerVisualization.VisualizationColor = Colors.White;
            FingerVisualization.VisualizationAccentColor = Colors.Yellow;
        }

        /// <summary>
        /// The panel's size is known once it is loaded.
        /// </summary>
        private void touchPanel_Loaded(object sender, RoutedEventArgs e)
        {
            fingers.MaxFingerCount = MaxFingers;
            FingerVisualization.SceneWidth = (int)touchPanel.ActualWidth;
            FingerVisualization.SceneHeight = (int)touchPanel.ActualHeight;
            fingers.Attach(touchPanel);
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            // Removed again in OnNavigatedFrom, so a page left behind in the back stack doesn't
            // react to Back.
            HardwareButtons.BackPressed += HardwareButtons_BackPressed;
            if (App.UseCustomHid)
            {
                // The handler is subscribed before frames are started, so the first frames aren't
                // missed.
                App.TouchTestLib.PenFrameReceived += TouchTestLib_PenFrameReceived;
                App.TouchTestLib.StartHidFrames();
            }

            if (App.BackgroundImageFileName != null)
            {
                try
                {
                    // A missing file, a denied path or data that isn't an image all land in the
                    // catch below.
                    StorageFile file = await StorageFile.GetFileFromPathAsync(App.BackgroundImageFileName);
                    using (IRandomAccessStream stream = await file.OpenReadAsync())
                    {
                        BitmapImage bitmap = new BitmapImage();
                        await bitmap.SetSourceAsync(stream);
                        backgroundImage.Source = bitmap;
                    }
                }
                catch (Exception)
                {
                    // Without its image the panel stays plain.
                }
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            HardwareButtons.BackPressed -= HardwareButtons_BackPressed;
            // These run whether or not HID was used; removing a handler that was never added does
            // nothing.
            App.TouchTestLib.PenFrameReceived -= TouchTestLib_PenFrameReceived;
            App.TouchTestLib.StopHidFrames();
        }

        private void HardwareButtons_BackPressed(object sender, BackPressedEventArgs e)
        {
            // When the frame can't go back, the press is left unhandled and the phone leaves the
            // app.
            if (Frame.CanGoBack)
            {
                e.Handled = true;
                Frame.GoBack();
            }
        }

        private void touchPanel_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            OnPointer(e.GetCurrentPoint(touchPanel), OutputFormatter.EventType.Down, true);
        }

        private void touchPanel_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            PointerPoint point = e.GetCurrentPoint(touchPanel);
            // Moves without contact, such as hover, are neither drawn nor recorded.
            if (point.IsInContact)
            {
                OnPointer(point, OutputFormatter.EventType.Move, true);
            }
        }

        private void touchPanel_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            OnPointer(e.GetCurrentPoint(touchPanel), OutputFormatter.EventType.Up, false);
        }

        /// <summary>
        /// Draws the contact and hands on its record, with the time since the record before.
        /// </summary>
        private void OnPointer(PointerPoint point, OutputFormatter.EventType type, bool present)
        {
            if (App.UseCustomHid)
            {
                // With custom HID the frames do the drawing, so the OS events are ignored and no
                // contact is drawn or logged twice.
                return;
            }

            fingers.SetFinger(point, present);
            DateTime now = DateTime.Now;
            // The record carries the gap since the record before: records at 10.000 s and 10.016 s
            // give 16 ms.
            App.TouchTestLib.TestOutput.WriteRecord(OutputFormatter.GetOutputString(point, type, now, now - lastRecordTime));
            lastRecordTime = now;
        }

        /// <summary>
        /// Frames come on the driver's thread, so they are drawn on the UI thread.
        /// </summary>
        private async void TouchTestLib_PenFrameReceived(PenInfo frame)
        {
            // UI elements may be touched only from the UI thread, so all drawing and writing
            // happens inside this callback.
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, delegate()
            {
                foreach (PenPoint point in frame.PenPoints)
                {
                    // A point is touching only when its status is Down, but it is drawn when it is
                    // touching or its PenState has the in-range bit: PenState 32 with any other
                    // status draws a hovering point.
                    bool touch = point.Status == PenPointStatus.Down;
                    fingers.SetFinger((int)point.Id, (int)point.X, (int)point.Y, (int)point.Z, touch || (point.PenState & PenInRange) != 0, touch);
                }

                string record = OutputFormatter.GetOutputString(frame);
                // An empty string from the formatter means the frame has nothing to record.
                if (record != string.Empty)
                {
                    App.TouchTestLib.TestOutput.WriteRecord(record);
                }
            });
        }
    }
}
