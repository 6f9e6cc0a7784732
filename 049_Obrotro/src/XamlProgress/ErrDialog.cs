/*
 * Window that shows the message passed to its constructor and closes when its OK button is
 * clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace XamlProgress
{
    /// <summary>
    /// Interaction logic for ErrDialog.xaml
    /// </summary>
    public partial class ErrDialog : Window
    {
        public ErrDialog(string message)
        {
            InitializeComponent();
            this.ErrorText.Text = message;
        }
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Close runs through the application's dispatcher, so it executes on the UI thread
            // that owns the window.
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                this.Close();
            }));
        }
    }
}
/*********************** End of File ************************/
