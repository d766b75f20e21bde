using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Service_Manager.Core;

namespace Service_Manager.Controls
{
    /// <summary>
    /// Interaction logic for FileBrowser.xaml: browses an Android device's files through
    /// FileBrowsingClass, streams its media and downloads its other files.
    /// </summary>
    public partial class FileBrowser : UserControl
    {
        private FileBrowsingClass browser;
        private ObservableCollection<FolderModule> entries = new ObservableCollection<FolderModule>();

        public FileBrowser()
        {
            InitializeComponent();
            lstFiles.ItemsSource = entries;
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            browser = new FileBrowsingClass(txtAddress.Text.Trim());
            browser.OnProgressUpdate += (total, progress, name) => Dispatcher.BeginInvoke(new Action(() =>
            {
                prgDownload.Maximum = total;
                prgDownload.Value = progress;
                blkDownload.Text = name;
            }));
            browser.OnDownloadComplete += () => Dispatcher.BeginInvoke(new Action(() =>
                MessageBox.Show("Download complete", "File Browser", MessageBoxButton.OK, MessageBoxImage.Information)));
            List("-1");
        }

        private void List(string path)
        {
            try
            {
                browser.GetDirectoryMap(ref entries, path);
            }
            catch (Exception ex)
            {
                ShowError("Could not reach the device: " + ex.Message);
            }
        }

        private void lstFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = lstFiles.SelectedItem as FolderModule;
            if (item == null)
                return;

            if (item.Name.EndsWith("/") || item.Name == "..")
            {
                List(item.Path);
                return;
            }

            string extension = System.IO.Path.GetExtension(item.Name).TrimStart('.').ToLowerInvariant();
            if (Core.Utils.Arr_VideoExtensions.Contains(extension) || Core.Utils.Arr_MusicExtensions.Contains(extension))
            {
                try
                {
                    browser.RequestStream(item.Path);
                }
                catch (Exception ex)
                {
                    ShowError("Could not stream the file: " + ex.Message);
                }
                return;
            }

            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                string folder = dialog.SelectedPath;
                prgDownload.Value = 0;
                ThreadPool.QueueUserWorkItem(obj =>
                {
                    try
                    {
                        browser.DownloadFile(item, folder);
                    }
                    catch (Exception ex)
                    {
                        Dispatcher.BeginInvoke(new Action(() => ShowError("Could not download the file: " + ex.Message)));
                    }
                });
            }
        }

        private static void ShowError(string message)
        {
            MessageBox.Show(message, "File Browser", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
