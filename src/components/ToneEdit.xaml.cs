/*
 * A curve editor overlay that routes the output of several child drawing tools into a pitch curve
 * control (toneLine) and switches between pitch editing and phoneme editing. Free-hand, anchor and
 * vibrato drawing report finished point lists, and the eraser reports an x range; both go to
 * toneLine along with the state of the autoMoveBeatItem checkbox. Two combo boxes choose the mode
 * and the line tool, and each choice is applied by setting Visibility so that only the chosen tool
 * is shown. SetModel must run before ParameterMode or ToneOriginsImport, because both read
 * toneLine.model. EditMode hides the whole editor and ParameterMode shows it.
 */
using dalroren.model;
using dalroren.Statistics;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace dalroren.components
{
    /// <summary>
    /// 曲线编辑器
    /// </summary>
    public partial class ToneEdit : UserControl
    {
        public ToneEdit()
        {
            InitializeComponent();
            // All three drawing tools share one handler, so every finished stroke ends up in
            // toneLine.AddCurrentPoint.
            drawLine.finishDraw += Finish_Draw_Line;
            drawPoint.finishDraw += Finish_Draw_Line;
            vibrato.finishDraw += Finish_Draw_Line;
            lineErase.finishErase += Finish_Erase_Line;
            // The vibrato tool asks the pitch curve for its y value at a given x.
            vibrato.getY += GetY;

            List<string> list = new List<string>();
            // These strings are compared literally in modeSelector_SelectionChanged, so renaming
            // one here also needs the comparison there changed.
            list.Add("音高");
            list.Add("音素");
            modeSelector.ItemsSource = list;
            modeSelector.SelectedIndex = 0;
            List<string> line_list = new List<string>();
            line_list.Add("自由手绘");
            // The same literal strings are matched in CheckToneMode to choose the visible tool.
            line_list.Add("锚点绘制");
            line_list.Add("颤音编辑");
            line_list.Add("擦除");
            lineSelector.ItemsSource = line_list;
            lineSelector.SelectedIndex = 0;
        }

        private double GetY(double x)
        {
            return toneLine.GetY(x);
        }

        private void Finish_Draw_Line(List<Point> points)
        {
            // Comparing IsChecked with true treats an unchecked or indeterminate checkbox as
            // false.
            toneLine.AddCurrentPoint(points, autoMoveBeatItem.IsChecked==true);
        }

        private void Finish_Erase_Line(double start,double end)
        {
            toneLine.ErasePoint(start, end, autoMoveBeatItem.IsChecked == true);
        }

        public void InitSinger(string singer)
        {
            // The editor is hidden through EditMode only when toneLine reports true for the singer
            // change.
            if(toneLine.InitSinger(singer))
            {
                EditMode();
            }
        }

        public void TrackChange(List<SingerTrack> tracks)
        {
            if(toneLine.TrackChange(tracks))
            {
                EditMode();
            }
        }

        public void ItemChange()
        {
            // The phoneme view is rebuilt only while it is visible; PhonemeMode calls Init again
            // when it is shown, so a hidden view catches up then.
            if(phoneme.Visibility == Visibility.Visible)
            {
                phoneme.Init();
            }
        }

        public void ChangeScale(double scaleX,double scaleY)
        {
            toneLine.ChangeScale(scaleX,scaleY);
            drawPoint.ChangeScale(scaleX,scaleY);
            vibrato.ChangeScale(scaleX, scaleY);
            if (phoneme.Visibility == Visibility.Visible)
            {
                phoneme.Init();
            }
        }

        public void SetModel(MusicGridModel model)
        {
            // toneLine, phoneme and vibrato all receive the same model instance.
            toneLine.model = model;
            phoneme.model = model;
            vibrato.model = model;
        }

        public void AddCurrentPoint(List<Point> new_points)
        {
            toneLine.AddCurrentPoint(new_points, autoMoveBeatItem.IsChecked == true);
        }
        /// <summary>
        /// 设置音高的控制曲线关键点
        /// </summary>
        public void ToneOriginsImport(SortedList<string, SortedList<double, double>> list)
        {
            // Iterates by index over the SortedList, so singers are applied in key order.
            for(int i = 0;i < list.Count;i ++)
            {
                string singer = list.Keys[i];
                SortedList<double, double> points = list.Values[i];
                this.toneLine.SetOriginPoints(singer, points);
            }

            // Re-initialises the currently selected singer so the imported points show at once;
            // this throws if no model has been set.
            this.toneLine.InitSinger(this.toneLine.model.m_tes.select_singer);
        }
        /// <summary>
        /// 获取音高的控制曲线关键点
        /// </summary>
        public SortedList<string, SortedList<double, double>> GetTonesFinallist()
        {
            return toneLine.GetTonesFinallist();
        }
        /// <summary>
        /// 获取音高的控制曲线关键点
        /// </summary>
        public SortedList<string, SortedList<double, double>> GetTonesFinallist(TimeSpan start, TimeSpan end)
        {
            return toneLine.GetTonesFinallist(start, end);
        }

        public void FinallistToTonePoints(List<double> points, out SortedList<double, double> modifies, out SortedList<double, double> modify_range)
        {
            toneLine.FinallistToTonePoints(points, out modifies, out modify_range);
        }

        public void SetRenderRect(Rect rect)
        {
            toneLine.SetRenderRect(rect);
        }

        public void EditMode()
        {
            // Hides the whole editor; ParameterMode is the way back.
            this.Visibility = Visibility.Hidden;
        }

        public void ParameterMode()
        {
            // Without a model the call does nothing and the editor keeps its current visibility.
            if(toneLine.model == null)
            {
                return;
            }
            this.toneLine.InitSinger(toneLine.model.m_tes.select_singer);
            if(phoneme.Visibility == Visibility.Visible)
            {
                phoneme.Init();
            }
            this.Visibility = Visibility.Visible;
            // The statistics event is posted only after the editor has been made visible.
            StatisticsService.GetInstance().Post(StatisticsID.ParaModeCommandSucess, "统计", "进入调参模式", "音频编辑", null);
        }

        private void LineMode()
        {
            drawLine.Visibility = Visibility.Visible;
            drawPoint.Visibility = Visibility.Hidden;
            vibrato.Visibility = Visibility.Hidden;
           lineErase.Visibility = Visibility.Hidden;
        }

        private void PointMode()
        {
            drawPoint.Visibility = Visibility.Visible;
            drawLine.Visibility = Visibility.Hidden;
            vibrato.Visibility = Visibility.Hidden;
            lineErase.Visibility = Visibility.Hidden;
        }

        private void VibratoMode()
        {
            drawPoint.Visibility = Visibility.Hidden;
           drawLine.Visibility = Visibility.Hidden;
            vibrato.Visibility = Visibility.Visible;
            lineErase.Visibility = Visibility.Hidden;
        }

        private void EraseMode()
        {
            drawPoint.Visibility = Visibility.Hidden;
            drawLine.Visibility = Visibility.Hidden;
            vibrato.Visibility = Visibility.Hidden;
            lineErase.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Phoneme mode hides the pitch curve, the line-tool selector, every drawing tool and the
        /// checkbox, leaving only the phoneme view and the mode selector.
        /// </summary>
        private void PhonemeMode()
        {
            phoneme.Init();
            phoneme.Visibility = Visibility.Visible;
            toneLine.Visibility = Visibility.Hidden;
            drawPoint.Visibility = Visibility.Hidden;
            drawLine.Visibility = Visibility.Hidden;
            lineSelector.Visibility = Visibility.Hidden;
            vibrato.Visibility = Visibility.Hidden;
            autoMoveBeatItem.Visibility = Visibility.Hidden;
            lineErase.Visibility = Visibility.Hidden;

        }

        private void ToneMode()
        {
            phoneme.Visibility = Visibility.Hidden;
            toneLine.Visibility = Visibility.Visible;
            lineSelector.Visibility = Visibility.Visible;
           // autoMoveBeatItem also stays hidden in pitch mode; CheckToneMode then shows the tool
           // that is currently selected.
           autoMoveBeatItem.Visibility = Visibility.Hidden;

            CheckToneMode();
        }

        public void SetOffset(double x_offset, double y_offset)
        {
            // Lays the controls out in a row starting 10 units in from the offset and spaced 100
            // apart: offset (0,0) puts modeSelector at 10, lineSelector at 110 and the checkbox at
            // 210, all at y 10.
            double x = x_offset + 10;
            double y = y_offset + 10;
            Canvas.SetLeft(modeSelector, x);
            Canvas.SetTop(modeSelector, y);

            x += 100;
            Canvas.SetLeft(lineSelector, x);
            Canvas.SetTop(lineSelector, y);

            x += 100;
            Canvas.SetLeft(autoMoveBeatItem, x);
            Canvas.SetTop(autoMoveBeatItem, y);
        }

        private void modeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any selection other than the pitch entry, including null, switches to phoneme mode.
            if(this.modeSelector.SelectedItem as string == "音高")
            {
                ToneMode();
            }
            else
            {
                PhonemeMode();
            }
        }

        private void CheckToneMode()
        {
            string line_mode = lineSelector.SelectedItem as string;
            if (line_mode == "自由手绘")
            {
                LineMode();
            }
            else if (line_mode == "锚点绘制")
            {
                PointMode();
            }
            else if (line_mode == "颤音编辑")
            {
                VibratoMode();
            }
            else
            {
                // An unmatched or null selection leaves every tool's visibility unchanged.
                if (line_mode == "擦除")
                {
                    EraseMode();
                }
            }
        }

        private void lineSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The tool visibility is applied again on every change of the line-tool selection.
            CheckToneMode();
        }
    }

}
