/*
 * Holds a signed-in user. ParseLoginData fills it from a login response, and
 * RequestGSingerUserInfo then overwrites the nickname and picture and adds description, sex and
 * channel user ID.
 */
using System;

namespace dalroren.User
{
    public class UserInfo
    {
        public UInt64 UserID = 0;
        public string Username = "";
        public string Nickname = "";
        public string UserPic = "";

        public string Token = "";

        public int VIPType = 0;
        public string VipToken = "";

        public string stoken = "";

        public Int64 ServerTime = 0;

        public bool AutoLogin = false;
        public bool LastLogin = false;

        public UInt64 ChannelUserID = 0;
        public int Sex = 0;
        public string Desc = "";
    }
}
