/*
 * Carries the inputs for the login, verification-code and logout calls in UserProtocol. These are
 * the credentials for the chosen path, the stored server token stoken, and the strings t0, t1 and
 * t2 that those calls hand to the SToken helpers.
 */
using dalroren.Base;
using dalroren.network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;

namespace dalroren.User
{
    public class LoginRequest
    {
        public UInt64 UserID = 0;
        public string Username = "";

        public string EncodedPassword = "";

        public string Token = "";

        public Int64 ServerTime = 0;

        //使用验证码登录
        public string MobileNumber = "";
        public string MsgCode = "";

        public string VerifyCode = "";
        public string VerifyKey = "";

        //record if auto login
        public bool AutoLogin = false;

        public string stoken = "";
        public string t0 = "adanijodovikedap";
        public string t1 = "goqicoaahirunune";
        public string t2 = "ihenejiquzeqieuh";
        public string t3 = "iveqoyiniquxavuh";

        /// <summary>
        /// RequestMobileCode sends this as businessid after converting it to an unsigned integer.
        /// </summary>
        public MobileCodeBusinessID BusinessID = MobileCodeBusinessID.MOBILE_CODE_LOGIN;
    }
}
