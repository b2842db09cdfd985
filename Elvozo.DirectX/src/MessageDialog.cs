/*
 * Builds a fixed-width, topmost, non-resizable notice window in code, with a coloured header bar,
 * a heading and a logo, a wrapping message with clickable links, and Cancel and OK buttons. The
 * constructor first loads the icon and logo bitmaps into static fields shared by every instance,
 * then builds the layout, so the text and button properties work right after construction.
 * ShowLicensingWindow is the entry point. It can defer showing to the dispatcher, and when
 * ExitOnClose is set it reports a SecurityException through ExceptionReporter once the window
 * closes.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

/// <summary>
/// Represents a window that can be displayed when someone tries to use an unlicensed version of our product
/// </summary>
internal class MessageDialog : Window
{
	/// <summary>
	/// LoadResources loads these once per process and freezes them, so all instances share them;
	/// either stays null if its resource is missing or loading fails.
	/// </summary>
	private static BitmapImage __keyBitmap;
	private static BitmapImage __logoBitmap;

	#region Fields

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	public static long SharedCounter;

	public static readonly SolidColorBrush BlueBrush = new SolidColorBrush(Color.FromRgb(56, 142, 246));
	public static readonly SolidColorBrush OrangeBrush = new SolidColorBrush(Color.FromRgb(255, 122, 0));
	public static readonly SolidColorBrush DarkGrayBrush = new SolidColorBrush(Color.FromRgb(33, 33, 33));

	/// <summary>
	/// BuildLayout reads this only while it runs inside the constructor, so setting it afterwards
	/// does not change fonts that are already applied.
	/// </summary>
	public double BaseFontSize = 14d;

	protected Grid rootGrid;

	protected Rectangle accentBar;
	protected TextBlock headingText;
	protected Image logoImage;

	protected StackPanel contentPanel;
	protected StackPanel buttonPanel;
	protected FormattedTextBlock messageLink;

	protected Button cancelButton;
	protected Button okButton;

	private bool _exitOnClose;
	private bool _invokeAsync;
	private DispatcherPriority _dispatchPriority;

	private Action _okAction;

	public string Message
	{
		get
		{
			return this.messageLink.Text;
		}
		set
		{
			this.messageLink.Text = value;
		}
	}

	public string WindowTitle
	{
		get
		{
			return Title;
		}
		set
		{
			Title = value;
		}
	}

	public string Heading
	{
		get
		{
			return this.headingText.Text;
		}
		set
		{
			this.headingText.Text = value;
		}
	}

	public string OkButtonText
	{
		get
		{
			return (string)this.okButton.Content;
		}
		set
		{
			this.okButton.Content = value;
		}
	}

	public string CancelButtonText
	{
		get
		{
			return (string)this.cancelButton.Content;
		}
		set
		{
			this.cancelButton.Content = value;
		}
	}

	/// <summary>
	/// Keeps exactly one button as the cancel button, which is the one Escape activates. When
	/// Cancel is hidden the OK button takes that role, so Escape then raises OK's click handler and
	/// with it OkAction.
	/// </summary>
	public bool ShowCancelButton
	{
		get
		{
			return this.cancelButton.Visibility == Visibility.Visible;
		}
		set
		{
			if (value)
			{
				this.cancelButton.Visibility = Visibility.Visible;
				this.cancelButton.IsCancel = true;

				this.okButton.IsCancel = false;
			}
			else
			{
				this.cancelButton.Visibility = Visibility.Collapsed;
				this.cancelButton.IsCancel = false;

				this.okButton.IsCancel = true;
			}
		}
	}

	public bool ExitOnClose
	{
		get
		{
			return _exitOnClose;
		}
		set
		{
			_exitOnClose = value;
		}
	}

	public bool InvokeAsync
	{
		get
		{
			return _invokeAsync;
		}
		set
		{
			_invokeAsync = value;
		}
	}

	public DispatcherPriority DispatchPriority
	{
		get
		{
			return _dispatchPriority;
		}
		set
		{
			_dispatchPriority = value;
		}
	}

	public Action OkAction
	{
		get
		{
			return _okAction;
		}
		set
		{
			_okAction = value;
		}
	}

	public Brush AccentBrush
	{
		get
		{
			return accentBar.Fill;
		}
		set
		{
			accentBar.Fill = value;
		}
	}
	
	#endregion


	public MessageDialog()
	{
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		// With only the height sized to content and the width fixed at 580, the window grows
		// taller as the wrapped message gets longer.
		SizeToContent = SizeToContent.Height;
		Width = 580;
		Topmost = true;
		ResizeMode = ResizeMode.NoResize;

		_invokeAsync = true;
		_dispatchPriority = DispatcherPriority.Normal;

		// Load logo images
		LoadResources();

		// Without a loaded key bitmap the window keeps the default icon.
		if (__keyBitmap != null)
			Icon = __keyBitmap;

		// Must come after LoadResources, because it copies __logoBitmap into the logo image once
		// and a later load would not show up.
		BuildLayout();
	}

	public void ShowLicensingWindow(bool asDialog)
	{
		// In a designer nothing is shown and no Closed handler is attached.
		if (DesignerProperties.GetIsInDesignMode(this))
			return;

		// The handler is attached before showing, so closing by either button, by Escape or by the
		// title bar leads to the report.
		if (_exitOnClose)
			this.Closed += new EventHandler(OnClosed);

		// InvokeAsync is true by default, so the show is queued on the current thread's dispatcher
		// at Normal priority and this method returns at once. Otherwise the window is shown before
		// returning, and as a dialog this call blocks until the window closes.
		if (_invokeAsync && Dispatcher.CurrentDispatcher != null)
		{
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate() { Internal_Show(asDialog); }));
			return;
		}

		Internal_Show(asDialog);
	}
	
	private void Internal_Show(bool asDialog)
	{
		// Nothing is shown when the process is not user interactive, for example when it runs as a
		// service.
		if (Environment.UserInteractive)
			if (asDialog)
				try { ShowDialog(); }
				catch (Exception) { /* disable exceptions from show window on parallel thread */;}
			else try { Show(); }
			catch (Exception) { /* disable exceptions from show window on parallel thread */; }
	}

	/// <summary>
	/// ShowDialog() method is not allowed on NewLicensingWindow. Call Show(bool) instead.
	/// </summary>
	public void DisallowShowDialog()
	{
		throw new Exception("ShowDialog() method is not allowed on NewLicensingWindow. Call Show(bool) instead.");
	}

	/// <summary>
	/// Show() method is not allowed on NewLicensingWindow. Call Show(bool) instead.
	/// </summary>
	public void DisallowShow()
	{
		throw new Exception("Show() method is not allowed on NewLicensingWindow. Call Show(bool) instead.");
	}




	#region BuildLayout
	protected void BuildLayout()
	{
		rootGrid = new Grid();
		// Row 0 is a 60-pixel header whose single cell holds the accent bar, the heading and the
		// right-aligned logo on top of each other. Row 1 takes the remaining space for the
		// message, and row 2 sizes to the button panel.
		rootGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(60, GridUnitType.Pixel) });
		rootGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
		rootGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
		// Font size and family are set as inherited TextBlock properties on the grid, so all text
		// below picks them up unless it sets its own, as the heading does with 24.
		rootGrid.SetValue(TextBlock.FontSizeProperty, BaseFontSize);
		rootGrid.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Verdana"));

		accentBar = new Rectangle() { Fill = BlueBrush };

		Grid.SetRow(accentBar, 0);
		rootGrid.Children.Add(accentBar);

		headingText = new TextBlock() { FontSize = 24, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White, Margin = new Thickness(24, 0, 0, 0) };

		Grid.SetRow(headingText, 0);
		rootGrid.Children.Add(headingText);

		logoImage = new Image()
		{
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Center,
			Height = 40,
			Margin = new Thickness(0, 0, 16, 0),
			Source = __logoBitmap,
			SnapsToDevicePixels = true, 
			UseLayoutRounding = true,
			ToolTip = "TELRABEX d.o.o. (www.telrabex.example)"
		};

		Grid.SetRow(logoImage, 0);
		rootGrid.Children.Add(logoImage);

		
		contentPanel = new StackPanel();
		contentPanel.Orientation = Orientation.Vertical;
		contentPanel.Margin = new Thickness(24, 32, 16, 16);

		Grid.SetRow(contentPanel, 1);
		rootGrid.Children.Add(contentPanel);

		messageLink = new FormattedTextBlock() { 
			TextWrapping = TextWrapping.Wrap, 
			Foreground = DarkGrayBrush, 
			FontSize = BaseFontSize,
			LineHeight = BaseFontSize + 2,
			LinkForeground = Brushes.Blue
		};
		
		messageLink.LinkClick += this.MessageLink_LinkClick;
		contentPanel.Children.Add(messageLink);

		buttonPanel = new StackPanel() { 
			HorizontalAlignment = HorizontalAlignment.Right, 
			Orientation = Orientation.Horizontal, 
			Margin = new Thickness(16, 24, 16, 12) 
		};

		Grid.SetRow(buttonPanel, 2);
		rootGrid.Children.Add(buttonPanel);

		// Cancel starts as the cancel button and OK as the default button, so Escape closes
		// through Cancel and Enter activates OK until ShowCancelButton changes the roles.
		cancelButton = new Button() { 
			Content = "Cancel",
			IsCancel = true, 
			Padding = new Thickness(16, 3, 16, 3), 
			MinWidth = 80,
			SnapsToDevicePixels=true,
			UseLayoutRounding=true
		};

		cancelButton.Click += CancelButton_Click;
		buttonPanel.Children.Add(cancelButton);
		
		okButton = new Button() { 
			Content = "OK",
			IsDefault = true, 
			Padding = new Thickness(16, 3, 16, 3), 
			Margin = new Thickness(12, 0, 0, 0),
			MinWidth = 80,
			SnapsToDevicePixels=true,
			UseLayoutRounding=true
		};

		okButton.Click += OkButton_Click;
		buttonPanel.Children.Add(okButton);


		Content = rootGrid;
	}

	private void MessageLink_LinkClick(FormattedTextBlock sender, FormattedTextBlock.LinkClickEventArgs e)
	{
		try
		{
			// Shell execution lets the system open the URL with its default handler; any failure
			// to start it is ignored.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo() { FileName = e.Url, UseShellExecute = true });
		}
		catch (Exception) { }
	}

	#endregion

	#region Events & Methods

	private void OkButton_Click(object sender, RoutedEventArgs e)
	{
		// OkAction runs before Close, so if it throws, the window stays open.
		if (_okAction != null)
			_okAction();

		Close();
	}

	private void CancelButton_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}

	private void OnClosed(object sender, EventArgs e)
	{
		// Reached only when ExitOnClose was set before ShowLicensingWindow was called, whichever
		// way the window was closed.
		ExceptionReporter.ReportException(new SecurityException(ProductInfo.ProductName + " not licensed"));
	}

	private void LoadResources()
	{
		// The method returns early only when both bitmaps are cached. If just one loaded earlier,
		// the search runs again and that one is reloaded as well.
		if ((__keyBitmap != null) && (__logoBitmap != null))
			return;

		string keyResourceName = null;
		string logoResourceName = null;

		try
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			foreach (string resourceName in assembly.GetManifestResourceNames())
			{
				// Manifest resource names carry a namespace prefix, so the names are matched by
				// suffix, and the loop stops once both have been found.
				if (resourceName.EndsWith("Resources.key.png"))
					keyResourceName = resourceName;
				else if (resourceName.EndsWith("Resources.telrabex-logo.png"))
					logoResourceName = resourceName;

				if ((keyResourceName != null) && (logoResourceName != null))
					break;
			}

			if (keyResourceName != null)
			{
				using (var keyStream = assembly.GetManifestResourceStream(keyResourceName))
				{
					if (keyStream != null)
					{
						__keyBitmap = new BitmapImage();
						__keyBitmap.BeginInit();
						// OnLoad decodes the whole image during EndInit, which is needed because
						// the stream is disposed when the using block ends. Freeze then makes the
						// bitmap read-only so all instances can share it.
						__keyBitmap.CacheOption = BitmapCacheOption.OnLoad;
						__keyBitmap.StreamSource = keyStream;
						__keyBitmap.EndInit();
						__keyBitmap.Freeze();
					}
				}
			}

			if (logoResourceName != null)
			{
				using (var logoStream = assembly.GetManifestResourceStream(logoResourceName))
				{
					if (logoStream != null)
					{
						__logoBitmap = new BitmapImage();
						__logoBitmap.BeginInit();
						__logoBitmap.CacheOption = BitmapCacheOption.OnLoad;
						__logoBitmap.StreamSource = logoStream;
						__logoBitmap.EndInit();
						__logoBitmap.Freeze();
					}
				}
			}
		}
		catch
		{
		}
	}
	#endregion
}
