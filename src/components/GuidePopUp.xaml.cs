/*
 * The tip box of the guide mode (the example project). MainWindow hands it the example's tips
 * with InitGuideList and places it above the area that the current tip highlights. Next and
 * previous step move current_index and raise onGuideChange, so MainWindow shows that tip;
 * exit, or next on the last tip, raises exit_guide.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace dalroren.components
{
    /// <summary>
    /// 引导模式的一条提示：高亮区域在音符画布中的位置、宽度和配图
    /// </summary>
    public class GuideInfo
    {
        public string text;
        public double left;
        public double top;
        public double width;
        public string pic;
        public double pic_left;
        public double pic_top;
    }

    /// <summary>
    /// GuidePopUp.xaml 的交互逻辑
    /// </summary>
    public partial class GuidePopUp : UserControl
    {
        public event Action exit_guide;
        public event Action onGuideChange;

        public List<GuideInfo> guide_list = new List<GuideInfo>();
        public int current_index = 0;

        public GuidePopUp()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 读取范例中的提示列表，从第一条开始
        /// </summary>
        public void InitGuideList(JArray tips)
        {
            guide_list.Clear();
            foreach (JToken tip in tips)
            {
                guide_list.Add(new GuideInfo()
                {
                    text = tip.Value<string>("Text"),
                    left = tip.Value<double?>("Left") ?? 0,
                    top = tip.Value<double?>("Top") ?? 0,
                    width = tip.Value<double?>("Width") ?? 0,
                    pic = tip.Value<string>("Pic"),
                    pic_left = tip.Value<double?>("PicLeft") ?? 0,
                    pic_top = tip.Value<double?>("PicTop") ?? 0,
                });
            }
            current_index = 0;
            UpdateTip();
        }

        private void UpdateTip()
        {
            if (current_index >= guide_list.Count)
            {
                return;
            }
            index_text.Text = (current_index + 1) + "/" + guide_list.Count;
            tip_text.Text = guide_list[current_index].text;
            prev_button.Visibility = current_index > 0 ? Visibility.Visible : Visibility.Collapsed;
            next_button.Content = current_index < guide_list.Count - 1 ? "下一步" : "完成";
        }

        private void Prev_Click(object sender, RoutedEventArgs e)
        {
            if (current_index <= 0)
            {
                return;
            }
            current_index--;
            UpdateTip();
            onGuideChange?.Invoke();
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            if (current_index >= guide_list.Count - 1)
            {
                exit_guide?.Invoke();
                return;
            }
            current_index++;
            UpdateTip();
            onGuideChange?.Invoke();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            exit_guide?.Invoke();
        }
    }
}
