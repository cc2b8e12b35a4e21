/*
 * Lyric editing window with two modes. In plain mode it shows a single text box. In AI mode it
 * splits the lyric into one AILyricEdit per line, stacked on a canvas. InitData must be called
 * first: it removes editors from any earlier call and then picks the mode. In AI mode, Return
 * commits the current line and moves focus to the next one. GetLyricText reads from whichever mode
 * is active.
 */
using dalroren.CommonControl;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace dalroren
{
    /// <summary>
    /// 歌词编写窗口
    /// </summary>
    public partial class LyricEditForm : dalroren.CommonControl.KForm
    {
        public LyricEditForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Editors are kept in creation order, which is also top-to-bottom order; NextEdit and
        /// GetLyricText both depend on that order.
        /// </summary>
        List<dalroren.components.AILyricEdit> ai_list = new List<dalroren.components.AILyricEdit>();

        private bool aiMode = false;
        public void InitData(string lyric,bool ai)
        {
            this.aiMode = ai;
            // Editors from a previous call are taken off the canvas first, so repeated calls do
            // not stack old lines under new ones.
            foreach (dalroren.components.AILyricEdit edit in this.ai_list)
            {
                this.aiCanvas.Children.Remove(edit);
            }
            this.ai_list.Clear();
            if(ai)
            {
                this.InitAiData(lyric);
            }
            else
            {
                this.textBox.Text = lyric;
                this.aiScrollViewer.Visibility =  Visibility.Hidden;
                this.textBorder.Visibility =  Visibility.Visible;
            }
        }

        public void InitAiData(string lyric)
        {
            this.aiScrollViewer.Visibility = Visibility.Visible;
            this.textBorder.Visibility = Visibility.Hidden;
            double top = 0.0;
            double lineHeight = 20.0;
            double width = 0.0;
            string line = "";
            dalroren.components.AILyricEdit first = null;
            int index = 0;
            while (index < lyric.Length)
            {
                // Only '-' and characters from U+4E00 up to '龥' are kept; letters, digits, spaces
                // and '\n' are dropped. Each kept character adds 18 to the width, so a line of
                // four kept characters gets width 72.
                if (lyric[index] == '-' || lyric[index] >= '\u4e00' && lyric[index] <= '龥')
                {
                    line = line + lyric[index].ToString();
                    width += 18.0;
                }
                // A line ends at '\r' or at the last character. Because the append above runs
                // first, the final character is included. A line with no kept characters creates
                // no editor, so blank lines disappear.
                if ((lyric[index] == '\r' || index == lyric.Length - 1) && line.Length > 0)
                {
                    dalroren.components.AILyricEdit edit = new dalroren.components.AILyricEdit(line);
                    if (first == null)
                    {
                        first = edit;
                    }
                    edit.KeyDown += Edit_KeyDown;
                    edit.LostFocus += Edit_LostFocus;
                    edit.Width = width;
                    this.aiCanvas.Children.Add(edit);
                    Canvas.SetLeft(edit, 0.0);
                    Canvas.SetTop(edit, top);
                    this.ai_list.Add(edit);
                    width = 0.0;
                    // Each editor is placed 20 units below the previous one.
                    top = top + lineHeight;
                    line = "";
                }
                index++;
            }
            // The first line gets focus with its text selected, so typing replaces it at once.
            if (first != null)
            {
                first.textBox.Focus();
            }
            if (first != null)
            {
                first.textBox.SelectAll();
            }

        }

        /// <summary>
        /// Leaving an editor commits its text through textChanged, the same call Return makes.
        /// </summary>
        private void Edit_LostFocus(object sender, RoutedEventArgs e)
        {
            (sender as dalroren.components.AILyricEdit)?.textChanged();
        }

        private void Edit_KeyDown(object sender, KeyEventArgs e)
        {
            dalroren.components.AILyricEdit edit = sender as dalroren.components.AILyricEdit;
            // On the last line there is no next editor, so focus stays where it is. Setting
            // Handled stops the Return key from being processed further.
            if (e.Key == Key.Return)
            {
                edit?.textChanged();
                dalroren.components.AILyricEdit next = this.NextEdit(edit);
                next?.textBox.Focus();
                if (next != null)
                {
                    next.textBox.SelectAll();
                }
                e.Handled = true;

            }
        }

        /// <summary>
        /// Finds the editor by reference with a linear search. Returns null when the editor is
        /// null, is the last one, or is not in the list.
        /// </summary>
        private dalroren.components.AILyricEdit NextEdit(dalroren.components.AILyricEdit edit)
        {
            if (edit == null)
                return null;
            for(int i=0;i<ai_list.Count;i++)
            {
                if(edit == ai_list[i])
                {
                    if (i < ai_list.Count - 1)
                        return ai_list[i+1];
                    break;
                }
            }
            return null;
        }

        /// <summary>
        /// In AI mode the lines are joined with "\r\n" and no trailing separator; with no editors
        /// the result is "".
        /// </summary>
        public string GetLyricText()
        {
            if(!this.aiMode)
            {
                return this.textBox.Text;
            }
            string text = "";
            for (int i = 0; i < ai_list.Count; i++)
            {
                text += ai_list[i].GetText();
                if(i<  ai_list.Count-1)
                {
                    text += "\r\n";
                }
            }
            return text;
        }
    }
}
