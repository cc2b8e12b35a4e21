/*
 * The bridge between web pages and the program: SuperCallDelegate is what SuperCallEvent hands the
 * page's calls on to (WebForm implements it), SuperCall the call numbers WebForm answers itself.
 * LoginWebForm (807) and SSAWebForm (964) answer numbers of their own.
 */
using CefSharp;

namespace dalroren.browser
{
    public interface SuperCallDelegate
    {
        void OnSuperCallEvent(int id, string json, IJavascriptCallback javascriptCallback);

        int GetVersion();

        void CloseCurrentWindow();
    }

    public enum SuperCall
    {
        SUPER_CALL_GET_USER_INFO = 801,
        SUPER_CALL_CLOSE_CURRENT_FORM = 802,
        SUPER_CALL_CHARGING_FORM_CONTROL = 803,
        SUPER_CALL_GET_MACHINEID_AND_APPID = 804,
        SUPER_CALL_TRANSFER_REQUEST_GETMETHOD = 805,
    }
}
