using System.Windows;

namespace Service_Manager
{
    /// <summary>
    /// Interaction logic for Download.xaml, the FAQ dialog
    /// </summary>
    public partial class Download : Window
    {
        public Download()
        {
            InitializeComponent();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
