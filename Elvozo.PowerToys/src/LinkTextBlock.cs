using System;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

/// <summary>
/// TextBlock that shows the web addresses (http:// and https://) in its Text as links; clicking a link raises the LinkClicked event with the address.
/// </summary>
internal class LinkTextBlock : TextBlock
{
    private static readonly Regex UrlRegex = new Regex(@"https?://[^\s""'<>]+", RegexOptions.IgnoreCase);

    private string _text;

    /// <summary>
    /// Data of a clicked link.
    /// </summary>
    internal class LinkClickEventArgs : EventArgs
    {
        /// <summary>
        /// Address of the clicked link.
        /// </summary>
        public string Url { get; private set; }

        public LinkClickEventArgs(string url)
        {
            Url = url;
        }
    }

    internal delegate void LinkClickEventHandler(LinkTextBlock sender, LinkClickEventArgs e);

    /// <summary>
    /// Raised when a link is clicked.
    /// </summary>
    public event LinkClickEventHandler LinkClicked;

    /// <summary>
    /// Brush of the links.
    /// </summary>
    public Brush LinkBrush { get; set; }

    /// <summary>
    /// Gets or sets the text; web addresses in it are shown as links.
    /// </summary>
    public new string Text
    {
        get { return _text; }
        set
        {
            _text = value;
            UpdateInlines();
        }
    }

    private void UpdateInlines()
    {
        Inlines.Clear();

        if (string.IsNullOrEmpty(_text))
            return;

        int position = 0;
        foreach (Match match in UrlRegex.Matches(_text))
        {
            if (match.Index > position)
                Inlines.Add(new Run(_text.Substring(position, match.Index - position)));

            string url = match.Value;
            var hyperlink = new Hyperlink(new Run(url));
            if (LinkBrush != null)
                hyperlink.Foreground = LinkBrush;

            hyperlink.Click += (sender, args) => LinkClicked?.Invoke(this, new LinkClickEventArgs(url));
            Inlines.Add(hyperlink);

            position = match.Index + match.Length;
        }

        if (position < _text.Length)
            Inlines.Add(new Run(_text.Substring(position)));
    }
}
