/*
 * Derives the product name and the purchase, feedback and product-page URLs from the assembly's
 * product name. ProductName removes edition suffixes, and GetProductShortName maps the result to a
 * short page name. The link builders add that name as an anchor or a page only when it is not
 * empty.
 */
using System;

internal static class ProductInfo
{
	internal const string BaseUrl = @"https://www.telrabex.example";
	internal const string PurchasePage = "Purchase.aspx";
	internal const string FeedbackPage = "Feedback.aspx";
	internal const string PurchaseUrl = "https://www.telrabex.example/Purchase.aspx";
	internal const string FeedbackUrl = "https://www.telrabex.example/Feedback.aspx";

	/// <summary>
	/// Computed once, when the type is first used; ProductName and the tracking parameters both
	/// read it.
	/// </summary>
	internal static readonly string AssemblyProduct = AssemblyLicenseHelper.GetAssemblyName(typeof(ProductInfo).Assembly);


	internal static string GetProductShortName()
	{
		string pageName;

		switch (ProductName)
		{
			case "Cyvivia.Controls.ZoomPanel":
				pageName = "ZoomPanel";
				break;
			case "Cyvivia.ReaderSvg":
				pageName = "ReaderSvg";
				break;
			case "Cyvivia.ReaderWmf":
				pageName = "ReaderWmf";
				break;
			case "Elvozo.Reader3ds":
				pageName = "Reader3ds";
				break;
			case "Elvozo.PowerToys":
				pageName = "PowerToys";
				break;
			case "Elvozo.DXEngine":
				pageName = "DXEngine";
				break;
			// Unknown names give an empty string, which callers treat as having no page or anchor.
			default:
				pageName = "";
				break;
		}

		return pageName;
	}


	internal static string ProductName
	{
		// Edition suffixes are removed, so for example "Elvozo.DXEngine.Evaluation" becomes
		// "Elvozo.DXEngine".
		get { return AssemblyProduct.Replace(".Evaluation", "").Replace(".Universal", "").Replace(".Commercial", ""); }
	}

	internal static string ProductAnchor
	{
		get
		{
			var appPageName = GetProductShortName();

			string appPageNameInUrl;
			if (appPageName != "")
				appPageNameInUrl = "#" + appPageName;
			else
				appPageNameInUrl = "";

			return appPageNameInUrl;
		}
	}

	internal static string PurchaseLink
	{
		get
		{
			var appPageName = GetProductShortName();

			var url = ProductInfo.PurchaseUrl;
			if(appPageName != "")
				url += "#" + appPageName;

			return url;
		}
	}

	internal static string FeedbackUrlWithSubject(string subject)
	{
		string url = ProductInfo.FeedbackUrl;

		// A null subject is not checked here and fails at Replace. Only spaces are
		// percent-encoded.
		if (subject != "")
			url += "?Subject=" + subject.Replace(" ", "%20");

		return url;
	}


	internal static string ProductPageUrl
	{
		get
		{
			var appPageName = GetProductShortName();

			string url;
			if (appPageName != "")
				url = "https://www.telrabex.example/" + appPageName + ".aspx";
			else
				url = "";

			return url;
		}
	}

	internal static string AppendTrackingParameters(string uri, string utmMedium, string utmCampaing, string utmContent)
	{
		string questionToken;

		// Uses & instead of ? when the uri already has a query. utmMedium and utmContent go in
		// with no separator, right after the source and campaign values, so each must bring its
		// own leading & and name. For example, with uri page.aspx, AssemblyProduct P and utmMedium
		// "&x=1", the result starts page.aspx?utm_source=P&x=1&utm_medium=app.
		if (uri.IndexOf('?') == -1)
			questionToken = "?";
		else
			questionToken = "&";

		return string.Format("{0}{1}utm_source={2}{3}&utm_medium=app&utm_campaign={4}{5}",
			uri, questionToken, ProductInfo.AssemblyProduct, utmMedium, utmCampaing, utmContent);
	}

	[System.Security.SecurityCritical]
	internal static void OpenInBrowser(string uri)
	{
		System.Diagnostics.Process.Start(uri);
	}
}
