/*
 * Each test starts the program as its own process, waits for the window title that marks its
 * result, then checks the files on disk and the site's request log. The children inherit this
 * process's environment, so their requests pass through the site's proxy and their settings go to
 * the test's fresh store.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using CustomStorage;
using YouTubeGrabber.SoftwareProtection;
using Xunit;

namespace YouTubeGrabber.Tests
{
    // Runs YouTubeGrabber.exe as a user does, under the display (DISPLAY, with a window manager)
    // and MONO_IOMAP=all that the test command gives, and works its window with xdotool.
    [Collection("StandIn")]
    public class ProgramTests
    {
        readonly StandIn site;

        public ProgramTests(StandIn site)
        {
            this.site = site;
            StandIn.NewStore();
        }

        static Process StartProgram(params string[] args)
        {
            // Each argument is quoted, so a path with spaces stays one argument; the working
            // folder is BinFolder.
            return StandIn.Start("mono", "YouTubeGrabber.exe " + string.Join(" ", args.Select(arg => "\"" + arg + "\"")));
        }

        static void WaitForWindow(string name)
        {
            // The ^ and $ anchor the pattern, so only a window whose whole title is name matches;
            // xdotool prints nothing when none does, and the wait gives up after 30 seconds.
            Assert.True(StandIn.WaitFor(() => StandIn.Run("xdotool", "search --name \"^" + name + "$\"") != ""), "no window " + name);
        }

        static void Click(string button)
        {
            // %1 is the first window found; the pointer moves 5 pixels into it and clicks the left
            // button. Buttons are found by their text, & included.
            StandIn.Run("xdotool", "search --name \"^" + button + "$\" mousemove --window %1 5 5 click 1");
        }

        static void End(Process program)
        {
            // Kill runs only while the program is still running, and WaitForExit lets it finish
            // before the using block disposes it.
            if (!program.HasExited)
                program.Kill();
            program.WaitForExit();
        }

        [Fact]
        public void SavesTheConvertedVideoAndEndsOnceMinimized()
        {
            string destination = Path.Combine(StandIn.NewFolder(), "clip.mp4");
            using (Process program = StartProgram(site.Url("clip.flv"), destination))
            {
                WaitForWindow("Complete");
                // Bytes 4 to 7 of an MP4 file hold the ftyp box type, so the saved file is
                // converted video rather than the downloaded FLV.
                Assert.Equal("ftyp", Encoding.ASCII.GetString(File.ReadAllBytes(destination), 4, 4));
                StandIn.Run("xdotool", "search --name \"^Complete$\" windowminimize %@");
                Assert.True(program.WaitForExit(30000));
                End(program);
            }
        }

        [Fact]
        public void SaysWhenTheEncoderFailsAndCloses()
        {
            File.WriteAllText(Path.Combine(site.VideoFolder, "text.flv"), "This is not a video.");
            string destination = Path.Combine(StandIn.NewFolder(), "text.mp4");
            using (Process program = StartProgram(site.Url("text.flv"), destination))
            {
                WaitForWindow("Conversion failed");
                Assert.False(File.Exists(destination));
                Click("Close");
                Assert.True(program.WaitForExit(30000));
                End(program);
            }
        }

        [Fact]
        public void SavesAmrIn3gpAndSaysWhenItCannotPlay()
        {
            string destination = Path.Combine(StandIn.NewFolder(), "clip.3gp");
            using (Process program = StartProgram(site.Url("clip.flv"), destination, "AMR"))
            {
                WaitForWindow("Complete");
                string saved = Encoding.ASCII.GetString(File.ReadAllBytes(destination));
                // The 3GP brand follows ftyp, and samr is the AMR audio entry; the temporary
                // tmp*.3gp in the working folder must be gone afterwards.
                Assert.Equal("ftyp3gp", saved.Substring(4, 7));
                Assert.Contains("samr", saved);
                Assert.Empty(Directory.GetFiles(StandIn.BinFolder, "tmp*.3gp"));

                // This machine has no player for the file, so Play says it can't play it.
                Click("&Play");
                WaitForWindow("OK");
                End(program);
            }
        }

        [Fact]
        public void NamesPSPFilesInTheFolderAndCloses()
        {
            string folder = StandIn.NewFolder();
            using (Process program = StartProgram(site.Url("clip.flv"), folder, "PSP"))
            {
                WaitForWindow("Complete");
                Assert.True(File.Exists(Path.Combine(folder, "m4v00001.mp4")));
                Click("Close");
                Assert.True(program.WaitForExit(30000));
                End(program);
            }
        }

        [Fact]
        public void RefusesToStartOnceTheTrialIsOverAndNoCodeIsAccepted()
        {
            ApplicationStorage settings = new ApplicationStorage();
            settings["installationDate"] = DateTime.Now.AddDays(-31).ToString();
            settings.Save();

            // The site refuses every code, yet the code stays in the store, as the next assert
            // shows.
            using (Process register = StartProgram("/register", "CODE-1"))
            {
                WaitForWindow("OK");
                End(register);
            }
            Assert.Equal("CODE-1", new Registration().getRegistrationCode());

            using (Process program = StartProgram(site.Url("trial.flv"), Path.Combine(StandIn.NewFolder(), "trial.mp4")))
            {
                WaitForWindow("OK");
                End(program);
            }
            // The video page is never requested, so the trial check stops the program before any
            // fetch.
            Assert.DoesNotContain("v=trial.flv", site.Requests);
        }

        [Fact]
        public void StartWithoutArgumentsGivesTheUsage()
        {
            using (Process program = StartProgram())
            {
                WaitForWindow("OK");
                // The usage message box blocks Main, so the program keeps running until End kills
                // it.
                Assert.False(program.HasExited);
                End(program);
            }
        }
    }
}
