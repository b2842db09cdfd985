/*
 * Builds and shows modal-style MessageDialog notices about the product's trial, licence expiry,
 * errors, status and updates, each filling the dialog from numbered StringResources lookups and
 * AppLinks values. Every method except ShowInfo falls back to AppLinks.LicenseKey when productName
 * is null. Each call builds a new dialog, sets its properties, then calls ShowMessage(true) last,
 * so that call sees the finished settings. The expiry methods turn the accent orange when fewer
 * than 14 days remain.
 */
using System;
using System.Windows.Media;
using System.Windows.Threading;

internal static class Notifier
{
    /// <summary>
    /// The only method that wires a caller callback into OnOk. It is also the only one that does
    /// not set CancelVisible to false, so the dialog keeps its default cancel setting.
    /// </summary>
    public static void ShowWithAction(string extraMessage, Action onOk, int trialDays = 60, bool showAsync = true, string productName = null)
    {
        if (productName == null)
        {
            productName = AppLinks.LicenseKey;
        }

        var dialog = new MessageDialog
        {
            WindowTitle = productName +
                 StringResources.Lookup("", 59666),
            MessageBody = StringResources.Lookup("", 61316) + productName +
                 StringResources.Lookup("", 59666),
            OkText = StringResources.Lookup("", 61316) + trialDays.ToString() +
                 StringResources.Lookup("", 60602),
            ShowAsync = showAsync
        };
        dialog.OnOk = onOk;
        // A null extraMessage becomes empty and a non-empty one gets a looked-up prefix. An empty
        // string stays empty, so the format below gets nothing for its second placeholder.
        if (extraMessage == null)
        {
            extraMessage = "";
        }
        else if (extraMessage.Length > 0)
        {
            extraMessage = StringResources.Lookup("", 62172) + extraMessage;
        }

        // The arguments fill placeholders 0 to 4 in this order: productName, extraMessage,
        // trialDays, EditionFragment, EditionPath.
        dialog.LinkText = string.Format(StringResources.Lookup("", 59426), productName, extraMessage, trialDays.ToString(), AppLinks.EditionFragment, AppLinks.EditionPath);
        dialog.ShowMessage(true);
    }

    /// <summary>
    /// Shown at Background dispatcher priority, like ShowExpiryDate, so it waits behind
    /// higher-priority dispatcher work.
    /// </summary>
    public static void ShowExpiryWarning(int daysUsed, int trialDays = 60, bool showAsync = true, string productName = null)
    {
        if (productName == null)
        {
            productName = AppLinks.LicenseKey;
        }

        var dialog = new MessageDialog
        {
            WindowTitle = productName +
                 StringResources.Lookup("", 58333),
            MessageBody = productName +
                 StringResources.Lookup("", 60480),
            OkText = StringResources.Lookup("", 57404),
            CancelVisible = false, ShowAsync = showAsync,
            ShowPriority = DispatcherPriority.Background
        };
        dialog.LinkText = string.Format(StringResources.Lookup("", 60217), daysUsed, trialDays, productName, AppLinks.EditionPath);
        // The remaining days are trialDays minus daysUsed. With 60 and 50, 10 is below 14, so the
        // dialog turns orange. With 60 and 46, 14 is not below 14, so the default brush stays. If
        // daysUsed exceeds trialDays, the result is negative, which also turns it orange.
        if (trialDays - daysUsed < 14)
        {
            dialog.AccentBrush = MessageDialog.OrangeBrush;
        }

        dialog.ShowMessage(true);
    }

    public static void ShowExpiryDate(DateTime expiryDate, bool showAsync = true, string productName = null)
    {
        if (productName == null)
        {
            productName = AppLinks.LicenseKey;
        }

        var dialog = new MessageDialog
        {
            WindowTitle = productName +
                 StringResources.Lookup("", 62560),
            MessageBody = productName +
                 StringResources.Lookup("", 61497),
            OkText = StringResources.Lookup("", 62868),
            CancelVisible = false, ShowAsync = showAsync,
            ShowPriority = DispatcherPriority.Background
        };
        // The cast truncates toward zero. An expiry 13.9 days ahead gives 13 and an orange accent.
        // One half a day past gives 0, and one 2.5 days past gives -2, both orange.
        var daysLeft = (int)(expiryDate - DateTime.Now).TotalDays;
        dialog.LinkText = string.Format(StringResources.Lookup("", 61840), daysLeft, expiryDate, productName, AppLinks.EditionPath);
        if (daysLeft < 14)
        {
            dialog.AccentBrush = MessageDialog.OrangeBrush;
        }

        dialog.ShowMessage(true);
    }

    public static void ShowErrorMessage(string message, bool exitOnClose, bool showAsync = true, string productName = null)
    {
        if (productName == null)
        {
            productName = AppLinks.LicenseKey;
        }

        new MessageDialog
        {
            // The title and the body use the same lookup suffix.
            WindowTitle = productName +
                 StringResources.Lookup("", 63363),
            MessageBody = productName +
                 StringResources.Lookup("", 63363),
            OkText = StringResources.Lookup("", 61118),
            CancelVisible = false,
            ShowAsync = showAsync, ExitOnClose = exitOnClose, AccentBrush = MessageDialog.OrangeBrush,
            LinkText = message
        }.ShowMessage(true);
    }

    /// <summary>
    /// Uses MessageDialog.BlueBrush as the accent, and the caller's title serves as both window
    /// title and body.
    /// </summary>
    public static void ShowInfo(string title, string message, bool showAsync = true)
    {
        ShowInfo(title, message, MessageDialog.BlueBrush, showAsync);
    }

    public static void ShowInfo(string title, string message, Brush accentBrush, bool showAsync = true)
    {
        new MessageDialog
        {
            WindowTitle = title,
            MessageBody = title,
            OkText = StringResources.Lookup("", 62218),
            CancelVisible = false, ShowAsync = showAsync,
            AccentBrush = accentBrush,
            LinkText = message
        }.ShowMessage(true);
    }

    public static void ShowStatus(bool exitOnClose, bool showAsync = true, string productName = null)
    {
        if (productName == null)
        {
            productName = AppLinks.LicenseKey;
        }

        new MessageDialog
        {
            WindowTitle = productName +
                 StringResources.Lookup("", 60760),
            MessageBody = productName +
                 StringResources.Lookup("", 59152), OkText = StringResources.Lookup("", 61238),
            CancelVisible = false, ShowAsync = showAsync, ExitOnClose = exitOnClose, AccentBrush = MessageDialog.OrangeBrush,
            LinkText = string.Format(StringResources.Lookup("", 62735), productName, AppLinks.EditionPath)
        }.ShowMessage(true);
    }

    public static void ShowUpdateAvailable(Version version, DateTime releaseDate, DateTime licenseDate, bool exitOnClose, bool showAsync = true, string productName = null)
    {
        if (productName == null)
        {
            productName = AppLinks.LicenseKey;
        }

        var versionText =
            string.Format(
                StringResources.Lookup("", 60648),
                version.Major, version.Minor, version.Build);
        var dialog = new MessageDialog
        {
            WindowTitle = productName + StringResources.Lookup("", 59054),
            MessageBody = string.Format(
                StringResources.Lookup("", 61824),
                productName, versionText),
            OkText = StringResources.Lookup("", 58175), CancelVisible = false, ShowAsync = showAsync, ExitOnClose = exitOnClose
        };
        // The accent is set after construction, which gives the same result as setting it in the
        // initializer.
        dialog.AccentBrush = MessageDialog.OrangeBrush;
        dialog.LinkText =
            string.Format(StringResources.Lookup("", 58332),
                productName, versionText, releaseDate, licenseDate);
        dialog.ShowMessage(true);
    }
}
