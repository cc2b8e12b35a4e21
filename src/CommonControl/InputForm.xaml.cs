/*
 * Asks for one line of text: Tips is shown as the title, Values is the text in the box. The OK
 * button closes it with DialogResult true (KForm), the close button with no result.
 */
namespace dalroren.CommonControl
{
    /// <summary>
    /// InputForm.xaml 的交互逻辑
    /// </summary>
    public partial class InputForm : KForm
    {
        public InputForm()
        {
            InitializeComponent();
        }

        public string Tips
        {
            get { return Title; }
            set { Title = value; }
        }

        public string Values
        {
            get { return textBox.Text; }
            set
            {
                textBox.Text = value;
                textBox.SelectAll();
            }
        }
    }
}
