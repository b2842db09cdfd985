/*
 * Draws a small legend of which keys and mouse buttons drive a camera controller's rotate, move
 * and quick-zoom actions, plus any lines a caller adds. Update rebuilds every child of the grid
 * from scratch. For each shown action it reads the controller's condition flags and places key
 * icons in column 0, a "+" in column 1, a tilted mouse drawing in column 2 and the text label in
 * column 3, one row per action. Property changes trigger a rebuild only once the control is
 * loaded. On load it rebuilds, then watches the controller's three condition properties so that
 * changing them rebuilds again; unloading disposes those watchers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Elvozo.Controls
{
    public class MouseCameraControllerInfo : Grid
    {
        /// <summary>
        /// Every registered property here shares OnPropertyChanged, so changing any of them, the
        /// controller included, rebuilds the legend once the control is loaded. Defaults are rotate
        /// and move shown, quick zoom hidden, and 12-point black normal-weight text.
        /// </summary>
        public static readonly DependencyProperty ShowRotateInfoProperty = DependencyProperty.Register("ShowRotateInfo", typeof(bool), typeof(MouseCameraControllerInfo), new PropertyMetadata(true, OnPropertyChanged));
        public static readonly DependencyProperty ShowMoveInfoProperty = DependencyProperty.Register("ShowMoveInfo", typeof(bool), typeof(MouseCameraControllerInfo), new PropertyMetadata(true, OnPropertyChanged));
        public static readonly DependencyProperty ShowQuickZoomInfoProperty = DependencyProperty.Register("ShowQuickZoomInfo", typeof(bool), typeof(MouseCameraControllerInfo), new PropertyMetadata(false, OnPropertyChanged));
        public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register("FontSize", typeof(double), typeof(MouseCameraControllerInfo), new PropertyMetadata(12.0, OnPropertyChanged));
        public static readonly DependencyProperty FontWeightProperty = DependencyProperty.Register("FontWeight", typeof(FontWeight), typeof(MouseCameraControllerInfo), new PropertyMetadata(FontWeights.Normal, OnPropertyChanged));
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(MouseCameraControllerInfo), new PropertyMetadata(Brushes.Black, OnPropertyChanged));
        public static readonly DependencyProperty MouseCameraControllerProperty = DependencyProperty.Register("MouseCameraController", typeof(MouseCameraController), typeof(MouseCameraControllerInfo), new PropertyMetadata(null, OnPropertyChanged));
        /// <summary>
        /// Stays null until the first AddCustomInfoLine call; every entry is replayed on each
        /// Update because Update clears all children.
        /// </summary>
        private List<InfoLine> _customInfoLines;
        /// <summary>
        /// Built lazily in StartObserver and then reused across later load and unload cycles.
        /// </summary>
        private PropertyPath _rotateCameraConditionsPropertyPath;
        private PropertyPath _moveCameraConditionsPropertyPath;
        private PropertyPath _quickZoomConditionsPropertyPath;
        /// <summary>
        /// Set only between StartObserver and StopObserver; all three raise the same handler, which
        /// calls Update.
        /// </summary>
        private PropertyWatcher _rotationExpressionObserver;
        private PropertyWatcher _moveExpressionObserver;
        private PropertyWatcher _quickZoomExpressionObserver;

        /// <summary>
        /// String for CTRL key
        /// </summary>
        public string CtrlText { get; set; }

        /// <summary>
        /// String for ALT key
        /// </summary>
        public string AltText { get; set; }

        /// <summary>
        /// String for rotate camera
        /// </summary>
        public string RotateCameraText { get; set; }

        /// <summary>
        /// String for move camera
        /// </summary>
        public string MoveCameraText { get; set; }

        /// <summary>
        /// String for quick zoom
        /// </summary>
        public string QuickZoomText { get; set; }

        public bool ShowRotateInfo
        {
            get { return (bool)GetValue(ShowRotateInfoProperty); }
            set { SetValue(ShowRotateInfoProperty, value); }
        }

        public bool ShowMoveInfo
        {
            get { return (bool)GetValue(ShowMoveInfoProperty); }
            set { SetValue(ShowMoveInfoProperty, value); }
        }

        public bool ShowQuickZoomInfo
        {
            get { return (bool)GetValue(ShowQuickZoomInfoProperty); }
            set { SetValue(ShowQuickZoomInfoProperty, value); }
        }

        public double FontSize
        {
            get { return (double)GetValue(FontSizeProperty); }
            set { SetValue(FontSizeProperty, value); }
        }

        public FontWeight FontWeight
        {
            get { return (FontWeight)GetValue(FontWeightProperty); }
            set { SetValue(FontWeightProperty, value); }
        }

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        public MouseCameraController MouseCameraController
        {
            get { return (MouseCameraController)GetValue(MouseCameraControllerProperty); }
            set { SetValue(MouseCameraControllerProperty, value); }
        }

        /// <summary>
        /// Sets the default label text and builds four auto-sized columns (keys, plus sign, mouse,
        /// label) and three auto-sized rows (rotate, move, quick zoom). The first build is deferred
        /// to Loaded.
        /// </summary>
        public MouseCameraControllerInfo()
        {
            CtrlText = "CTRL";
            AltText = "ALT";
            RotateCameraText = "Rotate camera";
            MoveCameraText = "Move camera";
            QuickZoomText = "Quick zoom";

            ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
            ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
            ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
            ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });

            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });

            // Loaded does the first build and starts the watchers; Unloaded disposes them, so each
            // load gets a fresh set.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Rebuilds the whole legend. With no controller it clears the children and returns, so no
        /// icons from an earlier controller remain.
        /// </summary>
        public void Update()
        {
            if (MouseCameraController == null)
            {
                Children.Clear();
                return;
            }

            // Taken from the first label that is measured and reused to size keys (0.8×) and the
            // mouse (1.2×), so icons scale with FontSize; it stays 0 until some row measures a
            // label.
            double textHeight = 0;

            // When the control is already initialized, the rebuild is wrapped in
            // BeginInit/EndInit. wasInit records whether BeginInit succeeded, so EndInit is called
            // only to pair with it; if BeginInit throws, the rebuild proceeds without that
            // wrapping.
            bool wasInit = false;
            if (IsInitialized)
            {
                try
                {
                    BeginInit();
                    wasInit = true;
                }
                catch
                {
                }
            }

            // This also removes custom-line elements; they are re-added from _customInfoLines
            // below.
            Children.Clear();

            if (ShowRotateInfo)
            {
                var mouseAndKeyboardConditionState = MouseCameraController.RotateCameraConditions;
                var textBlock = CreateTextBlock(RotateCameraText);
                textHeight = GetTextBlockHeight(textBlock); // This is needed only the first time (all TextBlocks have the same height)

                // The label is added only when the conditions are not Disabled, so a disabled
                // action leaves its row empty.
                if (CreateMouseAndKeyboardControl(mouseAndKeyboardConditionState, 0, textHeight))
                {
                    textBlock.Margin = new Thickness(5, 0, 0, 0);
                    Grid.SetColumn(textBlock, 3);
                    Grid.SetRow(textBlock, 0);

                    Children.Add(textBlock);
                }
            }

            if (ShowMoveInfo)
            {
                var mouseAndKeyboardConditionState = MouseCameraController.MoveCameraConditions;
                var textBlock = CreateTextBlock(MoveCameraText);

                // Measures only when the rotate row did not already supply a height, for example
                // when ShowRotateInfo is false.
                if (textHeight <= 0)
                    textHeight = GetTextBlockHeight(textBlock);

                if (CreateMouseAndKeyboardControl(mouseAndKeyboardConditionState, 1, textHeight))
                {
                    textBlock.Margin = new Thickness(5, 0, 0, 0);
                    Grid.SetColumn(textBlock, 3);
                    Grid.SetRow(textBlock, 1);

                    Children.Add(textBlock);
                }
            }

            if (ShowQuickZoomInfo)
            {
                var mouseAndKeyboardConditionState = MouseCameraController.QuickZoomConditions;
                var textBlock = CreateTextBlock(QuickZoomText);

                if (textHeight <= 0)
                    textHeight = GetTextBlockHeight(textBlock);

                if (CreateMouseAndKeyboardControl(mouseAndKeyboardConditionState, 2, textHeight))
                {
                    textBlock.Margin = new Thickness(5, 0, 0, 0);
                    Grid.SetColumn(textBlock, 3);
                    Grid.SetRow(textBlock, 2);

                    Children.Add(textBlock);
                }
            }

            // Each custom line adds an extra row and pushes existing elements at or below its
            // index down by one, in list order.
            if (_customInfoLines != null && _customInfoLines.Count > 0)
            {
                foreach (var customInfoLineData in _customInfoLines)
                {
                    // A negative index is clamped, so a RowIndex of -3 becomes row 0.
                    int insertRow = customInfoLineData.RowIndex;
                    if (insertRow < 0)
                        insertRow = 0;

                    // A new auto-sized row is appended for every custom line each time Update
                    // runs.
                    RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });

                    // Example: with rotate, move and quick zoom in rows 0, 1 and 2, a line
                    // inserted at 1 moves move to row 2 and quick zoom to row 3, and the custom
                    // line takes row 1.
                    if (insertRow < RowDefinitions.Count)
                    {
                        // We need to move grid children below the inserted insertRow
                        foreach (UIElement child in Children)
                        {
                            if (Grid.GetRow(child) >= insertRow)
                                Grid.SetRow(child, Grid.GetRow(child) + 1);
                        }
                    }

                    var textBlock = CreateTextBlock(customInfoLineData.Message);
                    if (textHeight <= 0)
                        textHeight = GetTextBlockHeight(textBlock);

                    // Unlike the built-in rows, the result is not checked, so the custom label is
                    // added even when its conditions are Disabled.
                    CreateMouseAndKeyboardControl(customInfoLineData.Conditions, insertRow, textHeight);

                    // The label's row is clamped to the last row definition; for example, a
                    // RowIndex of 10 with 4 row definitions puts the label in row 3.
                    var rowDefinitionIndex = insertRow;
                    if (rowDefinitionIndex >= RowDefinitions.Count)
                        rowDefinitionIndex = RowDefinitions.Count - 1;

                    textBlock.Margin = new Thickness(5, 0, 0, 0);
                    Grid.SetColumn(textBlock, 3);
                    Grid.SetRow(textBlock, rowDefinitionIndex);

                    Children.Add(textBlock);
                }
            }

            // Paired only with a BeginInit that succeeded above.
            if (wasInit)
                EndInit();
        }

        /// <summary>
        /// Measures with unbounded space so DesiredSize gives the natural single-line height. Text
        /// containing '+' is measured as "X" and restored before returning, so the caller's
        /// TextBlock keeps its text.
        /// </summary>
        private double GetTextBlockHeight(TextBlock textBlock)
        {
            // It looks like + symbol does not work well to determine the height - remove it temporary
            string orgText = null;

            if (textBlock.Text.Contains("+"))
            {
                orgText = textBlock.Text;
                textBlock.Text = "X";
            }

            textBlock.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            double textHeight = textBlock.DesiredSize.Height;

            if (orgText != null)
                textBlock.Text = orgText;

            return textHeight;
        }

        /// <summary>
        /// Appends one line and rebuilds at once, even before the control is loaded. Repeated calls
        /// with the same arguments add separate rows.
        /// </summary>
        public void AddCustomInfoLine(int insertRowIndex, MouseCameraController.MouseAndKeyboardConditions mouseAndKeyboardIcons, string message)
        {
            var customInfoLineData = new InfoLine(insertRowIndex, mouseAndKeyboardIcons, message);

            if (_customInfoLines == null)
                _customInfoLines = new List<InfoLine>();

            _customInfoLines.Add(customInfoLineData);

            Update();
        }

        /// <summary>
        /// Empties the list but keeps it allocated, then rebuilds so the removed rows disappear.
        /// </summary>
        public void ClearCustomInfoLines()
        {
            if (_customInfoLines != null)
                _customInfoLines.Clear();
            Update();
        }

        /// <summary>
        /// Copies the current Foreground, FontSize and FontWeight at creation time; existing blocks
        /// pick up later changes only through the rebuild that OnPropertyChanged triggers.
        /// </summary>
        private TextBlock CreateTextBlock(string text)
        {
            return new TextBlock()
            {
                Text = text,
                Foreground = Foreground,
                FontSize = FontSize,
                FontWeight = FontWeight,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Returns false and adds nothing when the conditions are Disabled. Otherwise it adds a key
        /// per modifier flag, one "+" if any modifier is set, and the mouse, then returns true
        /// whether or not the mouse could be created.
        /// </summary>
        private bool CreateMouseAndKeyboardControl(MouseCameraController.MouseAndKeyboardConditions mouseAndKeyboardConditionState, int row, double textHeight)
        {
            if (mouseAndKeyboardConditionState == MouseCameraController.MouseAndKeyboardConditions.Disabled)
                return false;

            // Keys are 0.8 of the text height; a measured height of 16 gives keys 12.8 high and a
            // mouse 19.2 high.
            if ((mouseAndKeyboardConditionState & MouseCameraController.MouseAndKeyboardConditions.ControlKey) != 0)
            {
                CreateKey(CtrlText, textHeight * 0.8, 0, row);
            }

            if ((mouseAndKeyboardConditionState & MouseCameraController.MouseAndKeyboardConditions.AltKey) != 0)
            {
                CreateKey(AltText, textHeight * 0.8, 0, row);
            }

            if ((mouseAndKeyboardConditionState & MouseCameraController.MouseAndKeyboardConditions.ShiftKey) != 0)
            {
                // This text is fixed rather than taken from a property; CreateKey compares it with
                // "SHIFT" to set IsShiftKey.
                CreateKey("SHIFT", textHeight * 0.8, 0, row);
            }

            // A single "+" is added however many modifier flags are set.
            if ((mouseAndKeyboardConditionState & (MouseCameraController.MouseAndKeyboardConditions.ShiftKey | MouseCameraController.MouseAndKeyboardConditions.AltKey | MouseCameraController.MouseAndKeyboardConditions.ControlKey)) != 0)
            {
                var plusTextBlock = CreateTextBlock("+");
                plusTextBlock.FontFamily = new FontFamily("Verdana");

                plusTextBlock.Margin = new Thickness(5, 0, 2, 0);
                plusTextBlock.FontSize = this.FontSize;
                Grid.SetColumn(plusTextBlock, 1);
                Grid.SetRow(plusTextBlock, row);

                Children.Add(plusTextBlock);
            }

            // The mouse goes in column 2 at 1.2 times the text height; a null result means
            // creation failed, and button states are then skipped.
            var mouseWithButtons = CreateMouseWithButtons(textHeight * 1.2, 2, row);
            if (mouseWithButtons != null)
            {
                // Each pressed flag maps directly onto the matching button of the drawing.
                mouseWithButtons.IsLeftButtonPressed = (mouseAndKeyboardConditionState & MouseCameraController.MouseAndKeyboardConditions.LeftMouseButtonPressed) != 0;
                mouseWithButtons.IsRightButtonPressed = (mouseAndKeyboardConditionState & MouseCameraController.MouseAndKeyboardConditions.RightMouseButtonPressed) != 0;

                bool isWithMiddle = (mouseAndKeyboardConditionState & MouseCameraController.MouseAndKeyboardConditions.MiddleMouseButtonPressed) != 0 ||
                                    (mouseAndKeyboardConditionState & MouseCameraController.MouseAndKeyboardConditions.MiddleMouseButtonPressed) != 0;
                // The middle button is drawn only when its flag is set, and then it is drawn
                // pressed.
                mouseWithButtons.IsMiddleButtonShown = isWithMiddle;
                mouseWithButtons.IsMiddleButtonPressed = (mouseAndKeyboardConditionState & MouseCameraController.MouseAndKeyboardConditions.MiddleMouseButtonPressed) != 0;
            }

            return true;
        }

        /// <summary>
        /// Any exception during creation or insertion is swallowed. The method returns null only if
        /// the constructor itself threw.
        /// </summary>
        private MouseWithButtons CreateMouseWithButtons(double height, int column, int row)
        {
            MouseWithButtons mouseWithButtons = null;
            try
            {
                // A LayoutTransform rather than a RenderTransform lets the grid cell size itself
                // to the rotated bounds.
                mouseWithButtons = new MouseWithButtons
                {
                    Height = height,
                    LayoutTransform = new RotateTransform(45)
                };

                Grid.SetColumn(mouseWithButtons, column);
                Grid.SetRow(mouseWithButtons, row);

                Children.Add(mouseWithButtons);
            }
            catch
            {
            }

            return mouseWithButtons;
        }

        /// <summary>
        /// Any failure while building or adding the key is swallowed, so that key is simply missing
        /// from the row.
        /// </summary>
        private void CreateKey(string text, double height, int column, int row)
        {
            try
            {
                var keyControl = new KeyboardKey()
                {
                    KeyText = text,
                    IsShiftKey = string.Equals(text, "SHIFT", StringComparison.OrdinalIgnoreCase),
                    Height = height
                };

                Grid.SetColumn(keyControl, column);
                Grid.SetRow(keyControl, row);

                Children.Add(keyControl);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Changes before load are ignored because OnLoaded performs a full rebuild anyway.
        /// </summary>
        protected static void OnPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var info = (MouseCameraControllerInfo)obj;
            if (info.IsLoaded)
                info.Update();
        }

        protected static void OnMouseCameraControllerPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var info = (MouseCameraControllerInfo)obj;
            if (info.IsLoaded)
            {
                var mouseCameraController = (MouseCameraController)args.NewValue;

                info.StopObserver();
                info.StartObserver(mouseCameraController);
            }
        }

        /// <summary>
        /// Does nothing for a null controller. Each watcher follows one condition property of the
        /// given controller and funnels into ExpressionObserver_ValueChanged.
        /// </summary>
        private void StartObserver(MouseCameraController mouseCameraController)
        {
            if (mouseCameraController == null)
                return;

            if (_rotateCameraConditionsPropertyPath == null)
                _rotateCameraConditionsPropertyPath = new PropertyPath(MouseCameraController.RotateCameraConditionsProperty);

            _rotationExpressionObserver = new PropertyWatcher(mouseCameraController, _rotateCameraConditionsPropertyPath, false);
            _rotationExpressionObserver.Changed += ExpressionObserver_ValueChanged;

            if (_moveCameraConditionsPropertyPath == null)
                _moveCameraConditionsPropertyPath = new PropertyPath(MouseCameraController.MoveCameraConditionsProperty);

            _moveExpressionObserver = new PropertyWatcher(mouseCameraController, _moveCameraConditionsPropertyPath, false);
            _moveExpressionObserver.Changed += ExpressionObserver_ValueChanged;

            if (_quickZoomConditionsPropertyPath == null)
                _quickZoomConditionsPropertyPath = new PropertyPath(MouseCameraController.QuickZoomConditionsProperty);

            _quickZoomExpressionObserver = new PropertyWatcher(mouseCameraController, _quickZoomConditionsPropertyPath, false);
            _quickZoomExpressionObserver.Changed += ExpressionObserver_ValueChanged;
        }

        /// <summary>
        /// Disposes each existing watcher and nulls its field; calling it when no watchers exist
        /// does nothing.
        /// </summary>
        private void StopObserver()
        {
            if (_rotationExpressionObserver != null)
            {
                _rotationExpressionObserver.Dispose();
                _rotationExpressionObserver = null;
            }

            if (_moveExpressionObserver != null)
            {
                _moveExpressionObserver.Dispose();
                _moveExpressionObserver = null;
            }

            if (_quickZoomExpressionObserver != null)
            {
                _quickZoomExpressionObserver.Dispose();
                _quickZoomExpressionObserver = null;
            }
        }

        private void ExpressionObserver_ValueChanged(object sender, System.EventArgs e)
        {
            Update();
        }

        /// <summary>
        /// Rebuilds first so the legend matches the current state, then starts watching for later
        /// changes.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Update();
            StartObserver(this.MouseCameraController);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            StopObserver();
        }

        /// <summary>
        /// Holds one caller-supplied line: its requested row, its key and mouse conditions, and its
        /// label text.
        /// </summary>
        private struct InfoLine
        {
            public int RowIndex;
            public MouseCameraController.MouseAndKeyboardConditions Conditions;
            public string Message;

            public InfoLine(int rowIndex, MouseCameraController.MouseAndKeyboardConditions conditions, string message)
            {
                RowIndex = rowIndex;
                Conditions = conditions;
                Message = message;
            }
        }
    }
}
