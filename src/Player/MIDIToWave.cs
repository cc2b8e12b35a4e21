/*
 * Renders a MIDI file to a WAV file offline: FluidSynth plays the file with the SoundFont the MIDI
 * output uses, timed by the samples it writes instead of the clock, so the file is written as
 * fast as it can be computed.
 */
using System;

namespace dalroren.Player
{
    public static class MIDIToWave
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public static bool ToWave(string midi_path, string wave_path)
        {
            try
            {
                using (var settings = new global::Fluidsynth.Settings())
                {
                    settings["audio.file.name"].StringValue = wave_path;
                    settings["audio.file.type"].StringValue = "wav";
                    settings["player.timing-source"].StringValue = "sample";
                    settings["synth.midi-bank-select"].StringValue = "mma";
                    settings["synth.gain"].DoubleValue = 0.5;
                    using (var synth = new global::Fluidsynth.Synth(settings))
                    {
                        synth.LoadSoundFont(MIDIOutput.Get().SoundFontPath, true);
                        using (var player = new global::Fluidsynth.Player(synth))
                        {
                            player.Add(midi_path);
                            using (var renderer = new global::Fluidsynth.FileRenderer(synth))
                            {
                                player.Play();
                                while (player.Status == global::Fluidsynth.FluidPlayerStatus.Playing)
                                {
                                    renderer.ProcessBlock();
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "MIDI转换WAV失败：" + midi_path);
                return false;
            }
        }
    }
}
