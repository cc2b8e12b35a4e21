/*
 * Uploads a local file to a storage bucket and returns the name to use for it, or null on any
 * failure. Every upload first gets an authorization code through a GET request built by
 * HttpGetWithSignature. Files up to 1 MiB then go in one raw POST. Larger files go through three
 * steps: create a task, post each part the server lists as not yet uploaded, then poll the task
 * status. Failures are logged through NLog and become null or default results instead of
 * exceptions.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;

using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using dalroren;
using dalroren.Base;
using dalroren.User;
using dalroren.network;

namespace dalroren.glob
{
    /// <summary>
    /// 文件上传类
    /// </summary>
    public class Uploader
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 上传授权回调
        /// </summary>
        public delegate void OnAuthorizationCallback(bool success, int error_code, string error, string authorization);
        /// <summary>
        /// 创建任务回调
        /// </summary>
        public delegate void OnCreateTaskCallback(bool success, int error_code, string error, UploadInfo upload_info);
        /// <summary>
        /// 上传分片回调
        /// </summary>
        public delegate void OnUploadPartCallback(bool success, int error_code, string error, UploadPart part);

        private const string UPLOAD_HOST = "https://upload.example";
        private const string UPLOAD_AUTHORIZATION = "/v2/authorization";    // get 获取上传授权码
        private const string UPLOAD_NORMAL = "/v2/upload";          // post 上传小文件
        private const string UPLOAD_CREATE = "/v3/upload/bss/init";         // 大文件分块上传流程1
        private const string UPLOAD_PART = "/v3/upload/bss/part";           // 大文件分块上传流程2
        private const string UPLOAD_CHECK = "/v3/upload/bss/status";        // 大文件分块上传流程3

        /// <summary>
        /// The size is compared with &gt;, so a file of exactly 1048576 bytes still goes in one
        /// POST, while 1048577 bytes takes the chunked path.
        /// </summary>
        private const int ONE_SHOOT_SIZE = 1048576;         // 大于 1M 为大文件，使用分块上传
        /// <summary>
        /// Sent as partSize when the task is created; the offsets and sizes actually read come from
        /// the parts list the server returns.
        /// </summary>
        private const int PART_SIZE = 1048576 + 4096;       // 大文件分块大小设置为 1M + 4k

        /// <summary>
        /// Same flow as UploadFile, but it first updates the global tips text on the calling thread
        /// and then runs the work on the thread pool, so the caller's thread is not held while
        /// parts upload and polling sleeps.
        /// </summary>
        public async Task<string> UploadFileWithWaitingTips(UserInfo user_info, string bucket, UploadFileInfo file_info)
        {
            GlobalTips.Get().UpdateTips("正在上传文件，请稍候...");

            return await Task.Run(async () =>
            {
                try
                {
                    FileInfo file = new FileInfo(file_info.filepath);
                    if (!file.Exists)
                    {
                        return null;
                    }

                    string authorization = await RequestUploadAuthorization(user_info, bucket, file_info.filename);
                    if (string.IsNullOrEmpty(authorization))
                    {
                        return null;
                    }

                    string result_name = null;
                    // A zero-length file matches neither branch, so result_name stays null.
                    if (file.Length > ONE_SHOOT_SIZE)
                    {
                        result_name = await UploadBigFile(user_info, bucket, file_info, authorization);
                    }
                    else if (file.Length > 0)
                    {
                        result_name = await UploadNormalFile(user_info, bucket, file_info, authorization);
                    }

                    // The work runs off the caller's thread, so closing the tips goes through
                    // their dispatcher; this step is skipped when CanClose is false or there is no
                    // dispatcher.
                    if (GlobalTips.Get().CanClose() && GlobalTips.Get().GetDispatcher() != null)
                    {
                        GlobalTips.Get().GetDispatcher()?.Invoke(delegate ()
                        {
                            GlobalTips.Get().Close(false);
                        });
                    }

                    return result_name;
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }

                return null;
            });
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        public async Task<string> UploadFile(UserInfo user_info, string bucket, UploadFileInfo file_info)
        {
            // Returns null when the file is missing, authorization fails, the file is empty or an
            // exception is caught; an empty file still costs one authorization request, because
            // the length is checked after it.
            try
            {
                FileInfo file = new FileInfo(file_info.filepath);
                if (!file.Exists)
                {
                    return null;
                }

                string authorization = await RequestUploadAuthorization(user_info, bucket, file_info.filename);
                if (string.IsNullOrEmpty(authorization))
                {
                    return null;
                }

                if (file.Length > ONE_SHOOT_SIZE)
                {
                    return await UploadBigFile(user_info, bucket, file_info, authorization);
                }
                else if (file.Length > 0)
                {
                    return await UploadNormalFile(user_info, bucket, file_info, authorization);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return null;
        }

        // 上传授权
        private async Task<string> RequestUploadAuthorization(UserInfo user_info, string bucket, string filename)
        {
            // Returns data.authorization when status is 1, otherwise an empty string, which both
            // callers treat as failure; error_code and error only feed the log line.
            int error_code = -1;
            string error = "";
            string authorization = "";

            try
            {
                Dictionary<string, string> new_param = new Dictionary<string, string>();
                //必填参数:需要进行文件上传的存储空间名称
                new_param.Add("bucket", bucket);

                //必填参数:最终上传文件名称
                new_param.Add("filename", filename);

                //上传操作，默认POST
                new_param.Add("method", "POST");

                new_param.Add("token", user_info.Token);

                //注:userid 和 token 两个参数需要同时存在
                new_param.Add("userid", user_info.UserID.ToString());

                new_param.Add("version", ClientIdentify.GetAppVersion().ToString());

                // The parameters go to HttpGetWithSignature; a failed transport leaves
                // authorization empty.
                HttpResponse response = await HttpRequester.HttpGetWithSignature(UPLOAD_HOST + UPLOAD_AUTHORIZATION, new_param);
                if (response.Result)
                {
                    JObject response_obj = JObject.Parse(response.ResponseBody);
                    // A missing status field counts as failure, the same as any value other than
                    // 1.
                    if (!response_obj.TryGetValue("status", out JToken status) || (1 != status.ToObject<int>()))
                    {
                        error_code = response_obj?.GetValue("error_code")?.ToObject<int>() ?? 0;
                        error = response_obj?.GetValue("data")?.ToObject<string>() ?? "";

                        Logger.Error(UPLOAD_HOST + UPLOAD_AUTHORIZATION + " get error_code:" + error_code.ToString() + " error:" + error);
                    }
                    else
                    {
                        if (response_obj.TryGetValue("data", out JToken dataToken))
                        {
                            JObject data_obj = dataToken.ToObject<JObject>();
                            if (data_obj != null)
                            {
                                // If data has no authorization field this line throws; the catch
                                // logs it and the empty default is returned.
                                authorization = data_obj.GetValue("authorization").ToObject<string>();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return authorization;
        }

        // Normal Upload
        private async Task<string> UploadNormalFile(UserInfo user_info, string bucket, UploadFileInfo file_info, string authorization)
        {
            // Sends the whole file as the raw POST body and returns the server's x-bss-filename,
            // or null on any failure.
            int error_code = -1;
            string error = "";

            try
            {
                FileInfo file_info_obj = new FileInfo(file_info.filepath);
                if (!file_info_obj.Exists)
                {
                    return null;
                }

                //POST Body 参数列表
                SortedList<string, string> param = new SortedList<string, string>();
                param.Add("bucket", bucket);
                param.Add("filename", file_info.filename);
                param.Add("extendname", file_info.ext);
                param.Add("use_ext", "1");                          // 必填参数:是否使用源文件后缀名
                param.Add("body_empty", "1");

                param.Add("authorization", authorization);      // 上传授权码
                // A user ID of 0 sends neither userid nor token, leaving the authorization code to
                // identify the upload.
                if (user_info.UserID != 0)
                {
                    param.Add("userid", user_info.UserID.ToString());
                    param.Add("token", user_info.Token);
                }

                //POST Header参数列表
                SortedList<string, string> header_param = new SortedList<string, string> {
                    {"appid", ClientIdentify.GetAppID().ToString()},
                    {"clientver", ClientIdentify.GetAppVersion().ToString()},
                    {"clienttime", Time.GetClientTime().ToString()},
                    {"dfid", "-"},
                    {"mid", HardwareIdentify.GetMachineID()},
                    {"uuid", HardwareIdentify.GetMachineID()},
                };

                // Body parameters are merged into header_param, so one list both builds the URL
                // query and goes to RawHttpPost. A key already in the list keeps its first value,
                // and the ContainsKey check is needed because SortedList.Add throws on a duplicate
                // key.
                if (param != null)
                {
                    foreach (KeyValuePair<string, string> pair in param)
                    {
                        if (!header_param.ContainsKey(pair.Key))
                        {
                            header_param.Add(pair.Key, pair.Value);
                        }
                    }
                }

                // GenerateUrlParamWithSignature builds the query string from the merged list and
                // the app key.
                string request_url = UPLOAD_HOST + UPLOAD_NORMAL + "?" + HttpRequester.GenerateUrlParamWithSignature(header_param, "", ClientIdentify.GetAppKey());

                // The file is read fully into memory; the int cast holds because this path only
                // takes files up to ONE_SHOOT_SIZE.
                FileStream fs = file_info_obj.OpenRead();
                byte[] body = new byte[file_info_obj.Length];
                fs.Read(body, 0, (int)file_info_obj.Length);
                fs.Close();

                var response = await HttpRequester.RawHttpPost(request_url, null, header_param, body);
                if (response.Result)
                {
                    JObject response_obj = JObject.Parse(response.ResponseBody);
                    if (!response_obj.TryGetValue("status", out JToken status) || (1 != status.ToObject<int>()))
                    {
                        // A missing error_code or data field throws here; the catch logs it and
                        // null is returned.
                        error_code = response_obj.GetValue("error_code").ToObject<int>();
                        error = response_obj.GetValue("data").ToObject<string>();

                        Logger.Error(UPLOAD_HOST + UPLOAD_NORMAL + " get error_code:" + error_code.ToString() + " error:" + error);
                    }
                    else
                    {
                        if (response_obj.TryGetValue("data", out JToken dataToken))
                        {
                            JObject data_obj = dataToken.ToObject<JObject>();
                            if (data_obj != null)
                            {
                                // All four fields must exist or the lookup throws and null is
                                // returned; only the filename is passed back.
                                UploadInfo info = new UploadInfo
                                {
                                    x_bss_bucket = data_obj.GetValue("x-bss-bucket").ToObject<string>(),
                                    x_bss_filename = data_obj.GetValue("x-bss-filename").ToObject<string>(),
                                    x_bss_hash = data_obj.GetValue("x-bss-hash").ToObject<string>(),
                                    Etag = data_obj.GetValue("Etag").ToObject<string>(),
                                };

                                return info.x_bss_filename;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return null;
        }

        // Big File Upload
        private async Task<string> UploadBigFile(UserInfo user_info, string bucket, UploadFileInfo file_info, string authorization)
        {
            // Returns the local filename when the server reports the task finished, either at
            // creation or after polling. Returns null if the task cannot be created, if any part
            // stays unuploaded, or if polling ends in another state.
            try
            {
                FileInfo file_info_obj = new FileInfo(file_info.filepath);
                if (!file_info_obj.Exists)
                {
                    return null;
                }

                // The server decides which parts exist and which are already uploaded; parts it
                // marks uploaded are skipped below.
                UploadInfo info = await CreateTask(bucket, file_info, PART_SIZE, user_info, authorization);
                if (info == null)
                {
                    return null;
                }

                // A task that is finished at creation needs no bytes sent, and the local filename
                // becomes the result.
                if (info.upload_status == UploadStatus.FINISHED)
                {
                    return file_info.filename;
                }

                // Set locally before the parts are sent; CheckUploadStatus overwrites it after the
                // loop.
                info.upload_status = UploadStatus.UPLOADING;

                bool retried = false;
                // Counts the parts the server already marked uploaded, so the final comparison
                // covers both earlier parts and newly sent ones.
                int finished_count = info.parts.FindAll(part => part.isUploaded).Count;
                FileStream stream = file_info_obj.OpenRead();
                for (int i=0; i<info.parts.Count; i++)
                {
                    if (!info.parts[i].isUploaded)
                    {
                        byte[] part_body = new byte[info.parts[i].size];

                        // Each part is read from its server-given offset and size; a part whose
                        // post fails stays unuploaded and leaves the count short.
                        stream.Seek(info.parts[i].offset, SeekOrigin.Begin);
                        stream.Read(part_body, 0, info.parts[i].size);

                        UploadPart ret_part = await Part(info.uploadHost, bucket, file_info.filename, info.uploadId, user_info, authorization, info.parts[i], part_body);
                        if (ret_part.isUploaded)
                        {
                            info.parts[i].isUploaded = true;
                            ++finished_count;
                        }

                        if (i >= info.parts.Count && finished_count < i && !retried)
                        {
                            retried = true;
                            i = 0;
                        }
                    }
                }
                stream.Close();

                // Polling runs only when every part is uploaded. Thread.Sleep blocks the current
                // thread for 2 s before each check, and while the status stays UPLOADING at most
                // parts.Count + 1 checks are made: with 3 parts, i goes 3, 2, 1, 0, which is 4
                // checks and about 8 s.
                if (finished_count == info.parts.Count)
                {
                    int i = info.parts.Count;
                    do
                    {
                        System.Threading.Thread.Sleep(2000);

                        info.upload_status = await CheckUploadStatus(info.uploadHost, bucket, file_info.filename, user_info, authorization);
                        i--;
                    } while (info.upload_status == UploadStatus.UPLOADING && i >= 0);

                    // FAILED, any other unfinished status, or still UPLOADING after the last check
                    // all fall through to null.
                    if (info.upload_status == UploadStatus.FINISHED)
                    {
                        return file_info.filename;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return null;
        }

        // 大文件分块Upload,创建任务
        private async Task<UploadInfo> CreateTask(string bucket, UploadFileInfo fileinfo, int part_size, UserInfo user_info, string authorization)
        {
            // Posts the file's metadata and part size to start a chunked task and returns the
            // parsed UploadInfo. Returns null on a failed request, a status other than 1, missing
            // data or a parse error.
            int error_code = -1;
            string error = "";

            UploadInfo upload_info = null;
            try
            {
                SortedList<string, string> new_param = new SortedList<string, string>();
                //必填参数:需要进行文件上传的空间
                new_param.Add("bucket", bucket);

                //必填参数:待上传文件名 ，不包含路径
                new_param.Add("fileName", fileinfo.filename);     

                //必填参数:文件的MD5
                new_param.Add("hash", fileinfo.hash);                

                //必填参数:文件后缀名
                new_param.Add("ext", fileinfo.ext);                 

                //必填参数:文件大小
                new_param.Add("fileSize", fileinfo.filesize.ToString());

                //非必填参数:文件分片大小
                new_param.Add("partSize", part_size.ToString());    

                new_param.Add("userid", user_info.UserID.ToString());

                //上传授权码
                new_param.Add("authorization", authorization);      

                // This step goes through HttpPostDetail with the client time and without the
                // merged identity parameters that the other posts carry.
                HttpResponse response = await HttpRequester.HttpPostDetail(UPLOAD_HOST + UPLOAD_CREATE, Time.GetClientTime(), null, new_param, null);
                if (response.Result)
                {
                    JObject response_obj = JObject.Parse(response.ResponseBody);
                    if (!response_obj.TryGetValue("status", out JToken status) || (1 != status.ToObject<int>()))
                    {
                        error_code = response_obj?.GetValue("error_code")?.ToObject<int>() ?? 0;
                        error = response_obj?.GetValue("errmsg")?.ToObject<string>() ?? "";

                        Logger.Error(UPLOAD_HOST + UPLOAD_CREATE + " get error_code:" + error_code.ToString() + " error:" + error);
                    }
                    else
                    {
                        if (response_obj.TryGetValue("data", out JToken dataToken))
                        {
                            JObject data_obj = dataToken.ToObject<JObject>();
                            if (data_obj != null)
                            {
                                upload_info = new UploadInfo();
                                upload_info.parts = new List<UploadPart>();
                                // On a parse error ParseCreateData sets upload_info to null
                                // through ref and returns 0, so the FINISHED line is not reached
                                // and null is returned.
                                int upload_status = ParseCreateData(data_obj, ref upload_info);
                                if (1 == upload_status)
                                {
                                    upload_info.upload_status = UploadStatus.FINISHED;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return upload_info;
        }

        /// <summary>
        /// Copies the task fields and the parts list from data into upload_info and returns
        /// data.status, or 0 when it is missing. Top-level strings default to empty and non-object
        /// array entries are skipped. Every part must carry isUploaded, sn, size, offset and hash;
        /// otherwise the exception is logged, upload_info is set to null and 0 is returned.
        /// </summary>
        private int ParseCreateData(JObject data_obj, ref UploadInfo upload_info)
        {
            try
            {
                upload_info.uploadId = data_obj?.GetValue("uploadId")?.ToObject<string>() ?? "";
                upload_info.uploadHost = data_obj?.GetValue("uploadHost")?.ToObject<string>() ?? "";
                upload_info.x_bss_bucket = data_obj?.GetValue("x-bss-bucket")?.ToObject<string>() ?? "";
                upload_info.x_bss_filename = data_obj?.GetValue("x-bss-filename")?.ToObject<string>() ?? "";
                upload_info.x_bss_hash = data_obj?.GetValue("x-bss-hash")?.ToObject<string>() ?? "";
                upload_info.Etag = data_obj?.GetValue("Etag")?.ToObject<string>() ?? "";
                if (data_obj.TryGetValue("parts", out JToken partToken))
                {
                    JArray part_array = partToken.ToObject<JArray>();
                    if (part_array != null)
                    {
                        foreach (var part_token in part_array)
                        {
                            JObject part = part_token as JObject;
                            if (part != null)
                            {
                                UploadPart upload_part = new UploadPart();
                                // Only the value 1 counts as uploaded; any other number leaves the
                                // part to be sent.
                                upload_part.isUploaded = (part.GetValue("isUploaded").ToObject<int>() == 1);
                                upload_part.sn = part.GetValue("sn").ToObject<int>();
                                upload_part.size = part.GetValue("size").ToObject<int>();
                                upload_part.offset = part.GetValue("offset").ToObject<int>();
                                upload_part.hash = part.GetValue("hash").ToObject<string>();

                                upload_info.parts.Add(upload_part);
                            }
                        }
                    }
                }

                int upload_status = data_obj?.GetValue("status")?.ToObject<int>() ?? 0;
                return upload_status;
            }
            catch (Exception e)
            {
                upload_info = null;
                Logger.Error(e);
            }
            return 0 ;
        }

        // 大文件分块Upload，分片Part
        private async Task<UploadPart> Part(string host, string bucket, string filename, string upload_id, UserInfo user_info, string authorization, UploadPart part, byte [] body)
        {
            // Posts one part's bytes to the task's upload host and returns the given part with
            // isUploaded set to true only when the response status is 1; every other outcome
            // returns it unchanged.
            int error_code = -1;
            string error = "";

            UploadPart upload_part = part;
            try
            {
                // The part number, part hash and uploadId tie these bytes to the task created
                // earlier.
                SortedList<string, string> param = new SortedList<string, string>();
                //必填参数:需要进行文件上传的空间
                param.Add("bucket", bucket);

                //必填参数:待上传文件名
                param.Add("fileName", filename);    

                //必填参数:分块的sn号，从1开始
                param.Add("partSn", part.sn.ToString());            

                //必填参数分块的MD5
                param.Add("partHash", part.hash);                   

                //创建任务时返回的uploadId
                param.Add("uploadId", upload_id);                   
                param.Add("userid", user_info.UserID.ToString());
                param.Add("authorization", authorization);

                SortedList<string, string> header_param = new SortedList<string, string> {
                    {"appid", ClientIdentify.GetAppID().ToString() },
                    {"clientver", ClientIdentify.GetAppVersion().ToString() },
                    {"clienttime", Time.GetClientTime().ToString() },
                    {"dfid", "-" },
                    {"mid", HardwareIdentify.GetMachineID() },
                    {"uuid", HardwareIdentify.GetMachineID() },
                };

                if (param != null)
                {
                    foreach (KeyValuePair<string, string> pair in param)
                    {
                        if (!header_param.ContainsKey(pair.Key))
                        {
                            header_param.Add(pair.Key, pair.Value);
                        }
                    }
                }

                // Posts to the host from the create response, not to UPLOAD_HOST, with the part
                // bytes as the raw body.
                var response = await HttpRequester.RawHttpPost(host + UPLOAD_PART + "?" + HttpRequester.GenerateUrlParamWithSignature(header_param, "", ClientIdentify.GetAppKey()),
                    null, header_param, body);

                if (response.Result)
                {
                    JObject response_obj = JObject.Parse(response.ResponseBody);
                    if (!response_obj.TryGetValue("status", out JToken status) || (1 != status.ToObject<int>()))
                    {
                        error_code = response_obj?.GetValue("error_code")?.ToObject<int>() ?? 0;
                        error = response_obj?.GetValue("errmsg")?.ToObject<string>() ?? "";

                        Logger.Error(UPLOAD_HOST + UPLOAD_PART + " get error_code:" + error_code.ToString() + " error:" + error);
                    }
                    else
                    {
                        // Success is judged only by the response status; the response data is not
                        // read.
                        upload_part.isUploaded = true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return upload_part;
        }

        /// 大文件Upload，查询分块上传的状态
        private async Task<UploadStatus> CheckUploadStatus(string host, string bucket, string filename, UserInfo user_info, string authorization)
        {
            // Starts as FAILED, so any request, response or parse failure returns FAILED.
            UploadStatus upload_status = UploadStatus.FAILED;

            int error_code = -1;
            string error = "";

            try
            {
                // The task is identified by bucket, file name, user ID and authorization; no
                // uploadId is sent.
                SortedList<string, string> param = new SortedList<string, string>();
                param.Add("bucket", bucket);        // 必填参数:需要进行文件上传的空间
                param.Add("fileName", filename);

                param.Add("userid", user_info.UserID.ToString());
                param.Add("authorization", authorization);

                SortedList<string, string> header_param = new SortedList<string, string> {
                    {"appid", ClientIdentify.GetAppID().ToString() },
                    {"clientver", ClientIdentify.GetAppVersion().ToString() },
                    {"clienttime", Time.GetClientTime().ToString() },
                    {"dfid", "-" },
                    {"mid", HardwareIdentify.GetMachineID() },
                    {"uuid", HardwareIdentify.GetMachineID() },
                };

                if (param != null)
                {
                    foreach (KeyValuePair<string, string> pair in param)
                    {
                        if (!header_param.ContainsKey(pair.Key))
                        {
                            header_param.Add(pair.Key, pair.Value);
                        }
                    }
                }

                // Posts to the task's upload host with no body, and the merged list builds the
                // query string as in the other posts.
                var response = await HttpRequester.RawHttpPost(host + UPLOAD_CHECK + "?" + HttpRequester.GenerateUrlParamWithSignature(header_param, "", ClientIdentify.GetAppKey()),
                    null, header_param, null);

                if (response.Result)
                {
                    JObject response_obj = JObject.Parse(response.ResponseBody);
                    if (!response_obj.TryGetValue("status", out JToken status) || (1 != status.ToObject<int>()))
                    {
                        error_code = response_obj?.GetValue("error_code")?.ToObject<int>() ?? 0;
                        error = response_obj?.GetValue("errmsg")?.ToObject<string>() ?? "";

                        Logger.Error(UPLOAD_HOST + UPLOAD_CHECK + " get error_code:" + error_code.ToString() + " error:" + error);
                    }
                    else
                    {
                        if (response_obj.TryGetValue("data", out JToken dataToken))
                        {
                            JObject data_obj = dataToken.ToObject<JObject>();
                            if (data_obj != null && data_obj.TryGetValue("status", out JToken token))
                            {
                                // data.status is converted to UploadStatus by Json.NET;
                                // UploadBigFile keeps polling only while it equals UPLOADING.
                                upload_status = token.ToObject<UploadStatus>();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return upload_status;
        }
    }
}
