/*
 * Key mode and key type of a track's keyboard, defaulting to C and Normal, with helpers to copy,
 * compare and overwrite in place.
 */
using static dalroren.components.Piano;

namespace dalroren
{
    public class KeyboardSettings
    {
        public BaseKeyMode KeyMode { get; set; }
        public KeyTypeMode KeyType { get; set; }

        public KeyboardSettings()
        {
            KeyMode = BaseKeyMode.C;
            KeyType = KeyTypeMode.Normal;
        }

        public KeyboardSettings(BaseKeyMode key_mode, KeyTypeMode type)
        {
            KeyMode = key_mode;
            KeyType = type;
        }
        public KeyboardSettings Clone()
        {
            return new KeyboardSettings(KeyMode, KeyType);
        }

        /// <summary>
        /// This does not override object.Equals, and other must not be null.
        /// </summary>
        public bool Equals(KeyboardSettings other)
        {
            return KeyMode == other.KeyMode && KeyType == other.KeyType;
        }

        /// <summary>
        /// Overwrites this instance instead of replacing it, so every holder of this reference sees
        /// the new values.
        /// </summary>
        public void Reset(KeyboardSettings other)
        {
            KeyMode = other.KeyMode;
            KeyType = other.KeyType;
        }
    }
}
