/*
 * Base WPF control for one track's header. It keeps the track's ID, type, name, image and colour
 * as dependency properties, and a grid model whose score file decides which context-menu actions
 * apply. It also stores scale and source-area values for derived controls to use. The constructor
 * builds a context menu with a delete item. Each time the menu opens, a non-percussion MIDI track
 * gets a change-instrument item and an accompaniment track in an AI project gets a
 * change-accompaniment item, each built once and added only if absent. Menu commands call into the
 * current file or the grid model, or raise events for the host.
 */
using dalroren.model;
using dalroren.ViewModel;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System;
using System.Drawing.Printing;
using System.Windows.Media.Media3D;
using Image = System.Windows.Controls.Image;
using Windows = System.Windows;
using System.Windows.Markup;
using Microsoft.Win32.SafeHandles;
using System.Runtime.Remoting.Messaging;
using System.Windows.Media.Effects;

namespace dalroren.components
{
    public class TrackViewBaseControl : UserControl
    {
        /// <summary>
        /// Registers TrackID with an empty-string default; TrackType, TrackName and TrackImage also
        /// route changes through OnValueChanged.
        /// </summary>
        public static readonly DependencyProperty TrackIDProperty = DependencyProperty.Register("TrackID", typeof(string), typeof(TrackViewBaseControl), new PropertyMetadata(string.Empty, OnValueChanged));
        /// <summary>
        /// Registered under the name Track_Type to match the CLR wrapper below. It defaults to
        /// Singer, which DeleteTrack_CanExecute protects when that singer track is the last one.
        /// </summary>
        public static readonly DependencyProperty TrackTypeProperty = DependencyProperty.Register("Track_Type", typeof(TrackType), typeof(TrackViewBaseControl), new PropertyMetadata(TrackType.Singer, OnValueChanged));
        public static readonly DependencyProperty TrackNameProperty = DependencyProperty.Register("TrackName", typeof(string), typeof(TrackViewBaseControl), new PropertyMetadata(string.Empty, OnValueChanged));
        /// <summary>
        /// Registered with no metadata, so unlike the other properties it has no default value set
        /// here and no change callback.
        /// </summary>
        public static DependencyProperty BackgroundColorProperty = DependencyProperty.Register("BackgroundColor", typeof(Color), typeof(SingerTrackTickerView));
        /// <summary>
        /// Holds a resource path string rather than an image, defaulting to the accompaniment icon.
        /// </summary>
        public static readonly DependencyProperty TrackImageProperty = DependencyProperty.Register("TrackImage", typeof(string), typeof(TrackViewBaseControl), new PropertyMetadata("/dalroren;component/Resources/accompaniment.svg", OnValueChanged));

        /// <summary>
        /// Backing field for GridModel; ChangeInstrument_Executed reads it directly and returns
        /// early when it is null.
        /// </summary>
        private MusicGridModel model;

        /// <summary>
        /// The setter calls OnModelChanged on every assignment, including null or the same model
        /// again.
        /// </summary>
        public MusicGridModel GridModel { get => model; set { model = value; OnModelChanged(); } }
        /// <summary>
        /// Read through the model on each access and null whenever no model is set, which makes
        /// DeleteTrack_CanExecute return false.
        /// </summary>
        public MusicScoreFile MusicScoreFile { get => GridModel == null ? null : GridModel.music_source_file; }


        /// <summary>
        /// Raised by ChangeColor_Executed with the chosen colour packed as an ARGB uint; this
        /// control does not apply the colour itself.
        /// </summary>
        public event EventHandler<uint> OnColorChange;
        /// <summary>
        /// Raised when the change-accompaniment item runs, passing the menu command's parameter as
        /// sender.
        /// </summary>
        public event EventHandler OnAddAccompanimentTemplate;



        public string TrackID
        {
            get { return (string)GetValue(TrackIDProperty); }
            set { SetValue(TrackIDProperty, value); }
        }
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.SetValue(e.Property, e.NewValue);
        }
        public TrackType Track_Type
        {
            get { return (TrackType)GetValue(TrackTypeProperty); }
            set { SetValue(TrackTypeProperty, value); }
        }
        public string TrackName
        {
            get { return (string)GetValue(TrackNameProperty); }
            set { SetValue(TrackNameProperty, value); }
        }
        public Color BackgroundColor
        {
            get => (Color)GetValue(BackgroundColorProperty);
            set => SetValue(BackgroundColorProperty, value);
        }
        public string TrackImage
        {
            get => (string)GetValue(TrackImageProperty);
            set => SetValue(TrackImageProperty, value);
        }


        /// <summary>
        /// Current zoom; ChangeScale saves the old values into last_scale_x and last_scale_y before
        /// overwriting these.
        /// </summary>
        public double hori_scaling = 3;
        protected double scale_x = 1;
        protected double scale_y = 1;
        //trackbar原始宽度
        protected double source_width = 0;
        //trackbar原始长度
        protected double source_height = 0;
        //可视宽度
        protected double source_visual_width = 0;
        //可视长度
        protected double source_visual_height = 0;
        /// <summary>
        /// Offsets from SetSourceArea, stored for derived controls.
        /// </summary>
        protected double source_vert_offset = 0;
        protected double source_hori_offset = 0;

        protected double source_scale_x = 1;
        protected double source_scale_y = 1;

        protected const double default_control_height = 64;
        /// <summary>
        /// Previous scale, kept so ChangeScale can divide out the old vertical zoom before applying
        /// the new one.
        /// </summary>
        protected double last_scale_y = 1;
        protected double last_scale_x = 1;
        /// <summary>
        /// Packed ARGB colour, replaced by ChangeColor and convertible with converToColor.
        /// </summary>
        protected uint combind_color = 0xff_1B_1B_2C;

        public TrackViewBaseControl()
        {
            this.Background = new SolidColorBrush(Color.FromArgb((byte)(0x7f), (byte)0x32, (byte)0x34, (byte)0x42));
            ContextMenu context_menu = new ContextMenu();
            context_menu.SetValue(StyleProperty, Application.Current.Resources["ContextMenuStyle"]);
            context_menu.Background = new SolidColorBrush(Colors.Black);
            // DeleteTrack_CanExecute is passed as the command's can-execute check, so the item
            // reflects whether deletion is currently allowed.
            MenuItem delete_menu = new MenuItem() { Header = "删除音轨", Command = new RelayCommand(DeleteTrack_Executed, DeleteTrack_CanExecute) };
            delete_menu.SetValue(StyleProperty, Application.Current.Resources["dalroren.TrackViewMenuItem"]);
            delete_menu.Icon = new Image() { Source = StringToImageSource.LoadImage("/dalroren;component/Resources/delete_menu_icon.svg") };
            context_menu.Items.Add(delete_menu);
            this.ContextMenu = context_menu;
            // Items that depend on Track_Type and the model are added when the menu opens, because
            // both can change after construction.
            this.ContextMenuOpening += TrackViewBaseControl_ContextMenuOpening;
        }
        /// <summary>
        /// Returns false with no score file or in an AI project. Otherwise a singer track is
        /// deletable only if at least two singer tracks exist: a Count of 1 gives false, 2 gives
        /// true. MIDI and accompaniment tracks pass.
        /// </summary>
        private bool DeleteTrack_CanExecute(object sender)
        {
            if (this.MusicScoreFile == null)
                return false;
            if (this.MusicScoreFile.IsAIProject)
                return false;
            if (this.Track_Type == TrackType.Singer)
            {
                // 不能删除最后一个演唱轨
                if (this.MusicScoreFile.SingerTracks.Count <= 1)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Both items are created on first need and reused, and the Contains checks keep a single
        /// instance in the menu across repeated openings.
        /// </summary>
        private MenuItem change_instrument_menu = null;
        private MenuItem add_acc_template_menu = null;
        private void TrackViewBaseControl_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            if (this.Track_Type == TrackType.MIDI)
            {
                if (change_instrument_menu == null)
                {
                    change_instrument_menu = new MenuItem() { Header = "更换乐器", 
                        Command = new RelayCommand(ChangeInstrument_Executed) };

                    change_instrument_menu.Icon = new Image() { 
                        Source = StringToImageSource.LoadImage("/dalroren;component/Resources/switch_icon.svg") };
                    change_instrument_menu.SetValue(StyleProperty, Application.Current.Resources["dalroren.TrackViewMenuItem"]);
                }
                // Percussion MIDI tracks do not get the change-instrument item.
                if (!MusicScoreFile.IsPercussionMIDITrack(this.TrackID))
                {
                    if(!this.ContextMenu.Items.Contains(change_instrument_menu))
                        this.ContextMenu.Items.Add(change_instrument_menu);
                }
            }
            else if(this.Track_Type == TrackType.Accompaniment)
            {
                // The change-accompaniment item is offered only in AI projects.
                if(this.MusicScoreFile.IsAIProject)
                {
                    if (add_acc_template_menu == null)
                    {
                        add_acc_template_menu = new MenuItem()
                        {
                            Header = "更换伴奏",
                            Command = new RelayCommand(AddAccompanimentTemplate)
                        };

                        add_acc_template_menu.Icon = new Image()
                        {
                            Source = StringToImageSource.LoadImage("/dalroren;component/Resources/switch_icon.svg")
                        };
                        add_acc_template_menu.SetValue(StyleProperty, Application.Current.Resources["dalroren.TrackViewMenuItem"]);
                    }
                    if (!this.ContextMenu.Items.Contains(add_acc_template_menu))
                        this.ContextMenu.Items.Add(add_acc_template_menu);
                }
            }
        }
        /// <summary>
        /// Rescales Height from the current rendered height. For example, ActualHeight 64 with last
        /// scale 1 and new y 1.5 gives 64 / 1 * 1.5 = 96.
        /// </summary>
        public virtual void ChangeScale(double x, double y)
        {
            last_scale_y = scale_y;
            last_scale_x = scale_x;
            scale_x = x;
            scale_y = y;
            double new_height = source_height / this.ActualHeight;
            double new_width = source_width / this.ActualWidth;
            Height = ActualHeight / last_scale_y * scale_y;
        }
        /// <summary>
        /// Only stores the workspace geometry; the base class does not redraw here, so any redraw
        /// is up to an override.
        /// </summary>
        public virtual void SetSourceArea(double conent_height, double content_width, double visual_width, double visual_height, double hori_offset, double vert_offset, double source_scale_x, double source_scale_y)
        {
            this.source_width = content_width;
            this.source_height = conent_height;

            this.source_visual_width = visual_width;
            this.source_visual_height = visual_height;
            source_vert_offset = vert_offset;
            source_hori_offset = hori_offset;

            this.source_scale_x = source_scale_x;
            this.source_scale_y = source_scale_y;
        }
        /// <summary>
        /// Only stores the colour; overrides decide how it is shown.
        /// </summary>
        public virtual void ChangeColor( uint color)
        {
            combind_color = color;
        }
        /// <summary>
        /// Unpacks an ARGB uint byte by byte; for example, 0x80FF0000 gives alpha 0x80, red 0xFF,
        /// green 0 and blue 0.
        /// </summary>
        protected static Color converToColor( uint color)
        {
            byte a = (byte)((color >> 24) & 0xff);
            byte r = (byte)((color >> 16) & 0xff);
            byte g = (byte)((color >> 8) & 0xff);
            byte b = (byte)((color >> 0) & 0xff);
            return Color.FromArgb(a, r, g, b);
        }
        /// <summary>
        /// Keeps the RGB bytes and replaces alpha with 0xFF * fraction, truncated. A fraction of
        /// 0.5 gives alpha 127 (0x7F), and the original alpha is discarded.
        /// </summary>
        public static uint alphaEvaluator(float fraction, uint color)
        {
            uint r = (color >> 16) & 0xFF;
            uint g = (color >> 8) & 0xFF;
            uint b = (color >> 0) & 0xFF;
            uint new_alpha = (uint)(0xFF * fraction);
            return (new_alpha << 24) | (r << 16) | (g << 8) | b;
        }
        /// <summary>
        /// 选中删除音轨
        /// </summary>
        /// <param name="sender"></param>
        private void DeleteTrack_Executed(object sender)
        {
            // Removes the track through TrackerManager.CurrentFile, not this control's own
            // MusicScoreFile; with no current file the null-conditional makes each branch do
            // nothing.
            if(Track_Type == TrackType.Accompaniment)
            {
                TrackerManager.CurrentFile?.RemoveAccompaniment(TrackID);
            }
            else if (Track_Type == TrackType.Singer)
            {
                TrackerManager.CurrentFile?.RemoveSingerTrack(TrackID);
            }
            else if (Track_Type == TrackType.MIDI)
            {
                TrackerManager.CurrentFile?.RemoveMIDITrack(TrackID);
            }
        }
        private void AddAccompanimentTemplate(object sender)
        {
            OnAddAccompanimentTemplate?.Invoke(sender, EventArgs.Empty);
        }
        /// <summary>
        /// 改变颜色
        /// </summary>
        /// <param name="sender"></param>
        private void ChangeColor_Executed(object sender)
        {
            // Opens a WinForms colour dialog and raises OnColorChange only on OK. The cast from
            // ToArgb's int to uint keeps the same ARGB bit pattern.
            System.Windows.Forms.ColorDialog color_dialog = new System.Windows.Forms.ColorDialog();
            color_dialog.AllowFullOpen = true;
            color_dialog.FullOpen = true;
            color_dialog.ShowHelp = true;
            if (color_dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                OnColorChange?.Invoke(this, (uint)color_dialog.Color.ToArgb());
            }
        }

        private void ChangeInstrument_Executed(object sender)
        {
            if(model == null)
            {
                return;
            }
            // The program and name calls below take no track ID, so this track is made the model's
            // selected one first when it is not already.
            var selected = model.GetSelectedSinger();
            if(selected == null || selected.id != this.TrackID)
            {
                model.SelectSinger(this.TrackID);
            }
            // Modal dialog seeded with the track's current program and name, centred over the main
            // window; the model changes only when it returns true.
            var instrument_win = new InstrumentsSelect(model.GetTrackProgram(), model.GetTrackName());
            instrument_win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            instrument_win.Owner = Application.Current.MainWindow;
            var result = instrument_win.ShowDialog();
            if (result == true)
            {
                model.SetTrackProgram( 0, instrument_win.program_);
                if(!instrument_win.name_changed)
                {
                    model.SetTrackName(instrument_win.name_);
                }
            }
        }

        /// <summary>
        /// Hook run by the GridModel setter; empty in the base class.
        /// </summary>
        protected virtual void OnModelChanged()
        {
        }

        /// <summary>
        /// Draws nothing in the base class; derived controls supply the drawing.
        /// </summary>
        protected override void OnRender( DrawingContext drawingContext)
        {
        }
    }
}
