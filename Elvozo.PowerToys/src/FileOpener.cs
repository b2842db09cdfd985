using System;
using System.IO;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Resources;

internal class FileOpener
{
    /// <summary>
    /// This static method opens a stream on a file that is specified by a file name or Uri.
    /// Relative Uris are resolved with the base Uri of the dependency object; pack Uris are read from the site of origin, content or resources.
    /// </summary>
    /// <param name="fileNameOrUri">File name with full path or Uri to file</param>
    /// <param name="dependencyObject">The dependency object to resolve the relative Uri. This should normally be a UIElement.</param>
    /// <param name="throwIfNotFound">if set to <c>true</c> the method throws an exception if file is not found</param>
    /// <param name="pathToFile">Path to the file that contains the Uri as a source</param>
    /// <returns>A stream on the file</returns>
    public static Stream OpenStream(object fileNameOrUri, DependencyObject dependencyObject, bool throwIfNotFound, out string pathToFile)
    {
        Stream stream = null;
        Uri uri;
        Uri baseUri = null;

        pathToFile = null;

        string authority = StringResources.Lookup("", 58748);

        string resourcesAuthority = StringResources.Lookup("", 61938) + authority;
        string applicationAuthority = StringResources.Lookup("", 59425) + authority;

        if (fileNameOrUri is string)
        {
            // Try to get Uri from file string
            uri = new Uri((string)fileNameOrUri, UriKind.RelativeOrAbsolute);
        }
        else if (fileNameOrUri is Uri)
        {
            uri = (Uri)fileNameOrUri;
            if ((uri.OriginalString == null) || (uri.OriginalString == ""))
                return null;
        }
        else
        {
            if (throwIfNotFound)
                throw new Exception(StringResources.Lookup("", 61463));

            return null;
        }

        if (!uri.IsAbsoluteUri && (dependencyObject != null))
        {
            baseUri = BaseUriHelper.GetBaseUri(dependencyObject);
        }

        Uri uriTry;

        // Make the correct uri from a relative path and the baseUri
        if (baseUri != null)
            uriTry = new Uri(baseUri, uri);
        else
            uriTry = uri;


        // Try to get the file from a absolute path
        if (!uriTry.IsAbsoluteUri)
        {
            string filePath = uri.ToString();
            if (File.Exists(filePath))
            {
                filePath = Path.GetFullPath(filePath);
                uriTry = new Uri(filePath, UriKind.Absolute);
            }
            else
            {
                if (throwIfNotFound)
                    throw new Exception(StringResources.Lookup("", 62579));

                return null;
            }
        }


        if (uriTry.IsFile || uriTry.IsUnc)
        {
            if (!throwIfNotFound && !File.Exists(uriTry.LocalPath))
                return null;

            pathToFile = Path.GetDirectoryName(uriTry.LocalPath);
            stream = new FileStream(uriTry.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        else
        {
            Application app = Application.Current;
            StreamResourceInfo sri = null;

            if (app != null)
            {
                if (string.Compare(uriTry.Authority, resourcesAuthority, true) == 0)
                {
                    sri = Application.GetRemoteStream(uriTry);

                    if ((sri != null) && (!string.IsNullOrEmpty(uriTry.LocalPath)))
                        pathToFile = StringResources.Lookup("", 57956) + removeFirst(uriTry.LocalPath);
                }
                else if (string.Compare(uriTry.Authority, applicationAuthority, true) == 0)
                {
                    sri = Application.GetContentStream(uriTry);

                    if (sri == null)
                    {
                        try
                        {
                            // This works for Resources
                            sri = Application.GetResourceStream(uriTry);
                        }
                        catch (IOException)
                        { }
                    }

                    if ((sri != null) && (!string.IsNullOrEmpty(uriTry.LocalPath)))
                        pathToFile = StringResources.Lookup("", 61612) + removeFirst(uriTry.LocalPath);
                }
            }
            else
            {
                sri = null;
                throwIfNotFound = false; // So the next line will not be executed;
            }

            if (sri != null)
                stream = sri.Stream;

            if ((stream == null) && (throwIfNotFound))
                throw new Exception(StringResources.Lookup("", 57847));
        }

        return stream;
    }


    private static string removeFirst(string localPath)
    {
        if (string.IsNullOrEmpty(localPath))
            return null;

        int firstIndex = (localPath[0] == '/') ? 1 : 0;

        int lastIndex = localPath.LastIndexOf('/');

        string directoryPath;

        if (lastIndex == -1)
            directoryPath = "";
        else
        {
            directoryPath = localPath.Substring(firstIndex, lastIndex - firstIndex + 1);
        }

        return directoryPath;
    }
}
