/*
 * Help page bound to App.MainView, with three handlers that each launch a phone task: an email
 * composer to a fixed address, the web browser at a fixed page, and the marketplace review screen.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;

namespace BrarotecRSS
{
    public partial class Help : PhoneApplicationPage
    {
        #region CONSTRUCTOR
        public Help()
        {
            InitializeComponent();
            DataContext = App.MainView;
        }
        #endregion

        #region PROTECTED METHODS
        #endregion

        #region PRIVATE METHODS
        private void HyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            var emailComposeTask = new EmailComposeTask();

            emailComposeTask.To = "feedback@reader.example";
            // The subject is built from App.AppName and App.BuildVersion, so each message names
            // the app and its build.
            emailComposeTask.Subject = String.Format("{0} ({1}) Comment or Suggestion", App.AppName, App.BuildVersion);

            emailComposeTask.Show();
        }

        private void FrenchTranslation_Click(object sender, RoutedEventArgs e)
        {
            var webTask = new WebBrowserTask();
            webTask.Uri = new Uri(@"http://www.translator.example/", UriKind.Absolute);
            webTask.Show();
        }


        private void Review_Click(object sender, RoutedEventArgs e)
        {
            var reviewTask = new MarketplaceReviewTask();
            reviewTask.Show();
        }
        #endregion
    }
}
