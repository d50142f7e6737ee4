/*
 * Downloads one video to a temporary .flv file and converts it with ffmpeg into DestinationFile,
 * showing progress in a small window. The caller sets structFileInfo and DestinationFile before
 * the form loads, because Load reads both. Load then starts a thread that runs FileDownloader. The
 * download's completed event starts a second thread for ConvertFile, which runs the encoder,
 * copies the result and enables Play. Worker threads change the window only through Invoke. Cancel
 * and Closing set ExitAllThreads, which the download thread checks at each progress event.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Web;
using System.Net;
using Drarovik.Software.Networking;

namespace YouTubeGrabber
{
	public class DownloadStatus : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label labelDownloadProgress;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label labelDownloadTitle;
		private System.Windows.Forms.Label labelDestination;
		/// <summary>
		/// Supplies the Title shown in captions and the URL that DownloadFile fetches.
		/// </summary>
		private YouTube.FileInfo _structFileInfo;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Button buttonCancel;
		/// <summary>
		/// Final output path; its extension chooses the encoder arguments in ConvertFile.
		/// </summary>
		private string _DestinationFile;
		/// <summary>
		/// Written by DownloadFile and read later by ConvertFile and CopyDestinationFile on another
		/// thread.
		/// </summary>
		private string _strTempFileName;
		/// <summary>
		/// When true, Cancel and Closing end the whole process with Environment.Exit(0) instead of
		/// disposing only this window.
		/// </summary>
		private bool _KillAppOnExit;
		private bool ExitAllThreads;
		/// <summary>
		/// Read only for .3gp output: "AMR" selects amr_nb audio at 8000 Hz, and any other value
		/// selects aac.
		/// </summary>
		private string _SpecialDeviceName; 
		private System.Windows.Forms.Button buttonPlay;
		private bool _IsPSP=false;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Timer timerKillApp;
		private System.Windows.Forms.Timer timerProgressBar;

		public string SpecialDeviceName
		{
			get {return _SpecialDeviceName;}
			set {_SpecialDeviceName = value;}
		}

		public bool IsPSP
		{
			get {return _IsPSP;}
			set {_IsPSP = value;}
		}

		public bool KillAppOnExit
		{
			get
			{
				return _KillAppOnExit;
			}
			set
			{
				_KillAppOnExit = value;
			}
		}

		public string DestinationFile
		{
			get
			{
				return _DestinationFile;
			}
			set
			{
				_DestinationFile = value;
			}
		}

		public YouTube.FileInfo structFileInfo
		{
			get
			{
				return _structFileInfo;
			}
			set
			{
				_structFileInfo = value;
			}
		}

		/// <summary>
		/// Builds the controls only; the download begins in DownloadStatus_Load.
		/// </summary>
		public DownloadStatus()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(DownloadStatus));
			this.label2 = new System.Windows.Forms.Label();
			this.labelDownloadProgress = new System.Windows.Forms.Label();
			this.labelDownloadTitle = new System.Windows.Forms.Label();
			this.labelDestination = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.timerProgressBar = new System.Windows.Forms.Timer(this.components);
			this.buttonPlay = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.timerKillApp = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 64);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(64, 16);
			this.label2.TabIndex = 1;
			this.label2.Text = "Progress";
			// 
			// labelDownloadProgress
			// 
			this.labelDownloadProgress.Location = new System.Drawing.Point(80, 64);
			this.labelDownloadProgress.Name = "labelDownloadProgress";
			this.labelDownloadProgress.Size = new System.Drawing.Size(360, 16);
			this.labelDownloadProgress.TabIndex = 2;
			// 
			// labelDownloadTitle
			// 
			this.labelDownloadTitle.Location = new System.Drawing.Point(16, 8);
			this.labelDownloadTitle.Name = "labelDownloadTitle";
			this.labelDownloadTitle.Size = new System.Drawing.Size(440, 16);
			this.labelDownloadTitle.TabIndex = 3;
			this.labelDownloadTitle.Text = "label1";
			// 
			// labelDestination
			// 
			this.labelDestination.Location = new System.Drawing.Point(80, 40);
			this.labelDestination.Name = "labelDestination";
			this.labelDestination.Size = new System.Drawing.Size(368, 16);
			this.labelDestination.TabIndex = 4;
			this.labelDestination.Text = "Saving too...";
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(16, 96);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(440, 16);
			this.progressBar1.TabIndex = 5;
			// 
			// buttonCancel
			// 
			this.buttonCancel.Location = new System.Drawing.Point(376, 120);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(80, 24);
			this.buttonCancel.TabIndex = 6;
			this.buttonCancel.Text = "C&ancel";
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// timerProgressBar
			// 
			this.timerProgressBar.Interval = 500;
			this.timerProgressBar.Tick += new System.EventHandler(this.timerProgressBar_Tick);
			// 
			// buttonPlay
			// 
			this.buttonPlay.Enabled = false;
			this.buttonPlay.Location = new System.Drawing.Point(272, 120);
			this.buttonPlay.Name = "buttonPlay";
			this.buttonPlay.Size = new System.Drawing.Size(88, 24);
			this.buttonPlay.TabIndex = 7;
			this.buttonPlay.Text = "&Play";
			this.buttonPlay.Click += new System.EventHandler(this.buttonPlay_Click);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 40);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(48, 16);
			this.label1.TabIndex = 8;
			this.label1.Text = "Save As";
			// 
			// timerKillApp
			// 
			this.timerKillApp.Enabled = true;
			this.timerKillApp.Interval = 10000;
			this.timerKillApp.Tick += new System.EventHandler(this.timerKillApp_Tick);
			// 
			// DownloadStatus
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(464, 152);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.buttonPlay);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.labelDestination);
			this.Controls.Add(this.labelDownloadTitle);
			this.Controls.Add(this.labelDownloadProgress);
			this.Controls.Add(this.label2);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "DownloadStatus";
			this.Text = "DownloadStatus";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.DownloadStatus_Closing);
			this.Load += new System.EventHandler(this.DownloadStatus_Load);
			this.Closed += new System.EventHandler(this.DownloadStatus_Closed);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Sets the captions, then hands the download to a worker thread so the window stays
		/// responsive.
		/// </summary>
		private void DownloadStatus_Load(object sender, System.EventArgs e)
		{
			this.Text = "Starting Download for " + structFileInfo.Title;
			labelDownloadTitle.Text = _structFileInfo.Title; 
			// A 75-character path shows as "..." plus its last 60 characters.
			if ( _DestinationFile.Length > 60 ) 
				labelDestination.Text = "..." + _DestinationFile.Substring( _DestinationFile.Length - 60, 60);
			else
				labelDestination.Text = _DestinationFile;
		
			Thread t = new Thread(new ThreadStart(this.DownloadFile));
			t.Start();
		}

		private void DownloadFile()
		{
			//for some video types, ffmpeg does not like the .mp4 filename extension.  download the
			//file to the temp folder with a .flv extension and then convert to the .mp4
			string strTempFile = Path.GetTempFileName();
			// Only the name is kept: the empty file that reserved it goes.
			File.Delete( strTempFile );
			// For example, a temp name ending tmp1A2.tmp becomes tmp1A2.flv in the same folder.
			_strTempFileName = strTempFile.Replace( ".tmp", ".flv");
			Drarovik.Software.Networking.FileDownloader downloader = new FileDownloader();

			//setup the webclient to use the users proxy server
			WebProxy wp = WebProxy.GetDefaultProxy();
			// The default proxy is used only when it has an address; otherwise the downloader
			// keeps its own setting.
			if ( wp.Address != null )
			{
				downloader.Proxy = wp;
				downloader.Proxy.Credentials = CredentialCache.DefaultCredentials;
			}

			// The handlers are attached before Download so that no event is missed.
			downloader.DownloadCompleted += new FileDownloadCompletedEventHandler(downloader_DownloadCompleted);
			downloader.DownloadProgressChanged += new FileDownloadProgressChangedEventHandler(downloader_DownloadProgressChanged);
			downloader.DownloadStatusChanged += new FileDownloadStatusChangedEventHandler(downloader_DownloadStatusChanged);

			//carry out the download
			downloader.Download(_structFileInfo.URL, _strTempFileName);
			this.Refresh();
		}

		private void ConvertFile()
		{
			// The output name has no folder, so for tmp1A2.flv and D:\v\clip.3gp it is
			// "tmp1A2.3gp", written in the working directory set below.
			string strTempFFmpegFile = Path.GetFileNameWithoutExtension(_strTempFileName) + Path.GetExtension(DestinationFile);

			Process proc = new Process();
			proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			proc.StartInfo.CreateNoWindow = true;
			proc.StartInfo.WorkingDirectory = Application.StartupPath;
			// ffmpeg.exe is the default program, and only .3gp switches it. Extensions compare
			// case-sensitively, so "clip.WMV" takes the final generic branch.
			proc.StartInfo.FileName = "ffmpeg.exe";

			//problem converting the downloaded video to wmv video.  this is a flakey hack that makes it work
			if ( Path.GetExtension( _DestinationFile) == ".wmv" ) 
				proc.StartInfo.Arguments = " -i \"" + _strTempFileName + "\" -acodec wmav2 -vcodec wmv2 \"" + strTempFFmpegFile + "\"";
			else if ( Path.GetExtension( _DestinationFile) == ".avi" )
			{
				proc.StartInfo.FileName = "ffmpeg.exe";
				proc.StartInfo.Arguments = " -i \"" + _strTempFileName + "\" \"" + strTempFFmpegFile + "\"";
			}
			else if ( Path.GetExtension( _DestinationFile) == ".3gp" )
			{
				proc.StartInfo.FileName = "ffmpeg2.exe";
				if ( _SpecialDeviceName == "AMR" )
					proc.StartInfo.Arguments = "-i \"" + _strTempFileName + "\" -acodec amr_nb -ac 1 -ar 8000 -ab 4 -vcodec mpeg4 -f 3gp \"" + strTempFFmpegFile + "\"";
				else
					proc.StartInfo.Arguments = "-i \"" + _strTempFileName + "\" -acodec aac -ac 1 -ab 16  -vcodec mpeg4 -f 3gp \"" + strTempFFmpegFile + "\"";
			}
			else if ( Path.GetExtension( _DestinationFile) == ".mp4" )
			{
				proc.StartInfo.FileName = "ffmpeg.exe";
				proc.StartInfo.Arguments = "-i \"" + _strTempFileName + "\" \"" + strTempFFmpegFile + "\"";
			}
			else
				proc.StartInfo.Arguments = " -i \"" + _strTempFileName + "\" \"" + strTempFFmpegFile + "\"";
			
			proc.Start();
			// Blocks this worker thread, not the window, until the encoder ends, so that ExitCode
			// can be read.
			proc.WaitForExit();

			// An encoder that fails leaves no file to copy: the temporary files go, the window says
			// so, and Close ends it.
			if ( proc.ExitCode != 0 )
			{
				File.Delete( _strTempFileName );
				File.Delete( Application.StartupPath + "\\" + strTempFFmpegFile );
				Invoke( (MethodInvoker) delegate {
				buttonCancel.Text = "Close";
				buttonCancel.Enabled = true;
				labelDownloadProgress.Text = "Conversion failed";
				this.Text = "Conversion failed";
				} );
				Thread.CurrentThread.Abort();
			}

			// Passing true removes the downloaded .flv as well as the intermediate file.
			CopyDestinationFile( strTempFFmpegFile, true );

			// On the window's own thread, as in downloader_DownloadProgressChanged.
			Invoke( (MethodInvoker) delegate {
			buttonCancel.Text = "Close";
			buttonCancel.Enabled = true;
			buttonPlay.Enabled = true;
			labelDownloadProgress.Text = "Complete";
			this.Text = "Complete";
			} );
			Thread.CurrentThread.Abort();
		}

		/// <summary>
		/// Copies the encoder output from Application.StartupPath to the destination. Any existing
		/// destination is deleted first, since the two-argument File.Copy throws when the target
		/// exists.
		/// </summary>
		private void CopyDestinationFile( string strTempFFmpegFile, bool bDeleteTempFile )
		{
			//if the file is already here delete it
			if ( File.Exists( _DestinationFile ) )
				File.Delete( _DestinationFile );

			File.Copy( Application.StartupPath + "\\" + strTempFFmpegFile, _DestinationFile );

			//if the file is fully converted we don't need the source video
			if ( bDeleteTempFile)
				File.Delete( _strTempFileName );
			//delete the converted video
			File.Delete( Application.StartupPath + "\\" + strTempFFmpegFile );
		}
		
		private void downloader_DownloadStatusChanged(object sender, Drarovik.Software.Networking.FileDownloadStatusChangedEventArgs e)
		{
		}

		/// <summary>
		/// Runs on the download thread. Cancel is disabled because ConvertFile never checks
		/// ExitAllThreads. The conversion gets a new thread before this one aborts itself.
		/// </summary>
		private void downloader_DownloadCompleted(object sender, Drarovik.Software.Networking.FileDownloadCompletedEventArgs e)
		{
			// On the window's own thread, as in downloader_DownloadProgressChanged.
			Invoke( (MethodInvoker) delegate {
			// 100 is the ProgressBar's default Maximum.
			this.progressBar1.Value = 100;
			labelDownloadProgress.Text = "Download complete... Converting video";
			this.Text = "Converting " + structFileInfo.Title;
			buttonCancel.Enabled = false;
			} );

			Thread t = new Thread(new ThreadStart(this.ConvertFile));
			t.Start();
			Thread.CurrentThread.Abort();
		}

		private void downloader_DownloadProgressChanged(object sender, Drarovik.Software.Networking.FileDownloadProgressChangedEventArgs e)
		{
			// For example, 3,500,000 bytes divide to 3417.97 and round to 3418 KB. Since that is
			// over 1024, the text below shows 3418/1024 as "3.34 MB".
			long fileReceived = Convert.ToInt32( decimal.Divide( e.BytesReceived, 1024 )); 
			long totalFile = Convert.ToInt32( decimal.Divide( e.TotalBytesToReceive, 1024 ));			
			string strKbReceived;
			string strkBTotal;

			if ( ExitAllThreads)
				Thread.CurrentThread.Abort();

			// Exactly 1024 KB still shows as "1024 KB"; from 1025 KB it switches to MB.
			if ( fileReceived > 1024 )
			{
				decimal t = decimal.Divide( fileReceived, 1024 );
				strKbReceived = String.Format("{0:N2}", t) + " MB";
			}
			else
				strKbReceived = Convert.ToString(fileReceived) + " KB";

			if ( totalFile > 1024 )	
			{
				decimal t = decimal.Divide( totalFile, 1024 );
				strkBTotal = String.Format("{0:N2}", t) + " MB";
			}
			else
				strkBTotal = Convert.ToString(totalFile) + " KB";
		
			// The window is changed on its own thread only: Mono's Windows Forms fails when
			// another thread changes it while it paints.
			Invoke( (MethodInvoker) delegate {
			// ProgressPercentage must lie within 0 to 100, or the Value setter throws.
			progressBar1.Value = e.ProgressPercentage;
			labelDownloadProgress.Text = strKbReceived + " of " + strkBTotal;
			this.progressBar1.Refresh();
			this.Text = e.ProgressPercentage + "% of " + structFileInfo.Title;
			} );
		}

		/// <summary>
		/// The same handler serves after completion, when the button reads "Close".
		/// </summary>
		private void buttonCancel_Click(object sender, System.EventArgs e)
		{
			ExitAllThreads = true;
			if ( KillAppOnExit )
				Environment.Exit(0);
			else
				this.Dispose(true);
		}

		/// <summary>
		/// Each tick adds one and wraps from 100 to 0, so one sweep takes 101 ticks, about 50
		/// seconds at 500 ms.
		/// </summary>
		private void timerProgressBar_Tick(object sender, System.EventArgs e)
		{
			if ( progressBar1.Value < 100 ) 
				progressBar1.Value +=1;
			else
				progressBar1.Value = 0;
		}

		/// <summary>
		/// Opens the file with its associated program; any failure to start gives the message
		/// below.
		/// </summary>
		private void buttonPlay_Click(object sender, System.EventArgs e)
		{
			try
			{
				System.Diagnostics.Process.Start(_DestinationFile);
			}
			catch
			{
				MessageBox.Show("Windows doesn't know how to play the file " + DestinationFile);
			}
		}

		private void DownloadStatus_Closed(object sender, System.EventArgs e)
		{
		}

		private void DownloadStatus_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// As Cancel does: the download thread ends at its next progress event.
			ExitAllThreads = true;
			if ( KillAppOnExit )
				Environment.Exit(0);
		}

		/// <summary>
		/// Play is enabled only after a successful conversion, so it marks the work as done.
		/// </summary>
		private void timerKillApp_Tick(object sender, System.EventArgs e)
		{
			//if the conversion is finished and the window is minimized, die.
			if ( buttonPlay.Enabled && this.WindowState == FormWindowState.Minimized )
			{
				// The timer is stopped first so this path runs once.
				timerKillApp.Enabled = false;
				// Making this true turns the following buttonCancel_Click into a process exit.
				KillAppOnExit = true;
				buttonCancel_Click(sender, e);
			}
		}
	}
}
