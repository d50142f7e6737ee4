/*
 * Calls the program's classes inside the test process, against the site run by the shared StandIn
 * fixture, to check page reading, PSP naming, FileDownloader's files and events, the stored code
 * and the trial count. Requests reach the site through the http_proxy the fixture sets, and each
 * test starts from an empty settings store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CustomStorage;
using Drarovik.Software.Networking;
using YouTubeGrabber.SoftwareProtection;
using Xunit;

namespace YouTubeGrabber.Tests
{
    [Collection("StandIn")]
    public class InProcessTests
    {
        readonly StandIn site;

        public InProcessTests(StandIn site)
        {
            this.site = site;
            // xUnit builds a new instance for each test, so every test starts with the PSP count
            // at 1 and no registration code kept.
            StandIn.NewStore();
        }

        [Fact]
        public void PSPFileNamesAreCountedInTheSettingsStore()
        {
            // The count survives new YouTube instances, so it is not held in the object.
            Assert.Equal("m4v00001.mp4", new YouTube().GetPSPFileName());
            Assert.Equal("m4v00002.mp4", new YouTube().GetPSPFileName());
        }

        [Fact]
        public void VideoPageGivesTitleAndFileAddress()
        {
            YouTube.FileInfo info = new YouTube().GetFLVFile(site.Url("clip.flv"));
            Assert.Equal("clip.flv", info.Title);
            Assert.Equal(site.Proxy + "/videoplayback?v=clip.flv&itag=5", info.URL);

            Assert.Null(new YouTube().GetFLVFile(site.Url("missing.flv")).URL);

            // The link may be https, or relative, which gives no address.
            File.WriteAllText(Path.Combine(site.VideoFolder, "https.html"), "<title>Clip</title><script>img.src = \"https:\\/\\/videos.example\\/generate_204?v=1\";</script>");
            Assert.Equal("https://videos.example/videoplayback?v=1", new YouTube().GetFLVFile(site.Url("https.html")).URL);
            File.WriteAllText(Path.Combine(site.VideoFolder, "relative.html"), "<title>Clip</title><script>img.src = \"\\/generate_204?v=1\";</script>");
            Assert.Null(new YouTube().GetFLVFile(site.Url("relative.html")).URL);
        }

        [Fact]
        public void DownloadWritesTheFileAndReportsProgress()
        {
            string file = Path.Combine(StandIn.NewFolder(), "clip.flv");
            FileDownloader downloader = new FileDownloader();
            List<FileDownloadProgressChangedEventArgs> progress = new List<FileDownloadProgressChangedEventArgs>();
            List<string> messages = new List<string>();
            int completed = 0;
            downloader.DownloadProgressChanged += (sender, e) => progress.Add(e);
            downloader.DownloadStatusChanged += (sender, e) => messages.Add(e.Message);
            downloader.DownloadCompleted += (sender, e) => completed++;

            downloader.Download(new YouTube().GetFLVFile(site.Url("clip.flv")).URL, file);

            Assert.Equal(File.ReadAllBytes(Path.Combine(site.VideoFolder, "clip.flv")), File.ReadAllBytes(file));
            FileDownloadProgressChangedEventArgs last = progress[progress.Count - 1];
            // The site sends Content-Length, so the last event has received equal to total, and
            // bytes*100/total gives 100.
            Assert.Equal(100, last.ProgressPercentage);
            Assert.Equal(last.TotalBytesToReceive, last.BytesReceived);
            Assert.Equal(1, completed);
            // Only the opening message appears, so neither the invalid-response path nor the
            // cancelled path ran.
            Assert.Equal(new[] { "Preparing to download to: " + file }, messages);
        }

        [Fact]
        public void DownloadOfAMissingFileSaysTheResponseIsInvalid()
        {
            FileDownloader downloader = new FileDownloader();
            List<string> messages = new List<string>();
            int completed = 0;
            downloader.DownloadStatusChanged += (sender, e) => messages.Add(e.Message);
            downloader.DownloadCompleted += (sender, e) => completed++;

            // The site answers 404, which GetResponse raises as a WebException, so Download takes
            // its catch path and returns before opening the destination file.
            downloader.Download(site.Proxy + "/videoplayback?v=missing.flv", Path.Combine(StandIn.NewFolder(), "missing.flv"));

            Assert.Equal("Invalid response received. Please try again later.", messages[messages.Count - 1]);
            Assert.Equal(0, completed);
        }

        [Fact]
        public void AbortedDownloadClosesTheFileAndSaysItIsCancelled()
        {
            string file = Path.Combine(StandIn.NewFolder(), "clip.flv");
            FileDownloader downloader = new FileDownloader();
            List<string> messages = new List<string>();
            int completed = 0;
            downloader.DownloadStatusChanged += (sender, e) => messages.Add(e.Message);
            downloader.DownloadCompleted += (sender, e) => completed++;
            // As DownloadStatus does on Cancel: the progress handler aborts the downloading thread.
            downloader.DownloadProgressChanged += (sender, e) => Thread.CurrentThread.Abort();

            // The abort hits the download thread inside the first progress event; Download closes
            // the file, reports the cancellation and rethrows, which ends the thread, and Join
            // waits for that.
            Thread thread = new Thread(() => downloader.Download(site.Proxy + "/videoplayback?v=clip.flv", file));
            thread.Start();
            thread.Join();

            Assert.Equal("File download cancelled.", messages[messages.Count - 1]);
            Assert.Equal(0, completed);
            // Opening with FileShare.None throws while any handle to the file is open, so this
            // line fails the test unless Download closed it.
            new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
        }

        [Fact]
        public void RegistrationCodeIsKeptAndCheckedWithTheService()
        {
            Registration registration = new Registration();
            Assert.Equal("", registration.getRegistrationCode());
            registration.setRegistrationCode("ABCD-1234");
            // A new Registration reads the same code, so setting it writes it to the store at
            // once.
            Assert.Equal("ABCD-1234", new Registration().getRegistrationCode());
            Assert.False(registration.isRegistrationCodeValid("ABCD-1234", "YouTubeGrabber"));
            // The request goes through the proxy, so the site logs the absolute address that the
            // program named rather than its own.
            Assert.Contains("POST http://licensing.example/WebService/RegistrationService.asmx", site.Requests);
        }

        [Fact]
        public void TrialEndsAfterItsDays()
        {
            Assert.Equal(30, new Registration().getDaysRemaining(30));

            ApplicationStorage settings = new ApplicationStorage();
            settings["installationDate"] = DateTime.Now.AddDays(-31).ToString();
            settings.Save();
            // 31 days after installation with 30 trial days gives 0, not a negative count.
            Assert.Equal(0, new Registration().getDaysRemaining(30));
        }
    }
}
