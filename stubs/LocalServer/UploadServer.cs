// Stand-in for the upload service (upload.example: authorization, small upload, chunked init;
// part and status on the host the init returns). It keeps what it receives: an authorization is
// issued per bucket and file name and must come back with the upload; parts are stored at their
// offsets, and the status is finished (1) once every part arrived and the whole file has the hash
// given at init, uploading (0) while parts are missing, failed (2) when the hash differs. An init
// for a file whose upload is unfinished resumes it, listing the parts already stored; PartsToDrop
// answers that many parts with an error, as when the connection drops. Errors come as status 0
// with "error_code" and a message in "data" or "errmsg".
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LocalServer
{
    public sealed class ChunkedUpload
    {
        public string UploadID;
        public string Hash;
        public byte[] Data;
        public bool[] Stored;
        public int PartSize;
    }

    public sealed partial class StandInServer
    {
        public const string UploadPartHost = "bss.upload.example";
        public const int UploadUnauthorized = 30001;
        public const int UploadBadRequest = 30002;

        private readonly Dictionary<string, string> authorizations_ = new Dictionary<string, string>();
        private readonly Dictionary<string, ChunkedUpload> chunked_ = new Dictionary<string, ChunkedUpload>();

        /// <summary>
        /// Finished files by bucket/file name.
        /// </summary>
        public Dictionary<string, byte[]> UploadedFiles { get; } = new Dictionary<string, byte[]>();

        public int PartsToDrop { get; set; }

        private void AddUploadRoutes()
        {
            Route("upload.example", "/v2/authorization", r =>
            {
                if (Find(r.Query["userid"], r.Query["token"]) == null)
                {
                    return UploadError(UploadUnauthorized, "data", "token invalid");
                }
                string authorization = Guid.NewGuid().ToString("N");
                authorizations_[authorization] = r.Query["bucket"] + "/" + r.Query["filename"];
                return Ok(new JObject { { "authorization", authorization } });
            });
            Route("upload.example", "/v2/upload", r =>
            {
                string key = r.Query["bucket"] + "/" + r.Query["filename"];
                if (!Authorized(r, key))
                {
                    return UploadError(UploadUnauthorized, "data", "authorization invalid");
                }
                UploadedFiles[key] = r.Body;
                return Ok(new JObject
                {
                    { "x-bss-bucket", r.Query["bucket"] }, { "x-bss-filename", r.Query["filename"] },
                    { "x-bss-hash", Md5(r.Body) }, { "Etag", Md5(r.Body) }
                });
            });
            Route("upload.example", "/v3/upload/bss/init", r =>
            {
                string key = r.Query["bucket"] + "/" + r.Query["fileName"];
                if (!Authorized(r, key) || !long.TryParse(r.Query["fileSize"], out long size) || !int.TryParse(r.Query["partSize"], out int part_size) || part_size <= 0)
                {
                    return UploadError(UploadBadRequest, "errmsg", "bad request");
                }
                int count = (int)((size + part_size - 1) / part_size);
                if (!chunked_.TryGetValue(key, out var upload) || upload.Hash != r.Query["hash"] || upload.Data.Length != size || upload.PartSize != part_size)
                {
                    upload = new ChunkedUpload
                    {
                        UploadID = Guid.NewGuid().ToString("N"), Hash = r.Query["hash"], Data = new byte[size],
                        Stored = new bool[count], PartSize = part_size
                    };
                    chunked_[key] = upload;
                }
                bool finished = UploadedFiles.TryGetValue(key, out byte[] stored) && Md5(stored) == upload.Hash;
                var parts = new JArray(Enumerable.Range(0, count).Select(i => new JObject
                {
                    { "isUploaded", finished || upload.Stored[i] ? 1 : 0 }, { "sn", i + 1 }, { "offset", (long)i * part_size },
                    { "size", Math.Min(part_size, size - (long)i * part_size) }, { "hash", "" }
                }));
                return Ok(new JObject
                {
                    { "uploadId", upload.UploadID }, { "uploadHost", "https://" + UploadPartHost },
                    { "x-bss-bucket", r.Query["bucket"] }, { "x-bss-filename", r.Query["fileName"] },
                    { "x-bss-hash", upload.Hash }, { "Etag", "" }, { "parts", parts }, { "status", finished ? 1 : 0 }
                });
            });
            Route(UploadPartHost, "/v3/upload/bss/part", r =>
            {
                string key = r.Query["bucket"] + "/" + r.Query["fileName"];
                if (!Authorized(r, key) || !chunked_.TryGetValue(key, out var upload) || upload.UploadID != r.Query["uploadId"]
                    || !int.TryParse(r.Query["partSn"], out int sn) || sn < 1 || sn > upload.Stored.Length)
                {
                    return UploadError(UploadBadRequest, "errmsg", "bad request");
                }
                if (PartsToDrop > 0)
                {
                    PartsToDrop--;
                    return UploadError(UploadBadRequest, "errmsg", "connection lost");
                }
                int offset = (sn - 1) * upload.PartSize;
                int length = Math.Min(r.Body.Length, upload.Data.Length - offset);
                Array.Copy(r.Body, 0, upload.Data, offset, length);
                upload.Stored[sn - 1] = true;
                return Ok(new JObject());
            });
            Route(UploadPartHost, "/v3/upload/bss/status", r =>
            {
                string key = r.Query["bucket"] + "/" + r.Query["fileName"];
                if (!Authorized(r, key) || !chunked_.TryGetValue(key, out var upload))
                {
                    return UploadError(UploadBadRequest, "errmsg", "bad request");
                }
                int status = upload.Stored.Contains(false) ? 0 : Md5(upload.Data) == upload.Hash ? 1 : 2;
                if (status == 1)
                {
                    UploadedFiles[key] = upload.Data;
                }
                return Ok(new JObject { { "status", status } });
            });
        }

        private bool Authorized(Received r, string key)
        {
            return authorizations_.TryGetValue(r.Query["authorization"] ?? "", out string granted) && granted == key;
        }

        private static Reply UploadError(int code, string message_field, string message)
        {
            return Reply.Json(new JObject { { "status", 0 }, { "error_code", code }, { message_field, message } });
        }
    }
}
