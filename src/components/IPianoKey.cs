using System.Windows;

namespace dalroren.components
{
    /// <summary>
    /// A key of the piano beside the roll: white, black, simple or percussion key.
    /// </summary>
    public interface IPianoKey
    {
        void SetG(string str);

        void EnableG(bool value);

        void OnSelectedChange(bool selected);

        int GetTrack();

        void SetNumber(string s);

        void SetKey(string s, bool hover);

        Rect GetOriRect();
    }
}
