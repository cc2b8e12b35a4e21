/*
 * Round-trips a two-line song through the lyric exporters and the parser. MakeSong builds the song
 * in memory. The KRC and LRC tests save it to a temp file and read it back with LoadFile. The
 * other tests check LRC v2 word tags, KRC decoding of bad input, how ParseLine trims overlapping
 * words, and how DecodeLRC reads a byte-order mark.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace dalroren.Tests
{
    public class LyricParserTests
    {
        // 与 MainWindowModel.ExportLyric_Executed 一样组织歌词：行的开始时间为绝对时间，字的开始时间相对于行
        private static LyricParser MakeSong()
        {
            var parser = new LyricParser();
            parser.SetSong("测试");
            parser.SetSinger("歌手");
            parser.SetDuration(6000);
            var first = new LyricLine();
            first.AddUnit(new LyricUnit { Text = "你", StartTime = 0, Duration = 500 });
            first.AddUnit(new LyricUnit { Text = "好", StartTime = 500, Duration = 700 });
            first.SetStartTime(1000);
            first.SetDuration(1200);
            parser.AddLine(first);
            var second = new LyricLine();
            second.AddUnit(new LyricUnit { Text = "世界", StartTime = 0, Duration = 1500 });
            // 62340 ms is 1 min 2.34 s, the value the LRC test expects to see written as
            // [01:02.34].
            second.SetStartTime(62340);
            second.SetDuration(1500);
            parser.AddLine(second);
            return parser;
        }

        /// <summary>
        /// Only builds a fresh path in the temp folder with the given extension; the file is
        /// created by the caller.
        /// </summary>
        private static string TempFile(string ext)
        {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ext);
        }

        [Fact]
        public async Task KrcExportReadsBackLinesUnitsAndHeader()
        {
            string path = TempFile(".krc");
            using (var file = File.Create(path))
            {
                Assert.True(await MakeSong().SaveAs(file));
            }
            var parser = new LyricParser();
            using (var file = File.OpenRead(path))
            {
                Assert.True(await parser.LoadFile(file, false));
            }
            File.Delete(path);

            Assert.True(parser.IsKRC());
            Assert.Equal("测试", parser.GetHeader().Title);
            Assert.Equal("歌手", parser.GetHeader().Artist);
            Assert.Equal(6000, parser.GetHeader().TotalDuration);
            Assert.Equal(2, parser.GetLineCount());
            Assert.Equal("你好", parser.GetLineText(0));
            Assert.Equal(1000, parser.GetLine(0).GetStartTime());
            Assert.Equal(1200, parser.GetLine(0).GetDuration());
            // Unit start times come back relative to their line: 500, not 1000 + 500.
            Assert.Equal(500, parser.GetLine(0).GetUnit(1).StartTime);
            Assert.Equal(700, parser.GetLine(0).GetUnit(1).Duration);
            Assert.Equal("世界", parser.GetLineText(1));
            Assert.Equal(62340, parser.GetLine(1).GetStartTime());
        }

        [Fact]
        public async Task LrcExportReadsBackLineTimesToTheHundredth()
        {
            string path = TempFile(".lrc");
            using (var file = File.Create(path))
            {
                Assert.True(await MakeSong().SaveLrcFile(file, false));
            }
            string text = File.ReadAllText(path);
            // Line times are written as mm:ss.cc, so 1000 ms becomes 00:01.00 and 62340 ms becomes
            // 01:02.34, and each line ends with CRLF.
            Assert.Contains("[00:01.00]你好\r\n", text);
            Assert.Contains("[01:02.34]世界\r\n", text);

            var parser = new LyricParser();
            using (var file = File.OpenRead(path))
            {
                Assert.True(await parser.LoadFile(file, false));
            }
            File.Delete(path);

            Assert.False(parser.IsKRC());
            Assert.Equal(2, parser.GetLineCount());
            Assert.Equal("你好", parser.GetLineText(0));
            // The saved 1200 ms duration is lost here: LRC keeps no line lengths, so the first
            // line runs to the next line's start, 62340 − 1000 = 61340 ms.
            Assert.Equal(1000, parser.GetLine(0).GetStartTime());
            // LRC 行没有时长：取到下一行开始为止，最后一行 10 秒
            Assert.Equal(61340, parser.GetLine(0).GetDuration());
            Assert.Equal(62340, parser.GetLine(1).GetStartTime());
            Assert.Equal(10000, parser.GetLine(1).GetDuration());
        }

        [Fact]
        public void LrcV2ContentGivesEachWordItsAbsoluteTime()
        {
            string content = MakeSong().GetLRCContent(true);
            // In v2 each word's tag is absolute, the line start plus the unit's relative start: 你
            // at 1000 gives <00:01.00>, and 好 at 1000 + 500 gives <00:01.50>.
            Assert.StartsWith("[00:01.00]<00:01.00>你<00:01.50>好\r\n", content);
        }

        [Fact]
        public void KrcDecoderRefusesDataWithoutItsMagic()
        {
            // A short buffer that lacks the KRC header decodes to null, and an empty buffer makes
            // LoadKRCBuffer return false.
            Assert.Null(LyricDecoder.DecodeKRC(new byte[] { 0x6c, 0x72, 0x63, 0x31, 0x00 }));
            Assert.False(new LyricParser().LoadKRCBuffer(new byte[0], false));
        }

        [Fact]
        public void KrcWordsThatOverrunTheLineLoseTheirDuration()
        {
            var line = new LyricLine();
            line.SetDuration(1000);
            // Trace with a 1000 ms line: a covers 0 to 600. b starts at 400, inside a, so it is
            // moved to 600 and its duration is set to 0. c starts at 700 and would end at 1600,
            // past the line, so its duration is set to 0.
            line.ParseLine("[0,1000]<0,600,0>a<400,300,0>b<700,900,0>c");
            Assert.Equal(3, line.GetUnitCount());
            Assert.Equal(600, line.GetUnit(0).Duration);
            // 早于前一字结束：移到其结束处，时长清零
            Assert.Equal(600, line.GetUnit(1).StartTime);
            Assert.Equal(0, line.GetUnit(1).Duration);
            // 超出行长：时长清零
            Assert.Equal(0, line.GetUnit(2).Duration);
        }

        [Fact]
        public void LrcDecoderHonoursTheByteOrderMark()
        {
            // FF FE is the UTF-16 little-endian byte-order mark, the encoding Encoding.Unicode
            // produces, so the decoded text must equal the original string.
            var utf16 = new byte[] { 0xff, 0xfe }; 
            var body = System.Text.Encoding.Unicode.GetBytes("[00:00.10]歌");
            var all = new byte[utf16.Length + body.Length];
            utf16.CopyTo(all, 0);
            // The body goes right after the two mark bytes.
            body.CopyTo(all, 2);
            Assert.Equal("[00:00.10]歌", LyricDecoder.DecodeLRC(all));
        }
    }
}
