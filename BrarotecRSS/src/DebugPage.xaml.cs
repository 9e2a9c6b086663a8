/*
 * Shows and shares diagnostic state. The constructor builds an application bar with a refresh
 * button and an email button, then runs the refresh handler once so the text box is already filled
 * when the page opens. Refresh writes the memory figures and the Rds.Diagnostics.RdsDebug buffer
 * into tbDebug. Email builds a message from the EvvevikDebug buffer and memory figures and opens
 * the platform's compose screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Evvevik.Diagnostics;

namespace BrarotecRSS
{
    public partial class DebugPage : PhoneApplicationPage
    {
        private ApplicationBarIconButton abbEmail;
        private ApplicationBarIconButton abbRefresh;

        public DebugPage()
        {
            // This must run before anything touches tbDebug, because it loads the XAML that
            // creates that control.
            InitializeComponent();

            #region AppBar Buttons
            this.ApplicationBar = new ApplicationBar();

            abbRefresh = new ApplicationBarIconButton();
            abbRefresh.Text = MiveRex.Resource.Update;
            abbRefresh.Click += new EventHandler(abbRefresh_Click);
            abbRefresh.IconUri = new Uri("/Images/appbar.update.png", UriKind.Relative);

            abbEmail = new ApplicationBarIconButton();
            abbEmail.Text = MiveRex.Resource.Email;
            abbEmail.Click += new EventHandler(abbEmail_Click);
            abbEmail.IconUri = new Uri("/Images/appbar.next.png", UriKind.Relative);

            this.ApplicationBar.Buttons.Add(abbRefresh);
            this.ApplicationBar.Buttons.Add(abbEmail);

            #endregion

            // The handler ignores sender and args, so passing null is enough to fill tbDebug
            // before the page is first shown.
            abbRefresh_Click(null, null);
        }

        private void abbRefresh_Click(object sender, EventArgs e)
        {
            // Assigning instead of appending resets the text on each refresh. The layout is
            // current usage, a line break, peak usage, a blank line, then the debug buffer.
            tbDebug.Text = Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage").ToString() + "\r\n";
            tbDebug.Text += Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("ApplicationPeakMemoryUsage").ToString() + "\r\n\r\n";
            tbDebug.Text += Rds.Diagnostics.RdsDebug.GetDebugBuffer();
        }

        private void abbEmail_Click(object sender, EventArgs e)
        {
            // Compose a new email message
            EmailComposeTask email = new EmailComposeTask();

            // Populate the To address
            email.To = "developer@mail.example";

            // Populate the Subject
            email.Subject += App.AppName + " (" + App.BuildVersion + ") Unhandled Exception";

            // If trial mode
            if (App.MainView.TrialMode)
                email.Subject += " Trial Mode";

            // Add exception info
            email.Body += EvvevikDebug.GetDebugBuffer();
            // The memory readings are guarded, so if they fail the email still opens with just the
            // buffer. The memory text is appended straight after the buffer with no separator.
            try
            {
                email.Body += "Memory: " + Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage") + ", Peak Memory: " + Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("ApplicationPeakMemoryUsage");
            }
            catch { }

            // Open the email dialog with pre-populated data
            email.Show();
        }
    }
}
