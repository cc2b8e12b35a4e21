/*
 * Hashes a file's contents with MD5 and compares the lowercase hex digest to an expected value,
 * treating every failure as a mismatch.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using NLog;

namespace dalroren.Base
{
    class MD5Util
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static string GetMD5HashFromFile(string path)
        {
            try
            {
                // FileShare.Read lets other readers keep the file open while it is hashed.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                    byte[] retVal = md5.ComputeHash(fs);
                    fs.Close();
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < retVal.Length; i++)
                    {
                        sb.Append(retVal[i].ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
            catch (Exception ex)
            {
                // Rethrows as a plain Exception carrying only the message, so callers cannot catch
                // by the original exception type.
                throw new Exception("GetMD5HashFromFile() fail,error:" + ex.Message);
            }
        }

        public static bool CheckFileMD5(string path, string md5)
        {
            if (string.IsNullOrEmpty(md5))
                return false;
            if (!File.Exists(path))
                return false;
            try
            {
                // The compare ignores case, so an uppercase expected digest still matches. A null
                // or empty expected value, or a missing file, returns false before any hashing.
                return string.Compare(GetMD5HashFromFile(path), md5, true) == 0;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return false;
            }
        }
    }
}
