/*
 * Keeps per-user settings as named values under one key in HKEY_CURRENT_USER, reading through Get
 * or GetInt and writing through Set on every property access, with nothing cached. Numeric getters
 * fall back to a default when the value is missing, unparsable or not positive, and their setters
 * ignore values that are not positive. Every registry error is logged and swallowed, so callers
 * get the default or false rather than an exception. Default exposes one shared instance, but the
 * public constructor allows others that reach the same key.
 */
using Microsoft.Win32;
using NLog;
using System;

namespace dalroren
{
    public sealed class RegistryConfig
    {
        public int RunCount { get { return GetInt("RunCount", 0); } set { Set("RunCount", value); } }
        public string VibratoPreSet { get { return (string)Get("VibratoPreSet", string.Empty); } set { Set("VibratoPreSet", value); } }
        public int Denominator
        {
            get { int r = GetInt("Denominator", 8); return r > 0 ? r : 8; }
            set { if (value > 0) { Set("Denominator", value); } }
        }
        public string MIDIInput { get { return (string)Get("MIDIInput", ""); } set { Set("MIDIInput", value); } }
        public string MIDIOutput { get { return (string)Get("MIDIOutput", ""); } set { Set("MIDIOutput", value); } }
        public string AudioOutput { get { return (string)Get("AudioOutput", ""); } set { Set("AudioOutput", value); } }

        public double DefaultTempo
        {
            // Tempo is stored as an integer in thousandths, so 120.5 is written as 120500, and the
            // default 90000 reads back as 90.0.
            get { double r = GetInt("DefaultTempo", 90000) / 1000.0d; return r > 0.0d ? r : 90.0d; }
            // The cast truncates toward zero, so 120.0005 becomes 120000.5 and then 120000.
            set { if (value > 0.0d) { Set("DefaultTempo", (int)(value * 1000)); } }
        }
        public int DefaultNumerator
        {
            get { int r = GetInt("DefaultNumerator", 4); return r > 0 ? r : 4; }
            set { if (value > 0) { Set("DefaultNumerator", value); } }
        }
        public int DefaultDenominator
        {
            get { int r = GetInt("DefaultDenominator", 4); return r > 0 ? r : 4; }
            set { if (value > 0) { Set("DefaultDenominator", value); } }
        }
        public string DefaultKeyboard
        {
            get { return (string)Get("DefaultKeyboard", "C"); }
            set { Set("DefaultKeyboard", value); }
        }

        public int GetInt(string key, int default_value)
        {
            // The empty-string default makes a missing value fall through to the string branch and
            // return default_value; a stored value that is neither an int nor a string does the
            // same.
            object obj = Get(key, "");
            if (obj is int)
            {
                return (int)obj;
            }
            var value = obj as string;
            if (string.IsNullOrEmpty(value))
            {
                return default_value;
            }
            try
            {
                return int.Parse(value);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return default_value;
            }
        }
        public object Get(string key, object default_value)
        {
            try
            {
                // If the subkey does not exist yet, root is null, so the GetValue call throws and
                // the catch returns the default after logging.
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey(RegistryPath, false))
                {
                    if (key == null)
                    {
                        return default_value;
                    }
                    object value = root.GetValue(key);
                    return value == null ? default_value : value;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return default_value;
            }
        }
        public bool Set(string key, object value)
        {
            try
            {
                // CreateSubKey opens the key for writing, or creates it first, so the first Set
                // also creates the settings key.
                using (RegistryKey root = Registry.CurrentUser.CreateSubKey(RegistryPath, true))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    // An int is written as a DWORD, which Get later returns as an int, letting GetInt
                    // skip parsing.
                    root.SetValue(key, value);
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return false;
            }
        }

        static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        const string RegistryPath = @"SoftWare\dalroren";
        public static RegistryConfig Default { get { return instance_; } }

        public RegistryConfig()
        {
        }
        /// <summary>
        /// Logger is declared earlier, so it is already set when this instance is created during
        /// static initialization.
        /// </summary>
        static RegistryConfig instance_ = new RegistryConfig();
    }
}
