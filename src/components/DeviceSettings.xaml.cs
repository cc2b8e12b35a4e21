/*
 * A device dialog that lists MIDI input devices by name and audio output devices by product name.
 * It preselects the names saved in RegistryConfig. On OK it saves the chosen names, switches
 * MidiInput to the chosen input and resets the output device.
 */
using dalroren.CommonControl;
using dalroren.Player;
using Melanchall.DryWetMidi.Devices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace dalroren.components
{
    public partial class DeviceSettings : KForm
    {
        /// <summary>
        /// Returns -1 for an empty list, the position of str when it is found, and 0 otherwise. So
        /// if the saved device has gone, the first device is preselected.
        /// </summary>
        private int GetSelectIndex(List<string> list, string str)
        {
            if (list.Count <= 0)
            {
                return -1;
            }

            var i = list.IndexOf(str);
            if (i >= 0)
            {
                return i;
            }
            return 0;
        }

        private List<string> midi_input_;
        private List<string> audio_output_;

        public DeviceSettings()
        {
            midi_input_ = new List<string>();
            audio_output_ = new List<string>();
            // Only the names are kept. Each device object is disposed right after its name is
            // read.
            foreach (var item in InputDevice.GetAll())
            {
                midi_input_.Add(item.Name);
                item.Dispose();
            }
            // WaveOut device numbers run from 0 to DeviceCount - 1.
            for (int i = 0; i < NAudio.Wave.WaveOut.DeviceCount; i ++)
            {
                audio_output_.Add(NAudio.Wave.WaveOut.GetCapabilities(i).ProductName);
            }
            
            // The lists are filled before the controls exist and are attached only after
            // InitializeComponent has created the combo boxes.
            InitializeComponent();
            MIDIInputDevice.ItemsSource = midi_input_;
            if (midi_input_.Count == 0)
            {
                // With no devices, SelectedIndex stays -1, so OK_Click skips saving this setting.
                MIDIInputDevice.Text = "暂无设备！";
            }
            else
            {
                MIDIInputDevice.SelectedIndex = GetSelectIndex(midi_input_, RegistryConfig.Default.MIDIInput);
            }

            AuidoOutputDevice.ItemsSource = audio_output_;
            if (audio_output_.Count == 0)
            {
                AuidoOutputDevice.Text = "暂无设备！";
            }
            else
            {
                AuidoOutputDevice.SelectedIndex = GetSelectIndex(audio_output_, RegistryConfig.Default.AudioOutput);
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if(MIDIInputDevice.SelectedIndex >= 0)
            {
                // The selected index points into the same list used as ItemsSource, so it gives
                // back the displayed name.
                RegistryConfig.Default.MIDIInput = midi_input_[MIDIInputDevice.SelectedIndex];
                MidiInput.Get().Input = dalroren.Player.MidiInput.GetInputDevice(RegistryConfig.Default.MIDIInput);
            }

            if(AuidoOutputDevice.SelectedIndex >= 0)
            {
                RegistryConfig.Default.AudioOutput = audio_output_[AuidoOutputDevice.SelectedIndex];
                MIDIOutput.Get().ResetOutDevice();
            }

            // Called once both choices have been written, then the dialog closes.
            Properties.Settings.Default.Save();
            this.Close();
        }
    }
}
