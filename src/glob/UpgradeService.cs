/*
 * Runs the update flow in two steps and reports each step only through an event. SearchAsync asks
 * PigeonRequester for a newer package. DownloadUpdate fetches that package into a fresh upgrade
 * folder and extracts the installer from it. Subscribers need to be attached before either method
 * is called.
 */
using System;
using System.IO;
using System.Windows;
using dalroren.network;
using System.Threading.Tasks;
using dalroren.Base;

namespace dalroren.glob
{
    class UpgradeService
    {
        public delegate void SearchEventHandler(bool success, UpdateInfo update_info);
        public event SearchEventHandler OnUpgradeSearchCallback;
        public delegate void DownloadEventHandler(bool success, UpdateInfo update_info, string file_path);
        public event DownloadEventHandler OnUpgradeDownloadCallback;
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private static UpgradeService service_ = null;
        public static UpgradeService GetInstance()
        {
            if (service_ == null)
            {
                service_ = new UpgradeService();
            }
            return service_;
        }

        private UpgradeService()
        { }

        ~UpgradeService()
        { }

        #region Detect

        /// <summary>
        /// The event always reports success as true; a null update_info is how subscribers learn
        /// there is no update or the query failed.
        /// </summary>
        public async void SearchAsync()
        {
            string current_package_version = ClientIdentify.GetAppVersion().ToString();
            UpdateInfo update_info = await PigeonRequester.GetInstance().Search(174, current_package_version);
            OnUpgradeSearchCallback?.Invoke(true, update_info);
        }

        #endregion

        #region Download

        /// <summary>
        /// Removes any previous upgrade folder first; a failed delete is logged and CreateDirectory
        /// still runs. On success the event carries the path of the extracted .exe, named from the
        /// same encryptHash and version as the download. If the download or extraction fails, it
        /// carries the downloaded .bin path with success false.
        /// </summary>
        public async Task DownloadUpdate(UpdateInfo update_info)
        {
            // 清空目标文件夹
            string dir = PathUtil.GetAppDataPath("") + "\\upgrade\\";
            try
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
            catch (Exception ex)
            { Logger.Error(ex); }
            Directory.CreateDirectory(dir);

            string target_path = dir + update_info.Name;
            if (await HttpRequester.DownloadFile(update_info.Url, target_path))
            {
                OfflinePackageArchive opa = new OfflinePackageArchive();
                string dest_file_path = dir + "dalroren_installer_" + update_info.EncryptHash + "_" + update_info.Version + ".exe";
                // Only the archive entry named dalrorenSetup.bin is extracted, and it is written
                // straight to the .exe path.
                if (opa.UnZip(target_path, "dalrorenSetup.bin", dest_file_path))
                {
                    OnUpgradeDownloadCallback?.Invoke(true, update_info, dest_file_path);
                    return;
                }
            }
            OnUpgradeDownloadCallback?.Invoke(false, update_info, target_path);
        }
        #endregion
    }
}
