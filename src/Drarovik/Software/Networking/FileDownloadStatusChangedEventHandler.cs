/*
 * These delegates describe the handler signature for file download status change events.
 */
namespace Drarovik.Software.Networking
{
    public delegate void FileDownloadStatusChangedEventHandler(object sender, FileDownloadStatusChangedEventArgs e); 
}
