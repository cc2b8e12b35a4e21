/*
 * A WPF editing surface where mouse gestures on a shared canvas create, select, move, resize and
 * retext lyric notes held in a MusicGridModel. A press on the grid picks one gesture: Left Ctrl
 * pans through canvasMove, select mode draws a rubber band, and pen mode draws a snapped creation
 * box. The gesture runs on move and is committed or dropped on release, with mouse capture held in
 * between. Each LyricEdit the model creates is wired in InitLyricEdit to handlers that select it,
 * preview it through MidiPlayback, drag or resize the selection and open the overlay text box.
 * SetRenderRect keeps one padded visible region that the model and the child views all draw
 * against.
 */
using dalroren.glob;
using dalroren.model;
using dalroren.Player;
using dalroren.Statistics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace dalroren.components
{
    public partial class MusicGrid : UserControl
    {
        // 种子数据
        public MusicGridModel model { get; set; } = new MusicGridModel();
        /// <summary>
        /// Width in pixels of the edge zones on a LyricEdit that switch a drag from moving to
        /// resizing; MousePointPosition halves it for narrow controls.
        /// </summary>
        private double Band = 10.0;

        // 编辑模式（“画笔”和“选区”）
        public enum EditMode
        {
            pen,
            select
        }

        /// <summary>
        /// Hit zone of the pointer over a LyricEdit. It is picked while hovering with the button
        /// up, and it decides what a later drag does.
        /// </summary>
        enum EnumMousePointPosition
        {
            MouseSizeNone,                          // 鼠标位置不在歌词框
            MouseSizeRight,                         // 右拉伸状态
            MouseSizeLeft,                          // 左拉伸状态
            MouseSizeBottom,
            MouseSizeTop,
            MouseSizeTopLeft,
            MouseSizeTopRight,
            MouseSizeBottomLeft,
            MouseSizeBottomRight,
            MouseDrag,                              // 拖动状态
        }
        /// <summary>
        /// Pen creates lyrics and select draws a selection box. Change it only through SetEditMode
        /// so that the cursor and OnEditModeChanged stay in step.
        /// </summary>
        private EditMode editMode = EditMode.pen;
        /// <summary>
        /// Set while hovering over a lyric and read during the drag and on release. ResetMouse puts
        /// it back to MouseSizeNone.
        /// </summary>
        private EnumMousePointPosition m_MousePointPosition = EnumMousePointPosition.MouseSizeNone;
        /// <summary>
        /// The LyricEdit whose text is in the overlay textBox. It is null when no input is pending,
        /// and then EndInput writes nothing.
        /// </summary>
        private LyricEdit m_edit_lytic;

        /// <summary>
        /// The LyricItem under the last press. MoveRects and MoveSelected use it as the reference
        /// item for a drag, and it is cleared on release.
        /// </summary>
        private LyricItem move_source_edit = null;
        
        /// <summary>
        /// 编辑歌词状态
        /// </summary>
        private bool edit_mode = false;

        // 鼠标光标
        private Cursor edit_cursor = Cursors.Arrow;

        // 菜单Model
        public MainWindowModel menu_model { get; set; }

        /// <summary>
        /// 多选边框
        /// </summary>
        private Border selectedBorder;
        /// <summary>
        /// 创建歌词边框
        /// </summary>
        private Border createBorder;


        #region 鼠标事件相关变量

        /// <summary>
        /// 选择状态
        /// </summary>
        private bool selectedMode = false;

        /// <summary>
        /// 创建状态
        /// </summary>
        private bool createMode = false;

        /// <summary>
        /// 是否可以创建歌词
        /// </summary>
        private bool canCreate = false;

        /// <summary>
        /// 是否是基础模式
        /// </summary>
        private bool basicMode = false;

        /// <summary>
        /// 是否是移动画布状态
        /// </summary>
        private bool canvasMoveMode = false;

        /// <summary>
        /// 移动画布的开始点
        /// </summary>
        private Point canvasMoveStartPoint;

        /// <summary>
        /// 选区框开始位置
        /// </summary>
        private Point selectedBoxStartPoint = new Point();

        /// <summary>
        /// 键按下的拖动的位置
        /// </summary>
        private Point dragStartPoint = new Point();

        /// <summary>
        /// Called by AutoAddWidth with the total width the content now needs.
        /// </summary>
        public delegate void AddWidth(double width);

        public AddWidth addWidth;

        /// <summary>
        /// Receives the raw mouse arguments on every drag step: selection box, creation box and
        /// note drag.
        /// </summary>
        public delegate void MeetEdge(MouseEventArgs e);

        public MeetEdge meetEdge;

        /// <summary>
        /// Receives pan deltas in main-window pixels, computed as previous minus current pointer
        /// position.
        /// </summary>
        public delegate void CanvasMove(double x, double y);

        public CanvasMove canvasMove;

        /// <summary>
        /// 渲染的可视区域
        /// </summary>
        private Rect renderRect = new Rect();

        /// <summary>
        /// 编辑模式修改事件
        /// </summary>
        public event EventHandler<EditMode> OnEditModeChanged;

        #endregion 鼠标事件相关变量

        /// <summary>
        /// Sets up bindings and handlers. The model must exist before DataContext and the event
        /// hooks are set, and the same instance is handed to every child view.
        /// </summary>
        public MusicGrid()
        {
            InitializeComponent();

            DataContext = model;
            // autoAddWidth grows the canvas. initLyricEditEvent fires for each new LyricItem so
            // that its LyricEdit gets handlers. selectedSingerChanged redraws the other lyrics.
            model.autoAddWidth += AutoAddWidth;
            model.m_tes.initLyricEditEvent += InitLyricEdit;
            model.selectedSingerChanged += SelectedSingerChanged;
            // 输入歌词部件
            textBox.IsEnabled = false;
            // The overlay text box starts disabled and hidden. Only Lyric_Edit_MouseDoubleClick
            // shows it.
            textBox.Visibility = Visibility.Hidden;
            textBox.GotFocus += TextBox_GotFocus;
            textBox.LostFocus += TextBox_LostFocus;
            textBox.KeyDown += TextBox_KeyDown;

            // 选区系统
            SelectorController.GetInstence().AddSelector(SelectorLine);
            // The selector gets the model's minimum note width for its own edits.
            SelectorController.GetInstence().SetMinEditWidth(model.MinEditWidth);
            // Grid gestures listen on the control itself. A press on a lyric never reaches these
            // handlers, because Lyric_Edit_MouseDown marks the preview event handled.
            MouseLeftButtonDown += MusicGrid_MouseDown;
            MouseMove += MusicGrid_MouseMove;
            MouseLeftButtonUp += MusicGrid_MouseUp;

            // 波次背景显示
            musicGridBackImage.GridModel = model;
            // The background image, the other-lyric layer and the basic-mode grid all read from
            // this one model instance.
            otherLyric.model = model;
            musicGridBasic.model = model;

            model.updateSimpeNote += UpdateSimpeNote;
            // Applies the pen cursor for the initial pen mode.
            UpdateCursor();
        }
        #region --- 基础模式相关 ---
        /// <summary>
        /// 设置成高级模式
        /// </summary>
        public void SetAdvMode()
        {
            // Leaving basic mode resets its data to tick 0, an empty key and empty lists. That
            // call also refreshes the simple-note view.
            if (basicMode)
            {
                InitBasicModeData(0, "", new List<string>(), new List<string>());
            }
            basicMode = false;
            musicGridBasic.Visibility = Visibility.Hidden;
            musicGridBackImage.isAiMode = false;
        }
        /// <summary>
        /// 设置成基础模式
        /// </summary>
        public void SetBasicMode(bool notify)
        {
            // The model is switched to the basic display before the flag and the overlays change
            // and the simple notes are redrawn.
            model.ChangeDisplayMode(true, notify);
            basicMode = true;
            musicGridBasic.Visibility = Visibility.Visible;
            musicGridBackImage.isAiMode = true;
            UpdateSimpeNote();
        }
        /// <summary>
        /// 初始化歌词“Do”的位置和调式音,小节
        /// </summary>
        /// <param name="baseKey"></param>
        /// <param name="tonics"></param>
        /// <param name="sections"></param>
        public void InitBasicModeData(long tick, string baseKey, List<string> tonics, List<string> sections)
        {
            // Rebuilds the simple-note list from the tick, key, tonics and sections, then pushes
            // it to musicGridBasic.
            model.InitSimpleNoteList(tick, baseKey, tonics, sections);
            UpdateSimpeNote();
        }
        #endregion
        #region Edit Mode
        /// <summary>
        /// 设置歌词编辑模式
        /// </summary>
        public void SetEditMode(EditMode value)
        {
            // Does nothing when the mode is unchanged, so OnEditModeChanged fires only on a real
            // change.
            if (this.editMode != value)
            {
                this.editMode = value;
                UpdateCursor();
                OnEditModeChanged?.Invoke(this, value);
            }
        }
        private void UpdateCursor()
        {
            // edit_cursor remembers the mode cursor so that ResetMouse and hovering can restore it
            // after a resize cursor was shown.
            edit_cursor = editMode == EditMode.pen ? Cursors.Pen : Cursors.Arrow;
            Cursor = edit_cursor;
        }
        #endregion
        #region 框选相关

        /// <summary>
        /// 选择的歌手已经改变
        /// </summary>
        private void SelectedSingerChanged()
        {
            // Only the other-lyric layer depends on the selected singer here, so it alone is
            // redrawn.
            otherLyric.InvalidateVisual();
        }

        /// <summary>
        /// Finishes whichever gesture MusicGrid_MouseDown started, checked in the order selection,
        /// creation, pan, and then releases the capture.
        /// </summary>
        private void MusicGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Point nowPoint = e.GetPosition(LyricCanvas);
            if (selectedMode)
            {
                if (selectedBorder != null)
                {
                    // Rect built from two corners is normalised, so any drag direction gives the
                    // same area. Ctrl held at release is passed as the additive flag.
                    Rect rect = new Rect(selectedBoxStartPoint, nowPoint);
                    bool isAddWith = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                    model.SelectItems(rect, isAddWith);
                    LyricCanvas.Children.Remove(selectedBorder);
                    // The border is removed and nulled so the next drag makes a fresh one in
                    // DrawMultiselectBorder.
                    selectedBorder = null;
                }
                selectedMode = false;
            }
            else if (createMode)
            {
                // Basic mode draws no box. A lyric is added in the model's slot at the press point
                // only if creation is still allowed, a slot exists there and a singer is selected.
                if (basicMode)
                {
                    Rect rect;
                    if (canCreate && model.GetBasicLyric(selectedBoxStartPoint, out rect)
                        && model.m_tes.select_singer != "")
                    {
                        model.AddLyricBasic(rect);
                    }
                }
                else
                {
                    // The box exists only after the mouse moved. The new lyric starts at the press
                    // point with the box's snapped width. The box is removed even when no singer
                    // is selected.
                    if (createBorder != null && canCreate)
                    {
                        if (model.m_tes.select_singer != "")
                        {
                            model.AddLyric(selectedBoxStartPoint, createBorder.Width);
                        }
                        LyricCanvas.Children.Remove(createBorder);
                    }
                }
                // All creation state is reset whatever the outcome, so the next press starts
                // clean.
                createBorder = null;
                canCreate = false;
                createMode = false;
            }
            else if (canvasMoveMode)
            {
                canvasMoveMode = false;
            }
            (sender as UIElement)?.ReleaseMouseCapture();
        }

        private void MusicGrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (selectedMode)
            {
                // The box follows the pointer only while the left button is held.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    Point nowPoint = e.GetPosition(LyricCanvas);
                    DrawMultiselectBorder(selectedBoxStartPoint, nowPoint);

                    if (meetEdge != null)
                    {
                        meetEdge(e);
                    }
                }
            }
            else if (createMode)
            {
                if (!basicMode)
                {
                    Point nowPoint = e.GetPosition(LyricCanvas);
                    // Skips only when the pointer is still on the press point and canCreate is
                    // false. Any real move sets canCreate, so a press that merely cleared a
                    // selection creates nothing unless the mouse moves.
                    if (!(nowPoint.X == selectedBoxStartPoint.X && nowPoint.Y == selectedBoxStartPoint.Y && !canCreate))
                    {
                        canCreate = true;
                        DrawCreateBorder(selectedBoxStartPoint, nowPoint);
                        if (meetEdge != null)
                        {
                            meetEdge(e);
                        }

                    }
                }
            }
            else if (canvasMoveMode)
            {
                // Panning continues only while Left Ctrl stays down. Positions are taken relative
                // to the main window, not the grid.
                if (e.LeftButton == MouseButtonState.Pressed && Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    Point nowPoint = e.GetPosition(Application.Current.MainWindow);

                    // Example: moving the pointer 30 px right gives x = -30. The start point is
                    // updated each step, so every delta is incremental.
                    double y = canvasMoveStartPoint.Y - nowPoint.Y;
                    double x = canvasMoveStartPoint.X - nowPoint.X;
                    canvasMove?.Invoke(x, y);
                    canvasMoveStartPoint = nowPoint;
                }
            }
        }

        /// <summary>
        /// Left Ctrl takes precedence over the edit mode and starts a pan. The additive checks
        /// elsewhere also accept Right Ctrl.
        /// </summary>
        private void MusicGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Hides the time tip left over from an earlier note drag.
            tips.Visibility = Visibility.Hidden;
            if (Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                canvasMoveMode = true;
                canvasMoveStartPoint = e.GetPosition(Application.Current.MainWindow);
                (sender as UIElement)?.CaptureMouse();
            }
            else
            {
                if (editMode == EditMode.select)
                {
                    selectedBoxStartPoint = e.GetPosition(LyricCanvas);
                    selectedMode = true;
                    // Starting a rubber band clears the existing selection at press time.
                    model.ClearSelect();
                    (sender as UIElement)?.CaptureMouse();
                }
                else if (editMode == EditMode.pen)
                {
                    selectedBoxStartPoint = e.GetPosition(LyricCanvas);
                    createMode = true;
                    canCreate = true;
                    // A pen press while items are selected clears them and blocks creation, so a
                    // plain click just deselects.
                    if (model.GetSelectedCount() > 0)
                    {
                        model.ClearSelect();
                        canCreate = false;
                    }

                    (sender as UIElement)?.CaptureMouse();
                    // In basic mode a press outside any slot cancels creation, while the capture
                    // stays until release.
                    if (basicMode)
                    {
                        Rect rect;
                        if (!model.GetBasicLyric(selectedBoxStartPoint, out rect))
                        {
                            createMode = false;
                            canCreate = false;
                        }
                    }
                }
            }
        }
        #endregion 框选相关
        #region 编辑输入时

        /// <summary>
        /// 文本输入键按下
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return hides the box and calls EndInput, which writes the text only if m_edit_lytic
            // is still set. Escape drops the pending lyric so nothing is written.
            if (e.Key == Key.Return)
            {
                textBox.IsEnabled = false;
                textBox.Visibility = Visibility.Hidden;
                EndInput();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                textBox.IsEnabled = false;
                textBox.Visibility = Visibility.Hidden;
                m_edit_lytic = null;
                e.Handled = true;
            }
        }

        /// <summary>
        /// 文本输入失去焦点
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus discards the pending edit without writing any text.
            textBox.IsEnabled = false;
            textBox.Visibility = Visibility.Hidden;
            m_edit_lytic = null;
        }

        /// <summary>
        /// 文本输入时得到焦点
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Reloads the lyric's current text and selects all of it, so typing replaces it.
            if (m_edit_lytic != null)
            {
                textBox.Text = m_edit_lytic.TextBox.Text;
                textBox.SelectAll();
            }
        }

        /// <summary>
        /// Writes the overlay text into the model for the pending LyricEdit and clears it, so a
        /// second call writes nothing.
        /// </summary>
        private void EndInput()
        {
            if (m_edit_lytic != null)
            {
                model.UpdateLyric(textBox.Text, m_edit_lytic);
                m_edit_lytic = null;
            }

        }

        #endregion 编辑输入时

        /// <summary>
        /// 未知接口
        /// </summary>
        private void Canvas_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Draws nothing of its own; everything visible comes from the child elements.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
        }

        // 自动增加歌词音节宽度
        private void AutoAddRhythm()
        {
            // Grows the canvas based on the right edge of the current selection.
            AutoAddWidth(model.GetSelectRight());
        }

        private void AutoAddWidth(double r)
        {
            // Grows once the edge is within 200 px of ActualWidth, asking for r plus the larger of
            // 20 cells and 800. Example: cell 30 gives 600, so r = 1900 on a 2000-wide grid
            // requests 2700.
            if (r > ActualWidth - 200)
            {
                addWidth?.Invoke(r + Math.Max(model.m_editWidth * 20, 800));
            }
        }

        /// <summary>
        /// 响应双击鼠标事件，创建歌词框
        /// </summary>
        private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click on empty grid needs a selected singer and advanced mode. It adds a
            // one-cell lyric at the pointer.
            if (model.m_tes.select_singer == "")
            {
                return;
            }
            if (basicMode)
            {
                return;
            }


            Point nowPoint = e.GetPosition(LyricCanvas);
            model.AddLyric(nowPoint, model.m_editWidth);
            e.Handled = true;
        }

 
        #region --- 文字输入相关 ---
        /// <summary>
        /// 双击时，进入歌词输入状态
        /// </summary>
        private void Lyric_Edit_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Text input opens only when the selected track is of Singer type.
            SingerItem singer = model.GetSelectedSinger();
            if (singer == null || singer.type != TrackType.Singer)
            {
                return;
            }

            // Commits any pending input before switching to another lyric.
            if (textBox.IsEnabled)
            {
                EndInput();
            }
            m_edit_lytic = sender as LyricEdit;
            // edit_mode makes the lyric press, right-click and move handlers return early. The
            // next Lyric_Edit_MouseUp clears it.
            edit_mode = true;
            textBox.IsEnabled = true;
            textBox.Visibility = Visibility.Visible;
            textBox.Text = m_edit_lytic.TextBox.Text;
            textBox.SelectAll();
            // The box is aligned left with the lyric and centred vertically. Example: a 40-high
            // lyric and a 24-high box give a top offset of 8.
            Canvas.SetLeft(textBox, Canvas.GetLeft(m_edit_lytic));
            Canvas.SetTop(textBox, Canvas.GetTop(m_edit_lytic) + (m_edit_lytic.Height - textBox.Height) / 2);
            // Focus is deferred through the dispatcher, so it runs after the current input
            // handling finishes.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(
               () =>
               {
                   textBox.Focus();
               }));
        }

        /// <summary>
        /// 重置鼠标状态
        /// </summary>
        private void ResetMouse()
        {
            // Returns the hit zone to none and restores the mode cursor.
            m_MousePointPosition = EnumMousePointPosition.MouseSizeNone;
            Cursor = edit_cursor;
        }
        #endregion 文字输入相关
        #region --- 音符移动代码开始 ---
        /// <summary>
        /// 按下鼠标事件
        /// </summary>
        private void Lyric_Edit_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Handling the preview press stops the grid's bubbling MouseLeftButtonDown, so
            // pressing a lyric never starts a rubber band or a creation. This happens even when
            // edit_mode returns early.
            e.Handled = true;
            if (edit_mode)
            {
                return;
            }

            // Requires the exact LyricEdit type.
            if (sender.GetType() == typeof(LyricEdit))
            {
                LyricEdit item = sender as LyricEdit;
                LyricItem gl = model.GetLyricItem(item);
                // Ctrl and Shift, on either side, are passed as the add and range flags of the
                // selection.
                bool is_add = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                bool add_range = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                model.SelectItem(gl, is_add, add_range);
                // The drag origin is in canvas coordinates. The move and release handlers measure
                // from it.
                dragStartPoint = e.GetPosition(LyricCanvas);
                move_source_edit = gl;
                // Capturing on the lyric keeps move and release events coming while the pointer
                // leaves it.
                item.CaptureMouse();
                tips.Visibility = Visibility.Hidden;
                // Previews the note on the selected track's channel, bank and program, or zeros
                // when that track is not a MIDITrack. Duration is time(start + length) minus
                // time(start) through the tempo map, so tempo changes inside the note count.
                if (gl != null)
                {
                    MIDITrack t = model.GetSelectedTrack() as MIDITrack;
                    MidiPlayback.Get().PlayTrack(t == null ? (byte)0 : t.Channel, t?.Bank ?? 0, t == null ? (byte)0 : t.Program,
                        gl.m_bi.Track,
                        DryWetMidiUtilities.MidiTimeToTimeSpan(model.tempo_map, gl.m_bi.StartTick + gl.m_bi.Duration)
                        - DryWetMidiUtilities.MidiTimeToTimeSpan(model.tempo_map, gl.m_bi.StartTick),
                        gl.m_bi.Velocity);
                }
            }
        }

        /// <summary>
        /// 按住鼠标离开控件
        /// </summary>
        private void Lyric_Edit_MouseLeave(object sender, MouseEventArgs e)
        {
            // While the button is held the resize cursor is kept; it resets only on a plain hover
            // exit.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                ResetMouse();
            }
        }

        /// <summary>
        /// 检测鼠标当前位置，赋值鼠标状态
        /// </summary>
        /// <param name="size">控件大小</param>
        /// <param name="pos">控件坐标</param>
        /// <returns></returns>
        private EnumMousePointPosition MousePointPosition(Size size, Point pos)
        {
            // A pointer above or below the control is no zone.
            if (pos.Y < 0 || pos.Y > size.Height)
            {
                return EnumMousePointPosition.MouseSizeNone;
            }

            // Example: a 30-wide lyric is under 40, so band becomes 5. Left zone is -10..5, right
            // zone 25..40, and 5..25 drags. The outer limits always use the full Band.
            double band = Band;
            if (size.Width < band * 4)
            {
                band = Band / 2;
            }
            if (pos.X >= -1 * Band && pos.X <= (band))
            {
                return EnumMousePointPosition.MouseSizeLeft;
            }
            else if (pos.X >= size.Width - (band) && pos.X <= size.Width + Band)
            {
                return EnumMousePointPosition.MouseSizeRight;
            }
            else
            {
                return EnumMousePointPosition.MouseDrag;
            }

        }

        /// <summary>
        /// 绘制新建框
        /// </summary>
        private void DrawCreateBorder(Point startPoint, Point endPoint)
        {
            // The border is made lazily on the first move. Z-index 100 keeps it above the lyrics.
            if (createBorder == null)
            {
                createBorder = new Border();
                createBorder.BorderThickness = new Thickness(2);
                createBorder.BorderBrush = new SolidColorBrush(Colors.White);
                Panel.SetZIndex(createBorder, 100);
                LyricCanvas.Children.Add(createBorder);
            }
            // Snaps to the grid cell. Example: cell width 30 and start X 95 give x = 90. y snaps
            // to the row height the same way.
            double her = model.GetEditHeight();
            double x = Math.Floor((startPoint.X / model.m_editWidth)) * model.m_editWidth;
            double y = Math.Floor(((startPoint.Y / her))) * her ;
            Canvas.SetLeft(createBorder, x);
            Canvas.SetTop(createBorder, y);
            // Width runs to the model's snapped position for the pointer and is never under one
            // cell. Dragging left of the start still yields one cell.
            double width = model.AutoLeft(endPoint.X) - x;
            if (width < model.m_editWidth)
            {
                width = model.m_editWidth;
            }
            createBorder.Width = width;
            createBorder.Height = her;
        }

        /// <summary>
        /// 绘制多选框
        /// </summary>
        private void DrawMultiselectBorder(Point startPoint, Point endPoint)
        {
            // A lazily made translucent orange box on top of the lyrics.
            if (selectedBorder == null)
            {
                selectedBorder = new Border();
                selectedBorder.Background = new SolidColorBrush(Colors.Orange);
                selectedBorder.Opacity = 0.4;
                selectedBorder.BorderThickness = new Thickness(2);
                selectedBorder.BorderBrush = new SolidColorBrush(Colors.OrangeRed);
                Panel.SetZIndex(selectedBorder, 100);
                LyricCanvas.Children.Add(selectedBorder);
            }
            // Size is the absolute difference and the origin is the smaller coordinate, so any
            // direction works. Example: start (100,50) and end (40,80) give left 40, top 50, size
            // 60×30.
            selectedBorder.Width = Math.Abs(endPoint.X - (startPoint.X));
            selectedBorder.Height = Math.Abs((endPoint.Y - (startPoint.Y)));
            if ((endPoint.X - (startPoint.X)) >= 0)
            {
                Canvas.SetLeft(selectedBorder, startPoint.X);
            }
            else
            {
                Canvas.SetLeft(selectedBorder, endPoint.X);
            }
            if ((endPoint.Y - (startPoint.Y)) >= 0)
            {
                Canvas.SetTop(selectedBorder, startPoint.Y);
            }
            else
            {
                Canvas.SetTop(selectedBorder, endPoint.Y);
            }
        }

        /// <summary>
        /// 移动鼠标事件
        /// </summary>
        public void Lyric_Edit_MouseMove(object sender, MouseEventArgs e)
        {
            // Note dragging is off during text input and in basic mode.
            if (edit_mode || basicMode)
            {
                return;
            }
            Control myControl = sender as Control;
            Point nowPoint = e.GetPosition(LyricCanvas);
            // With the button held, the zone chosen while hovering drives a live preview from
            // dragStartPoint. Lyric_Edit_MouseUp commits it. The canvas is grown first when the
            // selection nears the right edge.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                AutoAddRhythm();
                switch (m_MousePointPosition)
                {
                    case EnumMousePointPosition.MouseSizeRight:
                        model.SizeRightRects(nowPoint, dragStartPoint);
                        break;
                    case EnumMousePointPosition.MouseSizeLeft:
                        model.SizeLeftRects(nowPoint, dragStartPoint);
                        break;
                    case EnumMousePointPosition.MouseDrag:
                        model.MoveRects(nowPoint, dragStartPoint, move_source_edit);
                        break;
                }
                ShowTimeTips();
                if (meetEdge != null)
                {
                    meetEdge(e);
                }
            }
            else
            {
                // Hover zones are computed only over a LyricEdit.
                if (sender.GetType() != typeof(LyricEdit))
                {
                    return;
                }

                // The control-local pointer position picks the zone: edges show the resize cursor,
                // the middle the arrow.
                Point p = e.GetPosition(myControl);
                Size size = new Size(myControl.Width, myControl.Height);
                m_MousePointPosition = MousePointPosition(size, p);
                switch (m_MousePointPosition)
                {
                    case EnumMousePointPosition.MouseSizeNone:
                        Cursor = edit_cursor;
                        break;
                    case EnumMousePointPosition.MouseDrag:
                        Cursor = Cursors.Arrow;
                        break;
                    case EnumMousePointPosition.MouseSizeLeft:
                        Cursor = Cursors.SizeWE;
                        break;
                    case EnumMousePointPosition.MouseSizeRight:
                        Cursor = Cursors.SizeWE;
                        break;
                }
            }
        }

        // 鼠标按键弹起
        /// <summary>
        /// 鼠标按键弹起
        /// </summary>
        public void Lyric_Edit_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A release during text input belongs to the double click. It only clears the flag and
            // commits nothing.
            if (edit_mode)
            {
                edit_mode = false;
                return;
            }
            Point nowPoint = e.GetPosition(LyricCanvas);
            if (!basicMode)
            {
                // A release on the press point is a plain click, so no move or resize is committed
                // and EndMove is not called.
                if (nowPoint != dragStartPoint)
                {
                    switch (m_MousePointPosition)
                    {
                        case EnumMousePointPosition.MouseSizeRight:
                            model.SizeRightSelected(nowPoint, dragStartPoint);
                            break;
                        case EnumMousePointPosition.MouseSizeLeft:
                            model.SizeLeftSelected(nowPoint, dragStartPoint);
                            break;
                        case EnumMousePointPosition.MouseDrag:
                            model.MoveSelected(nowPoint, dragStartPoint, move_source_edit);
                            break;
                    }
                    // Runs after any of the three commits, including the no-zone case.
                    model.EndMove();
                }
                tips.Visibility = Visibility.Hidden;
            }
            // The drag reference is dropped, the capture released and the cursor reset for every
            // release.
            move_source_edit = null;

            (sender as LyricEdit)?.ReleaseMouseCapture();
            ResetMouse();
        }
        #endregion --- 音符移动代码 ---

        #region 歌词编辑框相关
        /// <summary>
        /// 初始化LyricEdit 事件
        /// </summary>
        private void InitLyricEdit(LyricItem item, string id)
        {
            // Runs for each LyricItem announced by the model and skips items without a control.
            // menu_model must be set before the first call, because its commands are read here.
            LyricEdit myControl = item.edit;
            if (myControl == null)
            {
                return;
            }
            myControl.OnLyricEdit += OnLyricEdit;
            myControl.PreviewMouseLeftButtonDown += Lyric_Edit_MouseDown;
            myControl.MouseRightButtonDown += Lyric_Edit_MouseRightButtonDown;
            myControl.MouseLeave += Lyric_Edit_MouseLeave;
            myControl.MouseMove += Lyric_Edit_MouseMove;
            myControl.MouseLeftButtonUp += Lyric_Edit_MouseUp;
            myControl.PreviewMouseDoubleClick += Lyric_Edit_MouseDoubleClick;
            myControl.updateLyric += Lyric_Edit_UpdateLyric;
            myControl.updatePinyin += Lyric_Edit_UpdatePinyin;
            // 连接菜单命令
            myControl.selectAllMenu.Command = menu_model.SelectAll;
            myControl.cutMenu.Command = menu_model.Cut;
            myControl.copyMenu.Command = menu_model.Copy;
            myControl.delMenu.Command = menu_model.Delete;
            myControl.autoLeft.Command = menu_model.AutoLeft;
            myControl.autoRight.Command = menu_model.AutoRight;
            myControl.getLyricItem += Lyric_Edit_GetLyricItem;
            myControl.getSelectCount += Lyric_Get_Select_Count;
            myControl.updateStyle += Lyric_Update_Style;
            myControl.updateVolume += Lyric_Edit_UpdateVolume;
            // 修复小菜单
            SingerItem singer = model.GetSingerList()[id];
            myControl.VolumText.Visibility = Visibility.Hidden;
            if (singer == null || singer.type != TrackType.Singer)
            {
                myControl.modifyLyricMenu.IsEnabled = false;
                myControl.modifyPinyinMenu.IsEnabled = false;
                myControl.TextBox.Visibility = Visibility.Hidden;
            }
            // Adds the breath or other style marker for styled notes.
            if (item.m_bi.Style != BeatItem.style.none)
            {
                AddSingStyle(item);
            }
        }
        #endregion

        // 更新歌声力度
        private void Lyric_Edit_UpdateVolume(byte vol)
        {
            // Forwards the volume byte to the model.
            model.UpdateVolume(vol);
        }

        // 更改歌曲演唱发音方式
        private void Lyric_Update_Style(LyricItem te)
        {
            // Rebuilds every style marker, then updates the model item.
            FreshSingStyle();
            model.UpdateLyriceItem(te);
        }

        /// <summary>
        /// 获取当前选择的歌词数量
        /// </summary>
        private int Lyric_Get_Select_Count()
        {
            return model.GetSelectedCount();
        }

        /// <summary>
        /// 按下鼠标右键点击事件
        /// </summary>
        private void Lyric_Edit_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (edit_mode)
            {
                return;
            }
            if (sender.GetType() == typeof(LyricEdit))
            {
                LyricEdit item = sender as LyricEdit;
                LyricItem gl = model.GetLyricItem(item);
                bool is_add = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                bool add_range = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                model.SelectItem(gl, is_add, add_range);
                if (gl != null)
                {
                    MIDITrack t = model.GetSelectedTrack() as MIDITrack;
                    MidiPlayback.Get().PlayTrack(t == null ? (byte)0 : t.Channel, t?.Bank ?? 0, t == null ? (byte)0 : t.Program,
                        gl.m_bi.Track,
                        DryWetMidiUtilities.MidiTimeToTimeSpan(model.tempo_map, gl.m_bi.StartTick + gl.m_bi.Duration)
                        - DryWetMidiUtilities.MidiTimeToTimeSpan(model.tempo_map, gl.m_bi.StartTick),
                        gl.m_bi.Velocity);
                }
            }
        }

        /// <summary>
        /// 获取歌词框
        /// </summary>
        private LyricItem Lyric_Edit_GetLyricItem(LyricEdit te)
        {
            return model.GetLyricItem(te);
        }

        // 修改音标信息
        private void Lyric_Edit_UpdatePinyin(LyricEdit item, string pinyin)
        {
            model.UpdatePinyin(item, pinyin);
        }

        /// <summary>
        /// 修改歌词文本
        /// </summary>
        public void OnLyricEdit(object sender, EventArgs e)
        {
            // 编辑歌词的对话框
            string oldLyric = "";
            // The old text is the lyrics of the play set joined without separators. The dialog
            // starts from it and is compared with it.
            foreach (BeatItem item in model.MakePlaySet())
            {
                oldLyric += item.Lyric;
            }
            LyricEditForm dlg = new LyricEditForm();
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.Owner = Application.Current.MainWindow;
            dlg.InitData(oldLyric, basicMode);
            // An exposure statistic is posted each time the dialog opens.
            StatisticsService.GetInstance().Post(StatisticsID.LyricEditExposure,
                "曝光", "歌词编辑页", "歌词编辑页", null);
            if (dlg.ShowDialog() == true)
            {
                string result = dlg.GetLyricText();
                // The model is updated and a submit statistic sent only when the text changed. The
                // statistic carries the new length under "ivar1".
                if (oldLyric != result)
                {
                    model.UpdateLyric(result, 0);
                    Dictionary<string, string> dic = new Dictionary<string, string> { { "ivar1", result.Length.ToString() } };
                    StatisticsService.GetInstance().Post(StatisticsID.LyricEditSubmit,
                        "点击", "确定", "歌词编辑页", dic);
                }

            }
        }
        private void Lyric_Edit_UpdateLyric(string lyric)
        {
            model.UpdateLyric(lyric, 0);
        }


        #region 缩放倍数更改
        /// <summary>
        /// 缩放倍数
        /// </summary>
        /// <param name="scaleX">横轴缩放倍数</param>
        /// <param name="scaleY">纵轴缩放倍数</param>
        public void ChangeScale(double scaleX, double scaleY)
        {
            // The model rescales first. Style markers sit at absolute canvas positions taken from
            // model rects, so they are rebuilt after it, and the simple notes follow.
            model.ChangeScale(scaleX, scaleY);
            SelectorLine.SetScaleX(scaleX);
            FreshSingStyle();
            UpdateSimpeNote();
        }
        /// <summary>
        /// 渲染
        /// </summary>
        /// <param name="rect"></param>
        public void SetRenderRect(Rect rect)
        {
            // Once the padded region covers the whole control, it stays fixed.
            if (renderRect.Width >= ActualWidth && renderRect.Height >= ActualHeight)
            {
                return;
            }
            double x;
            double y;
            double w;
            double h;
            bool reRender = false;
            // If the region is not exactly twice the visible size, it is reset to twice the size,
            // centred on the view and clamped at 0. Example: view (1000,0,800,600) gives
            // (600,0,1600,1200).
            if (renderRect.Width != rect.Width * 2 || renderRect.Height != rect.Height * 2)
            {
                reRender = true;
                x = rect.Left - rect.Width / 2;
                if (x < 0)
                {
                    x = 0;
                }
                w = rect.Width * 2;
                h = rect.Height * 2;
                y = rect.Top - rect.Height / 2;
                if (y < 0)
                {
                    y = 0;
                }
            }
            else
            {
                // Otherwise the size is kept, and the region moves only when the view comes within
                // a quarter of its size of an edge.
                w = renderRect.Width;
                h = renderRect.Height;
                x = renderRect.Left;
                y = renderRect.Top;
                if (rect.Left < renderRect.Left + rect.Width / 4)
                {
                    x = rect.Left - rect.Width / 2;
                    if (x < 0)
                    {
                        x = 0;
                    }
                }
                else if (rect.Right > renderRect.Right - rect.Width / 4)
                {
                    // Example: region 600..2200 and an 800-wide view at 1300..2100. 2100 exceeds
                    // 2000, so xx = 2500 if ActualWidth allows, and x becomes 900.
                    double xx = rect.Right + rect.Width / 2;
                    if (xx > ActualWidth)
                    {
                        xx = ActualWidth;
                    }
                    x = xx - renderRect.Width;
                }

                if (rect.Top < renderRect.Top + rect.Height / 4)
                {
                    y = rect.Top - rect.Height / 2;
                    if (y < 0)
                    {
                        y = 0;
                    }
                }
                else if (rect.Bottom > renderRect.Bottom - rect.Height / 4)
                {
                    // Vertical counterpart, clamped to the Height property.
                    double xx = rect.Bottom + rect.Height / 2;
                    if (xx > Height)
                    {
                        xx = Height;
                    }
                    y = xx - renderRect.Height;
                }
                if (x != renderRect.Left || y != renderRect.Top)
                {
                    reRender = true;
                }
            }

            // The new region goes to the background, the model, the other lyrics and the basic
            // grid, and all three views are repainted.
            if (reRender)
            {
                renderRect = new Rect(x, y, w, h);
                musicGridBackImage.renderRect = renderRect;
                model.m_tes.ChangeRang(renderRect);
                otherLyric.renderRect = renderRect;
                musicGridBasic.renderRect = renderRect;
                musicGridBackImage.InvalidateVisual();
                musicGridBasic.InvalidateVisual();
                otherLyric.InvalidateVisual();
                UpdateSimpeNote();
            }
        }
        
        #endregion 缩放倍数更改

        #region 抽音气声
        //设置当前歌词框状态
        private void AddSingStyle(LyricItem item)
        {
            // Marks breath notes with "V" and other styles with "O". The marker sits 2 px up and
            // left of the item's display rect and is tracked in singStyles for later removal.
            if (item.m_bi.Style == BeatItem.style.none || item.edit == null)
            {
                return;
            }
            SingStyle singStyle = new SingStyle();
            if (item.m_bi.Style == BeatItem.style.breath)
            {
                singStyle.Init("V", Color.FromArgb(255, 216, 255, 114));
            }
            else
            {
                singStyle.Init("O", Color.FromArgb(255, 114, 249, 255));
            }
            Rect r = model.m_tes.GetDisplayRect(item, model.m_tes.select_singer);
            double x = (r.Left - 2);
            double y = (r.Top - 2);
            Canvas.SetLeft(singStyle, x);
            Canvas.SetTop(singStyle, y);
            LyricCanvas.Children.Add(singStyle);
            this.singStyles.Add(singStyle);
        }

        /// <summary>
        /// Removes all tracked markers, then recreates them from the model's current items. A null
        /// list leaves none.
        /// </summary>
        public void FreshSingStyle()
        {
            foreach (SingStyle ss in singStyles)
            {
                LyricCanvas.Children.Remove(ss);
            }
            singStyles.Clear();
            SortedList <long, LyricItem> list = model.GetLyricItemList();
            if (list == null)
            {
                return;
            }
            foreach (LyricItem item in list.Values)
            {
                AddSingStyle(item);
            }
        }
        #endregion 抽音符气声
        /// <summary>
        /// Markers currently on LyricCanvas, owned here so FreshSingStyle can remove them.
        /// </summary>
        private List<SingStyle> singStyles = new List<SingStyle>();

        #region BasicModel
        /// <summary>
        /// Basic模式音符信息更新
        /// </summary>
        private void UpdateSimpeNote()
        {
            // Pushes the model's current simple-note list to the basic-mode grid.
            musicGridBasic.UpdateSimpleNote(model.GetSimpleNoteList());
        }

        private void musicGridBasic_LayoutUpdated(object sender, EventArgs e)
        {
        }
        #endregion
        /// <summary>
        /// 显示时间相对位置
        /// </summary>
        private void ShowTimeTips()
        {
            // Uses the first selected item. Nothing is shown when the selection is empty.
            if (model.m_select_list.GetCount()<=0)
            {
                return;
            }
            SelectItem item = model.m_select_list.GetItemByIndex(0);
            tips.Visibility = Visibility.Visible;
            double x = Canvas.GetLeft(item.rect);
            // The tip sits 24 px above the item's rect, at its left edge.
            double y = Canvas.GetTop(item.rect)-24;
            TimeSpan t = model.GetLocateTime(x);
            // Minutes, seconds and milliseconds; 62.5 s shows as 01:02.500.
            string sz = t.ToString(@"mm\:ss\.fff");
            Canvas.SetLeft(tips, x);
            Canvas.SetTop(tips, y);
            tips.Text = sz;


        }
    }
}
