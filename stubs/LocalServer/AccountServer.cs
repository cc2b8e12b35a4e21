// Stand-in for the sign-in service (login.example: password, token and verification-code login,
// mobile code, logout) and the user-info service (singer.example). A plain sign-in service: the
// password and code fields are encrypted for the real server's key, so any password signs in the
// user named; a code login needs a code sent to that mobile first; a token login and the user info
// need the user ID and token the service issued. Errors come as status 0 with the error number
// in "error" (login) or "errcode" (user info).
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LocalServer
{
    public sealed class Account
    {
        public ulong UserID;
        public string Username;
        public string Token;
    }

    public sealed partial class StandInServer
    {
        public const int LoginTokenInvalid = 20004;
        public const int LoginVerificationCodeError = 20007;

        public List<Account> Accounts { get; } = new List<Account>();

        public HashSet<string> MobileCodes { get; } = new HashSet<string>();

        public Account AddAccount(string username)
        {
            lock (lock_)
            {
                var account = new Account
                {
                    UserID = 100000 + (ulong)Accounts.Count + 1,
                    Username = username,
                    Token = Guid.NewGuid().ToString("N")
                };
                Accounts.Add(account);
                return account;
            }
        }

        private void AddAccountRoutes()
        {
            const string login = "login.example";
            Route(login, "/v8/login_by_pwd", r =>
            {
                string name = BodyJson(r).Value<string>("username");
                return SignedIn(Accounts.FirstOrDefault(a => a.Username == name) ?? AddAccount(name));
            });
            Route(login, "/v4/login_by_token", r =>
            {
                ulong user_id = BodyJson(r).Value<ulong>("userid");
                var account = Accounts.FirstOrDefault(a => a.UserID == user_id);
                return account == null ? LoginError(LoginTokenInvalid, "token invalid") : SignedIn(account);
            });
            Route(login, "/v7/send_mobile_code", r =>
            {
                string mobile = BodyJson(r).Value<string>("mobile") ?? "";
                MobileCodes.Add(mobile);
                return Ok(new JObject());
            });
            Route(login, "/v6/login_by_verifycode", r =>
            {
                string mobile = BodyJson(r).Value<string>("mobile") ?? "";
                if (!MobileCodes.Remove(mobile))
                {
                    return LoginError(LoginVerificationCodeError, "verification code error");
                }
                return SignedIn(Accounts.FirstOrDefault(a => a.Username == mobile) ?? AddAccount(mobile));
            });
            Route(login, "/v1/dev_logout", r =>
            {
                var account = Find(r.Query["userid"], r.Query["token"]);
                if (account == null)
                {
                    return LoginError(LoginTokenInvalid, "token invalid");
                }
                account.Token = Guid.NewGuid().ToString("N");
                return Ok(new JObject());
            });
            Route("singer.example", "/v1/user/get_user_info", r =>
            {
                var account = Find(r.Query["userid"], r.Query["token"]);
                if (account == null)
                {
                    return Reply.Json(new JObject { { "status", 0 }, { "errcode", LoginTokenInvalid }, { "error", "token invalid" } });
                }
                return Ok(new JObject
                {
                    { "nickname", account.Username }, { "pic", "" }, { "desc", "" }, { "sex", 0 },
                    { "channel_user_id", account.UserID }
                });
            });
        }

        // Requests signed by HttpPostDetail carry the signed-in user's ID, empty before a login.
        private Account Find(string user_id, string token)
        {
            return Accounts.FirstOrDefault(a => (string.IsNullOrEmpty(user_id) || a.UserID.ToString() == user_id) && a.Token == token);
        }

        private static Reply SignedIn(Account account)
        {
            return Ok(new JObject
            {
                { "userid", account.UserID }, { "username", account.Username }, { "nickname", account.Username },
                { "pic", "" }, { "token", account.Token }, { "vip_type", 0 }, { "vip_token", "" }, { "t1", "" },
                { "servertime", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") }
            });
        }

        private static Reply LoginError(int code, string message)
        {
            return Reply.Json(new JObject { { "status", 0 }, { "error", code }, { "data", message } });
        }
    }
}
