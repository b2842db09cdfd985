using System.Diagnostics;
using System.Security;

/// <summary>
/// Contains web site addresses and url parameters for the product.
/// </summary>
internal static class AppLinks
{
    #region SendResults

    internal const string SiteUrl = "https://www.vendor.example";

    internal const string PurchasePage = "Purchase.aspx";
    internal const string FeedbackPage = "Feedback.aspx";

    internal const string PurchaseUrl = SiteUrl + "/" + PurchasePage;
    internal const string FeedbackUrl = SiteUrl + "/" + FeedbackPage;

    /// <summary>
    /// Gets the product identifier of this assembly.
    /// </summary>
    internal static readonly string ProductId = ProductInfo.GetProductId(typeof(AppLinks).Assembly);

    /// <summary>Returns the edition name for the current license key. <br/>Returns empty string for an unknown key.</summary>
    internal static string GetEditionName()
    {
        string key = LicenseKey;

        if (key == StringResources.Lookup("", 60771))
            return StringResources.Lookup("", 59092);
        if (key == StringResources.Lookup("", 62368))
            return StringResources.Lookup("", 62264);
        if (key == StringResources.Lookup("", 62374))
            return StringResources.Lookup("", 61723);
        if (key == StringResources.Lookup("", 61049))
            return StringResources.Lookup("", 60856);
        if (key == StringResources.Lookup("", 58259))
            return StringResources.Lookup("", 62236);
        if (key == StringResources.Lookup("", 63465))
            return StringResources.Lookup("", 62595);

        return "";
    }

    /// <summary>Product identifier without the separator characters.</summary>
    internal static string LicenseKey
    {
        get
        {
            return ProductId.Replace(StringResources.Lookup("", 60456), "")
                            .Replace(StringResources.Lookup("", 62462), "")
                            .Replace(StringResources.Lookup("", 62578), "");
        }
    }

    /// <summary>Url query part with the edition name. <br/>Returns empty string if the edition is not known.</summary>
    internal static string EditionQuery
    {
        get
        {
            string editionName = GetEditionName();

            if (editionName != "")
                return StringResources.Lookup("", 59318) + editionName;

            return "";
        }
    }

    /// <summary>Url path that contains the edition name when the edition is known.</summary>
    internal static string EditionPath
    {
        get
        {
            string editionName = GetEditionName();
            string path = StringResources.Lookup("", 59771);

            if (editionName != "")
                path = path + StringResources.Lookup("", 57646) + editionName;

            return path;
        }
    }

    /// <summary>Url fragment with the edition name. <br/>Returns empty string if the edition is not known.</summary>
    internal static string EditionFragment
    {
        get
        {
            string editionName = GetEditionName();

            if (editionName != "")
                return StringResources.Lookup("", 62306) + editionName + StringResources.Lookup("", 61543);

            return "";
        }
    }

    /// <summary>Returns the id parameter for the passed identifier (spaces are removed). <br/>Returns empty string if the identifier is empty.</summary>
    internal static string FormatParameter(string identifier)
    {
        string s = "";

        if (identifier != "")
            s += "id=" + identifier.Replace(" ", "");

        return s;
    }

    /// <summary>Appends the product id and the user data as url parameters to the passed url.</summary>
    internal static string BuildPageUrl(string inUrl, string userEmail, string userMessage, string userName)
    {
        string anchar = "?";
        if (inUrl.IndexOf('?') != -1)
            anchar = "&";

        return string.Format("{0}{1}uid={2}&user_email={3}&user_message={4}&user_name={5}",
                             inUrl,
                             anchar,
                             ProductId,
                             userEmail,
                             userMessage,
                             userName);
    }
    #endregion

    #region LaunchWebSite

    /// <summary>
    /// Launches web site with passed url using Process.Start method. <br/>
    /// NOTE: this call can be blocked on some environments. <br/>
    /// </summary>
    /// <param name="url">web site url</param>
    [SecurityCritical]
    internal static void OpenUrl(string url)
    {
        Process.Start(url);
    }
    #endregion
}
