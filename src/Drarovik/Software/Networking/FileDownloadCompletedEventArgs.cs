using System;

namespace Drarovik.Software.Networking
{
	#region Event Arguments
	/// <summary>
	/// Provides data for the DownloadCompleted event.
	/// </summary>
	public class FileDownloadCompletedEventArgs : EventArgs
	{
		/// <summary>
		/// Only the library's own assembly can create these.
		/// </summary>
		internal FileDownloadCompletedEventArgs()
		{
		}
	}
	#endregion
}
