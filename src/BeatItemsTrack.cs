/*
 * Base for tracks made of BeatItem notes. It adds the note list and keyboard settings to the
 * common track data, and stores both as passed, without copying.
 */
using System.Collections.Generic;

namespace dalroren
{
    public class BeatItemsTrack : BaseTrackInfo
    {
        public List<BeatItem> Items
        { get; protected set; }

        public KeyboardSettings Keyboard
        { get; protected set; }

        public BeatItemsTrack(List<BeatItem> items, KeyboardSettings keybard, TrackType type, string id, string name) : base(type, id, name)
        {
            Items = items;
            Keyboard = keybard;
        }
    }
}
