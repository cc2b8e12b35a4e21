/*
 * Holds one song's lyrics in memory (a header, the timed source lines and any number of
 * translation or transliteration line sets) and converts them to and from KRC and LRC files or
 * strings. Loading picks a path by file extension and decodes through LyricDecoder. Load then
 * splits the text into rows, sends tag rows to the header and the other rows to KRC or LRC line
 * parsing, and finally fixes up timing: translations are aligned for KRC, line durations are
 * derived for LRC. Translation sets come from a base64 JSON language tag or from
 * AddTranslationLyric, and the code keeps them index-aligned with the source lines. Saving writes
 * plain or word-timed LRC text, or a KRC encoding of the header plus line content, and then raises
 * the save notification.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace dalroren
{
    public class LyricParser
    {
        /// <summary>
        /// Every list starts empty here. ClearLyric later empties the lists rather than replacing
        /// them, so these list fields are never null after construction.
        /// </summary>
        public LyricParser()
        {
            lyricHeader_ = new LyricHeader();
            lyricLines_ = new List<LyricLine>();
            translationLyrics_ = new List<TranlationLyric>();
        }

        /// <summary>
        /// Appends to the source lines only. Existing translation sets are not extended, so a later
        /// index lookup past their end falls back to an empty line.
        /// </summary>
        public void AddLine(LyricLine line)
        {
            lyricLines_.Add(line);
        }

        /// <summary>
        /// The extension test lowercases the whole path, so ".KRC" and ".krc" behave the same. Any
        /// other extension returns false without reading the stream.
        /// </summary>
        public async Task<bool> LoadFile(FileStream file, bool onlyParseHeader) 
        {
            String name = file.Name.ToLower();
            if (name.EndsWith(".krc"))
                return await LoadKRCFile(file, onlyParseHeader);
            else if (name.EndsWith(".lrc"))
                return await LoadLRCFile(file);

            return false;
        }

        /// <summary>
        /// Uses +=, so each call adds another subscriber; registering the same delegate twice makes
        /// it run twice per save.
        /// </summary>
        public void SetSaveNotify(SaveDelegate notify)
        {
            saveNotify_ += notify;
        }

        /// <summary>
        /// Unlike LoadKRCFile, this marks the parser as KRC before Load runs, so IsKRC reports true
        /// even when a header-only parse returns early.
        /// </summary>
        public bool LoadKRCBuffer(byte[] buffer, bool onlyParseHeader)
        {
            if (buffer == null || buffer.Length == 0)
                return false;

            byte[] content = LyricDecoder.DecodeKRC(buffer);
            string lyricStream = System.Text.Encoding.UTF8.GetString(content);
            if (String.IsNullOrEmpty(lyricStream))
                return false;
            lyricType_ = true;

            return Load(lyricStream, true, onlyParseHeader);
        }

        /// <summary>
        /// Builds the same line body that SaveLrcFile writes, but without header tags or the three
        /// prefix bytes; an empty line list yields "".
        /// </summary>
        public string GetLRCContent(bool isLrcV2)
        {
            if (lyricLines_.Count == 0)
                return "";

            StringBuilder stringBuilder = new StringBuilder();
            try
            {
                foreach (var line in lyricLines_)
                {
                    // Word-timed form: the line start in square brackets, then each unit as an
                    // angle-bracketed absolute time followed by its text.
                    if (isLrcV2)
                    {
                        string timeString = FormatTimeMs(line.GetStartTime());
                        stringBuilder.AppendFormat("[{0}]", timeString);

                        int size = line.GetUnitCount();
                        for (int i = 0; i < size; i++)
                        {
                            LyricUnit lyricUnit = line.GetUnit(i);
                            // Unit start times are offsets within the line, so the line start is
                            // added. For example, line start 61500 plus unit offset 250 gives
                            // 61750, which prints as 01:01.75.
                            stringBuilder.AppendFormat("<{0}>{1}",
                                    FormatTimeMs(line.GetStartTime() + lyricUnit.StartTime),
                                    lyricUnit.Text);
                        }
                        stringBuilder.Append("\r\n");
                    }
                    else
                    {
                        string text = line.GetText();
                        string timeString = FormatTimeMs(line.GetStartTime());
                        stringBuilder.AppendFormat("[{0}]{1}\r\n", timeString, text);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure part-way is logged and the text built so far is still returned.
                Logger.Error(ex);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns false when the stream is null or not writable, or when there are no lines.
        /// Otherwise it writes at the stream's current position and returns true.
        /// </summary>
        public async Task<bool> SaveLrcFile(FileStream file, bool isLrcV2)
        {
            if (file == null || !file.CanWrite)
                return false;

            if (lyricLines_.Count == 0)
                return false;

            StringBuilder stringBuilder = new StringBuilder();
            try
            {
                // Header tags come first, one per row; total and offset share a single row.
                stringBuilder.AppendFormat("[ar:{0}]\r\n"+
                                "[ti:{1}]\r\n"+
                                "[by:{2}]\r\n"+
                                "[al:{3}]\r\n"+
                                "[sign:{4}]\r\n"+
                                "[total:{5}][offset:{6}]\r\n",
                                lyricHeader_.Artist, lyricHeader_.Title,
                                lyricHeader_.Editor, lyricHeader_.Album,
                                lyricHeader_.Sign, lyricHeader_.TotalDuration, lyricHeader_.Offset);
                       
                foreach (var line in lyricLines_)
                {
                    if (isLrcV2)
                    {
                        string timeString = FormatTimeMs(line.GetStartTime());
                        stringBuilder.AppendFormat("[{0}]", timeString);

                        int size = line.GetUnitCount();
                        for (int i = 0; i < size; i++)
                        {
                            LyricUnit lyricUnit = line.GetUnit(i);
                            stringBuilder.AppendFormat("<{0}>{1}",
                                    FormatTimeMs(line.GetStartTime() + lyricUnit.StartTime),
                                    lyricUnit.Text);
                        }
                        stringBuilder.Append("\r\n");
                    }
                    else
                    {
                        string text = line.GetText();
                        string timeString = FormatTimeMs(line.GetStartTime());
                        stringBuilder.AppendFormat("[{0}]{1}\r\n", timeString, text);
                    }
                }
            }
            catch (Exception ex)
            {
                // As in GetLRCContent, a partial body after an exception is still written to the
                // file.
                Logger.Error(ex);
            }

            // The fixed three-byte prefix is placed before the UTF-8 encoded text.
            var bom = new byte[] { 0xEF, 0xBB, 0xBF };
            bom = bom.Concat(System.Text.Encoding.UTF8.GetBytes(stringBuilder.ToString())).ToArray();
            await file.WriteAsync(bom, 0, bom.Length);

            // Subscribers run only after the write has completed, and only on this success path.
            this.saveNotify_?.Invoke(this);

            return true;
        }

        /// <summary>
        /// Unlike SaveLrcFile, there is no empty-lines check. The header alone, which always
        /// carries the language tag, is encoded and written.
        /// </summary>
        public async Task<bool> SaveAs(FileStream file)
        {
            if (file == null || !file.CanWrite)
                return false;

            var lyric = LyricDecoder.EncodeKRC(ToUTF8StringWithBOM());
            await file.WriteAsync(lyric, 0, lyric.Length);

            this.saveNotify_?.Invoke(this);

            return true;
        }

        public int GetLineCount()
        {
            return lyricLines_.Count;
        }

        /// <summary>
        /// Indexes at or past the end give an empty string.
        /// </summary>
        public string GetLineText(int line)
        {
            if (line >= lyricLines_.Count)
                return String.Empty;
            return lyricLines_[line].GetText();
        }

        /// <summary>
        /// Scans every translation set and keeps the last match. It returns empty when no set has
        /// this type and language, or when the index falls outside that set.
        /// </summary>
        public string GetLineTextByType(int line, LyricType lyricType)
        {
            string text = String.Empty;
            for (int i = 0; i < translationLyrics_.Count; i++)
            {
                if (lyricType.first == translationLyrics_[i].first.first
                    && lyricType.second == translationLyrics_[i].first.second)
                {
                    if (line >= 0 && line < translationLyrics_[i].second.Count)
                        text = translationLyrics_[i].second[line].GetText();
                }
            }
            return text;
        }

        /// <summary>
        /// A valid index returns the stored line itself, so changes made by the caller affect the
        /// parser. Any invalid index returns a fresh, unattached line.
        /// </summary>
        public LyricLine GetLine(int line)
        {
            if (lyricLines_ == null || lyricLines_.Count == 0 || line >= lyricLines_.Count 
                || line < 0)
            {
                return new LyricLine();
            }

            return lyricLines_[line];
        }

        /// <summary>
        /// Never returns null. A miss yields a new empty LyricLine, while a hit returns the stored
        /// translation line itself.
        /// </summary>
        public LyricLine GetTranslationLine(int line, LyricType type)
        {
            LyricLine text = null;

            // A SOURCE language short-circuits to the main lines whatever the translation type is.
            if (type.second == LanguageType.SOURCE)
                return GetLine(line);

            for (int i = 0; i < translationLyrics_.Count; i++)
            {
                var thisType = translationLyrics_[i].first;
                if (type.first == thisType.first && type.second == thisType.second)
                {
                    if (line >= 0 && line < translationLyrics_[i].second.Count)
                        text = translationLyrics_[i].second[line];
                }
            }

            if (text == null)
                text = new LyricLine();
            return text;
        }

        /// <summary>
        /// The header object is replaced, not reset, so references obtained earlier from GetHeader
        /// stop tracking the parser. lyricType_ is left unchanged.
        /// </summary>
        public void ClearLyric()
        {
            lyricHeader_ = new LyricHeader();
            lyricLines_.Clear();
            translationLyrics_.Clear();
        }

        public LyricHeader GetHeader()
        {
            return lyricHeader_;
        }

        public void SetTotalOffset(int offset)
        {
            lyricHeader_.Offset = offset;
        }

        /// <summary>
        /// Writes a '$' followed by eight uppercase hex digits: 255 becomes "$000000FF", and -1
        /// becomes "$FFFFFFFF".
        /// </summary>
        public void SetKRCID(int KRCID)
        {
            lyricHeader_.ID = string.Format("${0:X8}", KRCID);
        }

        /// <summary>
        /// A '$' anywhere selects hex parsing after stripping '$' from both ends: "$000000FF" gives
        /// 255, and "$FFFFFFFF" round-trips to -1. Without a '$' the text is parsed as decimal, and
        /// non-numeric text throws FormatException.
        /// </summary>
        public int GetKRCID()
        {
            int ID = 0;
            if (lyricHeader_.ID.IndexOf('$') >= 0)
            {
                ID = Convert.ToInt32(lyricHeader_.ID.Trim('$'), 16);
            }
            else
            {
                ID = Convert.ToInt32(lyricHeader_.ID);
            }

            return ID;
        }

        public void SetSinger(string singer)
        {
            lyricHeader_.Artist = singer;
        }

        public void SetSong(string song)
        {
            lyricHeader_.Title = song;
        }

        public void SetNickname(string nickname)
        {
            lyricHeader_.Editor = nickname;
        }

        public void SetDuration(int ms)
        {
            lyricHeader_.TotalDuration = ms;
        }

        private void SetHash(string hash)
        {
            lyricHeader_.Hash = hash;
        }

        /// <summary>
        /// Only source lines shift; translation lines keep the start times that were copied into
        /// them earlier.
        /// </summary>
        public void IncreaseLineTime(int time)
        {
            foreach (var item in lyricLines_)
            {
                // Shifted times are clamped at zero: a line at 300 moved by -500 lands on 0, not
                // -200.
                item.SetStartTime(Math.Max(item.GetStartTime() + time, 0));
                item.UpdateContent();
            }
        }

        /// <summary>
        /// The returned list is new, but its LyricType elements are the same objects held
        /// internally.
        /// </summary>
        public List<LyricType> GetOtherLyricTypes()
        {
            List<LyricType> lyricTypes = new List<LyricType>();
            foreach (var item in translationLyrics_)
            {
                lyricTypes.Add(item.first);
            }
            return lyricTypes;
        }

        /// <summary>
        /// Returns the internal list itself, so edits to it are live. With no match it returns a
        /// new empty list.
        /// </summary>
        public List<LyricLine> GetLyricLineByType(LyricType type)
        {
            foreach (var item in translationLyrics_)
            {
                if (item.first.first == type.first && item.first.second == type.second)
                {
                    return item.second;
                }
            }
            return new List<LyricLine>();
        }

        /// <summary>
        /// Only the first existing set with the same translation type is examined here. A second
        /// transliteration is always rejected, and a semantic set is accepted only when that first
        /// set's language differs. AddSemanticTranslationLyric then checks all sets for an exact
        /// duplicate.
        /// </summary>
        public bool AddTranslationLyric(TranslationType transType, LanguageType language, List<List<String>> content)
        {
            foreach (var item in translationLyrics_)
            {
                // Example: with semantic/JAPANESE present, adding semantic/KOREAN reaches the
                // language check, finds JAPANESE != KOREAN, and delegates; adding
                // semantic/JAPANESE returns false.
                if (item.first.first == transType)
                {
                    if (transType == TranslationType.SEMANTIC_TRANSLATION)
                    {
                        if (item.first.second != language)
                        {
                            return AddSemanticTranslationLyric(transType, language, content);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    return false;
                }
            }
            if (transType == TranslationType.PHONETIC_TRANSLITERATION)
            {
                return AddTransliterationLyric(content);
            }
            else
            {
                return AddSemanticTranslationLyric(transType, language, content);
            }
        }

        /// <summary>
        /// Removes only the first entry matching both type and language, and reports whether one
        /// was found.
        /// </summary>
        public bool DeleteTranslationLyric(TranslationType transType, LanguageType language)
        {
            for (int i = 0; i < translationLyrics_.Count; i++)
            {
                if (translationLyrics_[i].first.first == transType
                    && translationLyrics_[i].first.second == language)
                {
                    translationLyrics_.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }


        public bool IsKRC()
        {
            return lyricType_;
        }

        /// <summary>
        /// A null decode result or empty text means failure, and existing lyrics are left untouched
        /// because Load never runs.
        /// </summary>
        private async Task<bool> LoadKRCFile(FileStream file, bool onlyParseHeader)
        {            
            var content = await LyricDecoder.DecodeKRC(file);
            if (content == null) 
                return false;

            string lyricStream = System.Text.Encoding.UTF8.GetString(content);
            if (String.IsNullOrEmpty(lyricStream))
                return false;
            return Load(lyricStream, true, onlyParseHeader);
        }

        private async Task<bool> LoadLRCFile(FileStream file)
        {
            string lyricStream = await LyricDecoder.DecodeLRC(file);
            if (String.IsNullOrEmpty(lyricStream))
                return false;

            return Load(lyricStream, false, false);
        }

        /// <summary>
        /// Header rows are recognised anywhere in the stream, and a row matching the tag pattern is
        /// never parsed as a lyric line. Exceptions from header parsing (bad base64 or JSON,
        /// non-numeric total or offset) are not caught on this path.
        /// </summary>
        private bool Load(string lyricStream, bool KRC, bool onlyParseHeader)
        {
            ClearLyric();

            // Splitting on '\n' and then trimming '\r' accepts both LF and CRLF line endings;
            // blank rows are skipped.
            String[] rows = lyricStream.Split('\n');
            foreach (var item in rows)
            {
                String line = item.Trim('\r');

                if (line.Length <= 0)
                    continue;

                Match match = Regex.Match(line, krcHeaderRegex_);
                if (match != null && match.Success)
                {
                    FillKRCHeader(match, onlyParseHeader);
                    continue;
                }

                // Header-only mode stops at the first non-tag row, before lyricType_ is set and
                // before any timing fix-up.
                if (onlyParseHeader)
                    return true;

                if (KRC)
                    FillKRCLine(line);
                else
                    FillLRCLine(line);
            }

            // This fix-up must follow all rows: translation sets from the language tag were read
            // before the lines existed and can only be aligned now.
            lyricType_ = KRC;
            if (!lyricType_)
            {
                FormalizeLrc();
            }
            else
            {
                ReorganizeLyricData();
            }

            return true;
        }

        /// <summary>
        /// Expects base64 of UTF-8 JSON shaped like
        /// {"version":1,"content":[{"type":t,"language":l,"lyricContent":[[unit texts], ...]}]},
        /// the same shape TranslationLyricToJSON writes. A version below 1.0 or a missing or empty
        /// content array adds nothing.
        /// </summary>
        private void ParseLanguage(string value)
        {
            // Invalid base64 makes FromBase64String throw, and invalid JSON makes JObject.Parse
            // throw. Neither is caught here.
            byte[] bytes = System.Convert.FromBase64String(value);
            string content = System.Text.Encoding.UTF8.GetString(bytes);

            JObject jsonLyrics = JObject.Parse(content);
            if (jsonLyrics == null)
            {
                return;
            }

            double version = jsonLyrics.Value<double?>("version") ?? 0;
            if (version < 1.0)
                return;

            JArray parentNode = jsonLyrics["content"] as JArray;
            if (parentNode == null || parentNode.Count <= 0)
            {
                return;
            }

            for (int i = 0; i < parentNode.Count; i++)
            {
                JToken transLyricsNode = parentNode[i];
                if (transLyricsNode == null)
                    continue;

                int transType = transLyricsNode.Value<int?>("type") ?? -1;
                LyricType lyricType = new LyricType();
                // The type is clamped into 0..1: a missing type (-1) becomes 0, which is
                // transliteration, and 5 becomes 1, which is semantic.
                lyricType.first = (TranslationType)Math.Max(Math.Min(transType,
                                        (int)TranslationType.INVALID_TRANSLATION_TYPE - 1), 0);
                lyricType.second = LanguageType.CHINESE;
                if (TranslationType.SEMANTIC_TRANSLATION == lyricType.first)
                {
                    // A semantic entry without a language is skipped entirely. A present language
                    // is clamped into 0..2, so 7 becomes KOREAN. Transliteration always keeps
                    // CHINESE.
                    int? transLanguage = transLyricsNode.Value<int?>("language");
                    if (transLanguage == null)
                        continue;
                    lyricType.second = (LanguageType)Math.Max(Math.Min(transLanguage ?? (int)lyricType.second,
                                            (int)LanguageType.INVALID_LANGUAGE_TYPE - 1), 0);
                }

                JArray transParentNode = transLyricsNode["lyricContent"] as JArray;
                if (transParentNode != null && transParentNode.Count > 0)
                {
                    List<LyricLine> translationLyrics = new List<LyricLine>();
                    for (int j = 0; j < transParentNode.Count; j++)
                    {
                        // Rows that are not arrays or are empty are dropped, which shortens the
                        // set. ReorganizeLyricData later discards any set whose line count no
                        // longer matches the source.
                        JArray transLineNode = transParentNode[j] as JArray;
                        if (transLineNode != null && transLineNode.Count > 0)
                        {
                            LyricLine lyricLine = new LyricLine();
                            for (int k = 0; k < transLineNode.Count; k++)
                            {
                                string transText = transLineNode[k].Value<string>();
                                if (transText != null)
                                {
                                    LyricUnit unit = new LyricUnit();
                                    unit.Text = transText;
                                    lyricLine.lyricUnits_.Add(unit);
                                    lyricLine.text_ += transText;
                                }
                            }
                            translationLyrics.Add(lyricLine);
                        }
                    }
                    // Sets that end up with no lines are not stored.
                    if (translationLyrics.Count > 0)
                    {
                        translationLyrics_.Add(new TranlationLyric() { first = lyricType, second = translationLyrics });
                    }
                }
            }
        }

        /// <summary>
        /// The tag name is compared lowercased, and unrecognised tags are ignored. total and offset
        /// must be integers, or Convert.ToInt32 throws.
        /// </summary>
        private void FillKRCHeader(Match what, bool onlyParseHeader)
        {
            String type = what.Groups[1].Value.ToLower();
            // Group 1 is the tag alternation, groups 2 to 13 are its twelve alternatives, and
            // group 14 is the value after the colon.
            String header = what.Groups[14].Value;

            if (type == "id")
                lyricHeader_.ID = header;
            else
            if (type == "ar")
                lyricHeader_.Artist = header;
            else
            if (type == "ti")
                lyricHeader_.Title = header;
            else
            if (type == "by")
                lyricHeader_.Editor = header;
            else
            if (type == "hash")
                lyricHeader_.Hash = header;
            else
            if (type == "total")
                lyricHeader_.TotalDuration = Convert.ToInt32(header);
            else
            if (type == "sign")
                lyricHeader_.Sign = header;
            else
            if (type == "al")
                lyricHeader_.Album = header;
            else
            if (type == "qq")
                lyricHeader_.QQ = header;
            else
            if (type == "offset")
                lyricHeader_.Offset = Convert.ToInt32(header);
            else
            if (type == "language")
            {
                // In header-only mode translation JSON is not decoded, so no translation sets are
                // loaded.
                if (!onlyParseHeader)
                {
                    ParseLanguage(header);
                }
            }
        }

        /// <summary>
        /// Each "[start,duration]" match in the row builds a line from the whole row text. The
        /// first ParseLine failure stops processing the remaining matches in that row.
        /// </summary>
        private void FillKRCLine(String line)
        {
            MatchCollection matchs = Regex.Matches(line, krcLineTimeRegex_);
            foreach (Match match in matchs)
            {
                LyricLine lyricLine = new LyricLine();

                lyricLine.SetStartTime(Convert.ToInt32(match.Groups[1].Value));
                lyricLine.SetDuration(Convert.ToInt32(match.Groups[2].Value));

                if (!lyricLine.ParseLine(line))
                    break;

                lyricLines_.Add(lyricLine);
            }
        }

        /// <summary>
        /// Rows that ParseLrcLine rejects are dropped silently.
        /// </summary>
        private void FillLRCLine(string line)
        {
            LyricLine lyricLine = new LyricLine();
            if (lyricLine.ParseLrcLine(line))
            {
                lyricLines_.Add(lyricLine);
            }
        }

        /// <summary>
        /// Transliteration is handled first. Each pass removes its own invalid sets while leaving
        /// the other type untouched.
        /// </summary>
        private void ReorganizeLyricData()
        {
            ReorganizeTransliterationLyricData();
            ReorganizeSemanticTransationLyricData();
        }

        /// <summary>
        /// Keeps a transliteration set only if it has exactly one line per source line and each
        /// line has the same unit count as its source line. Each unit then takes its source unit's
        /// type, start and duration.
        /// </summary>
        private void ReorganizeTransliterationLyricData()
        {
            int i = 0;
            while (i < translationLyrics_.Count)
            {
                TranlationLyric lyric = translationLyrics_[i];
                bool hasInvalidData = false;
                if (lyric.first.first == TranslationType.PHONETIC_TRANSLITERATION)
                {
                    // Removing without advancing i lets the next set slide into position i.
                    if (lyric.second.Count != lyricLines_.Count)
                    {
                        translationLyrics_.RemoveAt(i);
                        continue;
                    }

                    for (int j = 0; j < lyricLines_.Count; j++)
                    {
                        LyricLine transLyricLine = lyric.second[j];
                        LyricLine srcLyricLine = lyricLines_[j];
                        // On a mismatch the set is discarded, even though earlier lines may
                        // already have been retimed.
                        if (transLyricLine.GetUnitCount() != srcLyricLine.GetUnitCount())
                        {
                            hasInvalidData = true;
                            break;
                        }
                        // content_ is rebuilt from scratch: the line's bracket, then one
                        // angle-bracketed timing triple per unit, each followed by its text.
                        transLyricLine.startTime_ = srcLyricLine.startTime_;
                        transLyricLine.duration_ = srcLyricLine.duration_;
                        transLyricLine.content_ = String.Format("[{0:D},{1:D}]", transLyricLine.startTime_, transLyricLine.duration_);
                        int k = 0;
                        for (int m = 0; m < srcLyricLine.GetUnitCount(); m++)
                        {
                            LyricUnit transUnit = transLyricLine.lyricUnits_[k];
                            LyricUnit srcUnit = srcLyricLine.GetUnit(m);
                            transUnit.Type = srcUnit.Type;
                            transUnit.StartTime = srcUnit.StartTime;
                            transUnit.Duration = srcUnit.Duration;
                            transLyricLine.content_ += String.Format("<{0:D}, {1:D}, {2:D}>{3}", transUnit.StartTime, transUnit.Duration, transUnit.Type, transUnit.Text);
                            k++;
                        }
                    }
                }
                if (!hasInvalidData)
                {
                    i++;
                }
                else
                    translationLyrics_.RemoveAt(i);
            }
        }

        /// <summary>
        /// Semantic lines are kept only when their count equals the source line count. Each one
        /// copies its source line's timing, and every unit spans the whole line from offset 0.
        /// </summary>
        private void ReorganizeSemanticTransationLyricData()
        {
            int i = 0;
            while (i < translationLyrics_.Count)
            {
                TranlationLyric lyric = translationLyrics_[i];
                bool hasInvalidData = false;
                if (lyric.first.first == TranslationType.SEMANTIC_TRANSLATION)
                {
                    if (lyric.second.Count != lyricLines_.Count)
                        hasInvalidData = true;
                    else
                    {
                        for (int j = 0; j < lyricLines_.Count; j++)
                        {
                            LyricLine srcLyricLine = lyricLines_[j];
                            LyricLine transLyricLine = lyric.second[j];
                            transLyricLine.startTime_ = srcLyricLine.startTime_;
                            transLyricLine.duration_ = srcLyricLine.duration_;
                            // content_ is reset to just the line's timing bracket; no unit entries
                            // are appended here.
                            transLyricLine.content_ = String.Format("[{0:D},{1:D}]", transLyricLine.startTime_, transLyricLine.duration_);
                            foreach (var unit in transLyricLine.lyricUnits_)
                            {
                                unit.StartTime = 0;
                                unit.Duration = transLyricLine.GetDuration();
                                unit.Type = 0;
                            }
                        }
                    }
                }
                if (!hasInvalidData)
                {
                    i++;
                }
                else
                    translationLyrics_.RemoveAt(i);
            }
        }

        /// <summary>
        /// Requires one entry per source line and, per line, one string per source unit, so each
        /// string can borrow its source unit's timing. At most one transliteration set may exist.
        /// </summary>
        private bool AddTransliterationLyric(List<List<String>> content)
        {
            if (lyricLines_.Count != content.Count)
                return false;

            foreach (var item in translationLyrics_)
            {
                if (item.first.first == TranslationType.PHONETIC_TRANSLITERATION)
                    return false;
            }

            int i = 0;
            foreach (var item in content)
            {
                LyricLine oneline = lyricLines_[i];
                if (item.Count != oneline.GetUnitCount())
                    return false;
                i++;
            }

            // The set is always stored under language CHINESE, matching how ParseLanguage types
            // transliteration.
            List<LyricLine> translationLyrics = TransformTranslationLyricContent(content, true);
            translationLyrics_.Add(new TranlationLyric () { first = new LyricType () { 
                first = TranslationType.PHONETIC_TRANSLITERATION, second = LanguageType.CHINESE }
                , second = translationLyrics } );
            return true;
        }

        /// <summary>
        /// Needs a line count equal to the source's and no existing set with the same type and
        /// language. Units get zero timing until ReorganizeSemanticTransationLyricData runs after a
        /// KRC load.
        /// </summary>
        private bool AddSemanticTranslationLyric(TranslationType transType, LanguageType language, List<List<String>> content)
        {
            if (transType != TranslationType.SEMANTIC_TRANSLATION)
                return false;

            if (content.Count != lyricLines_.Count)
                return false;
            // duplicate
            if (translationLyrics_.Find(lyric => (lyric.first.first == transType && lyric.first.second == language)) != null)
                return false;

            List<LyricLine> translationLyrics = TransformTranslationLyricContent(content, false);
            translationLyrics_.Add(new TranlationLyric()
            {
                first = new LyricType() { first = transType, second = language }
                    , second = translationLyrics
            });
            return true;
        }

        /// <summary>
        /// Callers guarantee content has one entry per source line, so index i is valid. With
        /// needSyncTime, they also guarantee each line's string count matches its source units, so
        /// k is valid.
        /// </summary>
        private List<LyricLine> TransformTranslationLyricContent(List<List<String>> content, bool needSyncTime)
        {
            int i = 0;
            List<LyricLine> translationLyrics = new List<LyricLine>();
            foreach (var item in content)
            {
                LyricLine srcLine = lyricLines_[i];
                LyricLine dstLine = new LyricLine();
                dstLine.startTime_ = srcLine.startTime_;
                dstLine.duration_ = srcLine.duration_;
                StringBuilder content_ = new StringBuilder();
                int k = 0;
                foreach (var each in item)
                {
                    LyricUnit unit = new LyricUnit();
                    // Transliteration units copy their source unit's timing, while semantic units
                    // are left at zero.
                    if (needSyncTime)
                    {
                        var srcUnit = srcLine.GetUnit(k);
                        unit.StartTime = srcUnit.StartTime;
                        unit.Duration = srcUnit.Duration;
                        unit.Type = srcUnit.Type;
                    }
                    else
                    {
                        unit.StartTime = 0;
                        unit.Duration = 0;
                        unit.Type = 0;
                    }
                    unit.Text = each;
                    content_.AppendFormat("<{0:D},{1:D},{2:D}>{3}", unit.StartTime, unit.Duration, unit.Type, unit.Text);
                    dstLine.lyricUnits_.Add(unit);
                    k++;
                }
                dstLine.content_ += content_.ToString();
                translationLyrics.Add(dstLine);
                i++;
            }
            return translationLyrics;
        }

        /// <summary>
        /// Emits every translation set, in stored order, as text-only unit arrays; timing is not
        /// serialised. With no sets it still produces version 1 with an empty content array.
        /// </summary>
        private string TranslationLyricToJSON()
        {
            JArray parentNode = new JArray();
            foreach (var item in translationLyrics_)
            {
                JArray transParentNode = new JArray();
                foreach (var translation in item.second)
                {
                    JArray lyricsNode = new JArray();
                    for (int i = 0; i < translation.GetUnitCount(); i++)
                        lyricsNode.Add(translation.GetUnit(i).Text);

                    transParentNode.Add(lyricsNode);
                }
                JObject childNode = new JObject();
                childNode.Add("type", (int)item.first.first);
                childNode.Add("language", (int)item.first.second);
                childNode.Add("lyricContent", transParentNode);

                parentNode.Add(childNode);
            }

            JObject root = new JObject()
            {
                { "version", 1 },
                { "content", parentNode }
            };

            return root.ToString();
        }

        private void SetQQNum(string qqNum)
        {
            lyricHeader_.QQ = qqNum;
        }

        /// <summary>
        /// Carriage returns and line feeds become spaces because Load splits the file on '\n', and
        /// a line break would cut the sign tag in two. Null input throws.
        /// </summary>
        public void SetPersonalData(string data)
        {
            lyricHeader_.Sign = data.Replace('\r', ' ');
            lyricHeader_.Sign = lyricHeader_.Sign.Replace('\n', ' ');
        }

        /// <summary>
        /// The language tag is always written, holding base64 of UTF-8 JSON. An empty ID is written
        /// as "$00000000".
        /// </summary>
        private string LyricHeaderToWideString()
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(TranslationLyricToJSON());
            string languageStr = System.Convert.ToBase64String(bytes);
            try
            {
                // If formatting fails, the error is logged and an empty header is returned, so the
                // output carries lines only.
                return string.Format("[id:{0}]\r\n" +
            "[ar:{1}]\r\n" +
            "[ti:{2}]\r\n" +
            "[by:{3}]\r\n" +
            "[hash:{4}]\r\n" +
            "[al:{5}]\r\n" +
            "[sign:{6}]\r\n" +
            "[qq:{7}]\r\n" +
            "[total:{8}]\r\n" +
            "[offset:{9}]\r\n" +
            "[language:{10}]\r\n",
            string.IsNullOrEmpty(lyricHeader_.ID) ? "$00000000" : lyricHeader_.ID,
            lyricHeader_.Artist, lyricHeader_.Title,
            lyricHeader_.Editor, lyricHeader_.Hash, lyricHeader_.Album,
            lyricHeader_.Sign, lyricHeader_.QQ, lyricHeader_.TotalDuration, lyricHeader_.Offset, languageStr);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return "";
        }

        /// <summary>
        /// Each line's duration is the gap to the next line's start, and the last line gets 10000
        /// ms. Only the first unit's duration is set to match.
        /// </summary>
        private void FormalizeLrc()
        {
            for (int i = 0; i < lyricLines_.Count; i++)
            {
                if ((i + 1) < lyricLines_.Count)
                {
                    // Example: lines starting at 1000 and 3500 give the first line a duration of
                    // 2500.
                    int duration = lyricLines_[i + 1].GetStartTime() - lyricLines_[i].GetStartTime();
                    lyricLines_[i].SetDuration(duration);
                    if (lyricLines_[i].lyricUnits_.Count > 0)
                        lyricLines_[i].lyricUnits_[0].Duration = duration;
                }
                else
                {
                    lyricLines_[i].SetDuration(10000);
                    if (lyricLines_[i].lyricUnits_.Count > 0)
                        lyricLines_[i].lyricUnits_[0].Duration = 10000;
                }
            }
        }

        /// <summary>
        /// Header tags followed by each line's stored content and CRLF, UTF-8 encoded after the
        /// three prefix bytes; this is the input to LyricDecoder.EncodeKRC.
        /// </summary>
        private byte[] ToUTF8StringWithBOM()
        {
            var bom = new byte[] { 0xEF, 0xBB, 0xBF };
            string basic = LyricHeaderToWideString();

            foreach (var item in lyricLines_)
            {
                basic += item.GetContent();
                basic += "\r\n";
            }

            bom = bom.Concat(System.Text.Encoding.UTF8.GetBytes(basic)).ToArray();
            return bom;
        }

        /// <summary>
        /// Milliseconds become mm:ss.xx, where xx counts tens of milliseconds. For 61750: 750/10 =
        /// 75, 61 % 60 = 1 second and 61/60 = 1 minute, giving "01:01.75". Minutes are not wrapped,
        /// so 3600000 becomes "60:00.00".
        /// </summary>
        public static string FormatTimeMs(int time)
        {
            int hundredms = (time % 1000) / 10;
            int seconds = (time / 1000) % 60;
            int minutes = time / 1000 / 60;
            return String.Format("{0:D2}:{1:D2}.{2:D2}", minutes, seconds, hundredms);
        }

        /// <summary>
        /// Identifies a translation set by the pair of translation type and language; matching
        /// always compares both members.
        /// </summary>
        public class LyricType
        {
            public TranslationType first {get; set;}
            public LanguageType second { get; set; }

        }

        public enum TranslationType
        {
            SOURCE_TRANSLATION = -1,
            PHONETIC_TRANSLITERATION = 0,
            SEMANTIC_TRANSLATION = 1,
            /// <summary>
            /// Used as an exclusive upper bound when ParseLanguage clamps stored type numbers.
            /// </summary>
            INVALID_TRANSLATION_TYPE = 2,
        };

        /// <summary>
        /// The numeric values are written to and read from the JSON "language" field, so changing
        /// them alters the file format.
        /// </summary>
        public enum LanguageType
        {
            SOURCE = -1,
            CHINESE = 0,
            JAPANESE = 1,
            KOREAN = 2,
            INVALID_LANGUAGE_TYPE = 3,
        };

        /// <summary>
        /// Pairs a set's type with its lines. After a KRC load, index j lines up with source line
        /// j.
        /// </summary>
        private class TranlationLyric
        {
            public LyricType first;
            public List<LyricLine> second;
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Receives the parser that has just finished saving.
        /// </summary>
        public delegate void SaveDelegate(LyricParser message);
        private event SaveDelegate saveNotify_;
        /// <summary>
        /// The leading ".*" lets a tag match after other text on the row, and the trailing
        /// "[\r\n]*$" tolerates leftover line endings.
        /// </summary>
        private static readonly String krcHeaderRegex_ = @".*\[((id)|(al)|(ar)|(ti)|(by)|(hash)|(total)|(sign)|(offset)|(album)|(qq)|(language)):(.*)\][\r\n]*$";
        /// <summary>
        /// Matches timing brackets such as "[12345, 3000]", where group 1 is the start and group 2
        /// the duration; spaces are allowed after the comma.
        /// </summary>
        private static readonly String krcLineTimeRegex_ = @"\[(\d+), *(\d+)\]";
        private LyricHeader lyricHeader_;
        private List<LyricLine> lyricLines_;
        /// <summary>
        /// Set only by the load paths, and left as it is by ClearLyric.
        /// </summary>
        private bool lyricType_; // true KRC
        private List<TranlationLyric> translationLyrics_;
    }
}
