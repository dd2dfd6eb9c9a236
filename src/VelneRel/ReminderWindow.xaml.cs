/*
 * Handles the reminder window's two buttons. Read now closes it and brings up the main window;
 * Read later hands the bound ReminderModel to OurApp.ReadLater, then closes.
 */
namespace VelneRel
{
    using System.Windows;

    internal partial class ReminderWindow : Window
    {
        public ReminderWindow()
        {
            this.InitializeComponent();
        }

        private void ReadNowButton_Click(object sender, RoutedEventArgs e)
        {
            base.Close();
            OurApp.Current.ActivateMainWindow();
        }

        private void ReadLaterButton_Click(object sender, RoutedEventArgs e)
        {
            OurApp.Current.ReadLater((ReminderModel) base.DataContext);
            base.Close();
        }
    }
}
