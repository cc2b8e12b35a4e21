/*
 * Callbacks of the account and works requests.
 */
using Newtonsoft.Json.Linq;

namespace dalroren.User
{
    /// <summary>
    /// Each callback reports success first, then an error code and message; the last argument,
    /// where present, carries the request's result.
    /// </summary>
    public delegate void OnRequestLoginFinished(bool success, int error_code, string error, UserInfo user_info);

    public delegate void OnRequestMobileCodeFinished(bool success, int error_code, string error);

    public delegate void OnPublishOpusFinished(bool success, int error_code, string error, JObject data);

    public delegate void OnRequestOpusFinished(bool success, int error_code, string error, UserOpus user_opus);
}
