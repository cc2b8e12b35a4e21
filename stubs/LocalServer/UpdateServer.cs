// Stand-in for the update service (update.example: package query) and the package download its
// answer names. It answers from the version sent: when it holds a package (SetUpdate) newer than
// the appVer of the query, it names that package, else it says there is no update. The package is
// a zip holding the installer as dalrorenSetup.bin, in the offline-package encoding the program's
// OfflinePackageArchive reads (each byte XOR 0x42, then its two halves swapped). Errors come as a
// nonzero "code" with a message in "msg".
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Compression;

namespace LocalServer
{
    public sealed partial class StandInServer
    {
        private const string update_host_ = "update.example";
        private string update_version_;
        private byte[] update_package_;

        public void SetUpdate(string version, byte[] installer)
        {
            lock (lock_)
            {
                update_version_ = version;
                update_package_ = Encode(Zip("dalrorenSetup.bin", installer));
            }
        }

        private void AddUpdateRoutes()
        {
            Route(update_host_, "/api/package/v1/query", r =>
            {
                if (!Version.TryParse(r.Query["appVer"] ?? "", out Version app_version))
                {
                    return Reply.Json(new JObject { { "code", 1 }, { "msg", "bad appVer" } });
                }
                bool newer = update_version_ != null && new Version(update_version_) > app_version;
                var data = new JObject { { "isUpdate", newer } };
                if (newer)
                {
                    data["info"] = new JObject
                    {
                        { "version", update_version_ }, { "url", "http://" + update_host_ + "/packages/" + update_version_ + ".bin" },
                        { "hash", Md5(update_package_) }, { "isFull", true }, { "encryptHash", Md5(update_package_) }
                    };
                }
                return Reply.Json(new JObject { { "code", 0 }, { "msg", "" }, { "data", data } });
            });
            RouteFiles(update_host_, "/packages/", r =>
                update_package_ != null && r.Path == "/packages/" + update_version_ + ".bin" ? Reply.Bytes(update_package_, "application/octet-stream") : Reply.NotFound());
        }

        private static byte[] Zip(string name, byte[] data)
        {
            using (var zip_stream = new MemoryStream())
            {
                using (var archive = new ZipArchive(zip_stream, ZipArchiveMode.Create, true))
                using (var entry = archive.CreateEntry(name).Open())
                {
                    entry.Write(data, 0, data.Length);
                }
                return zip_stream.ToArray();
            }
        }

        private static byte[] Encode(byte[] data)
        {
            var encoded = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                int b = data[i] ^ 0x42;
                encoded[i] = (byte)(((b & 0x0f) << 4) | ((b & 0xf0) >> 4));
            }
            return encoded;
        }
    }
}
