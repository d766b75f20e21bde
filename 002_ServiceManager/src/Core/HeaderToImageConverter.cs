/*
 * Picks an icon for each entry in a file listing. A WPF binding hands in a FolderModule, and
 * Convert tests its Name against a fixed series of suffix checks. It returns a BitmapImage loaded
 * from the application's packaged Images folder. The first matching check wins, and a name that
 * matches none gets a generic document icon. Conversion runs one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Service_Manager.Core
{
    /// <summary>
    /// WPF does not enforce this attribute; it only tells tooling the intended types, so Convert
    /// still receives whatever object the binding supplies.
    /// </summary>
    [ValueConversion(typeof(FolderModule), typeof(BitmapImage))]
    public class HeaderToImageConverter : IValueConverter
    {
        /// <summary>
        /// A single shared instance that markup can reference through x:Static. The converter holds
        /// no state, so every binding can use it.
        /// </summary>
        public static HeaderToImageConverter Instance =
            new HeaderToImageConverter();

        #region IValueConverter Members

        /// <summary>
        /// If value is null or not a FolderModule, the as cast yields null and reading Name throws.
        /// The catch below turns this, like any other exception, into a null result, so the bound
        /// image is left empty.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                FolderModule folderModule = value as FolderModule;

                // The trailing slash that marks a folder is tested first, so a folder named like
                // an archive, such as "backup.zip/", still gets the folder icon.
                if (folderModule.Name.EndsWith("/"))
                {
                    var uriFolder = new Uri("pack://application:,,,/Images/folderq.png");
                    return new BitmapImage(uriFolder);
                }

                // ".." is the entry for the parent folder, and it gets the upward icon.
                if (folderModule.Name == "..")
                {
                    var uriFolder = new Uri("pack://application:,,,/Images/upload.png");
                    return new BitmapImage(uriFolder);
                }

                // EndsWith here is case-sensitive and culture-aware. "PHOTO.ZIP" matches none of
                // these suffixes and falls through to the generic document icon, while
                // "data.tar.gz" is caught in this block.
                if (folderModule.Name.EndsWith(".zip") ||
                    folderModule.Name.EndsWith(".rar") ||
                    folderModule.Name.EndsWith(".7z") ||
                    folderModule.Name.EndsWith(".tgz") ||
                    folderModule.Name.EndsWith(".tar.gz") ||
                    folderModule.Name.EndsWith(".gz") ||
                    folderModule.Name.EndsWith(".tar") ||
                    folderModule.Name.EndsWith(".xz") ||
                    folderModule.Name.EndsWith(".lzma"))
                {
                    var uriArchive = new Uri("pack://application:,,,/Images/winrar img.gif");
                    return new BitmapImage(uriArchive);
                }

                if (
                    folderModule.Name.EndsWith(".mp3") ||
                    folderModule.Name.EndsWith(".mp4") ||
                    folderModule.Name.EndsWith(".avi") ||
                    folderModule.Name.EndsWith(".mov") ||
                    folderModule.Name.EndsWith(".wma") ||
                    folderModule.Name.EndsWith(".3gp"))
                {
                    var uriMedia = new Uri("pack://application:,,,/Images/mediaFile.png");
                    return new BitmapImage(uriMedia);
                }

                // ".img" is grouped with the picture formats, so any name ending that way also
                // gets the picture icon.
                if (
                    folderModule.Name.EndsWith(".jpg") ||
                    folderModule.Name.EndsWith(".img") ||
                    folderModule.Name.EndsWith(".gif") ||
                    folderModule.Name.EndsWith(".png") ||
                    folderModule.Name.EndsWith(".jpeg"))
                {
                    var uriImage = new Uri("pack://application:,,,/Images/gif-31.png");
                    return new BitmapImage(uriImage);
                }

                if (folderModule.Name.EndsWith(".ko"))
                {
                    var uri = new Uri("pack://application:,,,/Images/blockdevicea.png");
                    return new BitmapImage(uri);
                }

                if (folderModule.Name.EndsWith(".html"))
                {
                    var uri = new Uri("pack://application:,,,/Images/file_html.png");
                    return new BitmapImage(uri);
                }

                if (folderModule.Name.EndsWith(".xml"))
                {
                    var uri = new Uri("pack://application:,,,/Images/file_xml.png");
                    return new BitmapImage(uri);
                }

                if (folderModule.Name.EndsWith(".apk"))
                {
                    var uri = new Uri("pack://application:,,,/Images/apkIcon.png");
                    return new BitmapImage(uri);
                }

                if (folderModule.Name.EndsWith(".rc"))
                {
                    var uri = new Uri("pack://application:,,,/Images/file-extension-RC.png");
                    return new BitmapImage(uri);
                }

                if (folderModule.Name.EndsWith(".sh"))
                {
                    var uri = new Uri("pack://application:,,,/Images/shellscript_1737_128.png");
                    return new BitmapImage(uri);
                }

                if (folderModule.Name.EndsWith(".doc") || folderModule.Name.EndsWith(".rtf"))
                {
                    var uri = new Uri("pack://application:,,,/Images/WORD_icon.png");
                    return new BitmapImage(uri);
                }

                if (folderModule.Name.EndsWith(".txt"))
                {
                    var uri = new Uri("pack://application:,,,/Images/gnome_text_x_generic.png");
                    return new BitmapImage(uri);
                }

                if (folderModule.Name.EndsWith(".pdf"))
                {
                    var uri = new Uri("pack://application:,,,/Images/pdf_icon.png");
                    return new BitmapImage(uri);
                }

                // Every earlier check returns, so only names that matched nothing reach this if,
                // and its else is the catch-all.
                if (folderModule.Name.EndsWith(".prop") || folderModule.Name.EndsWith(".properties"))
                {
                    var uri = new Uri("pack://application:,,,/Images/gnome_document_properties.png");
                    return new BitmapImage(uri);
                }
                else
                {
                    var uri = new Uri("pack://application:,,,/Images/document.png");
                    return new BitmapImage(uri);
                }


            }
            catch (Exception)
            {
                // Null is the fallback result for any exception raised in the checks above.
                return null;
            }

        }

        public object ConvertBack(object value, Type targetType,
           object parameter,
           CultureInfo culture)
        {
            // Only one-way bindings are supported. A binding that tries to push an image back to
            // its source gets this NotSupportedException.
            throw new NotSupportedException("Cannot convert back");
        }

        #endregion
    }
}
