/*
 * Shows one track header: it mirrors a track's volume, mute, solo, reverb program, name and image
 * from MusicScoreFile, and writes user edits back through SetMasterVolume, SetEQ, Solo and
 * SetTrackInfo. Handlers for the model's volume, EQ and data events are attached by OnLoaded or
 * OnModelChanged, whichever runs first, and detached in OnUnloaded; inited_changed_event prevents
 * attaching them twice. Two guard flags stop programmatic UI updates from echoing back into the
 * model: ui_updateing for the volume and EQ handlers, and handle_selection for the reverb combo
 * box. Dialogs handle singer choice, EQ selection and MIDI track renaming.
 */
using System;
using dalroren.CommonControl;
using dalroren.model;
using dalroren.Statistics;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using dalroren.Player;

namespace dalroren.components
{
    public partial class SingerTrackHeader : TrackViewBaseControl
    {
        public event EventHandler<string> SlienceChanged;
        public event EventHandler OnAddAccompanimentTemplate;
        /// <summary>
        /// True while this control's three handlers are attached to MusicScoreFile; reset on unload
        /// so a later load attaches them again.
        /// </summary>
        private bool inited_changed_event;
        /// <summary>
        /// Set during OnModelChanged so that callbacks fired by writing control values do not push
        /// those values back to the model.
        /// </summary>
        private bool ui_updateing = false;
        private double height_ratio = 1;
        private bool active = false;
        private List<string> reverb_programs_ = new List<string>();
        /// <summary>
        /// Cleared around each programmatic SelectedItem assignment so Reverb_SelectionChanged
        /// ignores it and only user picks reach SetEQ.
        /// </summary>
        private bool handle_selection = true;
        public SingerTrackHeader()
        {
            InitializeComponent();
            foreach (var program in ReverbPrograms.Programs())
            {
                reverb_programs_.Add(program);
            }
            ReverbComboBox.ItemsSource = reverb_programs_;

            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }
        private void OnTrackVolumeChanged(string track_id, StereoVolume volume)
        {
            // Solo state is refreshed on every track's volume event, before the id filter; only
            // mute is tied to this track's own event.
            Solo.IsChecked = this.MusicScoreFile != null && this.MusicScoreFile.IsSolo(TrackID);
            if (track_id != TrackID)
            {
                return;
            }
            MuteBtn.IsChecked = volume.Mute;
        }
        private void OnDataChanged(CommandData pre, CommandData current, CommandChange change)
        {
            if (change.IsTrackChanged())
            {
                Solo.IsChecked = this.MusicScoreFile != null && this.MusicScoreFile.IsSolo(TrackID);
            }
            if (change.TrackNameChanged)
            {
                TrackName = MusicScoreFile.GetTrack(TrackID)?.Name;
            }
        }
        public void OnTrackEQChanged(string track_id, string eq_program)
        {
            if (track_id != TrackID)
            {
                return;
            }
            // The combo box items come from ReverbPrograms.Programs(), so the model value goes
            // through GetProgramName to find the matching item.
            var name = ReverbPrograms.GetProgramName(eq_program);
            handle_selection = false;
            ReverbComboBox.SelectedItem = name;
            handle_selection = true;
        }
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (this.MusicScoreFile != null)
            {
                var track = this.MusicScoreFile.GetTrack(TrackID);
                if (!inited_changed_event)
                {
                    inited_changed_event = true;
                    this.MusicScoreFile.TrackVolumeChangedEvent += OnTrackVolumeChanged;
                    this.MusicScoreFile.DataChangedEvent += OnDataChanged;
                    this.MusicScoreFile.TrackEQChangedEvent += OnTrackEQChanged;
                }
                var volume = this.MusicScoreFile.GetMasterVolume(TrackID);
                // The model volume is a fraction scaled to the slider range, e.g. 0.5 with Maximum
                // 100 gives 50.
                Volume.Value = volume.Volume * Volume.Maximum;
                Solo.IsChecked = this.MusicScoreFile.IsSolo(TrackID);
                MuteBtn.IsChecked = volume.Mute;
                ReverbComboBox.IsEnabled = track.Type == TrackType.Singer;
                var name = ReverbPrograms.GetProgramName(track.EQProgram);
                handle_selection = false;
                ReverbComboBox.SelectedItem = name;
                handle_selection = true;
            }
            UpdateTrackImage();
            // These visibilities depend on Track_Type alone and are applied even without a model:
            // singer tracks show reverb and voice, MIDI tracks the editable name, accompaniment
            // tracks the file name.
            ReverbComboBox.Visibility = Track_Type == TrackType.Singer ? Visibility.Visible : Visibility.Collapsed;
            TrackNameBorder.Visibility = Track_Type == TrackType.MIDI ? Visibility.Visible : Visibility.Collapsed;
            FileNameControl.Visibility = Track_Type == TrackType.Accompaniment ? Visibility.Visible : Visibility.Collapsed;
            Voice.Visibility = Track_Type == TrackType.Singer ? Visibility.Visible : Visibility.Collapsed;
        }
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaches only when attached, so an unload with no prior attach leaves the model
            // untouched.
            if (this.MusicScoreFile != null && inited_changed_event)
            {
                this.MusicScoreFile.TrackVolumeChangedEvent -= OnTrackVolumeChanged;
                this.MusicScoreFile.TrackEQChangedEvent -= OnTrackEQChanged;
                this.MusicScoreFile.DataChangedEvent -= OnDataChanged;
                inited_changed_event = false;
            }
        }
        private void UpdateTrackImage()
        {
            var track = MusicScoreFile?.GetTrack(TrackID);
            // A missing track clears the image rather than keeping the previous one.
            TrackImage = track == null ? null : TrackUtilities.GetTrackImage(track);
        }
        protected override void OnModelChanged()
        {
            if (!inited_changed_event && this.MusicScoreFile != null)
            {
                inited_changed_event = true;
                this.MusicScoreFile.TrackVolumeChangedEvent += OnTrackVolumeChanged;
                this.MusicScoreFile.TrackEQChangedEvent += OnTrackEQChanged;
                this.MusicScoreFile.DataChangedEvent += OnDataChanged;
            }
            // Everything from here to the reset of ui_updateing writes control values that would
            // otherwise fire Volume_ValueChanged and EQProgram_SelectionChanged.
            ui_updateing = true;
            UpdateTrackImage();
            var track = this.MusicScoreFile.GetTrack(TrackID);
            var stereo_volume = track?.MasterVolume;
            // When the track is absent, the volume, solo and mute controls keep their previous
            // values.
            if (stereo_volume.HasValue)
            {
                Volume.Value = (float)(stereo_volume.Value.Volume * Volume.Maximum);
                Solo.IsChecked = this.MusicScoreFile.IsSolo(TrackID);
                MuteBtn.IsChecked = stereo_volume.Value.Mute;
            }
            if (track != null && track.Type == TrackType.Singer)
            {
                ReverbComboBox.IsEnabled = true;
                var name = ReverbPrograms.GetProgramName(track.EQProgram);
                handle_selection = false;
                ReverbComboBox.SelectedItem = name;
                handle_selection = true;
            }
            else
            {
                // Non-singer tracks hide the combo box and set it to the default program name,
                // again without triggering SetEQ.
                ReverbComboBox.IsEnabled = false;
                ReverbComboBox.Visibility = Visibility.Hidden;
                handle_selection = false;
                ReverbComboBox.SelectedItem = ReverbPrograms.DefaultProgramName;
                handle_selection = true;
            }
            ui_updateing = false;
        }
        public override void ChangeScale(double x, double y)
        {
            // Captures scale_x before the base call replaces it, so last_scale_x holds the
            // previous factor.
            last_scale_x = scale_x;
            base.ChangeScale(x, y);
        }

        public override void ChangeColor(uint color)
        {
            base.ChangeColor(color);
            // Active headers use full opacity and inactive ones an alpha of 0.1 on the color.
            Background = new SolidColorBrush(converToColor(alphaEvaluator(active ? 1 : 0.1f, color)));
        }
        public void Active(bool active)
        {
            this.active = active;
            // Recomputes the background from combind_color with the same alpha rule as
            // ChangeColor.
            Background = new SolidColorBrush(converToColor(alphaEvaluator(active ? 1 : 0.1f, combind_color)));
        }
        public override void SetSourceArea(double conent_height, double content_width, double visual_width, double visual_height
            , double hori_offset, double vert_offset, double _source_scale_x, double _source_scale_y)
        {
            base.SetSourceArea(conent_height, content_width, visual_width, visual_height, hori_offset, vert_offset, _source_scale_x, _source_scale_y);
            // Ratio of content height to rendered height, e.g. 400 over 100 gives 4; an
            // ActualHeight of 0 makes it infinite.
            height_ratio = conent_height / ActualHeight;
        }

        public void LyricChange(SortedList<long, LyricItem> list)
        {

        }

        private void UpdateVolume(bool mute)
        {
            // Balance starts at 0, so neither branch runs and both channel gains stay 1; a balance
            // of -0.25 would lower the right gain to 0.75.
            float balance = 0.0f;
            float volume_l = 1.0f;
            float volume_r = 1.0f;
            if (balance < 0)
            {
                volume_r = (float)(1 + balance);
            }
            else if (balance > 0)
            {
                volume_l = (float)(1 - balance);
            }
            // The slider position becomes a 0 to 1 fraction, e.g. 75 of Maximum 100 gives 0.75,
            // combined with the mute flag the caller passed.
            var volume = new StereoVolume((float)(Volume.Value / Volume.Maximum), volume_l, volume_r, mute);
            MusicScoreFile?.SetMasterVolume(TrackID, volume);
        }
        private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ui_updateing)
            {
                return;
            }
            UpdateVolume(false);
        }

        private void Balance_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ui_updateing)
            {
                return;
            }
            // A balance change rebuilds the whole StereoVolume and, like a volume change, passes
            // mute as false.
            UpdateVolume(false);
        }

        private void EQProgram_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ui_updateing) { return; }
            // Passes the selected item as the EQ value; unlike the reverb path, this is guarded by
            // ui_updateing rather than handle_selection.
            MusicScoreFile?.SetEQ(TrackID, (sender as ComboBox).SelectedItem as string);
        }

        public void SetMute(bool mute)
        {
            if (ui_updateing)
            {
                return;
            }
            UpdateVolume(mute);
        }
        private void OnSlienceChanged(object sender, RoutedEventArgs e)
        {
            // Subscribers receive this TrackID when checked and an empty string when unchecked.
            SlienceChanged?.Invoke(this, (sender as CheckBox).IsChecked == true ? TrackID : "");

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (Track_Type == TrackType.Singer)
            {
                // Preselects the singer whose name matches the current TrackName.
                var form = new SingerSelectForm(SingerList.Get().GetSinger(TrackName).Name);
                form.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                form.Owner = Application.Current.MainWindow;
                if (form.ShowDialog() == true)
                {
                    var sinfo = SingerList.Get().GetSinger(form.SelectedName);
                    // The singer info is passed only when its UserID is non-empty; otherwise only
                    // the name is stored.
                    MusicScoreFile?.SetTrackInfo(TrackID, form.SelectedName, string.IsNullOrEmpty(sinfo.UserID) ? null : sinfo);
                    UpdateTrackImage();

                    if (MusicScoreFile.GetTrack(TrackID) != null)
                    {
                        // The color is looked up from the name the model now holds for the track,
                        // not from the dialog selection.
                        var info = SingerList.Get().GetSinger(MusicScoreFile.GetTrack(TrackID)?.Name);
                        ChangeColor(info.Color);
                    }

                }
            }
            else if (Track_Type == TrackType.Accompaniment && MusicScoreFile.IsAIProject)
            {
                // Accompaniment tracks raise OnAddAccompanimentTemplate only in AI projects; other
                // track types do nothing on this click.
                OnAddAccompanimentTemplate?.Invoke(this, e);
            }

        }

        private void OnEQClicked(object sender, RoutedEventArgs e)
        {
            var form = new EQProgramSettingForm(MusicScoreFile?.GetEQ(TrackID));
            form.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            form.Owner = Application.Current.MainWindow;
            if (form.ShowDialog() == true)
            {
                // select_value from the dialog is written as the track's EQ only when the dialog
                // returns true.
                MusicScoreFile?.SetEQ(TrackID, form.select_value);
            }

        }

        private void OnMuteChanged(object sender, RoutedEventArgs e)
        {
            // Passes the inverse of the button's IsChecked to SetMute, which itself does nothing
            // while ui_updateing is set.
            SetMute(!MuteBtn.IsChecked);
        }

        private void OnSolo(object sender, RoutedEventArgs e)
        {
            MusicScoreFile?.Solo(TrackID, !Solo.IsChecked);
        }

        private void Reverb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!handle_selection) { return; }
            // Cleared while this handler runs, so a selection change set off re-entrantly by the
            // calls below is not handled again.
            handle_selection = false;
            var name = (string)ReverbComboBox.SelectedItem;
            var extra = new Dictionary<string, string>();
            // The current EQ is read before SetEQ, so the statistics record carries both the old
            // value (svar2) and the new name (svar3).
            extra["svar2"] = MusicScoreFile?.GetEQ(TrackID);
            extra["svar3"] = name;
            StatisticsService.GetInstance().Post(StatisticsID.ReverbClick, "点击", "修改混响", null, extra);
            MusicScoreFile?.SetEQ(TrackID, name);
            handle_selection = true;
        }

        private void OnVoice(object sender, RoutedEventArgs e)
        {
            // Inverts Voice's own check state on each call.
            Voice.IsChecked = !Voice.IsChecked;
        }
        private void OnEditTrackName(object sender, RoutedEventArgs e)
        {
            if (MusicScoreFile == null || Track_Type != TrackType.MIDI)
            {
                return;
            }
            // The dialog reopens, prefilled with the current TrackName, until a non-blank name is
            // applied or the dialog is cancelled.
            string name = "";
            do
            {
                InputForm form = new InputForm();
                form.Tips = "重命名MIDI音轨";
                form.Values = TrackName;
                form.Owner = Application.Current.MainWindow;
                if (!(form.ShowDialog() == true))
                {
                    break;
                }
                name = form.Values;
                // IsNullOrWhiteSpace already covers the empty case; blank input shows a message
                // and repeats the loop without changing the model.
                if (string.IsNullOrEmpty(name) || string.IsNullOrWhiteSpace(name))
                {
                    KMessageBox.Show("请输入MIDI音轨名称", "重命名MIDI音轨");
                }
                else
                {
                    MusicScoreFile.SetTrackInfo(TrackID, name, null);
                }
            } while (string.IsNullOrEmpty(name) || string.IsNullOrWhiteSpace(name));
        }
    }
}
