/*
 * Runs one command line: either stores a registration code and says whether it is accepted, or
 * checks the trial, finds the video's address on its page and hands it with the destination to the
 * DownloadStatus window, which Application.Run drives until that window closes. No request for the
 * video is made once the trial has ended.
 */
using System;
using System.IO;
using System.Windows.Forms;
using YouTubeGrabber.SoftwareProtection;

namespace YouTubeGrabber
{
    static class Program
    {
        const int trialDays = 30;

        [STAThread]
        static void Main(string[] args)
        {
            // Exactly two arguments with "/register" first: the code is saved before it is
            // checked, so a refused code still stays stored.
            if (args.Length == 2 && args[0] == "/register")
            {
                new Registration().setRegistrationCode(args[1]);
                if (IsRegistered())
                    MessageBox.Show("Thank you for registering " + Application.ProductName + ".");
                else
                    MessageBox.Show("The registration code " + args[1] + " was not accepted.");
                return;
            }
            if (args.Length < 2)
            {
                MessageBox.Show("Usage: YouTubeGrabber.exe URL DESTINATION [DEVICE]\nor: YouTubeGrabber.exe /register CODE");
                return;
            }

            // Only an unregistered copy whose remaining days have reached 0 is stopped; for
            // example, an installation date 31 days back with 30 trial days gives 0.
            if (!IsRegistered() && new Registration().getDaysRemaining(trialDays) == 0)
            {
                MessageBox.Show("The " + trialDays + " day trial of " + Application.ProductName + " is over. Please register to go on using it.");
                return;
            }

            YouTube youTube = new YouTube();
            YouTube.FileInfo fileInfo = youTube.GetFLVFile(args[0]);
            if (fileInfo.URL == null)
            {
                MessageBox.Show("No video was found at " + args[0]);
                return;
            }

            DownloadStatus downloadStatus = new DownloadStatus();
            downloadStatus.structFileInfo = fileInfo;
            downloadStatus.DestinationFile = args[1];
            downloadStatus.KillAppOnExit = true;
            if (args.Length > 2)
            {
                downloadStatus.SpecialDeviceName = args[2];
                if (args[2] == "PSP")
                {
                    // For PSP the second argument is a folder, and the file name comes from the
                    // settings store: m4v00001.mp4 first in a fresh store, then m4v00002.mp4.
                    downloadStatus.DestinationFile = Path.Combine(args[1], youTube.GetPSPFileName());
                    downloadStatus.IsPSP = true;
                }
            }
            Application.Run(downloadStatus);
        }

        static bool IsRegistered()
        {
            Registration registration = new Registration();
            string code = registration.getRegistrationCode();
            return code != "" && registration.isRegistrationCodeValid(code, Application.ProductName, true);
        }
    }
}
