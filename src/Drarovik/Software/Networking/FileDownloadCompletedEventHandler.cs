/*
 * These delegates describe the handler signature for file download completion events.
 */
namespace Drarovik.Software.Networking
{
    public delegate void FileDownloadCompletedEventHandler(object sender, FileDownloadCompletedEventArgs e);
}
