/*
 * Platform file and device helpers: the documents folder path, a device id, package
 * download-and-install, and a share action.
 */
using System.Net.Http;

namespace Syvatec.Forms.Services
{
    public interface IFileSystemService
    {
        string GetDocumentsFolder();
        bool DownloadAndInstall(string apk, bool is_upgrade);
        string GetDeviceId();
        void ShareCorrection();
    }
}
