using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Rds.Utilities.Speech
{
    /// <summary>
    /// Speaks text with the Microsoft Translator speech service. SpeakIt asks the service, in the
    /// background, for a WAV of the first part of the text (up to a sentence end, at most about 300
    /// characters) and hands it with the rest of the text to PlayFunc on the UI thread; the caller speaks
    /// the rest by calling SpeakIt again. A failed request raises SpeakItFailed on the UI thread.
    /// </summary>
    public class TtsMsTranslator
    {
        private const int iMaxPartLength = 300;

        private static readonly char[] caSentenceEnds = new char[] { '.', '!', '?', '\n' };
        private static readonly HttpClient hcClient = new HttpClient();

        // Numbers each request; an answer whose number is no longer the latest was cancelled or
        // replaced and is dropped.
        private int iRequest = 0;

        /// <summary>
        /// Plays the WAV stream; the string is the text still to be spoken, empty when none is left.
        /// </summary>
        public Action<Stream, string> PlayFunc { get; set; }

        public event EventHandler SpeakItFailed;

        public void SpeakIt(string sText, string sLanguage)
        {
            int iMine = Interlocked.Increment(ref iRequest);
            string sRest;
            string sPart = SplitText(sText, out sRest);

            Task.Run(() => hcClient.GetByteArrayAsync(SpeakAddress(sPart, sLanguage))).ContinueWith(tAnswer =>
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (iMine != Volatile.Read(ref iRequest))
                    {
                        return;
                    }

                    if (tAnswer.Status != TaskStatus.RanToCompletion)
                    {
                        if (SpeakItFailed != null)
                        {
                            SpeakItFailed(this, EventArgs.Empty);
                        }

                        return;
                    }

                    PlayFunc(new MemoryStream(tAnswer.Result), sRest);
                }));
        }

        /// <summary>
        /// Drops the answer to the pending request, if any.
        /// </summary>
        public void Cancel()
        {
            Interlocked.Increment(ref iRequest);
        }

        // The service's Speak address for the text. The service is api.microsofttranslator.com unless the
        // environment variable BRAROTECRSS_SPEECH names another base address (e.g. http://127.0.0.1:8182),
        // which points the app at a stand-in.
        private static string SpeakAddress(string sText, string sLanguage)
        {
            string sBase = Environment.GetEnvironmentVariable("BRAROTECRSS_SPEECH");

            if (string.IsNullOrEmpty(sBase))
            {
                sBase = "http://api.microsofttranslator.com";
            }

            return sBase.TrimEnd('/') + "/V2/Http.svc/Speak?appId=&text=" + Uri.EscapeDataString(sText) +
                "&language=" + Uri.EscapeDataString(sLanguage) + "&format=audio/wav";
        }

        // The first part to speak: all of a short text, else up to the last sentence end within the first
        // iMaxPartLength characters, else up to the last word break there, else those characters.
        private static string SplitText(string sText, out string sRest)
        {
            int iEnd;

            if (sText.Length <= iMaxPartLength)
            {
                sRest = string.Empty;
                return sText;
            }

            iEnd = sText.LastIndexOfAny(caSentenceEnds, iMaxPartLength - 1);
            if (iEnd <= 0)
            {
                iEnd = sText.LastIndexOf(' ', iMaxPartLength - 1);
            }
            if (iEnd <= 0)
            {
                iEnd = iMaxPartLength - 1;
            }

            sRest = sText.Substring(iEnd + 1).Trim();
            return sText.Substring(0, iEnd + 1).Trim();
        }
    }
}
