using System;

namespace Drarovik.Software.Networking
{
	#region Event Arguments
	/// <summary>
	/// Provides data for the DownloadStatusChanged event.
	/// </summary>
	public class FileDownloadStatusChangedEventArgs : EventArgs
	{
		private string message;

		/// <summary>
		/// Only the library's own assembly can create these, and the message cannot change
		/// afterwards.
		/// </summary>
		internal FileDownloadStatusChangedEventArgs(string message)
		{
			this.message = message;
		}

		/// <summary>
		/// Gets the status message.
		/// </summary>
		public string Message
		{
			get
			{
				return message;
			}
		}
	}
	#endregion
}
