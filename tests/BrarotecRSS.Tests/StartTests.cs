/*
 * Launches the app in a PhoneSession on a new store folder and checks the empty main page and its
 * link to adding feeds. It then saves the unread start page and opens a second session on the same
 * folder to see that setting kept. Finally it deletes the folder.
 */
using System.IO;
using Xunit;

namespace BrarotecRSS.Tests
{
    /// <summary>The start program launches App to MainPage as the phone does.</summary>
    public class StartTests
    {
        [Fact]
        public void LaunchShowsMainPageAndKeepsSettingsAcrossStarts()
        {
            string store = PhoneSession.NewStore();
            using (var phone = new PhoneSession(store))
            {
                Assert.Contains("[/MainPage.xaml]", phone.Screen);
                Assert.Contains("[feeds] | all | unread | starred", phone.Screen);
                Assert.Contains("(Please add some feeds to get started.)", phone.Screen);

                // The empty list's hint can be tapped and leads to the add feed page.
                Assert.Contains("[/AddFeed.xaml]", phone.Do("tap Please add some feeds to get started."));
                Assert.Contains("[/MainPage.xaml]", phone.Do("back"));

                phone.Do("bar settings");
                phone.Do("pick lpStartPage unread");
                Assert.Contains("[/MainPage.xaml]", phone.Do("bar save"));
            }

            using (var phone = new PhoneSession(store))
            {
                Assert.Contains("feeds | all | [unread] | starred", phone.Screen);
            }

            Directory.Delete(store, true);
        }
    }
}
