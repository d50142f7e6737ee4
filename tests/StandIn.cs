/*
 * xUnit builds one instance for the StandIn collection and hands it to both test classes; its
 * constructor runs the encoder, picks the port, starts the site, reads its log, sets the proxy and
 * waits, and Dispose kills the site. Tests run one at a time because they change this process's
 * environment variables, which started programs inherit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YouTubeGrabber.Tests
{
    // Starts the stand-in site (stubs/VideoSite) on a free port with a short clip made by the
    // encoder, and points this process's proxy setting at it before any request is made.
    public class StandIn : IDisposable
    {
        public static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Field initializers run before the constructor body, so the folder exists before the
        /// encoder writes into it.
        /// </summary>
        public readonly string VideoFolder = NewFolder();
        public readonly string Proxy;
        readonly Process site;
        readonly StringBuilder requests = new StringBuilder();

        public StandIn()
        {
            // Run returns only once the encoder has exited, so clip.flv is complete before the
            // site can serve it.
            Run(Path.Combine(BinFolder, "ffmpeg.exe"), "-loglevel error -f lavfi -i nullsrc=s=320x240:d=2,geq=random(1)*255:128:128 -f lavfi -i sine=duration=2 -shortest -q:v 2 \"" + Path.Combine(VideoFolder, "clip.flv") + "\"");
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            // Port 0 lets the system pick a free port, which is released so the site process can
            // bind it.
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            site = Start("mono", "\"" + Path.Combine(BinFolder, "VideoSite.exe") + "\" \"" + VideoFolder + "\" " + port);
            // Output lines arrive on another thread, so the appends and Requests share one lock.
            site.OutputDataReceived += (sender, e) => { lock (requests) requests.AppendLine(e.Data); };
            site.BeginOutputReadLine();
            Proxy = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("http_proxy", Proxy);
            // Polls until a connection succeeds; requests made before the site listens would be
            // refused.
            WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });
        }

        public string Url(string video)
        {
            return Proxy + "/watch?v=" + video;
        }

        public string Requests
        {
            get { lock (requests) return requests.ToString(); }
        }

        // A fresh, empty settings store for this process, away from the user's own.
        public static string NewStore()
        {
            string folder = NewFolder();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            return folder;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "YouTubeGrabber.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static Process Start(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = BinFolder;
            return Process.Start(info);
        }

        public static string Run(string file, string arguments)
        {
            using (Process process = Start(file, arguments))
            {
                // Reading all output before WaitForExit keeps a full pipe from blocking the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public static bool WaitFor(Func<bool> condition)
        {
            // Checks every 200 ms for up to 30 seconds and returns false on timeout, leaving the
            // caller to decide.
            for (DateTime end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(200))
                if (condition())
                    return true;
            return false;
        }

        public void Dispose()
        {
            site.Kill();
            site.Dispose();
        }
    }

    /// <summary>
    /// Ties the collection name to the fixture, so each class marked [Collection("StandIn")] gets
    /// the same instance in its constructor.
    /// </summary>
    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }
}
