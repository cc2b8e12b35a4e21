/*
 * Handles the account's network calls: password, token and SMS-code login, requesting an SMS code,
 * and logout. Each login derives a machine feature from request.t2 and a hashed client time from
 * that feature. It builds a JSON body with the encrypted server token, puts the secret part into
 * an encrypted field, and posts the body. On a response with status 1, the data object goes to
 * ParseLoginData. A successful parse chains into RequestGSingerUserInfo, which fills profile
 * fields on the same UserInfo and then calls the callback. Every failing path calls the callback
 * directly, so each login reports once. Exceptions inside each request block are logged, not
 * rethrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Windows;
using dalroren.Base;
using dalroren.network;
using NLog;

namespace dalroren.User
{
    /// <summary>
    /// Holds no per-instance state: the endpoints are constants and the logger is static, so calls
    /// made on one instance do not affect each other.
    /// </summary>
    public class UserProtocol
    {
        private const string LOGIN_HOST = "https://login.example";
        private const string LOGIN_BY_PWD = "/v8/login_by_pwd";
        private const string LOGIN_BY_TOKEN = "/v4/login_by_token";
        private const string LOGIN_BY_VERYFYCODE = "/v6/login_by_verifycode";
        private const string USER_LOGOUT = "/v1/dev_logout";
        private const string SEND_MOBILE_CODE = "/v7/send_mobile_code";

        private const string GSINGER_HOST = "https://singer.example";
        private const string GSINGER_USR_INFO = "/v1/user/get_user_info";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public UserProtocol()
        {
            
        }

        /// <summary>
        /// Fetches profile details for a user whose login has already parsed and writes them into
        /// that same UserInfo, then reports through the callback. It is reached only from the three
        /// login methods after a successful parse. The callback's first argument is the literal
        /// true, so callers see a successful login whether or not this fetch worked. A failed fetch
        /// shows only as a null UserPic plus the error fields.
        /// </summary>
        private async Task RequestGSingerUserInfo(UserInfo user_info, OnRequestLoginFinished callback)
        {
            var success = false;

            int error_code = -1;
            string error = "";

            // geji_user refers to the same object as user_info and is not a copy, so every
            // assignment below changes the instance the login method built.
            UserInfo geji_user = user_info;
            try
            {
                var dicts = new Dictionary<string, string>();
                dicts.Add("userid", user_info.UserID.ToString());
                dicts.Add("token", user_info.Token);
                // Passes the user ID and token to HttpGetWithSignature. A false Result skips
                // parsing and leaves success false.
                var response = await HttpRequester.HttpGetWithSignature(GSINGER_HOST + GSINGER_USR_INFO, dicts);
                if (response.Result)
                {
                    JObject obj = JObject.Parse(response.ResponseBody);
                    JToken temp_obj = null;
                    // Only status 1 counts as success. A missing status key is handled like any
                    // other failure status.
                    if (obj.TryGetValue("status", out temp_obj) && temp_obj.ToObject<int>() == 1)
                    {
                        if (obj.TryGetValue("data", out temp_obj))
                        {
                            JObject data_obj = temp_obj.ToObject<JObject>();
                            if (data_obj != null)
                            {
                                // GetValue returns null for an absent key, and calling ToObject on
                                // that null throws. The catch then leaves success false, even
                                // though some fields may already have been written.
                                geji_user.Nickname = data_obj.GetValue("nickname").ToObject<string>();
                                geji_user.UserPic = data_obj.GetValue("pic").ToObject<string>();
                                geji_user.Desc = data_obj.GetValue("desc").ToObject<string>();
                                geji_user.Sex = data_obj.GetValue("sex").ToObject<int>();
                                geji_user.ChannelUserID = data_obj.GetValue("channel_user_id").ToObject<UInt64>();
                                success = true;
                            }
                        }
                    }
                    else
                    {
                        // This endpoint reports its code under errcode and its message under
                        // error, unlike the login endpoints, which use error and data. An absent
                        // key gives 0 or an empty string.
                        error_code = obj?.GetValue("errcode")?.ToObject<int>() ?? 0;
                        error = obj?.GetValue("error")?.ToObject<string>() ?? "";

                        Logger.Error(GSINGER_HOST + GSINGER_USR_INFO + " get error_code:" + error_code + " error:" + error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                success = false;
            }

            // Clearing UserPic is the only failure marker. The nickname and other fields keep
            // whatever the login response or a partial fetch put there.
            if (!success)
                geji_user.UserPic = null;

            // error_code stays -1 unless the server returned a status other than 1.
            if (callback != null)
                callback(true, error_code, error, geji_user);
        }

        //手机号用户+密码登录 
        public async Task RequestLoginByPassword(LoginRequest request, OnRequestLoginFinished callback)
        {
            var success = false;

            int error_code = -1;
            string error = "";

            // Stays null until ParseLoginData creates it, so a failed password login calls back
            // with a null user.
            UserInfo user_info = null;
            try
            {
                // The same HashedTime goes into the plain body and the encrypted payload, and it
                // also yields the time value passed to HttpPostDetail.
                var t2 = SToken.GetClientMachineFeature(request.t2, HardwareIdentify.GetMachineID(), HardwareIdentify.GetMachineID());
                var HashedTime = SToken.GenerateCurrentTimeHashed(t2);

                var json_obj = new JObject
                {
                    { "dev", System.Windows.Forms.SystemInformation.ComputerName },
                    { "plat", 3},
                    { "support_verify", 1},
                    { "clienttime_ms", HashedTime}
                };
                // A non-empty stoken is first decrypted with xDecryptCBC2. With no stored token,
                // the literal string "null" is encrypted instead.
                json_obj.Add("t1", SToken.EncryptServerToken(request.t1, request.stoken.Length > 0 ? Encryptor.xDecryptCBC2(request.stoken) : "null"));
                json_obj.Add("t2", t2);
                // Falls back to the numeric user ID when no username is set: with Username "" and
                // UserID 42 the body sends "42".
                json_obj.Add("username", request.Username.Length > 0 ? request.Username : request.UserID.ToString());

                // The password and the same hashed time are serialized together and RSA-encrypted
                // with the client public key, so only the encrypted p2 carries the password.
                var p2 = Encryptor.RSAEncryptWithNoPadding(JsonConvert.SerializeObject(new JObject
                {
                    { "clienttime_ms", HashedTime },
                    { "pwd", request.EncodedPassword}
                }), ClientIdentify.GetPublicKey());

                json_obj.Add("p2", p2);

                var json = JsonConvert.SerializeObject(json_obj);
                // Integer division by 1000 drops the last three digits: 12345678 becomes 12345. If
                // HashedTime is not numeric, Convert.ToInt64 throws and the catch turns this into
                // a failed login.
                var now = Convert.ToInt64(HashedTime) / 1000;
                var response = await HttpRequester.HttpPostDetail(LOGIN_HOST + LOGIN_BY_PWD, now, "application/x-www-form-urlencoded", null, json);
                if (response.Result)
                {
                    JObject obj = JObject.Parse(response.ResponseBody);
                    JToken temp_obj = null;
                    if (obj.TryGetValue("status", out temp_obj) && temp_obj.ToObject<int>() == 1)
                    {
                        if (obj.TryGetValue("data", out temp_obj))
                        {
                            var data_obj = temp_obj.ToObject<JObject>();
                            if (data_obj != null)
                            {
                                // ParseLoginData creates the UserInfo through the ref parameter.
                                // If an expected field is missing, it returns false and resets the
                                // variable to null.
                                success = ParseLoginData(data_obj, request.AutoLogin, ref user_info);
                            }
                        }
                    }
                    else
                    {
                        // On a status other than 1, these endpoints put the numeric code under
                        // error and the message text under data. Absent keys give 0 and an empty
                        // string.
                        error_code = obj?.GetValue("error")?.ToObject<int>() ?? 0;
                        error = obj?.GetValue("data")?.ToObject<string>() ?? "";

                        Logger.Error(LOGIN_HOST + LOGIN_BY_PWD + " get error_code:" + error_code + " error:" + error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            // A successful login hands the callback to RequestGSingerUserInfo, which invokes it
            // once profile data is merged. Only failures call it directly here.
            if (success)
            {
                await RequestGSingerUserInfo(user_info, callback);
                return;
            }
            else
            {
                if (callback != null)
                    callback(success, error_code, error, user_info);
            }
        }

        //根据UseID和token进行登录
        public async Task RequestLoginByToken(LoginRequest request, OnRequestLoginFinished callback)
        {
            var success = false;

            int error_code = -1;
            string error = "";

            // Pre-filled from the request, so a network or HTTP failure still gives the caller the
            // known ID, name, token and auto-login flag. A failed ParseLoginData replaces it with
            // null through its ref parameter.
            var user_info = new UserInfo();
            user_info.UserID = request.UserID;
            user_info.Username = request.Username;
            user_info.Token = request.Token;
            user_info.AutoLogin = request.AutoLogin;
            try
            {
                var t2 = SToken.GetClientMachineFeature(request.t2, HardwareIdentify.GetMachineID(), HardwareIdentify.GetMachineID());
                var HashedTime = SToken.GenerateCurrentTimeHashed(t2);

                var json_obj = new JObject
                {
                    { "dev", System.Windows.Forms.SystemInformation.ComputerName },
                    { "plat", 3},
                    { "clienttime_ms", HashedTime}
                };
                json_obj.Add("t1", SToken.EncryptServerToken(request.t1, request.stoken.Length > 0 ? Encryptor.xDecryptCBC2(request.stoken) : "null"));
                json_obj.Add("t2", t2);

                // Identifies the user by numeric ID; the token itself goes only into the encrypted
                // p3.
                json_obj.Add("userid", request.UserID);

                var p3_obj = new JObject();
                p3_obj.Add("clienttime_ms", HashedTime);
                p3_obj.Add("token", request.Token);
                // Unlike the other logins, this secret payload goes through
                // SToken.EncryptUserTokenP with request.t0 rather than RSA with the public key.
                json_obj.Add("p3", SToken.EncryptUserTokenP(request.t0, JsonConvert.SerializeObject(p3_obj)));

                var json = JsonConvert.SerializeObject(json_obj);
                var now = Convert.ToInt64(HashedTime) / 1000;
                var response = await HttpRequester.HttpPostDetail(LOGIN_HOST + LOGIN_BY_TOKEN, now, "application/x-www-form-urlencoded", null, json);
                if (response.Result)
                {
                    JObject obj = JObject.Parse(response.ResponseBody);
                    JToken temp_obj = null;
                    if (obj.TryGetValue("status", out temp_obj) && temp_obj.ToObject<int>() == 1)
                    {
                        // error_code is read even on success. If the key is missing, ToObject on
                        // null throws, and the login is reported as failed with error_code still
                        // -1.
                        error_code = obj.GetValue("error_code").ToObject<int>();
                        if (obj.TryGetValue("data", out temp_obj))
                        {
                            var data_obj = temp_obj.ToObject<JObject>();
                            if (data_obj != null)
                            {
                                success = ParseLoginData(data_obj, request.AutoLogin, ref user_info);
                            }
                        }
                    }
                    else
                    {
                        error_code = obj?.GetValue("error")?.ToObject<int>() ?? 0;
                        error = obj?.GetValue("data")?.ToObject<string>() ?? "";

                        Logger.Error(LOGIN_HOST + LOGIN_BY_TOKEN + " get error_code:" + error_code + " error:" + error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            if (success)
            {
                await RequestGSingerUserInfo(user_info, callback);
                return;
            }
            else
            {
                if (callback != null)
                    callback(success, error_code, error, user_info);
            }
        }

        //验证码登录
        public async Task RequestLoginByMobileCode(LoginRequest request, OnRequestLoginFinished callback)
        {
            var success = false;

            int error_code = -1;
            string error = "";

            UserInfo user_info = null;
            try
            {
                var t2 = SToken.GetClientMachineFeature(request.t2, HardwareIdentify.GetMachineID(), HardwareIdentify.GetMachineID());
                var HashedTime = SToken.GenerateCurrentTimeHashed(t2);

                // The braces after the constructor form an ordinary block, not a collection
                // initializer; they only group the Add calls.
                var json_obj = new JObject();
                {
                    json_obj.Add("dev", System.Windows.Forms.SystemInformation.ComputerName);
                    json_obj.Add("plat", 3);
                    json_obj.Add("clienttime_ms", HashedTime);
                }
                json_obj.Add("t1", SToken.EncryptServerToken(request.t1, request.stoken.Length > 0 ? Encryptor.xDecryptCBC2(request.stoken) : "null"));
                json_obj.Add("t2", t2);
                json_obj.Add("force_login", 1);
                json_obj.Add("mobile", request.MobileNumber);
                // UserID is unsigned, so > 0 simply means it is set. When it is zero, the userid
                // key is left out of both the plain body and the encrypted payload.
                if (request.UserID > 0)
                {
                    json_obj.Add("userid", request.UserID);
                }

                var json_obj2 = new JObject();
                {
                    json_obj2.Add("clienttime_ms", HashedTime);
                    json_obj2.Add("code", request.MsgCode);
                    json_obj2.Add("mobile", request.MobileNumber);

                    if(request.UserID > 0)
                    {
                        json_obj2.Add("userid", request.UserID);
                    }
                }

                // The SMS code, mobile number and optional user ID are RSA-encrypted together with
                // the hashed time into p2. The mobile number also appears in plain form in the
                // outer body.
                var p2 = Encryptor.RSAEncryptWithNoPadding(JsonConvert.SerializeObject(json_obj2), ClientIdentify.GetPublicKey());
                json_obj.Add("p2", p2);

                var json = JsonConvert.SerializeObject(json_obj);
                var now = Convert.ToInt64(HashedTime) / 1000;
                var response = await HttpRequester.HttpPostDetail(LOGIN_HOST + LOGIN_BY_VERYFYCODE, now, "application/x-www-form-urlencoded", null, json);
                if (response.Result)
                {
                    JObject obj = JObject.Parse(response.ResponseBody);
                    JToken temp_obj = null;
                    if (obj.TryGetValue("status", out temp_obj) && temp_obj.ToObject<int>() == 1)
                    {
                        error_code = obj.GetValue("error_code").ToObject<int>();
                        if (obj.TryGetValue("data", out temp_obj))
                        {
                            var data_obj = temp_obj.ToObject<JObject>();
                            if (data_obj != null)
                            {
                                success = ParseLoginData(data_obj, request.AutoLogin, ref user_info);
                            }
                        }
                    }
                    else
                    {
                        error_code = obj?.GetValue("error")?.ToObject<int>() ?? 0;
                        error = obj?.GetValue("data")?.ToObject<string>() ?? "";

                        Logger.Error(LOGIN_HOST + LOGIN_BY_VERYFYCODE + " get error_code:" + error_code + " error:" + error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            if (success)
            {
                await RequestGSingerUserInfo(user_info, callback);
                return;
            }
            else
            {
                if (callback != null)
                    callback(success, error_code, error, user_info);
            }
        }

        /// <summary>
        /// Copies a login data object into user_info, creating the object when it is null, and
        /// returns whether every required field was read. On any missing or mistyped field, it sets
        /// the caller's variable to null and returns false, so a partly filled object is never
        /// handed back.
        /// </summary>
        public bool ParseLoginData(JObject data_obj, bool auto_login, ref UserInfo user_info)
        {
            try
            {
                if (user_info == null)
                {
                    user_info = new UserInfo();
                }
                user_info.UserID = data_obj.GetValue("userid").ToObject<UInt64>();
                user_info.Username = data_obj.GetValue("username").ToObject<string>();
                user_info.Nickname = data_obj.GetValue("nickname").ToObject<string>();
                user_info.UserPic = data_obj.GetValue("pic").ToObject<string>();
                user_info.Token = data_obj.GetValue("token").ToObject<string>();
                user_info.VIPType = data_obj.GetValue("vip_type").ToObject<int>();
                user_info.VipToken = data_obj.GetValue("vip_token").ToObject<string>();
                user_info.stoken = data_obj.GetValue("t1").ToObject<string>();
                try
                {
                    // Parses servertime as a date string, converts it to UTC and counts seconds
                    // since the Unix epoch, rounded to a whole number; a value one day after the
                    // epoch gives 86400. A string without an offset is read as local time before
                    // the conversion.
                    user_info.ServerTime = Convert.ToInt64(DateTime.Parse(data_obj.GetValue("servertime").ToObject<string>()).ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    // A missing or unparsable servertime does not fail the login;
                    // Time.GetClientTime supplies the value instead.
                    user_info.ServerTime = Time.GetClientTime();
                }

                user_info.AutoLogin = auto_login;
                return true;
            }
            catch (Exception ex)
            {
                // Because user_info is passed by ref, this clears the caller's variable as well
                // and discards any fields already copied.
                user_info = null;
                Logger.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Asks the server to send a verification code and reports only success, code and message
        /// through the three-argument callback. It does not create or change any UserInfo.
        /// </summary>
        public async Task RequestMobileCode(LoginRequest request, OnRequestMobileCodeFinished callback)
        {
            var success = false;

            int error_code = -1;
            string error = "";

            try
            {
                var t2 = SToken.GetClientMachineFeature(request.t2, HardwareIdentify.GetMachineID(), HardwareIdentify.GetMachineID());
                var HashedTime = SToken.GenerateCurrentTimeHashed(t2);

                var json_obj = new JObject();
                {
                    json_obj.Add("plat", 3);
                    // The enum is sent as its unsigned integer value, not its name.
                    json_obj.Add("businessid", Convert.ToUInt32(request.BusinessID));
                    json_obj.Add("clienttime_ms", HashedTime);
                }

                json_obj.Add("t1", SToken.EncryptServerToken(request.t1, request.stoken.Length > 0 ? Encryptor.xDecryptCBC2(request.stoken) : "null"));
                json_obj.Add("t2", t2);
                json_obj.Add("force_login", 1);

                // A mobile number takes precedence. Otherwise a user is identified by ID plus an
                // RSA-encrypted token. With neither, the request goes out with no user
                // identification.
                if (request.MobileNumber.Length > 0)
                {
                    json_obj.Add("mobile", request.MobileNumber);
                }
                else if (request.UserID > 0 && request.Token.Length > 0)
                {
                    var json_obj2 = new JObject();
                    json_obj2.Add("clienttime_ms", HashedTime);
                    json_obj2.Add("token", request.Token);

                    var p = Encryptor.RSAEncryptWithNoPadding(JsonConvert.SerializeObject(json_obj2), ClientIdentify.GetPublicKey());
                    json_obj.Add("p", p);
                    json_obj.Add("userid", request.UserID);
                }

                var json = JsonConvert.SerializeObject(json_obj);
                var now = Convert.ToInt64(HashedTime) / 1000;
                var response = await HttpRequester.HttpPostDetail(LOGIN_HOST + SEND_MOBILE_CODE, now, "application/x-www-form-urlencoded", null, json);
                if (response.Result)
                {
                    JObject obj = JObject.Parse(response.ResponseBody);
                    JToken temp_obj = null;
                    if (obj.TryGetValue("status", out temp_obj) && temp_obj.ToObject<int>() == 1)
                    {
                        // Success needs status 1 and a data value that converts to an object; the
                        // contents of that object are not read.
                        error_code = obj.GetValue("error_code").ToObject<int>();
                        
                        if (obj.TryGetValue("data", out temp_obj))
                        {
                            var data_obj = temp_obj.ToObject<JObject>();
                            if (data_obj != null)
                            {
                                success = true;
                            }
                        }
                    }
                    else
                    {
                        error_code = obj?.GetValue("error")?.ToObject<int>() ?? 0;
                        error = obj?.GetValue("data")?.ToObject<string>() ?? "";

                        Logger.Error(LOGIN_HOST + SEND_MOBILE_CODE + " get error_code:" + error_code + " error:" + error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            // Invoked on every path, including after an exception, with success false unless the
            // checks above passed.
            if (callback != null)
                callback(success, error_code, error);
        }

        /// <summary>
        /// Sends a GET to the logout endpoint with the user's ID and token. The outcome is only
        /// logged: nothing is returned and there is no callback, so callers cannot tell whether it
        /// worked.
        /// </summary>
        public async Task RequestLogout(LoginRequest request)
        {
            int error_code = -1;
            string error = "";
            try
            {
                // A SortedList orders the parameters by key, so the query string lists them in
                // sorted key order no matter how they are written here. The t parameter carries
                // the ServerTime stored in the request.
                var d = new SortedList<string, string>() {
                    { "appid", ClientIdentify.GetAppID().ToString()},
                    { "clientver", ClientIdentify.GetAppVersion().ToString() },
                    { "clienttime", Time.GetClientTime().ToString() },
                    { "userid", request.UserID.ToString() },
                    { "token", request.Token },
                    { "dfid", "-" },
                    { "plat", "3" },
                    { "mid", HardwareIdentify.GetMachineID()},
                    { "t_mid", HardwareIdentify.GetMachineID() },
                    { "t_appid", ClientIdentify.GetAppID().ToString() },
                    { "t_clientver", ClientIdentify.GetAppVersion().ToString() },
                    { "t", request.ServerTime.ToString() },
                };

                // Joins the key=value pairs with & after a ?; for example, entries a=1 and b=2
                // give ?a=1&b=2.
                var response = await HttpRequester.HttpGet(LOGIN_HOST + USER_LOGOUT + "?" + string.Join("&", d.Select(p => string.Format("{0}={1}", p.Key, p.Value))), null);

                if (response.Result)
                {
                    JObject obj = JObject.Parse(response.ResponseBody);
                    JToken temp_obj = null;
                    if (obj.TryGetValue("status", out temp_obj) && temp_obj.ToObject<int>() == 1)
                    {
                        error_code = obj.GetValue("error_code").ToObject<int>();
                        obj.TryGetValue("data", out temp_obj);
                    }
                    else
                    {
                        error_code = obj?.GetValue("error")?.ToObject<int>() ?? 0;
                        error = obj?.GetValue("data")?.ToObject<string>() ?? "";

                        Logger.Error(LOGIN_HOST + USER_LOGOUT + " get error_code:" + error_code + " error:" + error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
    }
}
