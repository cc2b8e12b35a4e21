/*
 * One line of an AI project's lyric in LyricEditForm. The line has one place per note: a Chinese
 * character, or '-' for a note that holds the character before it. The user may type over the
 * line; textChanged keeps only Chinese characters and '-' and fits the text back to the line's
 * number of notes, filling with '-' or cutting off the rest.
 */
using System.Text;
using System.Windows.Controls;

namespace dalroren.components
{
    /// <summary>
    /// AILyricEdit.xaml 的交互逻辑
    /// </summary>
    public partial class AILyricEdit : UserControl
    {
        /// <summary>
        /// 本行的音符数
        /// </summary>
        private readonly int length_;

        public AILyricEdit(string line)
        {
            InitializeComponent();
            length_ = line.Length;
            textBox.Text = line;
        }

        /// <summary>
        /// 修改后整理本行歌词，使字数与音符数一致
        /// </summary>
        public void textChanged()
        {
            StringBuilder builder = new StringBuilder();
            foreach (char c in textBox.Text)
            {
                if (builder.Length >= length_)
                {
                    break;
                }
                if (c == '-' || c >= '\u4e00' && c <= '龥')
                {
                    builder.Append(c);
                }
            }
            while (builder.Length < length_)
            {
                builder.Append('-');
            }
            if (textBox.Text != builder.ToString())
            {
                textBox.Text = builder.ToString();
            }
        }

        public string GetText()
        {
            return textBox.Text;
        }
    }
}
