// The phone's part in starting the app: it creates App, raises Launching and opens /MainPage.xaml (or
// the page a tile names, given as the first argument), then lets a person be the finger: each line read
// is one action (Finger.cs) and the screen is printed as text after it (Screen.cs). The end of the input
// closes the app. The app's store is .NET's isolated storage under $XDG_DATA_HOME.
using System;
using Microsoft.Phone;

namespace Start
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            PhoneHost.Launch(() => new BrarotecRSS.App(), args.Length > 0 ? args[0] : "/MainPage.xaml");
            Show(Screen.Read());
            string line;
            while (PhoneHost.Running && (line = Console.ReadLine()) != null)
            {
                Show(Finger.Do(line));
            }

            PhoneHost.Close();
            Console.WriteLine(PhoneHost.Crash == null ? "(the app closed)" : "(the app ended: " + PhoneHost.Crash.Message + ")");
            return 0;
        }

        private static void Show(string screen)
        {
            Console.WriteLine(screen);
            Console.WriteLine(">");
            Console.Out.Flush();
        }
    }
}
