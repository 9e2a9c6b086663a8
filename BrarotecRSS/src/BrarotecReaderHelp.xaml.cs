/*
 * Help page whose bindings read from the app's shared main view model. Two click handlers pass
 * control to phone tasks: one opens a mail composer addressed for feedback, the other opens the
 * web browser at a fixed page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using BrarotecRSS.Common;
using Evvevik.Utilities;
using BrarotecRSS.Syndication;
using BrarotecRSS.UI.Data;
using System.IO.IsolatedStorage;

namespace BrarotecRSS
{
    public partial class BrarotecReaderHelp : PhoneApplicationPage
    {
        public BrarotecReaderHelp()
        {
            InitializeComponent();

            DataContext = App.MainView;
        }

        private void HyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Phone.Tasks.EmailComposeTask ect = new
            Microsoft.Phone.Tasks.EmailComposeTask();
            ect.To = "feedback@reader.example";
            // The subject carries the app name and build version, so each message shows which
            // build it came from.
            ect.Subject = string.Format("{0} ({1}) Comment or Suggestion", App.AppName, App.BuildVersion);
            ect.Show();
        }

        private void FrenchTranslation_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Phone.Tasks.WebBrowserTask wbt = new
            Microsoft.Phone.Tasks.WebBrowserTask();
            wbt.Uri = new Uri("http://www.translator.example/");
            wbt.Show();
        }
    }
}
