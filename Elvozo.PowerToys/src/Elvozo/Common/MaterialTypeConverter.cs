/*
 * Turns a string into a WPF Material. An optional "e:" or "emissive:" prefix and an optional
 * numeric specularity followed by ';' are removed first. The rest is read as a texture path if it
 * contains an image extension; otherwise BrushConverter reads it as a colour. The texture is
 * looked up as an absolute file, an application content file, an application resource or a
 * resource in an assembly that references Elvozo.PowerToys. The resulting brush is wrapped in a
 * diffuse, emissive or specular material group. Only diffuse materials with a solid colour brush
 * convert back to a string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Resources;
using Elvozo.Utilities;

namespace Elvozo.Common
{

    /// <summary>
    /// MaterialTypeConverter is a value converter that can convert string to Material.
    /// It converts color in format #rrggbb (with HTML hexadecimal notation), color names or file names of textures.
    /// Converter also supports emissive materials and specularity.
    /// </summary>
    public class MaterialTypeConverter : TypeConverter
    {
        /// <summary>
        /// Gets or sets a value indicating whether textures are loaded immediatelly when converter is used.
        /// </summary>
        public static bool ImmediatelyLoadTextureFiles;

        /// <summary>
        /// Shared by all instances and created on first use by InitBrushConverter. Every
        /// BrushConverter call goes through it.
        /// </summary>
        private static TypeConverter _brushConverter;

        /// <summary>
        /// Filled on the first IsFileName call of each instance.
        /// </summary>
        private string[] _imageExtensions;

        /// <summary>
        /// Built once, on the first lookup that reaches the referencing-assembly search, and reused
        /// afterwards. Assemblies loaded after that are not in the list.
        /// </summary>
        private static List<string> _assembliesToSearchForEmbeddedTextures;


        static MaterialTypeConverter()
        {
            // Without the DX engine, absolute file textures are opened as a FileStream right away.
            // Otherwise the BitmapImage gets only a UriSource.
            ImmediatelyLoadTextureFiles = !DxViewportHelper.IsDxEngineAvailable;
        }

        private void InitBrushConverter()
        {
            if (_brushConverter == null)
                _brushConverter = new BrushConverter();
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
                return true;

            return base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // With no context or instance, every destination type is reported as supported.
            if (context == null || context.Instance == null)
                return true;

            if (destinationType == typeof(string))
                return true;

            // Only diffuse materials with a solid colour brush can be converted by BrushConverter,
            // so only those are delegated.
            var diffuseMaterial = context.Instance as DiffuseMaterial;

            if ((diffuseMaterial != null) && (diffuseMaterial.Brush is SolidColorBrush))
            {
                InitBrushConverter();
                return _brushConverter.CanConvertTo(context, destinationType);
            }

            return base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// ConvertFrom function is used by WPF value converter to convert a string to Material.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="culture"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string valueAsString = value as string;
            // Null or empty input goes to the base TypeConverter, which throws
            // NotSupportedException.
            if (string.IsNullOrEmpty(valueAsString))
                return base.ConvertFrom(context, culture, value);


            try
            {
                Brush newBrush;
                Material material;
                
                var isEmissive = false; // set to true if the specified string is starting with "e:" or "emissive:"
                double specularity = -1; // set to specularity value when it is specified before the first ';'


                // Check if emissive
                string valueAsStringLower = valueAsString.ToLower();
                // The prefix is checked on a lowercased copy, so "E:" also matches. The cut is
                // made on the original string so the rest keeps its case.
                if (valueAsStringLower.StartsWith("e:")) // shorter version of emissive
                {
                    valueAsString = valueAsString.Substring(2);
                    isEmissive = true;
                }
                else if (valueAsStringLower.StartsWith("emissive:"))
                {
                    valueAsString = valueAsString.Substring("emissive:".Length);
                    isEmissive = true;
                }


                // Get specularity (when specified) - a texture resource name like "/MyAssembly;component/..." is not a number and stays as it is
                int indexOfNextSemicolon = valueAsString.IndexOf(';');

                // Example: "e:20;#ff0000" gives emissive, specularity 20 and the remaining text
                // "#ff0000". A leading ';' (index 0) is not parsed. When TryParse fails it sets
                // specularity to 0, so no specular layer is added and the string is kept whole.
                // Parsing uses the invariant culture, so "0,5" is not read as one half.
                if (indexOfNextSemicolon > 0 && double.TryParse(valueAsString.Substring(0, indexOfNextSemicolon).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out specularity))
                    valueAsString = valueAsString.Substring(indexOfNextSemicolon + 1);


                // Check if this is a texture file name
                if (IsFileName(valueAsString))
                {
                    BitmapImage bitmapImage = null;
                    Stream bitmapStream = null;

                    var uri = new Uri(valueAsString, UriKind.RelativeOrAbsolute);

                    try
                    {
                        // Absolute URIs that are neither file nor UNC, such as http, load nothing,
                        // so the brush stays null.
                        if (uri.IsAbsoluteUri)
                        {
                            if (uri.IsFile || uri.IsUnc)
                            {
                                if (ImmediatelyLoadTextureFiles)
                                {
                                    // The stream is turned into a BitmapImage in the block below,
                                    // where bitmapImage is still null.
                                    bitmapStream = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                                }
                                else
                                {
                                    // Loading from the URI is left to BitmapImage itself, so no
                                    // stream is opened here.
                                    bitmapImage = new BitmapImage();

                                    bitmapImage.BeginInit();
                                    bitmapImage.CacheOption = BitmapCacheOption.Default;
                                    bitmapImage.UriSource = uri;
                                    bitmapImage.EndInit();
                                }
                            }
                        }
                        else
                        {
                            // Relative URIs are resolved only through the running Application;
                            // without one, no brush is made.
                            if (Application.Current != null)
                            {
                                StreamResourceInfo streamResourceInfo;

                                // Text in pack-resource form such as "/Asm;component/x.png" goes
                                // straight to the resource lookup.
                                if (valueAsString.Contains(";component"))
                                {
                                    streamResourceInfo = Application.GetResourceStream(uri);
                                }
                                else
                                {
                                    // Lookup order is content file, then resource of the
                                    // application, then resources of referencing assemblies.
                                    streamResourceInfo = Application.GetContentStream(uri);

                                    // If not found try to find in resources
                                    if (streamResourceInfo == null)
                                    {
                                        try
                                        {
                                            streamResourceInfo = Application.GetResourceStream(uri);
                                        }
                                        catch { }

                                        // Paths containing "/bin/" skip the assembly search and
                                        // end with no brush.
                                        if (streamResourceInfo == null && !valueAsString.Contains(@"/bin/"))
                                        {
                                            // If the texture is still not found, then check the resources of all the assemblies that reference this assembly.
                                            try
                                            {
                                                if (_assembliesToSearchForEmbeddedTextures == null)
                                                {
                                                    var referencingAssemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetReferencedAssemblies().Any(x => x.Name == "Elvozo.PowerToys"));

                                                    _assembliesToSearchForEmbeddedTextures = new List<string>();

                                                    foreach (var assembly in referencingAssemblies)
                                                    {
                                                        var assemblyName = GetAssemblyShortName(assembly.FullName);

                                                        _assembliesToSearchForEmbeddedTextures.Add(assemblyName);
                                                    }
                                                }

                                                // The leading slash makes the format below produce,
                                                // for example, "/MyApp;component/textures/a.png"
                                                // from "textures/a.png".
                                                if (!valueAsString.StartsWith("/"))
                                                    valueAsString = "/" + valueAsString;

                                                foreach (var assemblyName in _assembliesToSearchForEmbeddedTextures)
                                                {
                                                    var newTurlString = string.Format(@"/{0};component{1}", assemblyName, valueAsString);

                                                    try
                                                    {
                                                        // The first assembly that has the resource wins. A
                                                        // failure for one assembly is swallowed so the
                                                        // search goes on to the next.
                                                        streamResourceInfo = Application.GetResourceStream(new Uri(newTurlString, UriKind.RelativeOrAbsolute));

                                                        if (streamResourceInfo != null)
                                                            break;
                                                    }
                                                    catch { }
                                                }
                                            }
                                            catch { }
                                        }
                                    }
                                }


                                if (streamResourceInfo != null)
                                    bitmapStream = streamResourceInfo.Stream;
                            }
                        }

                        // Runs for the immediate file stream and for resource streams; a deferred
                        // BitmapImage already exists and is kept.
                        if (bitmapStream != null && bitmapImage == null)
                        {
                            bitmapImage = new BitmapImage();

                            bitmapImage.BeginInit();
                            bitmapImage.StreamSource = bitmapStream;
                            bitmapImage.EndInit();
                        }
                    }
                    catch
                    {
                        // Any load failure leads to a null brush instead of an exception.
                        bitmapImage = null;
                    }

                    if (bitmapImage != null)
                    {
                        newBrush = new ImageBrush(bitmapImage);
                    }
                    else
                        newBrush = null;
                }
                else
                {
                    InitBrushConverter();

                    // BrushConverter handles colour names and "#rrggbb"-style strings; a result
                    // that is not a Brush becomes null.
                    newBrush = _brushConverter.ConvertFromString(context, culture, valueAsString) as Brush;
                }


                if (newBrush != null)
                {
                    // Emissive takes priority: with "e:20;Red" the specularity is ignored. Black
                    // diffuse plus the emissive brush shows the brush colour at full strength.
                    if (isEmissive)
                    {
                        // The surface is drawn with emissive and diffuse from black - this causes that the object is drawn with full emissive color
                        var materialGroup = new MaterialGroup();

                        materialGroup.Children.Add(new DiffuseMaterial(Brushes.Black));
                        materialGroup.Children.Add(new EmissiveMaterial(newBrush));

                        material = materialGroup;
                    }
                    else if (specularity > 0)
                    {
                        var materialGroup = new MaterialGroup();

                        materialGroup.Children.Add(new DiffuseMaterial(newBrush));
                        materialGroup.Children.Add(new SpecularMaterial(Brushes.White, specularity));

                        material = materialGroup;
                    }
                    else
                    {
                        material = new DiffuseMaterial(newBrush);
                    }
                        
                    return material;
                }
            }
            catch (Exception ex)
            {
                // Wraps any failure, including BrushConverter format errors, with the original
                // value and its type.
                throw new Exception(string.Format("Wrong value '{0}'({1}). \nMessage: {2}", value, value.GetType(), ex.Message), ex);
            }

            // Reached when no brush was produced, such as a texture that could not be found.
            return base.ConvertFrom(context, culture, value);
        }


        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            var diffuseMaterial = value as DiffuseMaterial;

            if ((diffuseMaterial != null) && (diffuseMaterial.Brush is SolidColorBrush))
            {
                InitBrushConverter();
                // For example, a red brush converts to "#FFFF0000" for a string destination.
                return _brushConverter.ConvertTo(context, culture, diffuseMaterial.Brush, destinationType);
            }

            // Any other value goes to the base converter.
            return base.ConvertTo(context, culture, value, destinationType);
        }


        /// <summary>
        /// Case-insensitive substring test, not an extension check: "/Images/Wood.JPG" and "a.pngx"
        /// both count as file names.
        /// </summary>
        private bool IsFileName(string val)
        {
            if (_imageExtensions == null)
            {
                _imageExtensions = new string[]
                {
                    ".png",
                    ".jpg",
                    ".jpeg",
                    ".gif",
                    ".bmp",
                    ".tif",
                };
            }

            var isFile = false;

            val = val.ToLower();

            foreach (var extension in _imageExtensions)
            {
                if (val.Contains(extension))
                {
                    isFile = true;
                    break;
                }
            }

            return isFile;
        }


        // Used to get short assembly name from Assembly.FullName
        private static string GetAssemblyShortName(string fullAssemblyName)
        {
            if (!fullAssemblyName.Contains(","))
                return fullAssemblyName;

            var indexOfComma = fullAssemblyName.IndexOf(',');

            return fullAssemblyName.Substring(0, indexOfComma);
        }
    }
}
