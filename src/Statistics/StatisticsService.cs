/*
 * The one entry point for statistics. It owns the CarrierPigeon that sends them: Post hands each
 * event on as a Mail, the signed-in user goes with every mail after a login, and Quit sends an Exit
 * mail and waits briefly for its batch before the program ends.
 */
using dalroren.User;
using System.Collections.Generic;

namespace dalroren.Statistics
{
    public class StatisticsService
    {
        private static readonly StatisticsService instance_ = new StatisticsService();

        private CarrierPigeon pigeon_;

        public static StatisticsService GetInstance()
        {
            return instance_;
        }

        public bool Init()
        {
            pigeon_ = new CarrierPigeon();
            UserManager.Get().OnUserChangedEvent += (success, error_code, error, user_info) =>
            {
                pigeon_.OnUserChanged(UserManager.Get().GetCurrentUser());
            };
            return pigeon_.Init();
        }

        public void Quit()
        {
            if (pigeon_ == null)
            {
                return;
            }
            Post(StatisticsID.Exit, "退出", "退出程序", null);
            pigeon_.Stop();
        }

        /// <summary>
        /// The program is going down: the waiting mails go out with an Exit mail at once.
        /// </summary>
        public void OnUnhandledException()
        {
            Post(StatisticsID.Exit, "崩溃", "退出程序", null);
        }

        public bool Post(StatisticsID id, string b, string ft, string fo)
        {
            return Post(id, b, ft, fo, null);
        }

        public bool Post(StatisticsID id, string b, string ft, string fo, Dictionary<string, string> extra)
        {
            return pigeon_ != null && pigeon_.Post(new Mail(id, b, ft, fo, extra));
        }
    }
}
