/*
 * Starts a web server for the tests by running example/start.sh under bash with a free loopback
 * port and a site folder, then blocks until the site answers. Get fetches pages from that server
 * and also returns the body of a 500 error page. Run is a helper that executes a program and
 * collects its standard output. Dispose sends SIGTERM to the server process and waits for it to
 * exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ControlLoading.Tests
{
    // Serves a site with the README's start command on a free loopback port, and stops it when disposed.
    public class ExampleSite : IDisposable
    {
        /// <summary>
        /// Found once by walking up from the test binaries' folder to the first ancestor that holds
        /// example/start.sh. It is also the server's working directory.
        /// </summary>
        public static readonly string Root = FindRoot();

        private readonly Process _server;
        private readonly int _port;

        public ExampleSite()
            : this(Path.Combine(Root, "example"))
        {
        }

        internal ExampleSite(string siteFolder)
        {
            // Binding to port 0 lets the OS pick a free port, which is read and then released so
            // the script can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            _server = Process.Start(new ProcessStartInfo("bash", "example/start.sh " + _port + " \"" + siteFolder + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = Root
            });

            // Polls every half second. Because Get turns a 500 into a body, an error page counts
            // as ready, and only failures such as a refused connection are retried. If the server
            // exits or three minutes pass, it is stopped and the error is rethrown.
            DateTime deadline = DateTime.Now.AddMinutes(3);
            while (true)
            {
                try
                {
                    Get("/Default.aspx");
                    break;
                }
                catch (WebException)
                {
                    if (_server.HasExited || DateTime.Now > deadline)
                    {
                        Dispose();
                        throw;
                    }
                    Thread.Sleep(500);
                }
            }
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + _port + path;
        }

        // The body of the answer, an error page's too.
        public string Get(string path)
        {
            try
            {
                using (WebClient client = new WebClient { Proxy = null })
                    return client.DownloadString(Url(path));
            }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.InternalServerError)
            {
                using (StreamReader reader = new StreamReader(e.Response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
        }

        public static string Run(string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to the end before waiting, so a child that fills the
                // pipe cannot block on it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            Run("kill", "-TERM " + _server.Id);
            _server.WaitForExit(60000);
        }

        private static string FindRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "example/start.sh")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }
    }
}
