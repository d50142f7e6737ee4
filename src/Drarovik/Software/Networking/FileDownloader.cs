using System;
using System.IO;
using System.Net;
using System.Threading;
using Drarovik.Software.Properties;

namespace Drarovik.Software.Networking
{
	/// <summary>
	/// Downloads a file over HTTP. The work runs on the calling thread from start to end, and
	/// every event is raised on it.
	/// </summary>
	public class FileDownloader
	{
		private const int BlockSize = 8192;

		private IWebProxy proxy;

		/// <summary>
		/// Occurs once the whole file has been written.
		/// </summary>
		public event FileDownloadCompletedEventHandler DownloadCompleted;

		/// <summary>
		/// Occurs after each block of the file has been written.
		/// </summary>
		public event FileDownloadProgressChangedEventHandler DownloadProgressChanged;

		/// <summary>
		/// Occurs when the download starts, fails or is cancelled.
		/// </summary>
		public event FileDownloadStatusChangedEventHandler DownloadStatusChanged;

		/// <summary>
		/// Gets or sets the proxy used for the request; the request's default when not set.
		/// </summary>
		public IWebProxy Proxy
		{
			get
			{
				return proxy;
			}
			set
			{
				proxy = value;
			}
		}

		/// <summary>
		/// Downloads url into destinationFile. An answer that is no success is reported through
		/// DownloadStatusChanged, and DownloadCompleted is not raised. When the thread is aborted
		/// meanwhile, the file is closed and the download reported cancelled.
		/// </summary>
		public void Download(string url, string destinationFile)
		{
			OnDownloadStatusChanged(Resources.FileDownloaderDownloadLocation + " " + destinationFile);

			HttpWebResponse response;
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
				if (proxy != null)
					request.Proxy = proxy;
				response = (HttpWebResponse)request.GetResponse();
			}
			catch (WebException)
			{
				OnDownloadStatusChanged(Resources.DownloadInfoInvalidResponseReceived);
				return;
			}

			using (response)
			{
				if (response.StatusCode != HttpStatusCode.OK)
				{
					OnDownloadStatusChanged(Resources.DownloadInfoInvalidResponseReceived);
					return;
				}

				FileStream file = new FileStream(destinationFile, FileMode.Create, FileAccess.Write);
				try
				{
					Stream body = response.GetResponseStream();
					byte[] block = new byte[BlockSize];
					long received = 0;
					int read;
					while ((read = body.Read(block, 0, block.Length)) > 0)
					{
						file.Write(block, 0, read);
						received += read;
						OnDownloadProgressChanged(new FileDownloadProgressChangedEventArgs(received, response.ContentLength));
					}
				}
				catch (ThreadAbortException)
				{
					file.Close();
					OnDownloadStatusChanged(Resources.FileDownloaderCancelled);
					throw;
				}
				finally
				{
					file.Close();
				}
			}

			OnDownloadCompleted(new FileDownloadCompletedEventArgs());
		}

		private void OnDownloadCompleted(FileDownloadCompletedEventArgs e)
		{
			if (DownloadCompleted != null)
				DownloadCompleted(this, e);
		}

		private void OnDownloadProgressChanged(FileDownloadProgressChangedEventArgs e)
		{
			if (DownloadProgressChanged != null)
				DownloadProgressChanged(this, e);
		}

		private void OnDownloadStatusChanged(string message)
		{
			if (DownloadStatusChanged != null)
				DownloadStatusChanged(this, new FileDownloadStatusChangedEventArgs(message));
		}
	}
}
