/*
 * The application settings class in its plainest form: no settings of its own yet, one shared
 * instance whose Save writes the user's settings file.
 */
namespace dalroren.Properties
{
    internal sealed partial class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static readonly Settings default_instance_ = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return default_instance_; }
        }
    }
}
