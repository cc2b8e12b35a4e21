/*
 * Static helpers report this client's identity: the executing assembly's version, a numeric form
 * of it, and fixed app, key and channel values. Page scripts receive the numeric version through
 * the browser bridge. Both version readers fall back to fixed values when reading fails.
 */
using System;
using System.Reflection;
using System.Windows;

using NLog;

namespace dalroren.Base
{
    class ClientIdentify
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public ClientIdentify()
        {
        }

        public static Version GetClientVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Joins the first three version parts without dots, so 2.3.5 yields 235 and 1.10.2 yields
        /// 1102.
        /// </summary>
        public static int GetAppVersion()
        {
            try
            {
                return Convert.ToInt32(GetClientVersion().ToString(3).Replace(".", string.Empty));
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            // 取程序集版本号失败则返回
            return 1000;
        }


        public static string GetClientVersionString()
        {
            try
            {
                return GetClientVersion().ToString(3);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            // 取程序集版本号失败则返回
            return "1.0.0";
        }


        public static int GetAppID()
        {
            return 0;
        }

        public static string GetAppKey()
        {
            return "<APP_KEY>";
        }
        public static string GetPublicKey()
        {
            return "MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDS7yiSHAHYZJARsIuwjY9/GQhn2eKhXTYbPC6jlsHnRPsMKuVRffvl/ZRJvPABkdDafGadDBTE801mTY3G2Z8dLFdK5PFHuBgiUIfwQNxyz+00/TBS8mR0ZLHPUqKxvDROMcJot+4PdgjD+r6BKaE4Elni0u4/A0uNHgpvwhaJ2QIDAQAB";
        }

        public static int GetChannelID()
        {
            return 1000;
        }
    }
}
