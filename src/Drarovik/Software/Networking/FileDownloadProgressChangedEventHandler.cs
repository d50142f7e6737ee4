/*
 * These delegates describe the handler signature for file download progress change events.
 */
namespace Drarovik.Software.Networking
{
    public delegate void FileDownloadProgressChangedEventHandler(object sender, FileDownloadProgressChangedEventArgs e);
}
