/*
 * Lists backing tracks fetched in Init and lets each row be previewed or added through the Play
 * and Add commands bound in the list. Both paths go through DownAudioFile, which returns a local
 * copy whose MD5 matches the item's hash and fetches a URL and downloads only when needed. Task
 * counters let a newer click cancel an older one after its await, and only one preview player
 * exists at a time. Adding stores the file and its details in File and FileDetails and closes the
 * dialog, which also stops playback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using dalroren.Base;
using dalroren.CommonControl;
using dalroren.glob;
using dalroren.network;
using dalroren.Player;
using dalroren.ViewModel;
using NLog;
using static NLog.LayoutRenderers.Wrappers.ReplaceLayoutRendererWrapper;
using dalroren.model;
using NAudio.Wave.WaveFormats;

namespace dalroren.components {
  /// <summary>
  /// AccompanimentTemplateForm.xaml 的交互逻辑
  /// </summary>
  public partial class AccompanimentTemplateForm:KForm {
    private static readonly new Logger Logger = LogManager.GetCurrentClassLogger();

    private AudioPlayback Player; // 播放器
    /// <summary>
    /// Increments on each preview request and when an add closes the dialog; a request that finds
    /// a different value after its download gives up because a newer request started.
    /// </summary>
    private int play_task_id_ = 0; // 播放进度id
    private int add_task_id_ = 0; // 添加任务

    // Data
    public ICommand Play{get;set;}
    public ICommand Add{get;set;}

    public string File{ get; private set; } // 返回选中的文件
    public PublistItemDetails FileDetails { get; private set; }

    public ObservableCollection<AccompanimentItem> Items { get; set; } = new ObservableCollection<AccompanimentItem>();
    /// <summary>
    /// Hashes being downloaded; a second request for the same file waits for that download
    /// (download_waits_) instead of starting another.
    /// </summary>
    private Dictionary<string, string> downloading_files_ = new Dictionary<string, string>();
    /// <summary>
    /// Completes with the local path, or an empty string, when the download of a hash ends.
    /// </summary>
    private Dictionary<string, TaskCompletionSource<string>> download_waits_ = new Dictionary<string, TaskCompletionSource<string>>();

    public AccompanimentTemplateForm() {
      Play=new RelayCommand(OnPlay);
      Add=new RelayCommand(OnAdd);
      // DataContext is the form itself, so the list's Items and row commands bind to its
      // properties.
      this.DataContext=this;
      InitializeComponent();
    }
    /// <summary>
    /// Returns at the first await, so rows appear once the list request finishes; a null result
    /// leaves the list empty.
    /// </summary>
    public async void Init() {
      // 获取列表数据
      List<PublistItem> results = await AIAssist.Get().GetPublistItems(); // 后台请求
      if (results != null) {
        foreach (PublistItem publist in results) {
          Items.Add(new AccompanimentItem {
            ID=publist.ID,
            Hash=publist.Hash,
            Title=publist.Title,
            Ext=publist.Ext,
            Status=string.Empty,
          });
        }
      }

    }
    /// <summary>
    /// Builds root\hash\title.ext and returns an empty string unless the resolved folder lies
    /// strictly inside the root and the file lies strictly inside that folder. With root C:\a, hash
    /// h, title song and ext mp3, the result C:\a\h\song.mp3 passes; an empty hash makes the folder
    /// equal the root and fails the length test.
    /// </summary>
    private string MakePath(AccompanimentItem item) {
      string root = PathUtil.GetAIAssistPath();
      string folder = System.IO.Path.Combine(root, item.Hash);
      string path = System.IO.Path.Combine(folder, item.Title+"."+item.Ext);
      string full_root = WithSeparator(System.IO.Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root));
      string full_folder = WithSeparator(System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder));
      string full_path = System.IO.Path.GetFullPath(path);
      if (full_folder.Length <= full_root.Length
          || !full_folder.StartsWith(full_root, StringComparison.OrdinalIgnoreCase)
          || full_path.Length <= full_folder.Length
          || !full_path.StartsWith(full_folder, StringComparison.OrdinalIgnoreCase)) {
        return string.Empty;
      }
      return path;
    }

    /// <summary>
    /// The trailing separator keeps the prefix test exact, so C:\a\ does not match C:\ab\.
    /// </summary>
    private static string WithSeparator(string dir) {
      if (dir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) || dir.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString())) {
        return dir;
      }
      return dir + System.IO.Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Runs the hash check off the UI thread and resumes on the UI thread, so callers go on
    /// updating items and the download map from that thread.
    /// </summary>
    private async Task<bool> CheckFileMD5(string path,string md5) {
      return await Task.Factory.StartNew(() => {
        return MD5Util.CheckFileMD5(path, md5);
      }).ConfigureAwait(true);
    }

    // 下载伴奏音频
    private async Task<string> DownAudioFile(AccompanimentItem item) {
      string file = MakePath(item);
      if (string.IsNullOrEmpty(file)) {
        Logger.Info("[AI辅助] 文件路径无效! 文件:"+item.Title);
        item.SetStatus("下载文件失败!", true);
        return string.Empty;
      }

      //大文件MD5校验耗时
      if (await CheckFileMD5(file, item.Hash)) { // 文件完整
        return file;
      }
      // 获取URL
      if(string.IsNullOrEmpty(item.URL)) {
        item.URL = await AIAssist.Get().GetTrackerURL(item.Hash);
        if(string.IsNullOrEmpty(item.URL)) {
          item.SetStatus("获取URL失败!", true);
          return string.Empty;
        }
      }

      // 防止对一个文件并发下载
      if(downloading_files_.ContainsKey(item.Hash)) {
        Logger.Info("[AI辅助] 取消重复下载！文件:"+file);
        string done = await download_waits_[item.Hash].Task;
        if(string.IsNullOrEmpty(done)) {
          item.SetStatus("下载文件失败!", true);
        }
        return done;
      }
      downloading_files_.Add(item.Hash, file);
      var wait = new TaskCompletionSource<string>();
      download_waits_.Add(item.Hash, wait);

      // 文件不存在或不一致, download to .tmp
      Logger.Info("[AI辅助]下载 , url:"+item.URL+", 文件:"+file);
      // Downloads into a fresh temporary file and moves it into place only on success, so a failed
      // download never touches the target path; the hash entry is cleared whether the download
      // succeeded or not.
      string temp = System.IO.Path.GetTempFileName();
      bool suc = await HttpRequester.DownloadFile(item.URL,temp).ConfigureAwait(true);
      downloading_files_.Remove(item.Hash);
      download_waits_.Remove(item.Hash);
      if(!suc) { // 下载文件失败
        DeleteTemp(temp);
        item.SetStatus("下载文件失败!", true);
        wait.SetResult(string.Empty);
        return string.Empty;
      }

      // 重新命名
      try {
        if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(file))) {
          System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
        }
        // An existing file is deleted first because File.Move does not overwrite on this
        // framework.
        if(System.IO.File.Exists(file)) {
          System.IO.File.Delete(file);
        }
        System.IO.File.Move(temp,file);   
        wait.SetResult(file);
        return file;
      } catch (Exception ex) {
        Logger.Error(ex);
        DeleteTemp(temp);
      }
      wait.SetResult(string.Empty);
      return string.Empty;
    }

    private static void DeleteTemp(string temp) {
      try {
        System.IO.File.Delete(temp);
      } catch (Exception ex) {
        Logger.Error(ex);
      }
    }

    private async void OnPlay(object id) {
      int item_id=(int)id;
      AccompanimentItem item=Items.Where(i => i.ID == item_id).First();
      if(item==null) { return; }

      // A click on the playing row stops it; any other click stops whatever is playing and starts
      // this one.
      if (item.Playing) {
        ResetPlayer();
        return;
      }

      ResetPlayer();
      int task_id=++play_task_id_;
      item.SetStatus("正在加载……", false);
      string file= await DownAudioFile(item);
      if (string.IsNullOrEmpty(file)) {
        return;
      }
      // Another preview started during the download, so this one drops out.
      if (task_id!=play_task_id_) {
        Logger.Info("[AI辅助] 试听取消! 文件:"+item.Title);
        return;
      }
      // 试听
      if (Player==null) {
        Player=new AudioPlayback();
        Player.PlaybackStopped+=OnPlaybackStopped;
      }
      item.SetStatus(string.Empty, false);
      var mixerFile=MixerFile.CreateMixerFile(file,true);
      if (mixerFile==null) {
        return;
      }
      Player.Load(mixerFile);
      Player.Play();
      item.SetPlaying(true);
    }
    /// <summary>
    /// When playback ends, the flag is cleared on every row, since only one row can be playing.
    /// </summary>
    private void OnPlaybackStopped(object sender,NAudio.Wave.StoppedEventArgs e) {
      foreach (var item in Items) {
        item.SetPlaying(false);
      }
    }
    private void ResetPlayer() {
      if (Player!=null) {
        Player.Dispose();
        Player=null;
      }
      foreach(var item in Items) {
        item.SetPlaying(false);
      }
    }

    /// <summary>
    /// Stops any preview, downloads the file and then fetches details; only the newest add request
    /// closes the dialog, with File and FileDetails set for the caller.
    /// </summary>
    private async void OnAdd(object id) {
      int item_id=(int)id;
      foreach(var item in Items) {
        if(item.ID==item_id) {
          ResetPlayer();
          item.SetStatus("正在加载……", false);
          int task_id=++add_task_id_;
          // 下载音频
          string file=await DownAudioFile(item);
          if(string.IsNullOrEmpty(file)) {
            return;
          }
          // 获取歌词
          var details = await AIAssist.Get().GetDetails(item.ID);
          if(details==null) {
            item.SetStatus("加载失败!", true);
            return;
          }

          if(task_id!=add_task_id_) {
            Logger.Info("[AI辅助] 添加伴奏取消! 文件:"+item.Title);
            return;
          }
          item.SetStatus(string.Empty, false);
          File=file;
          FileDetails=details;
          ++play_task_id_;
          Close();
          return;
        }
      }
    }

    /// <summary>
    /// Closing disposes the preview player so audio does not outlive the dialog.
    /// </summary>
    private void Window_Closing(object sender,System.ComponentModel.CancelEventArgs e) {
      ResetPlayer();
    }
  }
}
