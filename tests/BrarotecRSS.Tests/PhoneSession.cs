// Drives the start program (stubs/Start) as a person does: one typed line an action, one screen back.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace BrarotecRSS.Tests
{
    public sealed class PhoneSession : IDisposable
    {
        private readonly Process process;

        /// <summary>Starts the app on the store folder (its $XDG_DATA_HOME), at the given page.</summary>
        public PhoneSession(string store, string page = null, IDictionary<string, string> settings = null)
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
            if (page != null)
            {
                psi.ArgumentList.Add(page);
            }

            psi.Environment["XDG_DATA_HOME"] = store;
            foreach (KeyValuePair<string, string> setting in settings ?? new Dictionary<string, string>())
            {
                psi.Environment[setting.Key] = setting.Value;
            }

            process = Process.Start(psi);
            Screen = Read();
        }

        public string Screen { get; private set; }

        /// <summary>A fresh, empty store folder.</summary>
        public static string NewStore()
        {
            string dir = Path.Combine(Path.GetTempPath(), "brarotec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public string Do(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
            return Screen = Read();
        }

        /// <summary>Ends the input, which closes the app, and waits for the program to end.</summary>
        public string Close()
        {
            process.StandardInput.Close();
            // A program that hangs is not waited for past the limit; Dispose then ends it.
            Task<string> rest = process.StandardOutput.ReadToEndAsync();
            process.WaitForExit(20000);
            return rest.Wait(5000) ? rest.Result : string.Empty;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                Close();
            }

            if (!process.HasExited)
            {
                process.Kill();
            }

            process.Dispose();
        }

        private string Read()
        {
            var sb = new StringBuilder();
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null && line != ">")
            {
                sb.AppendLine(line);
            }

            return sb.ToString();
        }
    }
}
