using System;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

/// <summary>
/// TextBlock that shows its Text with the web addresses (http:// or https://) in it as clickable links;
/// clicking a link raises the LinkClick event with the address.
/// </summary>
internal class FormattedTextBlock : TextBlock
{
	private static readonly Regex UrlRegex = new Regex(@"https?://[^\s]+", RegexOptions.IgnoreCase);

	private string _text;

	/// <summary>
	/// Data of the LinkClick event.
	/// </summary>
	public class LinkClickEventArgs : EventArgs
	{
		public string Url { get; private set; }

		public LinkClickEventArgs(string url)
		{
			Url = url;
		}
	}

	public delegate void LinkClickEventHandler(FormattedTextBlock sender, LinkClickEventArgs e);

	/// <summary>
	/// Raised when a link in the text is clicked.
	/// </summary>
	public event LinkClickEventHandler LinkClick;

	/// <summary>
	/// Brush of the links (when null, the links use the Foreground).
	/// </summary>
	public Brush LinkForeground { get; set; }

	/// <summary>
	/// Gets or sets the text; the web addresses in it are shown as links.
	/// </summary>
	public new string Text
	{
		get { return _text; }
		set
		{
			_text = value;
			BuildInlines();
		}
	}

	private void BuildInlines()
	{
		Inlines.Clear();

		if (string.IsNullOrEmpty(_text))
			return;

		int index = 0;

		foreach (Match match in UrlRegex.Matches(_text))
		{
			if (match.Index > index)
				Inlines.Add(new Run(_text.Substring(index, match.Index - index)));

			string url = match.Value;

			var hyperlink = new Hyperlink(new Run(url));
			if (LinkForeground != null)
				hyperlink.Foreground = LinkForeground;

			hyperlink.Click += delegate { OnLinkClick(url); };
			Inlines.Add(hyperlink);

			index = match.Index + match.Length;
		}

		if (index < _text.Length)
			Inlines.Add(new Run(_text.Substring(index)));
	}

	private void OnLinkClick(string url)
	{
		if (LinkClick != null)
			LinkClick(this, new LinkClickEventArgs(url));
	}
}
