/*
 * Builds a WPF message window entirely in code: a 60-pixel coloured header with title text and a
 * logo, a wrapping body text whose links can be clicked, and a right-aligned Cancel / OK button
 * row. The constructor sets the window options, loads two embedded images once into static fields
 * shared by every instance, and then builds the layout, so the element fields exist before any
 * public property touches them. Callers set properties such as LinkText, MessageBody,
 * CancelVisible and OnOk, then call ShowMessage, which by default queues the showing onto the
 * current Dispatcher. OK runs OnOk and closes the window. When ExitOnClose is set, closing the
 * window hands a SecurityException to ExceptionRethrower.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

/// <summary>
/// Window that shows a message with a title panel, a text with clickable links and OK / Cancel buttons.
/// </summary>
internal class MessageDialog : Window
{
    /// <summary>
    /// Background of the top panel.
    /// </summary>
    public static readonly SolidColorBrush BlueBrush = new SolidColorBrush(Color.FromRgb(56, 142, 246));

    /// <summary>
    /// Orange brush.
    /// </summary>
    public static readonly SolidColorBrush OrangeBrush = new SolidColorBrush(Color.FromRgb(255, 122, 0));

    /// <summary>
    /// Foreground of the message text.
    /// </summary>
    public static readonly SolidColorBrush DarkBrush = new SolidColorBrush(Color.FromRgb(33, 33, 33));


    /// <summary>
    /// Shared by all dialogs and filled by LoadImages on first construction; each stays null if its
    /// resource is absent or loading fails, and then the window icon is left at its default and the
    /// logo has no source.
    /// </summary>
    private static BitmapImage telrabexSmallIcon;
    private static BitmapImage titleImage;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static long InstanceCount;

    #region UserInterface

    /// <summary>
    /// Element fields stay null until InitializeLayout runs; the public properties read and write
    /// them directly.
    /// </summary>
    protected Grid RootGrid;

    protected Rectangle AccentBar;
    protected TextBlock MessageText;
    protected Image LogoImage;

    protected StackPanel BodyPanel;
    protected StackPanel ButtonPanel;
    protected LinkTextBlock MessageLink;

    protected Button CancelButton;
    protected Button OkButton;

    #endregion

    #region private fields

    /// <summary>
    /// Backing fields for the public properties; the constructor sets showAsync to true and
    /// showPriority to Normal.
    /// </summary>
    private bool exitOnClose;
    private bool showAsync;
    private DispatcherPriority showPriority;

    /// <summary>
    /// Called by OKButton_Click just before Close; when it is null, OK only closes the window.
    /// </summary>
    private Action actionOnOKClick;

    #endregion

    #region Public Properties

    /// <summary>Text that is displayed in the main content area of the window; urls in the text are shown as links.</summary>
    public string LinkText { get { return this.MessageLink.Text; } set { this.MessageLink.Text = value; } }

    /// <summary>Window title.</summary>
    public string WindowTitle { get { return this.Title; } set { this.Title = value; } }

    /// <summary>Text displayed on the top panel.</summary>
    public string MessageBody { get { return this.MessageText.Text; } set { this.MessageText.Text = value; } }

    /// <summary>Text of the OK button.</summary>
    public string OkText { get { return (string)OkButton.Content; } set { OkButton.Content = value; } }

    /// <summary>Text of the Cancel button.</summary>
    public string CancelText { get { return (string)CancelButton.Content; } set { CancelButton.Content = value; } }

    /// <summary>Determines if a Cancel button is visible.</summary>
    public bool CancelVisible
    {
        // Visible means exactly Visibility.Visible; a Hidden button would read as false.
        get { return CancelButton.Visibility == Visibility.Visible; }
        set
        {
            // Exactly one button keeps IsCancel, so pressing Escape clicks the visible Cancel
            // button or, when it is hidden, clicks OK, which also runs OnOk.
            if (value)
            {
                CancelButton.Visibility = Visibility.Visible;
                CancelButton.IsCancel = true;
                OkButton.IsCancel = false;
            }
            else
            {
                // Collapsed removes the button from layout, so OK alone sits at the right with its
                // 12-pixel left margin.
                CancelButton.Visibility = Visibility.Collapsed;
                CancelButton.IsCancel = false;
                OkButton.IsCancel = true;
            }
        }
    }

    /// <summary>Determines if closing the window reports a licensing error.</summary>
    public bool ExitOnClose { get { return this.exitOnClose; } set { this.exitOnClose = value; } }

    /// <summary>
    /// Gets or sets a value indicating whether the window is shown later by using the current Dispatcher. <br/>
    /// Default value is true.
    /// </summary>
    public bool ShowAsync { get { return this.showAsync; } set { this.showAsync = value; } }

    /// <summary>
    /// Gets or sets the dispatcher priority of the message box. <br/>
    /// Default is DispatcherPriority.Normal.
    /// </summary>
    public DispatcherPriority ShowPriority { get { return this.showPriority; } set { this.showPriority = value; } }

    /// <summary>
    /// Gets or sets an action that is invoked when the OK button is clicked.
    /// </summary>
    public Action OnOk { get { return this.actionOnOKClick; } set { this.actionOnOKClick = value; } }

    /// <summary>
    /// Gets or sets a brush that is used for the top panel.
    /// </summary>
    public Brush AccentBrush { get { return this.AccentBar.Fill; } set { this.AccentBar.Fill = value; } }

    #endregion

    #region Constructors

    /// <summary>
    /// Field initializers run before the constructor body, so InitializeLayout sees 14: the root
    /// font size is 14 and the body line height is 16. Changing the value after construction does
    /// not restyle elements that already exist.
    /// </summary>
    public double BaseFontSize = 14;

    /// <summary>
    /// Creates a new message dialog.
    /// </summary>
    public MessageDialog()
    {
        // With SizeToContent.Height and a fixed Width of 580, long text wraps and makes the window
        // taller, never wider.
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SizeToContent = SizeToContent.Height;
        Width = 580;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;

        ShowAsync = true;
        ShowPriority = DispatcherPriority.Normal;

        // Must run before InitializeLayout, because LogoImage.Source reads titleImage when the
        // image element is created.
        LoadImages();

        if (telrabexSmallIcon != null)
            Icon = telrabexSmallIcon;

        InitializeLayout();
    }

    /// <summary>
    /// Shows the window; when ShowAsync is set, the window is shown later by using the current Dispatcher.
    /// </summary>
    /// <param name="useShowDialog">Specifies whether to call ShowDialog or Show</param>
    public void ShowMessage(bool useShowDialog)
    {
        bool useShowDialog_ = useShowDialog;

        // In a designer the method returns without subscribing to Closed or showing anything.
        if (DesignerProperties.GetIsInDesignMode(this))
            return;

        // A new Closed handler is added on every call, so each ShowMessage call made with
        // ExitOnClose set adds one more handler.
        if (ExitOnClose)
            Closed += (s, a) =>
                {
                    // The exception message includes LicenseKey. Rethrow either queues a matching
                    // static method on the Dispatcher at ApplicationIdle priority with this
                    // exception, or throws the exception straight out of this Closed handler.
                    ExceptionRethrower.Rethrow(new SecurityException(AppLinks.LicenseKey +
                                                                     " Initialization/Deinitialization failed." +
                                                                     "In order to be able to use this library please purchase some of the the licenses at:" +
                                                                     "http://www.vendor.example/purchase.aspx"
                                                                    ));
                };

        // When queued, ShowMessage returns at once and the window only appears once the Dispatcher
        // processes its queue. When the window is shown directly, ShowDialog blocks the caller
        // until the window closes.
        if (ShowAsync && Dispatcher.CurrentDispatcher != null)
            Dispatcher.CurrentDispatcher.BeginInvoke(
                        DispatcherPriority.Normal,
                        (Action)(() => ShowWindowUsingCurrentDispatcher(useShowDialog_))
                       );
        else
            ShowWindowUsingCurrentDispatcher(useShowDialog_);
    }

    private void ShowWindowUsingCurrentDispatcher(bool useShowDialog)
    {
        // In a non-interactive process nothing is shown, so neither the buttons nor the Closed
        // handler ever run.
        if (Environment.UserInteractive)
        {
            // Any exception from Show or ShowDialog is caught here, so the caller gets no error
            // when the window cannot be shown.
            try
            {
                if (useShowDialog)
                    ShowDialog();
                else
                    Show();
            }
            catch (Exception)
            {
            }
        }
    }


    public void ThrowDisabled()
    {
        throw new Exception("Feeling luck?");
    }


    public void ThrowUnlicensed()
    {
        throw new Exception("Do you feel luck?");
    }

    #endregion

    #region SetupUI

    protected void InitializeLayout()
    {
        // Rows: a fixed 60-pixel header, a star-sized body row, and an auto-sized button row sized
        // by the buttons.
        RootGrid = new Grid();
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60, GridUnitType.Pixel) });
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

        // Set as inherited values on the grid, so children without their own FontSize or
        // FontFamily use 14 and Segoe UI; MessageText overrides the size with 24.
        RootGrid.SetValue(TextBlock.FontSizeProperty, BaseFontSize);
        RootGrid.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe UI"));

        // Top area
        AccentBar = new Rectangle { Fill = BlueBrush };
        Grid.SetRow(AccentBar, 0);
        RootGrid.Children.Add(AccentBar);


        // Shares row 0 with AccentBar and LogoImage; children added later draw on top, so the text
        // sits 24 pixels from the left over the bar and the logo 16 pixels from the right.
        MessageText = new TextBlock
        {
            FontSize = 24,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.White,
            Margin = new Thickness(24, 0, 0, 0)
        };
        Grid.SetRow(MessageText, 0);
        RootGrid.Children.Add(MessageText);

        LogoImage = new Image
                        {
                            HorizontalAlignment = HorizontalAlignment.Right,
                            VerticalAlignment = VerticalAlignment.Center,
                            Height = 40,
                            Margin = new Thickness(0, 0, 16, 0),
                            Source = titleImage,
                            SnapsToDevicePixels = true,
                            UseLayoutRounding = true,
                            ToolTip = "www.vendor.example"
                        };
        Grid.SetRow(LogoImage, 0);
        RootGrid.Children.Add(LogoImage);



        // Middle area (text area)

        BodyPanel = new StackPanel
                            {
                                Orientation = Orientation.Vertical,
                                Margin = new Thickness(24, 32, 16, 16)
                            };
        Grid.SetRow(BodyPanel, 1);
        RootGrid.Children.Add(BodyPanel);

        // Body text; clicked links are raised through LinkClicked and handled by
        // MessageTextBlock_UrlClicked.
        MessageLink = new LinkTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = DarkBrush,
            FontSize = BaseFontSize,
            LineHeight = BaseFontSize + 2,
            LinkBrush = Brushes.Blue
        };
        MessageLink.LinkClicked += MessageTextBlock_UrlClicked;
        BodyPanel.Children.Add(MessageLink);


        // Bottom area (buttons)
        ButtonPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Orientation = Orientation.Horizontal, Margin =
                            new Thickness(16, 24, 16, 12) };
        Grid.SetRow(ButtonPanel, 2);
        RootGrid.Children.Add(ButtonPanel);

        // Starts with IsCancel set while OK has IsDefault, so Enter clicks OK and Escape clicks
        // Cancel until CancelVisible is changed.
        CancelButton = new Button
        {
            Content = "Cancel",
            IsCancel = true,
            Padding = new Thickness(16, 3, 16, 3),
            MinWidth = 80,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        CancelButton.Click += CancelButton_Click;
        ButtonPanel.Children.Add(CancelButton);

        OkButton = new Button
        {
            Content = "OK",
            IsDefault = true,
            Padding = new Thickness(16, 3, 16, 3),
            Margin = new Thickness(12, 0, 0, 0),
            MinWidth = 80,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        OkButton.Click += OKButton_Click;
        ButtonPanel.Children.Add(OkButton);

        Content = RootGrid;
    }

    /// <summary>
    /// Event for click on a part on a message that indicates URL.
    /// </summary>
    /// <param name="sender">Sender</param>
    /// <param name="hyperlink">Data of the clicked link</param>
    private void MessageTextBlock_UrlClicked(LinkTextBlock sender, LinkTextBlock.LinkClickEventArgs hyperlink)
    {
        try
        {
            // UseShellExecute lets the shell open the URL with its default handler; a failed
            // launch is caught and the dialog stays open.
            Process.Start(new ProcessStartInfo { FileName = hyperlink.Url, UseShellExecute = true });
        }
        catch (Exception)
        { }
    }


    #region Button handlers

    private void OKButton_Click(object sendor, RoutedEventArgs e)
    {
        // OnOk runs while the window is still open; if it throws, Close below is not reached.
        if (OnOk != null)
        {
            OnOk();
        }

        Close();
    }

    /// <summary>
    /// Closes without calling OnOk; a Closed handler added for ExitOnClose still runs for either
    /// button.
    /// </summary>
    private void CancelButton_Click(object sendor, RoutedEventArgs e)
    {
        Close();
    }

    #endregion

    #endregion

    private void LoadImages()
    {
        // Only returns early when both images are loaded; if just one loaded earlier, the
        // resources are scanned again.
        if (telrabexSmallIcon != null && titleImage != null)
            return; // Already loaded

        string imageThumpNailResourceName = null;
        string imageBigResourceName = null;

        try
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();

            string[] embedednResourceNames = currentAssembly.GetManifestResourceNames();

            // Matching is by suffix, because manifest resource names carry a namespace prefix; the
            // scan stops as soon as both names are found.
            foreach (string resourceName in embedednResourceNames)
            {
                if (resourceName.EndsWith("TelrabexSmall.png"))
                    imageThumpNailResourceName = resourceName;
                else if (resourceName.EndsWith("Title.png"))
                    imageBigResourceName = resourceName;

                if (imageThumpNailResourceName != null && imageBigResourceName != null)
                    break;
            }

            // CacheOption.OnLoad reads the whole stream during EndInit, so the using block can
            // dispose the stream afterwards. Freeze makes the bitmap immutable so the static
            // instances can be shared.
            if (imageThumpNailResourceName != null)
            {
                using (Stream strm = currentAssembly.GetManifestResourceStream(imageThumpNailResourceName))
                {
                    if (strm != null)
                    {
                        telrabexSmallIcon = new BitmapImage();
                        telrabexSmallIcon.BeginInit();
                        telrabexSmallIcon.CacheOption = BitmapCacheOption.OnLoad;
                        telrabexSmallIcon.StreamSource = strm;
                        telrabexSmallIcon.EndInit();
                        telrabexSmallIcon.Freeze();
                    }
                }
            }

            if (imageBigResourceName != null)
            {
                using (Stream strm = currentAssembly.GetManifestResourceStream(imageBigResourceName))
                {
                    if (strm != null)
                    {
                        titleImage = new BitmapImage();
                        titleImage.BeginInit();
                        titleImage.CacheOption = BitmapCacheOption.OnLoad;
                        titleImage.StreamSource = strm;
                        titleImage.EndInit();
                        titleImage.Freeze();
                    }
                }
            }
        }
        catch
        {
        }
    }
}
