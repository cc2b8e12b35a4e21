/*
 * Turns a project's singer tracks into pitch lines and rendered vocal audio by sending serialized
 * track data to a remote service, polling until each job finishes, and caching results in memory
 * and in a local folder. Each public request method runs its work through an asynchronous
 * delegate, then shows a modal progress dialog; results come back through the dispatcher captured
 * at construction, to handlers that raise this class's events or invoke a caller's callback. Pitch
 * lines are cached per track under an MD5 of the serialized data, and audio files are cached on
 * disk under names built from project, track ID and hash. The current project name, the "tones
 * changed" flag and a shared finished counter link the request methods to their completion
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using dalroren;
using dalroren.ActHelper;
using dalroren.Base;
using dalroren.network;
using System.IO;
using System.Windows.Threading;
using NAudio.Wave;
using System.Threading;

namespace dalroren.glob
{
    /// <summary>
    /// Used as a single shared instance obtained through Get; all per-track caches are keyed by
    /// track ID.
    /// </summary>
    class VirtualSinger
    {

        /// <summary>
        /// Completion callback for an audio request: success plus the local file path, which can be
        /// empty when no new file was produced.
        /// </summary>
        public delegate void OnDataFinished(bool success, string path);
        public delegate void ResponeEventHandler(bool success, string error);
        /// <summary>
        /// Delivers pitch lines per track, or null on failure, together with the time range and
        /// callback passed into RequestPitchLineBeforeVSingerData.
        /// </summary>
        public delegate void ResponePitchLineBeforeVSingerDataEventHandler(SortedList<string, SortedList<double, double>> tones_list, TimeSpan? star, TimeSpan? end, OnDataFinished callback);

        /// <summary>
        /// Integer values match the numeric status the service returns, since responses are
        /// converted with ToObject&lt;MergeStatus&gt;.
        /// </summary>
        enum MergeStatus
        {
            REQUEST_FAILED = -1,
            WAITING = 0,
            PROCESSING = 1,
            FINISHED = 2,
            FAILED = 3,
        }

        /// <summary>
        /// Poll result for an audio job; the default Status of REQUEST_FAILED means any early
        /// return from IsVSingerDataReady reads as a failure to the waiting loop.
        /// </summary>
        class VSingerDataResult
        {
            public string Error { get; set; } = string.Empty;
            public string URL { get; set; } = string.Empty;
            public MergeStatus Status { get; set; } = MergeStatus.REQUEST_FAILED;
        }
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created lazily by Get; there is no locking around creation.
        /// </summary>
        private static VirtualSinger? vsinger_ = null;
        private string host_ = "https://vsinger.example";
        private string project_name_ = "K Studio";
        /// <summary>
        /// Starts true so the first RequestPitchLineBeforeVSingerData serializes every track
        /// instead of trusting an empty cache; OnDataChanged sets it, successful pitch results
        /// clear it.
        /// </summary>
        private bool tones_changed_ = true;

        public event ResponePitchLineBeforeVSingerDataEventHandler OnPitchLineBeforeVSingerData;
        public event EventHandler<SortedList<string, SortedList<double, double>>?> OnTonesListFinished;
        public event EventHandler OnRequestPitchLineData;
        public event ResponeEventHandler OnPitchLineRespone;
        public event EventHandler OnRequestVSingerData;
        public event ResponeEventHandler OnVSingerDataRespone;
        /// <summary>
        /// Shared across one RequestVSingerData run: reset to zero when a request starts and
        /// incremented by OnVSingerDataFinished until it equals the number of jobs.
        /// </summary>
        int finished_count_;
        /// <summary>
        /// Track ID to the service's job hash from the latest audio job created for that track.
        /// </summary>
        SortedList<string, string> singer_synthetize_hash_ = new SortedList<string, string>();
        /// <summary>
        /// Dispatcher of the thread that first called Get; every completion handler is marshalled
        /// onto it so events and message boxes run there.
        /// </summary>
        System.Windows.Threading.Dispatcher dispatcher_;
        /// <summary>
        /// Null while a dialog is not yet answered; set to true when the progress dialog returns
        /// true, and read by the pitch-line workers after each service call.
        /// </summary>
        bool? cancled_;
        /// <summary>
        /// Track ID to the hash naming its newest local audio file, or the sentinel "EMPTY" when
        /// the track serialized to nothing.
        /// </summary>
        SortedList<string, string> singer_newest_hash_;
        /// <summary>
        /// Track ID to a pair of the lowercase MD5 of the serialized pitch data and the pitch line
        /// the service returned for it.
        /// </summary>
        SortedList<string, Tuple<string, SortedList<double, double>>> singer_tones_list_;

        VirtualSinger()
        {
            // Captured here because the worker delegates run off this thread and need a way back
            // to it.
            dispatcher_ = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            singer_newest_hash_ = new SortedList<string, string>();
            singer_tones_list_ = new SortedList<string, Tuple<string, SortedList<double, double>>>();
        }

        public static VirtualSinger Get()
        {
            if (vsinger_ == null)
            {
                vsinger_ = new VirtualSinger();
                // Init runs once, right after construction, so project_name_ still holds its
                // default value while the cache folder is cleaned.
                vsinger_.Init();
            }
            return vsinger_;
        }

        void Init()
        {
            // Cleans the top level of the audio cache folder; errors on one file are logged and
            // the scan continues with the next.
            var info = new DirectoryInfo(PathUtil.GetVSingerPath());
            try
            {
                foreach (FileSystemInfo fsInfo in info.GetFileSystemInfos("*", SearchOption.TopDirectoryOnly))
                {
                    var file_info = fsInfo as FileInfo;
                    if(file_info != null)
                    {
                        try
                        {
                            var time = DateTime.Now;
                            // Age check by calendar fields: a file last accessed in an earlier
                            // year, or more than 7 days earlier by day-of-year, is deleted. For
                            // example, accessed on day 100 and checked on day 110 gives 10, so it
                            // is removed.
                            if(time.Year > file_info.LastAccessTime.Year || (time.DayOfYear - file_info.LastAccessTime.DayOfYear) > 7)
                            {
                                file_info.Delete();
                                continue;
                            }
                            var r = new Regex("(.*)@(.*)_([0-9a-zA-Z]{32})\\..*", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                            var sign = r.Match(file_info.Name);
                            // Files whose name starts with the current project name and "@" are
                            // also deleted; at this point that name is the default one.
                            if (sign.Groups.Count != 4 || file_info.Name.StartsWith(project_name_ + "@"))
                            {
                                file_info.Delete();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// "@" is stripped because it separates project name from track ID in cache file names.
        /// </summary>
        public void UpdateProjectName(string new_proj)
        {
            var new_name = new_proj.Replace("@", "");
            // Cached files are copied to the new name only while the project still has its default
            // name; the comparison uses the name before lowercasing, and the stored name is
            // lowercased afterwards.
            if (new_name != project_name_ && project_name_ == "K Studio")
            {
                RenameProjectToSingerFile(project_name_, new_name);
            }
            project_name_ = new_name.ToLower();
        }

        /// <summary>
        /// Looks up the hash of the track's newest file; with no entry the hash stays empty and
        /// GetSingerFile matches any cached file for that project and track.
        /// </summary>
        public string GetCurrentSingerTrack(string singer_id)
        {
            string hash = "";
            if (singer_newest_hash_.ContainsKey(singer_id))
            {
                hash = singer_newest_hash_[singer_id];
            }
            // "EMPTY" marks a track that produced no data on the last audio request, so no file is
            // returned even if older ones exist.
            if(hash == "EMPTY")
            {
                return string.Empty;
            }
            return GetSingerFile(project_name_, singer_id, hash);
        }

        /// <summary>
        /// Returns null for a track that has never had an audio job created.
        /// </summary>
        public string? GetSynthetizeHash(string track_id)
        {
            if(singer_synthetize_hash_.ContainsKey(track_id))
            {
               return singer_synthetize_hash_[track_id];
            }
            return null;
        }

        /// <summary>
        /// Returns the full path of the first file matched by the wildcard "project@singer_hash*"
        /// (or "project@singer_*" when hash is empty), or an empty string when nothing matches or
        /// the folder read fails.
        /// </summary>
        string GetSingerFile(string project, string singer, string hash)
        {
            try
            {
                var info = new DirectoryInfo(PathUtil.GetVSingerPath());
                var filter = project + "@" + singer + "_";
                if(hash.Length > 0)
                {
                    // The hash is lowercased for the filter; for example project "demo", singer
                    // "t1", hash "ABC..." gives "demo@t1_abc...*".
                    filter += hash.ToLower() + "*";
                }
                else
                {
                    filter += "*";
                }
                var r = new Regex("(.*)@(.*)_([0-9a-zA-Z]{32})(.*)\\..*", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                foreach (FileSystemInfo fsInfo in info.GetFileSystemInfos(filter, SearchOption.TopDirectoryOnly))
                {
                    var file_info = fsInfo as FileInfo;
                    try
                    {
                        var sign = r.Match(file_info.Name);
                        if (sign.Groups.Count == 5)
                        {
                            return file_info.FullName;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// 音轨变化事件
        /// </summary>
        /// <param name="pre"></param>
        /// <param name="current"></param>
        /// <param name="change"></param>
        internal void OnDataChanged(CommandData pre, CommandData current, CommandChange change)
        {
            // Any edit marks cached pitch lines as possibly stale, so the next pitch request
            // before audio serializes tracks again instead of reusing the cache.
            tones_changed_ = true;
        }
        #region 设计

        /// <summary>
        /// 请求基频
        /// </summary>
        public void RequestVSingerPitchLine(CommandData data, int sync_mode)
        { 
            // The worker is started before the dialog is shown; the dialog then blocks this call
            // until it closes, while completion handlers reach the UI through the dispatcher.
            GlobalTips.Get().UpdateTips("正在合成中，请稍候...");
            var task_id = GlobalTips.Get().IncreaseTask();
            new Action<CommandData>(async t =>
            {
                try
                {
                    // Each track is serialized without tone data; its MD5 decides whether the
                    // cached pitch line can be reused or the service must be asked again.
                    var count = data.SingerTracks.Count;
                    var singer_tones_list = new SortedList<string, Tuple<string, SortedList<double, double>>>();
                    foreach (var track in data.SingerTracks)
                    {
                        var pitch_data = CommandDataSerialize.GetVSingerData(data, track.TrackID, null, false, sync_mode);
                        if (string.IsNullOrEmpty(pitch_data))
                        {
                            // A track with no pitch data loses its cached entry and is left out of
                            // the result.
                            if (singer_tones_list_.ContainsKey(track.TrackID))
                            {
                                singer_tones_list_.Remove(track.TrackID);
                            }
                            continue;
                        }
                        var hash = Encryptor.MD5String(pitch_data).ToLower();
                        // Same hash as the cached entry means the same input, so the earlier pitch
                        // line is reused without a request.
                        if (singer_tones_list_.ContainsKey(track.TrackID) && singer_tones_list_[track.TrackID].Item1 == hash)
                        {
                            singer_tones_list.Add(track.TrackID, singer_tones_list_[track.TrackID]);
                            continue;
                        }
                        // Tells listeners a network pitch request is starting; raised once for
                        // each track that misses the cache.
                        dispatcher_.BeginInvoke(DispatcherPriority.Background, new Action(() => { OnRequeryPitchLineData(); }));
                        var res = await RequestPitchLine(track.TrackID, pitch_data, task_id);
                        // The first failing track ends the whole run; tracks gathered so far are
                        // discarded and failure is reported.
                        if (!res.Result)
                        {
                            dispatcher_.BeginInvoke(DispatcherPriority.Background, new Action(() => { OnPitchLineDataFinished(false, null, res.Error_msg, task_id); }));
                            return;
                        }
                        // Cancellation from the dialog is checked only after a track's request
                        // returns, so an in-flight request is not interrupted by it.
                        if (cancled_ == true)
                        {
                            dispatcher_.BeginInvoke(DispatcherPriority.Background, new Action(() => { OnPitchLineDataFinished(false, null, res.Error_msg, task_id); }));
                            return;
                        }
                        singer_tones_list.Add(track.TrackID, new Tuple<string, SortedList<double, double>>(hash, res.PitchLine));
                    }
                    // Reached only when every track was reused, skipped or fetched; the collected
                    // set is merged into the cache by the handler.
                    dispatcher_.BeginInvoke(DispatcherPriority.Background, new Action(() => { OnPitchLineDataFinished(true, singer_tones_list, "", task_id); }));
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    dispatcher_.BeginInvoke(DispatcherPriority.Background, new Action(() => { OnPitchLineDataFinished(false, null, "", task_id); }));
                }
            }).BeginInvoke(data, null, null);

            // Cleared after the worker has been started, so a dialog answer from an earlier
            // request does not carry over once the new dialog is shown.
            cancled_ = null;
            if (GlobalTips.Get().CanClose())
            {
                // The dialog returns true when the user cancels, which the worker sees through
                // cancled_.
                cancled_ = GlobalTips.Get().ShowDialog() == true;
                GlobalTips.Get().Reset();
            }
        }

        void OnRequeryPitchLineData()
        {
            OnRequestPitchLineData?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs on the dispatcher thread; results for a task that GlobalTips marks as cancelled are
        /// dropped without raising any event.
        /// </summary>
        void OnPitchLineDataFinished(bool success, SortedList<string, Tuple<string, SortedList<double, double>>>? tones, string msg, ulong task_id)
        {
            if(GlobalTips.Get().IsTaskCancelled(task_id))
            {
                Logger.Info("OnPitchLineDataFinished user canceled");
                return;
            }
            Logger.Info("OnPitchLineDataFinished result:{0}", success);
            OnPitchLineRespone?.Invoke(success, msg);
            if (success)
            {
                // On success the dialog is closed normally and the pitch cache is marked current.
                GlobalTips.Get().Close(false);
                tones_changed_ = false;
                var dlt = new SortedList<string, SortedList<double, double>>();
                // tones is non-null on every success path; each entry replaces any cached entry
                // for the same track, and only the pitch lines are passed on in dlt.
                foreach (var tone in tones!)
                {
                    if(singer_tones_list_.ContainsKey(tone.Key))
                    {
                        singer_tones_list_.Remove(tone.Key);
                    }
                    singer_tones_list_.Add(tone.Key, tone.Value);
                    dlt.Add(tone.Key, tone.Value.Item2);
                }
                OnTonesListFinished?.Invoke(this, dlt);
            }
            else
            {
                // On failure the dialog is force-closed, a message is shown (a generic one when
                // msg is empty) and listeners receive null.
                GlobalTips.Get().ForceClose();
                if (string.IsNullOrEmpty(msg))
                {
                    KMessageBox.Show("获取数据失败，请稍后重试");
                }
                else
                {
                    KMessageBox.Show(msg);
                }
                OnTonesListFinished?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Two steps: post the serialized data to create a pitch job, read the job hash from
        /// data.synthetize_hash, then poll for the result; any missing field returns a result with
        /// Result false.
        /// </summary>
        async Task<PitchLineResult> RequestPitchLine(string singer, string data, ulong task_id)
        {
            PitchLineResult result = new PitchLineResult();
            result.Result = false;
            try
            {
                var res = await HttpRequester.HttpPost(host_ + "/v1/makesong/add_picth_line_task", null, data);
                if (!res.Result)
                {
                    result.Error_msg = res.ErrorMessage;
                    return result;
                }
                Logger.Trace("URL:" + host_ + "/v1/makesong/add_picth_line_task: 结果:" + res.ResponseBody);

                var json = JObject.Parse(res.ResponseBody);
                JToken data_token;
                // The service signals success with a top-level status of 1; anything else carries
                // its text in "error".
                if (!json.TryGetValue("status", out data_token) || data_token.ToObject<int>() != 1)
                {
                    result.Error_msg = json.Value<string>("error");
                    Logger.Error(host_ + "/v1/makesong/add_picth_line_task get error:" + result.Error_msg);
                    return result;
                }

                JObject? res_obj = null;
                if (!json.TryGetValue("data", out data_token))
                {
                    return result;
                }
                res_obj = data_token.ToObject<JObject>();
                if (res_obj == null)
                {
                    return result;
                }

                if (!res_obj.TryGetValue("synthetize_hash", out data_token))
                {
                    return result;
                }
                var synthetize_hash = data_token.ToObject<string>();
                if (string.IsNullOrEmpty(synthetize_hash))
                {
                    return result;
                }
                // Checked before polling so a cancelled task does not start the wait loop.
                if (GlobalTips.Get().IsTaskCancelled(task_id))
                {
                    return result;
                }
                return await GetPitchLineResult(synthetize_hash, task_id);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                result.Error_msg = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Polls the job by hash until it reaches a final state or the task is cancelled; every
        /// failure ends in a new PitchLineResult without a pitch line.
        /// </summary>
        private async Task<PitchLineResult> GetPitchLineResult(string synthetize_hash, ulong task_id)
        {
            try
            {
                do
                {
                    var param = new SortedList<string, string>();
                    param.Add("synthetize_hash", synthetize_hash);
                    var res = await HttpRequester.HttpPost(host_ + "/v1/makesong/get_picth_line_result", param, "");
                    if (!res.Result)
                    {
                        return new PitchLineResult { Error_msg = res.ErrorMessage };
                    }
                    Logger.Trace("URL:" + host_ + "/v1/makesong/get_picth_line_result: 结果:" + res.ResponseBody);

                    var json = JObject.Parse(res.ResponseBody);
                    JToken data_token;
                    // A non-1 top-level status ends polling with the service's error text.
                    if (!json.TryGetValue("status", out data_token) || data_token.ToObject<int>() != 1)
                    {
                        var error = json.Value<string>("error");
                        Logger.Error(host_ + "/v1/makesong/get_picth_line_result get error:" + error);
                        return new PitchLineResult { Error_msg = error };
                    }

                    JObject? res_obj = null;
                    if (!json.TryGetValue("data", out data_token))
                    {
                        break;
                    }
                    res_obj = data_token.ToObject<JObject>();
                    // A missing data object or inner status ends polling through the break and
                    // returns the default result.
                    if (res_obj == null || !res_obj.TryGetValue("status", out data_token))
                    {
                        break;
                    }
                    var status = data_token.ToObject<MergeStatus>();
                    switch (status)
                    {
                        case MergeStatus.WAITING:
                        case MergeStatus.PROCESSING:
                            // Sleep blocks the worker thread for 3 seconds; continue then goes to
                            // the loop condition, so cancellation is checked before each new poll.
                            Thread.Sleep(3000);
                            continue;
                        case MergeStatus.FINISHED:
                            if (!res_obj.TryGetValue("pitch_line", out data_token))
                            {
                                return new PitchLineResult();
                            }
                            var pitch_line = new SortedList<double, double>();
                            PitchLineResult result = new PitchLineResult();
                            // The array holds one value per step; index i becomes key i * 10.0.
                            // For example [200.5, 201, 0] becomes {0: 200.5, 10: 201, 20: 0}.
                            var arr = res_obj!["pitch_line"] as JArray;
                            if(arr != null)
                            {
                                for (int i = 0; i < arr.Count; i++)
                                {
                                    var time = i * 10.0;
                                    var line = (double)arr[i]!; 
                                    pitch_line.Add(time, line);
                                }
                            }
                            result.PitchLine = pitch_line;
                            result.Result = true;
                            return result;
                        case MergeStatus.REQUEST_FAILED:
                        // Failed states leave the switch and hit the break below, returning the
                        // default result.
                        case MergeStatus.FAILED:
                            break;
                    }
                    break;
                } while (!GlobalTips.Get().IsTaskCancelled(task_id));
                
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return new PitchLineResult();
        }

        /// <summary>
        /// 请求基频
        /// </summary>
        public void RequestPitchLineBeforeVSingerData(CommandData data, TimeSpan? start, TimeSpan? end, int sync_mode, OnDataFinished callback)
        {
            // Same flow as RequestVSingerPitchLine, but results go to OnPitchLineBeforeVSingerData
            // together with the time range and callback for a later audio request.
            GlobalTips.Get().UpdateTips("正在合成中，请稍候...");
            var task_id = GlobalTips.Get().IncreaseTask();
            new Action<CommandData>(async t =>
            {
                try
                {
                    var count = data.SingerTracks.Count;
                    var singer_tones_list = new SortedList<string, Tuple<string, SortedList<double, double>>>();
                    foreach (var track in data.SingerTracks)
                    {
                        // When nothing changed since the last successful pitch result, cached
                        // entries are reused without serializing; tracks with no cached entry are
                        // left out.
                        if(!tones_changed_)
                        {
                            if (singer_tones_list_.ContainsKey(track.TrackID))
                            {
                                singer_tones_list.Add(track.TrackID, singer_tones_list_[track.TrackID]);
                            }
                            continue;
                        }
                        var pitch_data = CommandDataSerialize.GetVSingerData(data, track.TrackID, null, false, sync_mode);
                        var hash = Encryptor.MD5String(pitch_data).ToLower();
                        // A track with no data is skipped here but, unlike
                        // RequestVSingerPitchLine, its cached entry is kept.
                        if (String.IsNullOrEmpty(pitch_data))
                        {
                            continue;
                        }
                        if (singer_tones_list_.ContainsKey(track.TrackID) && singer_tones_list_[track.TrackID].Item1 == hash)
                        {
                            singer_tones_list.Add(track.TrackID, singer_tones_list_[track.TrackID]);
                            continue;
                        }
                        // Listeners hear about each track that needs a network request.
                        dispatcher_.BeginInvoke(DispatcherPriority.Background, new Action(() => { OnRequeryPitchLineData(); }));
                        var res = await RequestPitchLine(track.TrackID, pitch_data, task_id);
                        if (!res.Result)
                        {
                            dispatcher_.BeginInvoke(DispatcherPriority.Background, new Action(() => { OnPitchLineDataFinishedBeforeVSingerData(false, null, start, end, res.Error_msg, callback, task_id); }));
                            return;
                        }
                        if (cancled_ == true)
                        {
                            dispatcher_.BeginInvoke(DispatcherPriority.Background, new Action(() => { OnPitchLineDataFinishedBeforeVSingerData(false, null, start, end, res.Error_msg, callback, task_id); }));
                            return;
                        }
                        singer_tones_list.Add(track.TrackID, new Tuple<string, SortedList<double, double>>(hash, res.PitchLine));
                    }
                    dispatcher_.BeginInvoke(DispatcherPriority.Background, new Action(() => { OnPitchLineDataFinishedBeforeVSingerData(true, singer_tones_list, start, end, "", callback, task_id); }));
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    // The exception path is posted at Normal priority, ahead of background work
                    // still queued on the dispatcher.
                    dispatcher_.BeginInvoke(DispatcherPriority.Normal, new Action(() => { OnPitchLineDataFinishedBeforeVSingerData(false, null, start, end, "", callback, task_id); }));
                }
            }).BeginInvoke(data, null, null);

            // Reset after the worker starts; the dialog answer below sets it for this request.
            cancled_ = null;

            if (GlobalTips.Get().CanClose())
            {
                cancled_ = GlobalTips.Get().ShowDialog() == true;
                GlobalTips.Get().Reset();
            }
        }

        /// <summary>
        /// Mirrors OnPitchLineDataFinished, but reports through OnPitchLineBeforeVSingerData so the
        /// subscriber can continue to the audio request with the same range and callback.
        /// </summary>
        void OnPitchLineDataFinishedBeforeVSingerData(bool success, SortedList<string, Tuple<string, SortedList<double, double>>>? tones, TimeSpan? start, TimeSpan? end, string msg, OnDataFinished callback, ulong task_id)
        {
            if (GlobalTips.Get().IsTaskCancelled(task_id))
            {
                Logger.Info("OnPitchLineDataFinishedBeforeVSingerData user canceled");
                return;
            }
            Logger.Info("OnPitchLineDataFinishedBeforeVSingerData result:{0}", success);
            OnPitchLineRespone?.Invoke(success, msg);
            if (success)
            {
                GlobalTips.Get().Close(false);
                tones_changed_ = false;
                var dlt = new SortedList<string, SortedList<double, double>>();
                foreach (var tone in tones!)
                {
                    if (singer_tones_list_.ContainsKey(tone.Key))
                    {
                        singer_tones_list_.Remove(tone.Key);
                    }
                    singer_tones_list_.Add(tone.Key, tone.Value);
                    dlt.Add(tone.Key, tone.Value.Item2);
                }
                // Subscribers get the pitch lines together with the original start, end and
                // callback.
                OnPitchLineBeforeVSingerData?.Invoke(dlt, start, end, callback);
            }
            else
            {
                GlobalTips.Get().ForceClose();
                if (string.IsNullOrEmpty(msg))
                {
                    KMessageBox.Show("获取数据失败，请稍后重试");
                }
                else
                {
                    KMessageBox.Show(msg);
                }
                // Failure still forwards the range and callback, with null pitch lines.
                OnPitchLineBeforeVSingerData?.Invoke(null, start, end, callback);
            }
        }

        /// <summary>
        /// 请求唱歌音频数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="tones"></param>
        /// <param name="callback"></param>
        public void RequestVSingerData(CommandData data, TimeSpan? start, TimeSpan? end, int sync_mode, SortedList<string, SortedList<double, double>>? tones, OnDataFinished callback)
        { 
            GlobalTips.Get().UpdateTips("正在合成中，请稍候...");
            var task_id = GlobalTips.Get().IncreaseTask();
            // Listeners are told before the worker starts, unlike the pitch methods which notify
            // per track.
            OnRequestVSingerData?.Invoke(this, EventArgs.Empty);
            // The project name is copied so later checks can tell whether the project was renamed
            // while the jobs ran.
            string project = project_name_;
            // Reset here so completions from this request count from zero; OnVSingerDataFinished
            // compares against the job count.
            finished_count_ = 0;
            new Action<CommandData>(async t =>
            {
                try
                {
                    var count = data.SingerTracks.Count;
                    var hashs = new Dictionary<string, Tuple<string, string>>();
                    foreach (var track in data.SingerTracks)
                    {
                        // A track with no entry in tones is serialized with an empty pitch line.
                        SortedList<double, double> tone = new SortedList<double, double>();
                        if(tones != null && tones.ContainsKey(track.TrackID))
                        {
                            tone = tones[track.TrackID];
                        }
                        var voice_data = CommandDataSerialize.GetVSingerData(data, track.TrackID, tone, true, sync_mode);
                        if(string.IsNullOrEmpty(voice_data))
                        {
                            // Only a track that already has an entry is marked "EMPTY"; a track
                            // never seen before gets no entry.
                            if(singer_newest_hash_.ContainsKey(track.TrackID))
                            {
                                singer_newest_hash_[track.TrackID] = "EMPTY";
                            }
                            continue;
                        }

                        // A range's file is cut and placed at its start, so the range is part of the key.
                        var hash = Encryptor.MD5String(voice_data + start + end);
                        // A cached file for this project, track and hash is reused: the track's
                        // newest hash is updated and no job is created.
                        if (GetSingerFile(project, track.TrackID, hash).Length > 0)
                        {
                            singer_newest_hash_[track.TrackID] = hash;
                            continue;
                        }
                        var result = await CreateMergeTask(track.TrackID, voice_data);
                        // A failed job creation stops the loop and reports failure, even if
                        // earlier tracks already created jobs.
                        if (!result.Result)
                        {
                            dispatcher_.BeginInvoke(DispatcherPriority.Background, new Action(() => { OnVSingerDataFailed(result.Error_msg, callback, task_id);  }));
                            return;
                        }
                        // Keyed by the service's job hash, holding the local file hash and the
                        // track ID needed to name the download; a repeated job hash makes Add
                        // throw, which lands in the catch below.
                        hashs.Add(result.SynthetizeHash, new Tuple<string, string>(hash, track.TrackID));
                        if (singer_synthetize_hash_.ContainsKey(track.TrackID))
                        {
                            singer_synthetize_hash_[track.TrackID] = result.SynthetizeHash;
                        }
                        else
                        {
                            singer_synthetize_hash_.Add(track.TrackID , result.SynthetizeHash);
                        }
                    }
                    if (hashs == null)
                    {
                        Logger.Error("Failed to CreateMergeTasks");
                        dispatcher_.BeginInvoke(DispatcherPriority.Background, new Action(() => { OnVSingerDataFailed("", callback, task_id); }));
                        return;
                    }
                    // Every track was empty or already cached: completion is reported with a count
                    // of 1 and an empty path, which the handler passes to the callback as success.
                    if (hashs.Count == 0)
                    {
                        dispatcher_.BeginInvoke(DispatcherPriority.Background, new Action(() => { OnVSingerDataFinished(1, project, "", "", "", callback, task_id); }));
                        return;
                    }
                    // Jobs are awaited one after another; each completion carries the total job
                    // count so the handler can tell when the last one arrives.
                    foreach (var h in hashs)
                    {
                        await WaitAndDownloadVSingerData(start, end, hashs.Count, project, h.Value.Item2, h.Value.Item1, h.Key, callback, task_id);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    dispatcher_.BeginInvoke(DispatcherPriority.Background, new Action(() => { OnVSingerDataFailed("", callback, task_id); }));
                }
            }).BeginInvoke(data, null, null);

            cancled_ = null;
            // The dialog blocks here while the worker polls; a true result marks the request as
            // cancelled.
            if (GlobalTips.Get().CanClose())
            {
                cancled_ = GlobalTips.Get().ShowDialog() == true;
                GlobalTips.Get().Reset();
            }
        }

        /// <summary>
        /// Called once per finished job; the callback fires only when finished_count_ reaches
        /// singer_count, using the file path of that last job.
        /// </summary>
        void OnVSingerDataFinished(int singer_count, string project, string singer, string hash, string file_path, OnDataFinished callback, ulong task_id)
        {
            if(GlobalTips.Get().IsTaskCancelled(task_id))
            {
                Logger.Info("OnVSingerDataFinished user canceled");
                return;
            }
            // Dropped when the project name changed since the request began, so such a result is
            // neither counted nor reported.
            if (project != project_name_)
            {
                return;
            }
            // Raised for every finished job, not only the last.
            OnVSingerDataRespone?.Invoke(true, string.Empty);
            finished_count_++;
            Logger.Info("OnVSingerDataFinished finished:{0} current:{1} result:{2}", finished_count_, singer, file_path);
            if (finished_count_ == singer_count)
            {
                Logger.Info("OnVSingerDataFinished All Finished");
                GlobalTips.Get().Close(false);
                // An empty path means nothing new was produced and counts as success; otherwise
                // success depends on the file existing on disk.
                if(string.IsNullOrEmpty(file_path))
                {
                    if(callback != null)
                    {
                        callback(true, file_path);
                    }
                }
                else
                {
                    var info = new FileInfo(file_path);
                    if (callback != null)
                    {
                        callback(info.Exists, file_path);
                    }
                }
            }
        }

        /// <summary>
        /// Each failure closes the dialog, shows a message (a generic one when msg is empty) and
        /// calls back with false, so several failing jobs can each call back.
        /// </summary>
        void OnVSingerDataFailed(string msg, OnDataFinished callback, ulong task_id)
        {
            if (GlobalTips.Get().IsTaskCancelled(task_id))
            {
                Logger.Info("OnVSingerDataFailed user canceled");
                return;
            }
            OnVSingerDataRespone?.Invoke(false, msg);
            Logger.Info("OnVSingerDataFailed");
            GlobalTips.Get().ForceClose();
            if (string.IsNullOrEmpty(msg))
            {
                KMessageBox.Show("获取数据失败，请稍后重试");
            }
            else
            {
                KMessageBox.Show(msg);
            }
            if (callback != null)
            {
                callback(false, string.Empty);
            }
        }

        /// <summary>
        /// Polls one audio job and makes its file available locally, returning (true, path) or
        /// (false, error text); the count parameter is not used in this overload.
        /// </summary>
        async Task<Tuple<bool, string>> WaitAndDownloadVSingerData(TimeSpan? start, TimeSpan? end, int count, string project, string singer, string hash, string synthetize_hash, ulong task_id)
        {
            while (!GlobalTips.Get().IsTaskCancelled(task_id))
            {
                var res = await IsVSingerDataReady(singer, synthetize_hash);
                var is_ready = res.Status;
                var url = res.URL;
                Logger.Info("synthetize_hash {0} status:{1} ", synthetize_hash, is_ready);
                switch (is_ready)
                {
                    case MergeStatus.WAITING:
                    case MergeStatus.PROCESSING:
                        // Sleep blocks for 3 seconds; break leaves only the switch, so the while
                        // condition re-checks cancellation before the next poll.
                        Thread.Sleep(3000);
                        break;
                    case MergeStatus.FINISHED:
                        // Name format is "project@track_hash" plus the URL's extension; for
                        // example project "demo", track "t1" and a URL ending ".mp3" give
                        // "demo@t1_<hash>.mp3".
                        var file_path = PathUtil.GetVSingerPath() + "\\" + project + "@" + singer + "_" + hash + url.Substring(url.LastIndexOf("."));
                        if (start != null && end != null)
                        {
                            // With a range, start and end in whole milliseconds are appended; 1.5
                            // s to 4 s gives "demo@t1_<hash>_1500_4000.mp3".
                            file_path = PathUtil.GetVSingerPath() + "\\" + project + "@" + singer + "_" + hash + "_" + ((long)start!.Value.TotalMilliseconds).ToString() + "_" + ((long)end!.Value.TotalMilliseconds).ToString() + url.Substring(url.LastIndexOf("."));
                        }
                        try
                        {
                            // An existing file with the final name is reused without downloading.
                            if (File.Exists(file_path))
                            {
                                return new Tuple<bool, string>(true, file_path);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                        }
                        if (start != null && end != null)
                        {
                            // A ranged download goes to a temporary file first, because the saved
                            // file is produced by the mixer rather than copied from the download.
                            var temp = PathUtil.GetTempFileNameWithExtension(Path.GetExtension(file_path));
                            var mix = new dalroren.Player.AudioFileMixer { Output = Player.AudioFileMixer.OutputType.WAV };
                            // The mixer writes WAV, so the cache name is switched to ".wav" and
                            // checked again for an existing copy.
                            file_path = Path.ChangeExtension(file_path, ".wav");
                            try
                            {
                                if (File.Exists(file_path))
                                {
                                    return new Tuple<bool, string>(true, file_path);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex);
                            }
                            if (await HttpRequester.DownloadFile(url, temp))
                            {
                                // Offset writes the downloaded audio into file_path placed at the
                                // range start; if the download or the mix fails the result is
                                // (false, "").
                                if (mix.Offset(temp, start!.Value, file_path, null, CancellationToken.None))
                                {
                                    return new Tuple<bool, string>(true, file_path);
                                }
                            }
                            return new Tuple<bool, string>(false, "");
                        }
                        else
                        {
                            // Without a range the download is saved directly under its cache name.
                            if (await HttpRequester.DownloadFile(url, file_path))
                            {
                                return new Tuple<bool, string>(true, file_path);
                            }

                        }
                        return new Tuple<bool, string>(false, "");
                    case MergeStatus.REQUEST_FAILED:
                    case MergeStatus.FAILED:
                    default:
                        // Failed states, and the default REQUEST_FAILED from any malformed poll
                        // response, end waiting with the service's error text.
                        return new Tuple<bool, string>(false, res.Error);
                }
            }
            // Reached only when the task was cancelled between polls.
            Logger.Info("WaitAndDownloadVSingerData user canceled");
            return new Tuple<bool, string>(false, "");
        }

        /// <summary>
        /// Wraps the polling overload and posts the outcome to the dispatcher; the newest hash is
        /// recorded from the worker thread before the handler runs.
        /// </summary>
        async Task WaitAndDownloadVSingerData(TimeSpan? start, TimeSpan? end, int count, string project, string singer, string hash, string synthetize_hash, OnDataFinished callback, ulong task_id)
        {
            var res = await WaitAndDownloadVSingerData(start, end, count, project, singer, hash, synthetize_hash, task_id);
            if (res.Item1)
            {
                // Recording the hash lets GetCurrentSingerTrack find this file later.
                singer_newest_hash_[singer] = hash;
                dispatcher_.BeginInvoke(DispatcherPriority.Background, new Action(() => { OnVSingerDataFinished(count, project, singer, hash, res.Item2, callback, task_id); }));
            }
            else
            {
                // On failure the second tuple item holds the error text, which becomes the message
                // shown to the user.
                dispatcher_.BeginInvoke(DispatcherPriority.Background, new Action(() => { OnVSingerDataFailed(res.Item2, callback, task_id); }));
            }
        }

        /// <summary>
        /// Posts the serialized audio data to create a job and returns the job hash from
        /// data.synthetize_hash; a transport failure returns with no error text, so the caller
        /// shows the generic message.
        /// </summary>
        async Task<CreateMergeTaskResult> CreateMergeTask(string singer, string data)
        {
            CreateMergeTaskResult result = new CreateMergeTaskResult();
            result.Result = false;
            try
            {
                var res = await HttpRequester.HttpPost(host_ + "/v1/makesong/pc_synthetize_task", null, data);
                if (!res.Result)
                {
                    return result;
                }

                var json = JObject.Parse(res.ResponseBody);
                JToken data_token;
                // A non-1 top-level status means the job was refused; its "error" text is passed
                // back.
                if (!json.TryGetValue("status", out data_token) || data_token.ToObject<int>() != 1)
                {
                    result.Error_msg = json.Value<string>("error");
                    Logger.Error(host_ + "/v1/makesong/pc_synthetize_task get error:" + result.Error_msg);
                    return result;
                }

                JObject? res_obj = null;
                if (!json.TryGetValue("data", out data_token))
                {
                    return result;
                }
                res_obj = data_token.ToObject<JObject>();
                if (res_obj == null)
                {
                    return result;
                }

                if (!res_obj.TryGetValue("synthetize_hash", out data_token))
                {
                    return result;
                }

                // Result is set true whenever the field exists, even if it converts to null or an
                // empty string.
                result.SynthetizeHash = data_token.ToObject<string>();
                result.Result = true;
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                result.Error_msg = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Reads the job's state from data.result.status; a missing level at any point returns the
        /// default result, which counts as REQUEST_FAILED.
        /// </summary>
        async Task<VSingerDataResult> IsVSingerDataReady(string singer, string synthetize_hash)
        {
            try
            {
                var data = new SortedList<string, string>();
                data.Add("synthetize_hash", synthetize_hash);
                var res = await HttpRequester.HttpPost(host_ + "/v1/makesong/get_pc_synthetize_result", data, "");
                if (!res.Result)
                {
                    return new VSingerDataResult { Error = res.ErrorMessage };
                }
                Logger.Trace("URL:" + host_ + "/v1/makesong/get_pc_synthetize_result: 结果:" + res.ResponseBody);

                var json = JObject.Parse(res.ResponseBody);
                JToken data_token;
                if (!json.TryGetValue("status", out data_token) || data_token.ToObject<int>() != 1)
                {
                    var error = json.Value<string>("error");
                    Logger.Error(host_ + "/v1/makesong/pc_synthetize_task get error:" + error);
                    return new VSingerDataResult { Error = error };
                }

                JObject? res_obj = null;
                if (!json.TryGetValue("data", out data_token))
                {
                    return new VSingerDataResult();
                }
                res_obj = data_token.ToObject<JObject>();
                if (res_obj == null)
                {
                    return new VSingerDataResult();
                }

                JObject? result_obj = null;
                if (!res_obj.TryGetValue("result", out data_token))
                {
                    return new VSingerDataResult();
                }
                result_obj = data_token.ToObject<JObject>();
                if (result_obj == null)
                {
                    return new VSingerDataResult();
                }

                if (!result_obj.TryGetValue("status", out data_token))
                {
                    return new VSingerDataResult();
                }
                MergeStatus status = data_token.ToObject<MergeStatus>();
                var url = string.Empty;
                // A download URL is required only once the job is FINISHED; a finished job without
                // one is reported as failed.
                if (status == MergeStatus.FINISHED)
                {
                    if (!result_obj.TryGetValue("synthetize_url", out data_token))
                    {
                        return new VSingerDataResult();
                    }
                    url = data_token.ToObject<string>();
                    if (string.IsNullOrEmpty(url))
                    {
                        return new VSingerDataResult();
                    }
                }
                return new VSingerDataResult { Status = status, URL = url };
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return new VSingerDataResult();
        }

        /// <summary>
        /// Returns true only when Delete completed without throwing; errors are logged.
        /// </summary>
        bool DeleteSingerFile(string path)
        {
            try
            {
                var info = new FileInfo(path);
                info.Delete();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Copies, rather than moves, every cached file of the old project to the new project name;
        /// originals stay in place, and a copy that fails, for example because the target exists,
        /// is logged and skipped.
        /// </summary>
        void RenameProjectToSingerFile(string old_proj, string new_proj)
        {
            try
            {
                var info = new DirectoryInfo(PathUtil.GetVSingerPath());
                // Matches names such as "old@t1_<hash>.wav" in the top level of the cache folder.
                var filter = old_proj + "@*_*";

                foreach (FileSystemInfo fsInfo in info.GetFileSystemInfos(filter, SearchOption.TopDirectoryOnly))
                {
                    var file_info = fsInfo as FileInfo;
                    try
                    {
                        var r = new Regex("(.*)(@.*_[0-9a-zA-Z]{32}\\..*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        var sign = r.Match(file_info.Name);
                        if (sign.Groups.Count == 3)
                        {
                            // Group 2 is everything from "@" on, lowercased and appended to the
                            // new name; for example "old@T1_<hash>.wav" becomes
                            // "new@t1_<hash>.wav".
                            var new_file = PathUtil.GetVSingerPath() + "\\" + new_proj + sign.Groups[2].Value.ToLower();
                            file_info.CopyTo(new_file);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
        #endregion

    }
}
