/*
 * Draws an indicator for each pointer contact on a XAML panel: a dashed crosshair, a tip circle,
 * slope and Z lines, an id label and a trail of recent strokes. Attach must run after
 * MaxFingerCount and the static colors are set, because it builds that many Finger objects and
 * each one adds its shapes to the panel once. SetFinger looks up a contact id through find and
 * passes the sample to that finger's Set. find returns the finger already holding the id, or else
 * gives the id to the first finger that is not present. Set moves the shapes, extends the trail
 * while touching, and shows or hides the finger. A sample with present false frees the finger so
 * another id can claim it. The static App flags decide which shapes are shown and are read again
 * on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Windows.Foundation;
using Windows.UI;
using Windows.UI.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Shapes;

namespace TouchTestApp
{
    class FingerVisualization
    {
        /// <summary>
        /// One pooled indicator with a fixed slot id. Its shapes are created once, and find
        /// reassigns its contact id as contacts come and go.
        /// </summary>
        private class Finger
        {
            private int id_; 
            private int slotId_;
            /// <summary>
            /// Setting the id also gives the trail its stroke brush, chosen by slot rather than by
            /// id. Until find first assigns an id, the trail has no stroke.
            /// </summary>
            public int Id { get { return id_; } set { id_ = value; _Path.Stroke = new SolidColorBrush(FingerVisualization.GetFingerColor(this.slotId_)); _Path.StrokeStartLineCap = PenLineCap.Round; _Path.StrokeEndLineCap = PenLineCap.Round; } }                                                        // Contact id.
            public int SlotId { get { return slotId_; } }                                                 // Enumeration id.
            public int X { get; set; }
            public int Y { get; set; }
            public int Z { get; set; }
            public bool IsPresent
            {
                get
                {
                    return this.present_;
                }
                set
                {
                    this.present_ = value;
                    // Shapes appear only when both the finger is present and
                    // App.DrawIndicatorsMaster is set; any other combination hides them.
                    if (this.present_ && App.DrawIndicatorsMaster)
                    {
                        Show();
                    }
                    else
                    {
                        Hide();
                    }
                }
            }
            /// <summary>
            /// Set writes this field directly and bypasses the IsPresent setter, so Set decides for
            /// itself when to call Show or Hide.
            /// </summary>
            private bool present_;
            private TextBlock _Legend = new TextBlock();
            private Line _X = new Line();
            private Line _Y = new Line();
            private Line _Angle = new Line();
            private Ellipse _Tip = new Ellipse();
            private Line _Z = new Line();
            private Path _Path = new Path();
            private int slopeX_;
            private int slopeY_;
            /// <summary>
            /// True between a touch-down sample and the next touch-up or absent sample. A new trail
            /// figure starts only on the change from false to true.
            /// </summary>
            private bool touching_;
            /// <summary>
            /// One-based index of the figure that receives new segments; 0 means there is no
            /// current figure.
            /// </summary>
            private int currentFigureIndex;
            /// <summary>
            /// The brushes copy the static colors when the finger is constructed. Color is a value
            /// type, so later changes to VisualizationColor or VisualizationAccentColor do not
            /// reach existing fingers.
            /// </summary>
            private SolidColorBrush _TipNoTouchBrush = new SolidColorBrush(FingerVisualization.VisualizationColor);
            private SolidColorBrush _TipTouchBrush = new SolidColorBrush(FingerVisualization.VisualizationAccentColor);
            private SolidColorBrush _TipGhostFingerBrush = new SolidColorBrush(Colors.Red);


            /// <summary>
            /// Crosshair shapes are added to the parent only if App.DrawHoverIndicator is set at
            /// construction; the legend and trail path are always added.
            /// </summary>
            public Finger(Panel parent, int slotId)
            {
                this.slotId_ = slotId;
                Hide();
                IsPresent = false;


                _X.StrokeThickness = 2;
                _Y.StrokeThickness = 2;
                _Angle.StrokeThickness = 2;
                _Z.StrokeThickness = 2;

                _Y.Stroke = new SolidColorBrush(FingerVisualization.VisualizationColor);
                _X.Stroke = new SolidColorBrush(FingerVisualization.VisualizationColor);
                _Angle.Stroke = new SolidColorBrush(FingerVisualization.VisualizationColor);
                _Z.Stroke = new SolidColorBrush(FingerVisualization.VisualizationColor);
                _Tip.StrokeThickness = 2;
                _Tip.Stroke = _TipNoTouchBrush;
                // The tip is placed by its transform from the panel's top left corner.
                _Tip.Width = TipDiameter;
                _Tip.Height = TipDiameter;
                _Tip.HorizontalAlignment = HorizontalAlignment.Left;
                _Tip.VerticalAlignment = VerticalAlignment.Top;
                _Tip.RenderTransformOrigin = new Point(0.5, 0.5);
                _Tip.RenderTransform = new CompositeTransform();

                // Horizontal line dashed:
                var dashesX = new DoubleCollection();
                // Dash lengths are multiples of the stroke thickness, so with thickness 2 this
                // draws 2 px dashes with 2 px gaps.
                dashesX.Add(1);
                dashesX.Add(1);
                _X.StrokeDashArray = dashesX;

                // Vertical line dashed:
                var dashesY = new DoubleCollection();
                dashesY.Add(1);
                dashesY.Add(1);
                _Y.StrokeDashArray = dashesY;

                _Legend.Text = "";
                _Legend.FontSize = 20;
                _Legend.Height = 20;
                _Legend.Width = 100;

                _Legend.HorizontalAlignment = HorizontalAlignment.Left;
                _Legend.VerticalAlignment = VerticalAlignment.Top;

                _Legend.Foreground = new SolidColorBrush(FingerVisualization.GetFingerColor(slotId_));
                _Legend.RenderTransform = new CompositeTransform();

                _Path.Data = new PathGeometry();

                _Path.StrokeThickness = 3; // Thick the line a bit.
                // Trail visibility is read from App.DrawPointerTrails only here; call
                // UpdatePathVisibility again after that flag changes.
                UpdatePathVisibility();


                // With hit testing off, pointer input passes through the overlay shapes to
                // whatever lies beneath them on the panel.
                _Legend.IsHitTestVisible = false;
                _X.IsHitTestVisible = false;
                _Y.IsHitTestVisible = false;
                _Angle.IsHitTestVisible = false;
                _Tip.IsHitTestVisible = false;
                _Z.IsHitTestVisible = false;
                _Path.IsHitTestVisible = false;

                // Children added later draw on top, so the trail path covers the crosshair and
                // tip.
                parent.Children.Add(_Legend);
                if (App.DrawHoverIndicator)
                {
                    parent.Children.Add(_X);
                    parent.Children.Add(_Y);
                    parent.Children.Add(_Tip);
                    parent.Children.Add(_Angle);
                    parent.Children.Add(_Z);
                }
                parent.Children.Add(_Path);
            }

            public void ClearTrails()
            {
                // After this reset, AddStroke does nothing until the next touch-down starts a
                // figure. touching_ is left as it is, so a contact still down when trails are
                // cleared draws nothing more until it lifts and touches again.
                _Path.Data = new PathGeometry();
                currentFigureIndex = 0;
            }

            public void Set(PointerPoint pp, bool present)
            {
                // The raw position is truncated to int. Presence also counts as touch, so any
                // present pointer draws a trail.
                Set((int)pp.RawPosition.X, (int)pp.RawPosition.Y, 0, 0, 0, present, present, 255);
            }

            public void Set(int x, int y, int z, int slopeX, int slopeY, bool present, bool touch, int confidence)
            {
                Set(x, y, z, slopeX, slopeY, present, touch, confidence, 0, 0, 0, false, 0);
            }

            public void Set(int x, int y, int z, int slopeX, int slopeY, bool present, bool touch, int confidence, double objectRadiusLong, double objectRadiusShort, double objectRotationAngle, bool isShapeValid, double touchPressure)
            {
                // The crosshair is updated only under the same flag that made the constructor add
                // it to the panel.
                if (App.DrawHoverIndicator)
                {
                    _X.X1 = 0;
                    _X.X2 = FingerVisualization.SceneWidth;
                    _X.Y1 = y;
                    _X.Y2 = y;

                    _Y.Y1 = 0;
                    _Y.Y2 = FingerVisualization.SceneHeight;
                    _Y.X1 = x;
                    _Y.X2 = x;

                    // The slope is scaled down by 20, so slopeX 200 puts the line's end 10 px to
                    // the left of the contact.
                    _Angle.X1 = x;
                    _Angle.Y1 = y;
                    _Angle.X2 = x - (slopeX / 20f);
                    _Angle.Y2 = y - (slopeY / 20f);

                    _Z.X1 = x;
                    _Z.Y1 = y;
                    _Z.X2 = x;
                    _Z.Y2 = y - (0.2 * z);

                    ((CompositeTransform)_Tip.RenderTransform).TranslateX = x - TipDiameter / 2;
                    ((CompositeTransform)_Tip.RenderTransform).TranslateY = y - TipDiameter / 2;
                }

                var geometry = (PathGeometry)_Path.Data;

                // Trail handling runs before the Z threshold check below, so a contact suppressed
                // there still extends its trail.
                if (present)
                {                    
                    if (touch)
                    {
                        if (!touching_)
                        {
                            touching_ = true;
                            // Touch down.
                            
                            if (geometry.Figures.Count >= 5)
                            {
                                geometry.Figures.RemoveAt(0);
                                currentFigureIndex--;
                            }
                            PathFigure figure = new PathFigure();
                            figure.StartPoint = new Point(x, y);
                            figure.IsClosed = false;
                            figure.IsFilled = false;
                            geometry.Figures.Add(figure);
                            currentFigureIndex++;

                            AddStroke(x, y, touch);
                        }
                        else
                        {
                            AddStroke(x, y, touch);
                        }
                        _Tip.Stroke = _TipTouchBrush;
                    }
                    else
                    {
                        // Touch up.
                        if (touching_)
                        {
                            // Records the lift point as a last segment. It passes true because
                            // AddStroke ignores touch false.
                            AddStroke(x, y, true);
                            touching_ = false;
                        }
                        _Tip.Stroke = _TipNoTouchBrush;
                    }
                }

                // If needed, supress a finger that max threshold is less than FingerVisualization.ZThreshold.
                if (present && FingerVisualization.ZThreshold != 0 && z > FingerVisualization.ZThreshold)
                {
                    present = false;
                }

                // If needed, supress a finger that max threshold is less than FingerVisualization.ZThreshold.
                if (present && FingerVisualization.ZThreshold != 0 && z > FingerVisualization.ZThreshold)
                {
                    present = false;
                }

                // Update visibility states.
                if (this.present_ != present || present == false)
                {
                    this.present_ = present;
                    if (present)
                    {
                        Show();
                    }
                    else
                    {
                        // Clearing touching_ makes this slot's next touch start a new figure
                        // instead of extending the old one.
                        if (touching_)
                        {
                            touching_ = false;
                        }
                        Hide();                        
                        // Absent fingers skip the legend update below.
                        return;
                    }
                }

                // Update screen.
                if (App.DrawFingerLegend)
                {
                    this._Legend.Text = this.id_.ToString();
                    // Beside the tip's right edge, level with its top, clear of the contact point.
                    ((CompositeTransform)_Legend.RenderTransform).TranslateX = x + TipDiameter / 2;
                    ((CompositeTransform)_Legend.RenderTransform).TranslateY = y - TipDiameter / 2;
                }
                else
                {
                    // The legend stays hidden whenever DrawFingerLegend is off, even if Show made
                    // it visible earlier.
                    HideLegend();
                }
            }

            private void AddStroke(int x, int y, bool touch)
            {
                // Returns early when the sample is not a touch, when there is no current figure
                // (index 0, as after ClearTrails), or when the index is past the figure count.
                if (!touch)
                {
                    return;
                }

                var geometry = (PathGeometry)_Path.Data;
                LineSegment seg = new LineSegment();
                seg.Point = new Point(x, y);
                if (currentFigureIndex < 1 || geometry.Figures.Count < currentFigureIndex)
                {
                    return;
                }
                geometry.Figures[currentFigureIndex - 1].Segments.Add(seg);
            }

            public void Show()
            {
                // The master flag gates everything; the crosshair group and the legend then each
                // have their own flag.
                if (!App.DrawIndicatorsMaster)
                {
                    return;
                }
                if (App.DrawHoverIndicator)
                {
                    _X.Visibility = Visibility.Visible;
                    _Y.Visibility = Visibility.Visible;
                    _Tip.Visibility = Visibility.Visible;
                    _Angle.Visibility = Visibility.Visible;
                    _Z.Visibility = Visibility.Visible;
                }
                if (App.DrawFingerLegend)
                {
                    _Legend.Visibility = Visibility.Visible;
                }
            }

            /// <summary>
            /// The trail path is left alone, so trails stay on screen after a finger leaves. Only
            /// UpdatePathVisibility and ClearTrails affect them.
            /// </summary>
            public void Hide()
            {
                _X.Visibility = Visibility.Collapsed;
                _Y.Visibility = Visibility.Collapsed;
                _Tip.Visibility = Visibility.Collapsed;
                _Angle.Visibility = Visibility.Collapsed;
                _Z.Visibility = Visibility.Collapsed;
                HideLegend();
            }

            private void HideLegend()
            {
                _Legend.Visibility = Visibility.Collapsed;
            }

            public void UpdatePathVisibility()
            {
                if (App.DrawPointerTrails)
                {
                    ShowPath();
                }
                else
                {
                    HidePath();
                }
            }

            private void HidePath()
            {
                _Path.Visibility = Visibility.Collapsed;
            }

            private void ShowPath()
            {
                _Path.Visibility = Visibility.Visible;
            }
        }

        private static Color[] m_fingerColors =
        {
            Colors.Blue,
            Colors.Red,
            Colors.Green,
            Colors.Purple,
            Colors.Brown,
        };

        private static double m_appScaleFactor = 2.25;
        /// <summary>
        /// Size of the circle drawn on each contact, in view pixels.
        /// </summary>
        private const int TipDiameter = 40;
        private Windows.UI.Xaml.Controls.Panel m_parent;
        public int MaxFingerCount { get; set; }
        public bool ShowLegend { get; set; }
        private List<Finger> m_fingers = new List<Finger>();
        /// <summary>
        /// 0 turns suppression off. Otherwise a present sample with z above this value is treated
        /// as absent.
        /// </summary>
        public static uint ZThreshold { get; set; }
        public static Color VisualizationColor { get; set; }
        public static Color VisualizationAccentColor { get; set; }
        /// <summary>
        /// Scene size sets the length of the crosshair lines and is read on every Set.
        /// </summary>
        public static int SceneHeight { get; set; }
        public static int SceneWidth { get; set; }

        private static Color[] _visualizationColors =
        {
            Colors.Blue,
            Colors.Green,
            Colors.Fuchsia,
            Colors.Cyan,
            Colors.Orange,
            Colors.Red,
            Colors.Gold,
            Colors.Yellow,
            Colors.Violet,
            Colors.Gray,
        };

        /// <summary>
        /// Colors repeat every ten slots: slot 12 maps to index 2, Fuchsia, the same as slot 2.
        /// </summary>
        private static Color GetFingerColor(int id)
        {
            return _visualizationColors[id % _visualizationColors.Length];
        }

        public FingerVisualization()
        {
        }

        /// <summary>
        /// Only the trails are cleared; fingers keep their ids and presence.
        /// </summary>
        public void ClearTrails()
        {
            foreach (var finger in m_fingers)
            {
                finger.ClearTrails();
            }
        }

        /// <summary>
        /// Slot ids run from 0 to MaxFingerCount - 1. If MaxFingerCount is 0, no fingers exist, so
        /// every SetFinger finds nothing and does nothing.
        /// </summary>
        public void Attach(Panel parent)
        {
            m_parent = parent;

            for (int i = 0; i < MaxFingerCount; i++)
            {
                Finger fg = new Finger(m_parent, i);
                m_fingers.Add(fg);
            }
        }

        /// <summary>
        /// If no finger matches and none is free, the sample is dropped.
        /// </summary>
        public void SetFinger(PointerPoint pp, bool present)
        {
            Finger fg = find((int)pp.PointerId);
            if (fg != null)
            {
                fg.Set(pp, present);
            }
        }

        public void SetFinger(int id, int x, int y, int z, bool present, bool touch)
        {
            Finger fg = find(id);
            if (fg != null)
            {
                fg.Set(x, y, z, 0, 0, present, touch, 255);
            }
        }

        /// <summary>
        /// First pass: the finger holding the id. Every finger starts with Id 0, so id 0 matches
        /// slot 0 before any reassignment. Second pass: the first finger not present takes the id,
        /// but stays not present until Set runs. Returns null when all fingers are present.
        /// </summary>
        private Finger find(int id)
        {
            Finger candidate = null;

            foreach (Finger fg in m_fingers)
            {
                if (fg.Id == id)
                {
                    return fg;
                }
            }

            foreach (Finger fg in m_fingers)
            {
                if (!fg.IsPresent)
                {
                    candidate = fg;
                    candidate.Id = id;
                    break;
                }
            }

            return candidate;
        }
    }
}
