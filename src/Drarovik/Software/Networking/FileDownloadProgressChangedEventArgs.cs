using System;

namespace Drarovik.Software.Networking
{
	#region Event Arguments
	/// <summary>
	/// Provides data for the DownloadProgressChanged event.
	/// </summary>
	public class FileDownloadProgressChangedEventArgs : EventArgs
	{
		private long bytesReceived;
		private long totalBytesToReceive;
		private int progressPercentage;

		/// <summary>
		/// Only the library's own assembly can create these, and the figures cannot change
		/// afterwards. The percentage stays 0 while the total is unknown.
		/// </summary>
		internal FileDownloadProgressChangedEventArgs(long bytesReceived, long totalBytesToReceive)
		{
			this.bytesReceived = bytesReceived;
			this.totalBytesToReceive = totalBytesToReceive;
			if (totalBytesToReceive > 0)
				progressPercentage = (int)(bytesReceived * 100 / totalBytesToReceive);
		}

		/// <summary>
		/// Gets the number of bytes received so far.
		/// </summary>
		public long BytesReceived
		{
			get
			{
				return bytesReceived;
			}
		}

		/// <summary>
		/// Gets the number of bytes in the whole file, or -1 when the server does not say.
		/// </summary>
		public long TotalBytesToReceive
		{
			get
			{
				return totalBytesToReceive;
			}
		}

		/// <summary>
		/// Gets how much of the file has been received, from 0 to 100.
		/// </summary>
		public int ProgressPercentage
		{
			get
			{
				return progressPercentage;
			}
		}
	}
	#endregion
}
