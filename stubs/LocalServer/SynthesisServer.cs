// Stand-in for the synthesis service (vsinger.example: add_picth_line_task,
// get_picth_line_result, pc_synthetize_task, get_pc_synthetize_result, then the download of the
// result). A plain renderer: a task is known by the MD5 of the track data sent; its pitch line has
// one value every 10 ms, the MIDI note number sounding then (0 between notes): where a note sounds,
// the value of the pitch_line sent with the notes where it has one above 0, else the note's pitch.
// The synthesized file is a 16 kHz mono WAV of sine tones at the frequencies of those note numbers,
// as long as the notes.
// Results are finished (2) at once. Errors come as status 0 with a message in "error".
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LocalServer
{
    public sealed partial class StandInServer
    {
        private const string synthesis_host_ = "vsinger.example";
        private const int sample_rate_ = 16000;
        private readonly Dictionary<string, double[]> pitch_tasks_ = new Dictionary<string, double[]>();
        private readonly Dictionary<string, byte[]> synthesized_ = new Dictionary<string, byte[]>();

        private void AddSynthesisRoutes()
        {
            Route(synthesis_host_, "/v1/makesong/add_picth_line_task", r => NewTask(r, pitch_tasks_, PitchLine));
            Route(synthesis_host_, "/v1/makesong/pc_synthetize_task", r => NewTask(r, synthesized_, body => Render(PitchLine(body))));
            Route(synthesis_host_, "/v1/makesong/get_picth_line_result", r =>
            {
                if (!pitch_tasks_.TryGetValue(r.Query["synthetize_hash"] ?? "", out double[] line))
                {
                    return SynthesisError("no such task");
                }
                return Ok(new JObject { { "status", 2 }, { "pitch_line", new JArray(line) } });
            });
            Route(synthesis_host_, "/v1/makesong/get_pc_synthetize_result", r =>
            {
                string hash = r.Query["synthetize_hash"] ?? "";
                if (!synthesized_.ContainsKey(hash))
                {
                    return SynthesisError("no such task");
                }
                return Ok(new JObject { { "result", new JObject { { "status", 2 }, { "synthetize_url", "https://" + synthesis_host_ + "/v1/file/" + hash + ".wav" } } } });
            });
            RouteFiles(synthesis_host_, "/v1/file/", r =>
            {
                string hash = Path.GetFileNameWithoutExtension(r.Path);
                return synthesized_.TryGetValue(hash, out byte[] wav) ? Reply.Bytes(wav, "audio/wav") : Reply.NotFound();
            });
        }

        private static Reply NewTask<T>(Received r, Dictionary<string, T> tasks, Func<JObject, T> make)
        {
            var body = BodyJson(r);
            var notes = body["pitchList"] as JArray;
            if (notes == null || notes.Count == 0)
            {
                return SynthesisError("no notes");
            }
            string hash = Md5(r.Body);
            tasks[hash] = make(body);
            return Ok(new JObject { { "synthetize_hash", hash } });
        }

        private static double[] PitchLine(JObject body)
        {
            var notes = (JArray)body["pitchList"];
            var sent = body["pitch_line"] as JArray;
            double end = notes.Max(n => n.Value<double>("startTime") + n.Value<double>("duration"));
            var line = new double[(int)Math.Ceiling(end / 10)];
            foreach (var note in notes.Where(n => n.Value<int?>("pause") != 1 && n.Value<int?>("ventilate") != 1))
            {
                int first = (int)(note.Value<double>("startTime") / 10);
                int last = (int)Math.Ceiling((note.Value<double>("startTime") + note.Value<double>("duration")) / 10);
                for (int i = first; i < last && i < line.Length; i++)
                {
                    line[i] = sent != null && i < sent.Count && (double)sent[i] > 0 ? (double)sent[i] : note.Value<double>("pitch");
                }
            }
            return line;
        }

        private static byte[] Render(double[] line)
        {
            int samples = line.Length * sample_rate_ / 100;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write("RIFF".ToCharArray());
                writer.Write(36 + samples * 2);
                writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(sample_rate_);
                writer.Write(sample_rate_ * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write("data".ToCharArray());
                writer.Write(samples * 2);
                double phase = 0;
                for (int i = 0; i < samples; i++)
                {
                    double tone = line[i * 100 / sample_rate_];
                    phase += 2 * Math.PI * 440 * Math.Pow(2, (tone - 69) / 12) / sample_rate_;
                    writer.Write((short)(tone > 0 ? 8000 * Math.Sin(phase) : 0));
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static Reply SynthesisError(string message)
        {
            return Reply.Json(new JObject { { "status", 0 }, { "error", message } });
        }
    }
}
