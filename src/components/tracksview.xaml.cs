/*
 * Hosts the multi-track timeline: a column of track headers (TrackerHeaderList) beside a column of
 * track ticker views (track_view_right) in scroll viewers, kept aligned with a bar and title
 * ruler. The parent editor sends its content size, offset and static scale through SetSourceArea,
 * and the X and Y sliders add a local zoom. Both are passed to each generated item control, found
 * by searching its container's visual tree with FindSingleVisualChildren. Each newly loaded item
 * is wired to this view's handlers and brought up to the current scale, area, render rectangle,
 * lyrics and colour. Pressing, moving and releasing on an item starts a drag-and-drop that
 * renumbers SortIndex values and hands them to the model, while colour, solo and activation
 * changes are relayed across headers, ticker views, the model and public events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.ComponentModel;
using Melanchall.DryWetMidi.Interaction;
using dalroren.glob;
using dalroren.model;
using System.Xml.Linq;
using dalroren.Player.WaveFormRender;

namespace dalroren.components
{
	/// <summary>
	/// Interaction logic for TracksView.xaml
	/// </summary>
	public partial class TracksView : UserControl
	{

		/// <summary>
		/// Stores the beat denominator and passes it to the loop begin and end flags; a flag that
		/// is null is skipped.
		/// </summary>
		public void SetDenominator(int denominator)
		{
			Denominator = denominator;
			if (loop_begin_ != null)
			{
				loop_begin_.SetDenominator(Denominator);
			}
			if (loop_end_ != null)
			{
				loop_end_.SetDenominator(Denominator);
			}
		}

		/// <summary>
		/// Passes the loop-begin change unchanged to m_music_grid_tittle; OnLoopEndChanged does the
		/// same for the loop end.
		/// </summary>
		public void OnLoopBeginChanged(object sender, bool set)
		{
			m_music_grid_tittle.OnLoopBeginChanged(sender, set);
		}

		public void OnLoopEndChanged(object sender, bool set)
		{
			m_music_grid_tittle.OnLoopEndChanged(sender, set);
		}

		/// <summary>
		/// 在父组件矩阵发生改变时，所有控件都要重新调整展示区域来响应改变
		/// </summary>
		/// <param name="conent_height">父组件矩阵高度</param>
		/// <param name="content_width">父组件矩阵宽度</param>
		/// <param name="visual_width">父组件可视区域宽度</param>
		/// <param name="visual_height">父组件可视区域高度</param>
		/// <param name="hori_offset">父组件X偏移</param>
		/// <param name="vert_offset">父组件Y偏移</param>
		/// <param name="_source_scale_x">父组件X静态缩放比</param>
		/// <param name="_source_scale_y">父组件Y静态缩放比</param>
		public void SetSourceArea(
		  double conent_height, double content_width,
		  double visual_width, double visual_height,
		  double hori_offset, double vert_offset,
		  double _source_scale_x, double _source_scale_y)
		{
			source_height = conent_height;
			source_width = content_width;
			source_visual_height = visual_height;
			source_visual_width = visual_width;
			source_hori_offset = hori_offset;
			source_vert_offset = vert_offset;
			source_scale_x = _source_scale_x;
			source_scale_y = _source_scale_y;

			// 计算可以完整显示所有内容的宽度
			double tickview_width = content_width / _source_scale_x / 2 * scale_x;
			// The parent width is converted into this view's units: undo the parent's static
			// scale, halve, then apply the local zoom. Content 4000 at source scale 2 with scale_x
			// 1.5 gives 4000/2/2*1.5 = 1500. The result is raised to at least the area right of
			// the 224-wide header panel, e.g. 1000-224 = 776, so 1500 is kept.
			tickview_width = Math.Max(tickview_width, this.ActualWidth - left_pannel_width);

			// TickViewWidth's setter can ignore this value, while the canvases below take
			// tickview_width directly.
			TickViewWidth = tickview_width;

			BarCanvas.Width = tickview_width;
			m_music_grid_tittle.InvalidateVisual();
			TickerViewCanvas.Width = tickview_width;

			// The parent's horizontal offset goes through the same conversion as the width, so the
			// ticker view scrolls to the matching position.
			double tickview_hori_offset = hori_offset / _source_scale_x / 2 * scale_x;
			TickerView.ScrollToHorizontalOffset(tickview_hori_offset);

			// The same index i is looked up in both the ticker list and the header list; an item
			// whose container isn't generated yields null and is skipped.
			for (int i = 0; i < track_view_right.Items.Count; i++)
			{
				TrackViewBaseControl item = FindSingleVisualChildren<TrackViewBaseControl>(track_view_right.ItemContainerGenerator.ContainerFromIndex(i));
				if (item != null && item != null)
				{
					item.SetSourceArea(
						conent_height, content_width,
						visual_width, visual_height,
						hori_offset, vert_offset,
						source_scale_x, source_scale_y);
				}

				item = FindSingleVisualChildren<TrackViewBaseControl>(TrackerHeaderList.ItemContainerGenerator.ContainerFromIndex(i));
				if (item != null)
				{
					item.SetSourceArea(
					   conent_height, content_width,
					   visual_width, visual_height,
					   hori_offset, vert_offset,
					   source_scale_x, source_scale_y);
				}
			}

			// height_ratio maps the parent content height onto the 48-unit default control height,
			// e.g. 48/480 = 0.1; OnThumbnailMoved divides by it to get back to parent units.
			height_ratio = control_default_height / conent_height;

			this.InvalidateVisual();
		}

		private double scale_x = 1;      /// 动态横向缩放比例
		private double scale_y = 1;      /// 动态纵向缩放比例
		private double source_height = 1;    /// 父组件矩阵高度
		private double source_width = 1;     /// 父组件矩阵宽度
		private double source_visual_height = 1; /// 父组件可视区域高度
		private double source_visual_width = 1;  /// 父组件可视区域宽度
		private double source_hori_offset = 1;   /// 水平偏移
		private double source_vert_offset = 1;   /// 垂直偏移
		private double source_scale_x = 1;      /// 父组件横向静态缩放比
		private double source_scale_y = 1;      /// 父组件纵向静态缩放比
		/// <summary>
		/// The last zoom factors used; ScaleX_ValueChanged divides last_scale_x out of the canvas
		/// width before applying the new zoom.
		/// </summary>
		private double last_scale_x = 1;		/// 上一次横向缩放比
		private double last_scale_y = 1;		/// 上一次纵向缩放比
		/// <summary>
		/// Ratio of the default control height to the parent content height, set by SetSourceArea
		/// and ScaleY_ValueChanged; it starts at 1.
		/// </summary>
		private double height_ratio = 1;
		/// <summary>
		/// The title ruler and the selector line both start at the default horizontal magnification
		/// of 2, and the selector line is registered with the instance returned by
		/// SelectorController.GetInstence().
		/// </summary>
		public TracksView()
		{
			InitializeComponent();

			m_music_grid_tittle.ScaleView = default_hori_scaling;
			SelectorLine.ScaleView = default_hori_scaling;

			SelectorController.GetInstence().AddSelector(SelectorLine);

			track_view_right.AllowDrop = true;
		}


		/// <summary>
		/// Starts a track drag once the left button, pressed on an item, has moved past the system
		/// drag distance and nothing holds mouse capture. A start point of (0,0), which is the
		/// reset value, means no press is pending, so moving without a prior press does nothing.
		/// </summary>
		private void PreviewMouseMove(object sender, MouseEventArgs e)
		{
			Point mousePos = e.GetPosition(null);
			if (drag_start_point.X > 0 && drag_start_point.Y > 0)
			{
				Vector diff = drag_start_point - mousePos;
				if (e.LeftButton == MouseButtonState.Pressed && Mouse.Captured == null)
				{
					if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
						Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
					{
						// The payload carries only the dragged track's ID under the key Source,
						// which OnTrackDragOver and Drop read back.
						DataObject dataObject = new DataObject();
						dataObject.SetData("Source", (sender as TrackViewBaseControl).TrackID);
						// DoDragDrop blocks until the drag ends; any exception it throws is caught
						// and discarded, and the move is marked handled either way.
						try
						{
							DragDrop.DoDragDrop(sender as TrackViewBaseControl, dataObject, DragDropEffects.Move);
						}
						catch (Exception)
						{
						}
						e.Handled = true;
					}
				}
			}
		}

		/// <summary>
		/// Keeps the collection for Drop's reordering and binds the view to it through a
		/// TracksDataContext wrapper that exposes it as Tracks.
		/// </summary>
		public void InitTracks(ObservableCollection<Track> tracks)
		{
			this.tracks = tracks;
			this.DataContext = new TracksDataContext(tracks);
		}

		/// <summary>
		/// Converts a thumbnail rectangle from item units back to parent units, the reverse of
		/// SetSourceArea's mapping. X and width are divided by scale_x and doubled; Y and height
		/// are divided by scale_y and height_ratio. With scale_x 1.5, Left 300 becomes 400; with
		/// scale_y 1 and height_ratio 0.1, Top 20 becomes 200. Nothing is raised without a sender
		/// or a subscriber.
		/// </summary>
		private void OnThumbnailMoved(object sender, Rect e)
		{
			if (sender != null && OnThumbnailMove != null)
			{
				Rect rect = new Rect(
					  e.Left / scale_x * 2,
					  e.Top / scale_y / height_ratio,
					  e.Width / scale_x * 2, e.Height / scale_y / height_ratio
					  );
				OnThumbnailMove(this, rect);
			}
		}

		/// <summary>
		/// Raised with the rectangle in parent units whenever a singer ticker view reports that its
		/// thumbnail moved.
		/// </summary>
		public event EventHandler<Rect> OnThumbnailMove;

		// 设置钢琴卷帘的乐理模型
		public void SetTempoMap(TempoMap tempo_map)
		{
			// A null map throws before any state changes; after that, the title receives the map
			// and the current horizontal scroll offset.
			this.m_tempo_map = tempo_map ?? throw new ArgumentNullException(nameof(tempo_map));
			m_music_grid_tittle.SetTempoInfo(tempo_map);
			m_music_grid_tittle.SetShowInfo(
				TickerView.HorizontalOffset, tempoInfo, timeSignatureInfo);

			// Accompaniment tracks are resized to half the width that requestWaveWidth returns for
			// their file, so requestWaveWidth must be assigned before this runs whenever such a
			// track is generated.
			for (int i = 0; i < track_view_right.Items.Count; i++)
			{
				TrackViewBaseControl item = FindSingleVisualChildren<TrackViewBaseControl>(
				track_view_right.ItemContainerGenerator.ContainerFromIndex(i));

				if (item != null && item.Track_Type == TrackType.Accompaniment)
				{
					(item as WaveFormControl).Width = requestWaveWidth((item as WaveFormControl).File) / 2;
				}
			}
		}

		/// <summary>
		/// Callback supplied by the owner that returns a width for an audio file; this view halves
		/// it to size WaveFormControl items.
		/// </summary>
		public delegate double RequestWaveWidth(string file);

		public RequestWaveWidth requestWaveWidth { set; get; }

		/// <summary>
		/// Marks the ticker view and header whose TrackID equals singer as active and all others as
		/// inactive. The add-track popup is closed once a singer ticker view is found, and every
		/// generated header is treated as a SingerTrackHeader.
		/// </summary>
		public void ActiveSinger(string singer)
		{
			for (int i = 0; i < track_view_right.Items.Count; i++)
			{
				TrackViewBaseControl item = FindSingleVisualChildren<TrackViewBaseControl>(
					track_view_right.ItemContainerGenerator.ContainerFromIndex(i));

				if (item != null && item is SingerTrackTickerView)
				{
					if (add_track_popup.IsOpen)
					{
						add_track_popup.IsOpen = false;
					}
					(item as SingerTrackTickerView).Active(item.TrackID == singer);
				}

				item = FindSingleVisualChildren<TrackViewBaseControl>(
				TrackerHeaderList.ItemContainerGenerator.ContainerFromIndex(i));

				if (item != null)
				{
					(item as SingerTrackHeader).Active(item.TrackID == singer);
				}
			}
		}


		/// <summary>
		/// Scrolls vertically so the named track is at the top. The offset is the sum of the
		/// ActualHeight of the generated ticker views before it, e.g. two 48-high tracks give 96.
		/// Ungenerated items add nothing, and an unknown name leaves the scroll position unchanged.
		/// </summary>
		public void MoveToSinger(string singer)
		{
			double offset = 0;
			for (int i = 0; i < track_view_right.Items.Count; i++)
			{
				TrackViewBaseControl item = FindSingleVisualChildren<TrackViewBaseControl>(
					track_view_right.ItemContainerGenerator.ContainerFromIndex(i));

				if (item == null)
					continue;
				if (item.TrackID == singer)
				{
					TickerView.ScrollToVerticalOffset(offset);
					break;
				}
				offset += item.ActualHeight;
			}
		}

        /// <summary>
        /// Widens TickViewWidth to fill the space right of the header panel when the control grows,
        /// then refreshes rendering of the visible area using the current scroll offsets and the
        /// control's size.
        /// </summary>
        private void OnTracksViewSizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (this.ActualWidth - left_pannel_width > TickViewWidth)
			{
				TickViewWidth = this.ActualWidth - left_pannel_width;
			}
			Rect rect = new Rect(
				TickerView.HorizontalOffset,
				TickerView.VerticalOffset, this.ActualWidth, this.ActualHeight);
			SetRenderRect(rect);
		}

		/// <summary>
		/// Backing property for the timeline width; it is registered without metadata, so it
		/// defaults to 0.
		/// </summary>
		public static DependencyProperty TickViewWidthProperty = DependencyProperty.Register(
		   "TickViewWidth", typeof(double), typeof(TracksView));

		private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			d.SetValue(e.Property, e.NewValue);
		}

		public double TickViewWidth
		{
			get { return (double)GetValue(TickViewWidthProperty); }
			// A value is stored only if it exceeds the control's ActualWidth or the current width.
			// For example, with a current width of 1500 and an ActualWidth of 1000, 1200 is stored
			// but 800 is ignored.
			set
			{
				if (value > this.ActualWidth || value > (double)GetValue(TickViewWidthProperty))
				{
					SetValue(TickViewWidthProperty, value);
				}
			}
		}


		/// <summary>
		/// Keeps the surrounding panes aligned with the main ticker scroll viewer. Horizontal moves
		/// from TickerView itself drive the bar canvas scroller, the title's shown range and the
		/// render rectangles. Vertical moves drive the left header scroller.
		/// </summary>
		private void TickerView_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			if (e.HorizontalChange != 0 && sender == TickerView)
			{
				BarCanvasScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
				m_music_grid_tittle.SetShowInfo(e.HorizontalOffset, tempoInfo, timeSignatureInfo);
				TickerView.ScrollToHorizontalOffset(e.HorizontalOffset);

				Rect rect = new Rect(e.HorizontalOffset,
				e.VerticalOffset, this.ActualWidth, this.ActualHeight);

				this.SetRenderRect(rect);
				m_music_grid_tittle.SetRenderRect(rect);
			}
			if (e.VerticalChange != 0)
			{
				TrackerLeftHeader.ScrollToVerticalOffset(e.VerticalOffset);
				TickerView.ScrollToVerticalOffset(e.VerticalOffset);
			}
		}

		// 歌词数据更新
		public void LyricChange(SortedList<string, SingerItem> list)
		{
			// Stores the list for items that load later, then sends lyric locations and colours to
			// generated ticker views and colours to singer and MIDI headers. Each such item's
			// TrackID must be a key in the list, or the SortedList indexer throws
			// KeyNotFoundException.
			singer_list = list;

			for (int i = 0; i < track_view_right.Items.Count; i++)
			{
				TrackViewBaseControl item = FindSingleVisualChildren<TrackViewBaseControl>(
				track_view_right.ItemContainerGenerator.ContainerFromIndex(i));

				if (item != null)
				{
					if (item is SingerTrackTickerView)
					{
						SingerItem singer = singer_list[item.TrackID];
						(item as SingerTrackTickerView).LyricChange(singer.location_list);
						(item as SingerTrackTickerView).ChangeColor(singer.color);
					}
				}

				item = FindSingleVisualChildren<TrackViewBaseControl>(
				TrackerHeaderList.ItemContainerGenerator.ContainerFromIndex(i));

				if (item != null)
				{
					if (item.Track_Type == TrackType.Singer ||
						item.Track_Type == TrackType.MIDI)
					{
						SingerItem singer = singer_list[item.TrackID];
						item.ChangeColor(singer.color);
					}
				}
			}
		}

		/// <summary>
		/// Maps the slider onto a horizontal zoom from 1 to 1.5: with minimum 0, maximum 10 and
		/// value 5, scale_x = 1 + 5/2/10 = 1.25. The canvas width is divided by the previous zoom
		/// and multiplied by the new one, e.g. 1200/1.0*1.25 = 1500, and the bar canvas follows.
		/// Before layout, when ActualWidth is 0, the widths are left alone.
		/// </summary>
		private void ScaleX_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			Slider slider = sender as Slider;
			double value = slider.Value;
			scale_x = 1 + (value - slider.Minimum) / 2.0 / (slider.Maximum - slider.Minimum);

			if (TickerViewCanvas.ActualWidth > 0)
			{
				TickerViewCanvas.Width = TickerViewCanvas.ActualWidth / last_scale_x * scale_x;
				BarCanvas.Width = TickerViewCanvas.Width;
			}

			m_music_grid_tittle.ChangeScale(scale_x, scale_y);
			SelectorLine.SetScaleX(scale_x);
			// Each generated ticker view and header receives both zoom factors; last_scale_x is
			// updated only afterwards, so the next call divides out the zoom applied here.
			for (int i = 0; i < track_view_right.Items.Count; i++)
			{
				TrackViewBaseControl item = FindSingleVisualChildren<TrackViewBaseControl>(
				track_view_right.ItemContainerGenerator.ContainerFromIndex(i));

				if (item != null)
				{
					if (item != null)
					{
						item.ChangeScale(scale_x, scale_y);
					}
				}

				item = FindSingleVisualChildren<TrackViewBaseControl>(
				TrackerHeaderList.ItemContainerGenerator.ContainerFromIndex(i));

				if (item != null)
				{
					item.ChangeScale(scale_x, scale_y);
				}
			}
			last_scale_x = scale_x;
		}
		/// <summary>
		/// Maps the slider onto a vertical zoom from 1 to 2, e.g. value 5 of 0..10 gives 1.5, and
		/// passes both factors to each generated ticker view and header.
		/// </summary>
		private void ScaleY_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			Slider slider = sender as Slider;
			double value = slider.Value;
			scale_y = 1 + (value - slider.Minimum) / (slider.Maximum - slider.Minimum);

			for (int i = 0; i < track_view_right.Items.Count; i++)
			{
				TrackViewBaseControl item = FindSingleVisualChildren<TrackViewBaseControl>(
					track_view_right.ItemContainerGenerator.ContainerFromIndex(i));

				if (item != null)
				{
					if (item != null)
					{
						item.ChangeScale(scale_x, scale_y);
					}
				}

				item = FindSingleVisualChildren<TrackViewBaseControl>(
				TrackerHeaderList.ItemContainerGenerator.ContainerFromIndex(i));

				if (item != null)
				{
					item.ChangeScale(scale_x, scale_y);
				}
			}
			// height_ratio is recomputed from the stored parent height set by the last
			// SetSourceArea call.
			height_ratio = control_default_height / source_height;
			last_scale_y = scale_y;
		}

		/// <summary>
		/// Relays a bar width change as OnWidthChange, with this view as the sender.
		/// </summary>
		private void OnBarWidthChanged(object sender, double width)
		{
			if (OnWidthChange != null)
			{
				OnWidthChange(this, width);
			}
		}

		public event EventHandler<double> OnWidthChange;

		private void TitleBarCanvas_MouseDown(object sender, MouseButtonEventArgs e)
		{
		}

		/// <summary>
		/// Depth-first search of the visual descendants of parent that returns the first one of
		/// type T in child order; the parent itself is not tested. A null parent, as from an
		/// ungenerated container, or no match returns null.
		/// </summary>
		private static T FindSingleVisualChildren<T>(DependencyObject parent) where T : DependencyObject
		{
			if (parent != null)
			{
				for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
				{
					DependencyObject child = VisualTreeHelper.GetChild(parent, i);

					if (child != null && child is T)
						return child as T;
					else
					{
						T childOfChild = FindSingleVisualChildren<T>(child);
						if (childOfChild != null)
							return childOfChild;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Runs whenever an item control loads. Each TrackViewBaseControl gets the grid model, the
		/// drag-and-drop handlers and the accompaniment-template relay, and then owners are told
		/// the item count. The type-specific branches bring the new control up to the view's
		/// current zoom, parent area, render rectangle, lyrics, colour and active state, so it
		/// matches the items already shown.
		/// </summary>
		private void OnTrackViewBaseControl_Loaded(object sender, RoutedEventArgs e)
		{
			if (sender is TrackViewBaseControl)
			{
				(sender as TrackViewBaseControl).GridModel = model;
				(sender as TrackViewBaseControl).OnAddAccompanimentTemplate += AddAccompanimentTemplate;
				(sender as TrackViewBaseControl).PreviewMouseMove += PreviewMouseMove;
				(sender as TrackViewBaseControl).PreviewMouseLeftButtonDown += OnTrackMouseLButtonDown;
				(sender as TrackViewBaseControl).PreviewMouseLeftButtonUp += OnTrackMouseLButtonUp;
				(sender as TrackViewBaseControl).Drop += this.Drop;
				(sender as TrackViewBaseControl).DragOver += OnTrackDragOver;
				(sender as TrackViewBaseControl).AllowDrop = true;
			}

			// Reports the ticker list's item count; OnTrackViewBaseControl_UnLoaded sends the same
			// count when an item unloads.
			OnItemChanged?.Invoke(this, track_view_right.Items.Count);

			if (sender is SingerTrackTickerView)
			{
				SingerTrackTickerView tickerview = sender as SingerTrackTickerView;
				(sender as SingerTrackTickerView).ChangeScale(scale_x, scale_y);
				(sender as SingerTrackTickerView).hori_scaling = default_hori_scaling;               
				(sender as SingerTrackTickerView).SetSourceArea(source_height, source_width, source_visual_width, source_visual_height,
					source_hori_offset, source_vert_offset, source_scale_x, source_scale_y);
				(sender as SingerTrackTickerView).OnThumbnailMove += OnThumbnailMoved;
				(sender as SingerTrackTickerView).MouseDoubleClick += OnSingerTrackActived;
				(sender as SingerTrackTickerView).OnColorChange += TracksView_OnColorChange;

				// The render rectangle uses the current scroll offsets and this control's own
				// size, as OnTracksViewSizeChanged does.
				Rect rect = new Rect(
				  TickerView.HorizontalOffset,
				  TickerView.VerticalOffset, this.ActualWidth, this.ActualHeight);
				(sender as SingerTrackTickerView).SetRenderRect(rect);

				// Lyrics and colour are applied only when the list is set and contains this
				// track's ID, whereas LyricChange indexes the list directly.
				if (singer_list != null && singer_list.ContainsKey(tickerview.TrackID))
				{
					SingerItem singer = singer_list[tickerview.TrackID];
					(sender as SingerTrackTickerView).LyricChange(singer.location_list);
					(sender as SingerTrackTickerView).ChangeColor(singer.color);
				}

				// Makes the newly loaded ticker view the only active one among the generated
				// singer ticker views.
				for (int i = 0; i < track_view_right.Items.Count; i++)
				{
					TrackViewBaseControl item = FindSingleVisualChildren<TrackViewBaseControl>(
					track_view_right.ItemContainerGenerator.ContainerFromIndex(i));

					if (item != null && item is SingerTrackTickerView)
					{
						(item as SingerTrackTickerView).Active(item.TrackID == (sender as SingerTrackTickerView).TrackID);
					}
				}
			}
			else if (sender is WaveFormControl)
			{
				(sender as WaveFormControl).hori_scaling = default_hori_scaling;
				(sender as WaveFormControl).ChangeScale(scale_x, scale_y);
				(sender as WaveFormControl).SetSourceArea(source_height, source_width, source_visual_width, source_visual_height,
					source_hori_offset, source_vert_offset, source_scale_x, source_scale_y);
				// The waveform width uses the same halved callback width as SetTempoMap, so
				// requestWaveWidth must be set before a waveform item loads.
				var wave_form_temp = sender as WaveFormControl;
				wave_form_temp.Width = requestWaveWidth(wave_form_temp.File) / 2;
			}
			else if (sender is SingerTrackHeader)
			{
				// A header takes lyric locations only when it is a singer track, while colour
				// applies to any header whose ID is in the list.
				if (singer_list != null && singer_list.ContainsKey((sender as SingerTrackHeader).TrackID))
				{
					SingerItem singer = singer_list[(sender as SingerTrackHeader).TrackID];
					if ((sender as SingerTrackHeader).Track_Type == TrackType.Singer)
					{
						(sender as SingerTrackHeader).LyricChange(singer.location_list);
					}
					(sender as SingerTrackHeader).ChangeColor(singer.color);
				}

				// As with ticker views, the newly loaded header becomes the only active one among
				// the generated headers.
				for (int i = 0; i < TrackerHeaderList.Items.Count; i++)
				{
					TrackViewBaseControl item = FindSingleVisualChildren<TrackViewBaseControl>(
					TrackerHeaderList.ItemContainerGenerator.ContainerFromIndex(i));

					if (item != null && item is SingerTrackHeader)
					{
						(item as SingerTrackHeader).Active(item.TrackID == (sender as SingerTrackHeader).TrackID);
					}
				}

				(sender as SingerTrackHeader).SlienceChanged += OnTrackSlienceChanged;
				(sender as SingerTrackHeader).OnAddAccompanimentTemplate += AddAccompanimentTemplate;
				(sender as SingerTrackHeader).OnColorChange += TracksView_OnColorChange;
				(sender as SingerTrackHeader).ChangeScale(scale_x, scale_y);
			}
		}

		public event EventHandler<int> OnItemChanged;   /// 播放组件添加轨道

		/// <summary>
		/// Relays the template request from a header or ticker view, keeping the original sender.
		/// </summary>
		private void AddAccompanimentTemplate(object sender, EventArgs e)
		{
			OnAddAccompanimentTemplate?.Invoke(sender, e);
		}


		public event EventHandler OnAddAccompanimentTemplate;

		// 用来响应TrackView的拖动排序
		private void OnTrackMouseLButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Resetting to (0,0) disarms PreviewMouseMove, so moving afterwards starts no drag.
			drag_start_point = default(Point);
		}

		private void OnTrackMouseLButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Recorded relative to the window (GetPosition(null)), the same frame that
			// PreviewMouseMove compares against.
			drag_start_point = e.GetPosition(null);
		}

		private void OnTrackDragOver(object sender, DragEventArgs e)
		{
			// No drop effect is allowed unless the payload has a non-empty Source string and the
			// target is a track control; the event is marked handled in both cases.
			e.Effects = DragDropEffects.None;
			e.Handled = true;
			string source = e.Data.GetData("Source") as string;

			if (!string.IsNullOrEmpty(source) && sender is TrackViewBaseControl)
			{
				e.Effects = DragDropEffects.Move;
			}
		}

		private void TracksView_OnColorChange(object sender, uint e)
		{
			// Recolours the first generated singer ticker view whose TrackID matches the sender's,
			// then updates the model's MIDI track colour. A sender of any other type leaves the
			// target ID empty.
			string target_track_id = "";
			if (sender is SingerTrackTickerView)
			{
				target_track_id = (sender as SingerTrackTickerView).TrackID;
			}
			else if (sender is SingerTrackHeader)
			{
				target_track_id = (sender as SingerTrackHeader).TrackID;
			}
			for (int i = 0; i < track_view_right.Items.Count; i++)
			{
				TrackViewBaseControl item = FindSingleVisualChildren<TrackViewBaseControl>(
						   track_view_right.ItemContainerGenerator.ContainerFromIndex(i));

				if (item != null)
				{
					if (item is SingerTrackTickerView)
					{
						if (item.TrackID == target_track_id)
						{
							item.ChangeColor(e);
							break;
						}
					}
				}
			}

			if (model != null)
			{
				model.ChangeMidiTrackColor(target_track_id, e);
			}
		}

		private void OnTrackSlienceChanged(object sender, string track_id)
		{
			// A non-empty track_id mutes every generated header except the one with that ID, and
			// an empty ID unmutes them all.
			for (int i = 0; i < track_view_right.Items.Count; i++)
			{
				SingerTrackHeader header = FindSingleVisualChildren<SingerTrackHeader>(
				TrackerHeaderList.ItemContainerGenerator.ContainerFromIndex(i));

				if (header != null)
				{
					if (track_id != "")
					{
						header.SetMute(track_id != header.TrackID);
					}
					else
					{
						header.SetMute(false);
					}
				}
			}
		}
		// 设置当前可编辑的Singer轨道
		private void OnSingerTrackActived(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Raises ChangedActivedSinger with the double-clicked ticker view's TrackID; the
			// active highlighting itself is set by ActiveSinger.
			ChangedActivedSinger?.Invoke(this, (sender as SingerTrackTickerView).TrackID);
		}

		public event EventHandler<string> ChangedActivedSinger;

		private void OnTrackViewBaseControl_UnLoaded(object sender, RoutedEventArgs e)
		{
			OnItemChanged?.Invoke(this, track_view_right.Items.Count);
		}

		/// <summary>
		/// Sends the new model to the title and to each generated ticker view and header, then
		/// reloads lyrics and colours for singer tracks. The double-click handler is removed before
		/// it is added, so repeated model changes don't add more subscriptions. Singer track IDs
		/// must be keys in singer_list, as in LyricChange.
		/// </summary>
		private void OnModelChange()
		{
			m_music_grid_tittle.SetModel(model);

			for (int i = 0; i < track_view_right.Items.Count; i++)
			{
				TrackViewBaseControl item = FindSingleVisualChildren<TrackViewBaseControl>(
					track_view_right.ItemContainerGenerator.ContainerFromIndex(i));

				if (item != null && item != null)
				{
					item.GridModel = model;
					if (singer_list != null && item is SingerTrackTickerView)
					{
						// 替换双击响应函数
						if ((item as SingerTrackTickerView).Track_Type == TrackType.Singer)
						{
							SingerItem singer = singer_list[(item as SingerTrackTickerView).TrackID];
							// 加载数据
							(item as SingerTrackTickerView).MouseDoubleClick -= OnSingerTrackActived;
							(item as SingerTrackTickerView).MouseDoubleClick += OnSingerTrackActived;
							(item as SingerTrackTickerView).LyricChange(singer.location_list);
							(item as SingerTrackTickerView).ChangeColor(singer.color);
						}
					}
				}

				item = FindSingleVisualChildren<TrackViewBaseControl>(
				TrackerHeaderList.ItemContainerGenerator.ContainerFromIndex(i));

				if (item != null)
				{
					item.GridModel = model;
					if (singer_list != null && item is SingerTrackHeader)
					{
						if ((item as SingerTrackHeader).Track_Type == TrackType.Singer)
						{
							SingerItem singer = singer_list[(item as SingerTrackHeader).TrackID];
							(item as SingerTrackHeader).LyricChange(singer.location_list);
							(item as SingerTrackHeader).ChangeColor(singer.color);
						}
					}
				}
			}
		}

		private void OnAddNewTrack(object sender, RoutedEventArgs e)
		{
			// AI projects skip the popup and raise OnAddAccompanimentTemplate directly; other
			// project types open the add-track popup.
			if (project_type_ == ProjectType.AI)
			{
				AddAccompanimentTemplate(sender, e);
			}
			else
			{
				add_track_popup.IsOpen = true;
			}
		}

		private void OnAddCommandClicked(object sender, MouseButtonEventArgs e)
		{
			// Dispatches on the clicked TextBlock's text, so these cases must match the labels
			// exactly. Each command receives the parameter TrackView, only the MIDI case closes
			// the popup first, and unmatched text does nothing.
			TextBlock tb = sender as TextBlock;
			if (tb != null)
			{
				string text = tb.Text;
				switch (text)
				{
					case "插入演唱轨":
						AddSingerCommand?.Execute("TrackView");
						break;
					case "插入伴奏":
						AddAccompaniment?.Execute("TrackView");
						break;
					case "插入MIDI":
						{
							add_track_popup.IsOpen = false;
							AddMIDICommand?.Execute("TrackView");
						}
						break;
					default:
						break;
				}
			}
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{

		}

		private void track_view_right_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Keeps each canvas at least 24 units taller than the corresponding list's actual
			// height.
			TickerViewCanvas.MinHeight = track_view_right.ActualHeight + 24;
			TrackerLeftCanvas.MinHeight = TrackerHeaderList.ActualHeight + 24;
		}

		/// <summary>
		/// Passes the visible rectangle only to generated singer and MIDI ticker views, and only
		/// once singer_list is set; waveform items never receive it.
		/// </summary>
		public void SetRenderRect(Rect rect)
		{
			for (int i = 0; i < track_view_right.Items.Count; i++)
			{
				TrackViewBaseControl item = FindSingleVisualChildren<TrackViewBaseControl>(
				track_view_right.ItemContainerGenerator.ContainerFromIndex(i));

				if (item != null)
				{
					if (item != null && singer_list != null && item is SingerTrackTickerView)
					{
						if ((item as SingerTrackTickerView).Track_Type == TrackType.Singer ||
							(item as SingerTrackTickerView).Track_Type == TrackType.MIDI)
						{
							(item as SingerTrackTickerView).SetRenderRect(rect);
						}
					}
				}
			}
		}

		public void ChnageProjectType(ProjectType type)
		{
			// Hides the add-track button for AI projects, whose additions go through the template
			// path in OnAddNewTrack.
			project_type_ = type;
			add_track_btn.Visibility = (project_type_ == ProjectType.AI ? Visibility.Collapsed : Visibility.Visible);
		}

		private void onCancelMute(object sender, RoutedEventArgs e)
		{
			// Both the cancel-mute and cancel-solo handlers call UnmuteAllTrack on the model's
			// source file; nothing happens when either one is null.
			model?.music_source_file?.UnmuteAllTrack();
		}

		private void onCancelSolo(object sender, RoutedEventArgs e)
		{
			model?.music_source_file?.UnmuteAllTrack();
		}
		private ObservableCollection<Track> tracks;
		private TempoMap m_tempo_map = null;
		private SortedList<string, SingerItem> singer_list = null;
		private const double default_hori_scaling = 2;      /// 默认横向放大倍率
		private const int left_pannel_width = 224;          /// 左边面板是224宽度
		private const double MinEditWidth = 3;      // 可编辑时每tick宽度
		/// <summary>
		/// Loop flags that receive the denominator in SetDenominator.
		/// </summary>
		private LoopFlag loop_begin_;
		private LoopFlag loop_end_;
		private MusicGridModel model;
		public int Denominator = 4;                 /// 拍子的分母
		/// <summary>
		/// Default height of a track control, the numerator of height_ratio.
		/// </summary>
		private const double control_default_height = 48;

		/// <summary>
		/// Binding wrapper that InitTracks sets as DataContext, exposing the track collection as
		/// Tracks.
		/// </summary>
		class TracksDataContext
		{
			ObservableCollection<Track> tracks;
			public ObservableCollection<Track> Tracks { get { return tracks; } set { tracks = value; } }
			public TracksDataContext(ObservableCollection<Track> tracks)
			{
				this.tracks = tracks;
			}
		}

		/// <summary>
		/// Write-only; each assignment passes the model through OnModelChange to the title and to
		/// each generated item.
		/// </summary>
		public MusicGridModel GridModel
		{
			set
			{
				model = value;
				OnModelChange();
			}
		}

		/// <summary>
		/// Commands that OnAddCommandClicked executes with the parameter TrackView.
		/// </summary>
		public ICommand AddSingerCommand { set; get; }

		public ICommand AddMIDICommand { set; get; }

		public ICommand AddAccompaniment { get; set; }

		public ICommand AddBeatCommand { get; set; }
		private ProjectType project_type_;
		/// <summary>
		/// (0,0) means no press is pending; see PreviewMouseMove.
		/// </summary>
		private Point drag_start_point = new Point(0, 0);

		/// <summary>
		/// Moves the dragged track to the drop target's SortIndex and shifts the tracks between
		/// them by one. With indices 0..3, dropping the track at 1 onto 3 gives the source 3, turns
		/// 2 and 3 into 1 and 2, and leaves 0 unchanged. Dropping 3 onto 1 gives the source 1 and
		/// shifts 1 and 2 up to 2 and 3. Equal indices end without changes.
		/// </summary>
		private void Drop(object sender, DragEventArgs e)
		{
			string source = e.Data.GetData("Source") as string;
			if (!string.IsNullOrEmpty(source) && sender is TrackViewBaseControl)
			{
				string destination = (sender as TrackViewBaseControl).TrackID;

				int si = 0, di = 0;

				foreach (var track in this.tracks)
				{
					if (track.TrackID == destination)
					{
						di = track.SortIndex;
					}
					else if (track.TrackID == source)
					{
						si = track.SortIndex;
					}
				}

				if (di == si)
				{
					e.Handled = true;
					return;
				}

				// The map holds a new SortIndex for every track, unchanged ones included, and is
				// applied through the model's SortTracks. Track IDs must be unique, or
				// Dictionary.Add throws ArgumentException.
				Dictionary<string, int> map = new Dictionary<string, int>();

				foreach (var track in this.tracks)
				{
					if (track.TrackID == source)
					{
						map.Add(source, di);
					}
					else if (di > si && track.SortIndex > si && track.SortIndex <= di)
					{
						map.Add(track.TrackID, track.SortIndex - 1);
					}
					else if (si > di && track.SortIndex >= di && track.SortIndex < si)
					{
						map.Add(track.TrackID, track.SortIndex + 1);
					}
					else
					{
						map.Add(track.TrackID, track.SortIndex);
					}
				}

				model?.music_source_file?.SortTracks(map);
			}

			// Marked handled even when the payload isn't a track drag.
			e.Handled = true;
		}
	}
}
