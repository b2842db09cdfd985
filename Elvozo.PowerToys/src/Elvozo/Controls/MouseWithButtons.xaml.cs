/*
 * Code-behind for a drawn mouse icon whose button shapes are colored to show which buttons are
 * pressed. Three pressed-state properties share one callback that recolors the left, right and
 * middle shapes, and a fourth shows or hides the middle button. Three plain brush properties hold
 * the palette; each setter repaints through UpdateBrushes. The named shapes come from the markup,
 * so the constructor sets brushes only after InitializeComponent has created them.
 */
using System.Windows;
using System.Windows.Media;

namespace Elvozo.Controls
{
    /// <summary>
    /// Interaction logic for MouseWithButtons.xaml
    /// </summary>
    public partial class MouseWithButtons
    {
        /// <summary>
        /// The three pressed-state properties default to false and recolor the buttons as soon as
        /// they change.
        /// </summary>
        public static readonly DependencyProperty IsLeftButtonPressedProperty = DependencyProperty.Register("IsLeftButtonPressed", typeof(bool), typeof(MouseWithButtons), new PropertyMetadata(false, IsButtonPressedPropertyChanged));
        public static readonly DependencyProperty IsRightButtonPressedProperty = DependencyProperty.Register("IsRightButtonPressed", typeof(bool), typeof(MouseWithButtons), new PropertyMetadata(false, IsButtonPressedPropertyChanged));
        public static readonly DependencyProperty IsMiddleButtonPressedProperty = DependencyProperty.Register("IsMiddleButtonPressed", typeof(bool), typeof(MouseWithButtons), new PropertyMetadata(false, IsButtonPressedPropertyChanged));
        /// <summary>
        /// Defaults to hidden, so a new icon shows only left and right buttons until this is set.
        /// </summary>
        public static readonly DependencyProperty IsMiddleButtonShownProperty = DependencyProperty.Register("IsMiddleButtonShown", typeof(bool), typeof(MouseWithButtons), new PropertyMetadata(false, IsMiddleButtonShownPropertyChanged));


        public bool IsLeftButtonPressed
        {
            get { return (bool)GetValue(IsLeftButtonPressedProperty); }
            set { SetValue(IsLeftButtonPressedProperty, value); }
        }

        public bool IsRightButtonPressed
        {
            get { return (bool)GetValue(IsRightButtonPressedProperty); }
            set { SetValue(IsRightButtonPressedProperty, value); }
        }

        public bool IsMiddleButtonPressed
        {
            get { return (bool)GetValue(IsMiddleButtonPressedProperty); }
            set { SetValue(IsMiddleButtonPressedProperty, value); }
        }

        public bool IsMiddleButtonShown
        {
            get { return (bool)GetValue(IsMiddleButtonShownProperty); }
            set { SetValue(IsMiddleButtonShownProperty, value); }
        }

        /// <summary>
        /// Passes the new value directly instead of reading the property again.
        /// </summary>
        private static void IsMiddleButtonShownPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var mouseWithButtons = (MouseWithButtons)dependencyObject;
            mouseWithButtons.UpdateShownMiddleButton((bool)args.NewValue);
        }

        /// <summary>
        /// Plain fields rather than dependency properties; setting any of them through its property
        /// repaints every shape.
        /// </summary>
        private Brush _outlineButtonBrush;
        private Brush _releasedButtonBrush;
        private Brush _pressedButtonBrush;
        public Brush PressedButtonBrush {get { return _pressedButtonBrush; }
            set { _pressedButtonBrush = value; UpdateBrushes(); }
        }
        public Brush ReleasedButtonBrush {get { return _releasedButtonBrush; }
            set { _releasedButtonBrush = value; UpdateBrushes(); }
        }
        public Brush OutlineButtonBrush {get { return _outlineButtonBrush; }
            set { _outlineButtonBrush = value; UpdateBrushes(); }
        }

        /// <summary>
        /// InitializeComponent must run first because each brush setter touches the named shapes.
        /// Defaults are red for pressed, dark gray for released and black outlines.
        /// </summary>
        public MouseWithButtons()
        {
            InitializeComponent();

            PressedButtonBrush = Brushes.Red;
            ReleasedButtonBrush = Brushes.DarkGray;
            OutlineButtonBrush = Brushes.Black;

            // Repaints again when loaded so the shapes show the current brushes and states.
            this.Loaded += (sender, args) => UpdateBrushes();
        }

        private static void IsButtonPressedPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var mouseWithButtons = (MouseWithButtons)dependencyObject;
            mouseWithButtons.UpdateButtonPressed();
        }

        /// <summary>
        /// The outline brush is applied to the middle button's stroke first, but
        /// UpdateButtonPressed then overwrites that stroke with the pressed or released brush, so
        /// the middle button always shows its state.
        /// </summary>
        private void UpdateBrushes()
        {
            Outline1Path.Stroke = OutlineButtonBrush;
            Outline2Path.Stroke = OutlineButtonBrush;
            Outline3Path.Stroke = OutlineButtonBrush;

            MiddleButtonPath.Stroke = OutlineButtonBrush;
            BaseFillPath.Fill = ReleasedButtonBrush;

            UpdateButtonPressed();
            UpdateShownMiddleButton(IsMiddleButtonShown);
        }

        /// <summary>
        /// Left and right buttons show state through their fill, the middle button through its
        /// stroke.
        /// </summary>
        private void UpdateButtonPressed()
        {
            LeftButtonPath.Fill  = IsLeftButtonPressed  ? PressedButtonBrush : ReleasedButtonBrush;
            RightButtonPath.Fill = IsRightButtonPressed ? PressedButtonBrush : ReleasedButtonBrush;

            MiddleButtonPath.Stroke = IsMiddleButtonPressed ? PressedButtonBrush : ReleasedButtonBrush;
        }

        /// <summary>
        /// Collapsed rather than hidden, so a hidden middle button takes no layout space.
        /// </summary>
        private void UpdateShownMiddleButton(bool isShowMiddleButton)
        {
            MiddleButtonOutlinePath.Visibility = isShowMiddleButton ? Visibility.Visible : Visibility.Collapsed;
            MiddleButtonPath.Visibility = isShowMiddleButton ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
