/*
 * Runs the program's network clients against the StandInServer shared through LocalServerFixture.
 * The tests cover token login, publishing and listing a work, single and multi-part uploads with
 * resume, the accompaniment list and its download, the update query and download, and statistics
 * key requests. SignedIn registers an account on the server and copies its credentials into a
 * UserInfo, as a client would hold them after signing in. LoginByToken turns the callback-based
 * login into an awaitable tuple. The tests read and set server state directly, such as
 * UploadedFiles, PartsToDrop and Requests, and that state persists from test to test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using dalroren.Base;
using dalroren.glob;
using dalroren.network;
using dalroren.Statistics;
using dalroren.User;
using LocalServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dalroren.Tests
{
    [Collection("LocalServer")]
    public class NetworkTests
    {
        private readonly StandInServer server_;

        public NetworkTests(LocalServerFixture fixture)
        {
            server_ = fixture.Server;
        }

        private UserInfo SignedIn(string name)
        {
            var account = server_.AddAccount(name);
            return new UserInfo { UserID = account.UserID, Username = account.Username, Token = account.Token };
        }

        private static async Task<Tuple<bool, int, UserInfo>> LoginByToken(ulong user_id, string token)
        {
            // The protocol reports through a callback; TrySetResult ignores any later call, and
            // the awaited task yields success, error code and user info.
            var done = new TaskCompletionSource<Tuple<bool, int, UserInfo>>();
            var request = new LoginRequest { UserID = user_id, Token = token };
            await new UserProtocol().RequestLoginByToken(request, (success, error_code, error, info) => done.TrySetResult(Tuple.Create(success, error_code, info)));
            return await done.Task;
        }

        private static string TempFile(byte[] data)
        {
            // GetTempFileName creates an empty file, which is then overwritten with the data.
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, data);
            return path;
        }

        private static UploadFileInfo UploadOf(byte[] data, string hash = null)
        {
            string path = TempFile(data);
            // Without a given hash, the file's own lower-case MD5 is used and the upload name is
            // that hash plus ".mp3"; passing a hash lets a test give one that does not match the
            // bytes.
            hash = hash ?? MD5Util.GetMD5HashFromFile(path).ToLower();
            return new UploadFileInfo { filepath = path, filename = hash + ".mp3", hash = hash, ext = "mp3", filesize = data.Length };
        }

        [Fact]
        public async Task LoginByTokenFetchesTheUserInfoAfterIt()
        {
            var user = SignedIn("歌手");

            var result = await LoginByToken(user.UserID, user.Token);

            Assert.True(result.Item1);
            Assert.Equal(user.Token, result.Item3.Token);
            // Nickname and ChannelUserID come from the user-info fetch that follows the token
            // login.
            Assert.Equal("歌手", result.Item3.Nickname);
            Assert.Equal(user.UserID, result.Item3.ChannelUserID);
        }

        [Fact]
        public async Task LoginByTokenOfAnUnknownUserReportsTheServersErrorCode()
        {
            var result = await LoginByToken(99, "nothing");

            Assert.False(result.Item1);
            // The callback carries the error code the server sent back, LoginTokenInvalid.
            Assert.Equal(StandInServer.LoginTokenInvalid, result.Item2);
        }

        [Fact]
        public async Task ACreatedAndPublishedWorkIsListedUnderReview()
        {
            var user = SignedIn("works");
            var protocol = new UserOpusProtocol();
            // An empty project: no singer tracks, the default tempo map, and no accompaniment or
            // MIDI tracks.
            var data = new CommandData(new SingerTrackList(), Melanchall.DryWetMidi.Interaction.TempoMap.Default, new AccompanimentList(), new MIDITrackList());
            var listed = new TaskCompletionSource<UserOpus>();

            var created = await protocol.PublishOpus(data, user, "第一首", "简介", "a.mp3", null);
            // The JObject returned by PublishOpus feeds InnerPublishOpus, and a content_id of 0
            // must be refused.
            Assert.True(await protocol.InnerPublishOpus(user, created));
            Assert.False(await protocol.InnerPublishOpus(user, new JObject { { "content_id", 0 } }));
            await protocol.RequestMyList(user, 1, (success, code, error, opus) => listed.TrySetResult(success ? opus : null));

            var work = Assert.Single((await listed.Task).opus);
            Assert.Equal("第一首", work.title);
            // A freshly published work is listed as waiting for review (APPROVING).
            Assert.Equal(UserOpus.REVIEW_STATUS.APPROVING, work.review_status);
        }

        [Fact]
        public async Task ASmallFileIsUploadedInOnePiece()
        {
            var user = SignedIn("small");
            var file = UploadOf(new byte[] { 1, 2, 3, 4 });

            // The returned name is the file name, and the server stores the bytes under
            // "bucket/name".
            string name = await new Uploader().UploadFile(user, "vsingeraudio", file);

            Assert.Equal(file.filename, name);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, server_.UploadedFiles["vsingeraudio/" + name]);
        }

        [Fact]
        public async Task ABigFileIsUploadedInPartsAndAHashMismatchFails()
        {
            var user = SignedIn("big");
            // (byte)(i * 7) wraps modulo 256, giving varied content, so a missing or misordered
            // part would change the stored bytes.
            var data = Enumerable.Range(0, 1200000).Select(i => (byte)(i * 7)).ToArray();
            var file = UploadOf(data);

            string name = await new Uploader().UploadFile(user, "vsingeraudio", file);
            // This upload's hash doesn't match its bytes, so UploadFile returns null instead of a
            // name.
            string failed = await new Uploader().UploadFile(user, "vsingeraudio", UploadOf(data.Take(1100000).ToArray(), new string('0', 32)));

            Assert.Equal(file.filename, name);
            Assert.Equal(data, server_.UploadedFiles["vsingeraudio/" + name]);
            Assert.Null(failed);
        }

        [Fact]
        public async Task ABigUploadCutOffAfterAPartFinishesWhenResumed()
        {
            var user = SignedIn("resumed");
            var data = Enumerable.Range(0, 1200000).Select(i => (byte)(i * 11)).ToArray();
            var file = UploadOf(data);
            // The server drops one part, so the first upload returns null; a new Uploader given
            // the same file completes it, and the stored bytes match in full.
            server_.PartsToDrop = 1;

            string cut_off = await new Uploader().UploadFile(user, "vsingeraudio", file);
            string resumed = await new Uploader().UploadFile(user, "vsingeraudio", file);

            Assert.Null(cut_off);
            Assert.Equal(file.filename, resumed);
            Assert.Equal(data, server_.UploadedFiles["vsingeraudio/" + resumed]);
        }

        [Fact]
        public async Task TheAssistListDetailsAndDownloadMatchTheHeldAccompaniment()
        {
            // timesignature "3|4" must come back as Numerator 3 and tone "D" as No1KeyName;
            // sections and tonics come back as the same strings.
            var held = server_.AddAccompaniment("伴奏", "mp3", new byte[] { 9, 8, 7 }, new JObject
            {
                { "speed", 120 }, { "timesignature", "3|4" }, { "root", 62 }, { "note", 4 }, { "starttime", 1500 }, { "tone", "D" },
                { "sections", new JArray("4,4,4", "2,4") }, { "tonics", new JArray("1|1,3,5", "5|5,7,2+") }
            });
            var assist = AIAssist.Get();

            // The list item's ID leads to the details, and its Hash leads to the download URL,
            // whose file must have that MD5.
            var item = (await assist.GetPublistItems()).Single(i => i.ID == held.ID);
            var details = await assist.GetDetails(item.ID);
            string url = await assist.GetTrackerURL(item.Hash);
            string path = Path.GetTempFileName();

            Assert.Equal(held.Hash, details.MP3Hash);
            Assert.Equal(3, details.TimeSignature.Numerator);
            Assert.Equal("D", details.No1KeyName);
            Assert.Equal(new[] { "4,4,4", "2,4" }, details.Sections);
            Assert.Equal(new[] { "1|1,3,5", "5|5,7,2+" }, details.Tonics);
            Assert.True(await HttpRequester.DownloadFile(url, path));
            Assert.True(MD5Util.CheckFileMD5(path, item.Hash));
            // A hash the server doesn't hold gives no URL.
            Assert.Null(await assist.GetTrackerURL(new string('f', 32)));
        }

        [Fact]
        public async Task TheUpdateQueryNamesANewerPackageAndItsDownloadUnpacksTheInstaller()
        {
            // With an update of version 1.0.0, Search returns null; with 9.1.0 it returns update
            // info.
            server_.SetUpdate("1.0.0", new byte[] { 1 });
            Assert.Null(await PigeonRequester.GetInstance().Search(174, "100"));
            server_.SetUpdate("9.1.0", new byte[] { 5, 6, 7 });
            var info = await PigeonRequester.GetInstance().Search(174, "100");
            var downloaded = new TaskCompletionSource<string>();
            // The download result arrives through the OnUpgradeDownloadCallback event; the file it
            // names must hold exactly the installer bytes.
            UpgradeService.GetInstance().OnUpgradeDownloadCallback += (success, update_info, file_path) => downloaded.TrySetResult(success ? file_path : null);

            await UpgradeService.GetInstance().DownloadUpdate(info);

            Assert.Equal("9.1.0", info.Version);
            Assert.Equal(new byte[] { 5, 6, 7 }, File.ReadAllBytes(await downloaded.Task));
        }

        [Fact]
        public void StatisticsPostNothingAndAskForTheKeyAgainSoonAfterTheStandInRefusesIt()
        {
            var service = StatisticsService.GetInstance();
            var frame = new DispatcherFrame();
            var dispatcher = Dispatcher.CurrentDispatcher;
            // Counts key requests: calls to /v2/gen that carry both the s and sign query
            // parameters.
            Func<int> key_requests = () => server_.Requests.Count(r => r.Path == "/v2/gen" && r.Query["s"] != null && r.Query["sign"] != null);

            Assert.True(service.Init());
            Assert.True(service.Post(StatisticsID.ParaModeClick, "点击", "调参模式", "音频编辑"));
            // A background task polls up to 150 × 100 ms = 15 s for a second key request, then
            // ends the dispatcher frame on this thread through BeginInvoke.
            _ = Task.Run(() =>
            {
                for (int i = 0; i < 150 && key_requests() < 2; i++)
                {
                    Thread.Sleep(100);
                }
                dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => frame.Continue = false));
            });
            // The statistics timers tick on the dispatcher of the thread that started them, as on the UI thread.
            Dispatcher.PushFrame(frame);
            // Quit runs once the frame ends. Exactly two key requests and no /v2/post show that
            // nothing was posted while the key was refused.
            service.Quit();

            Assert.Equal(2, key_requests());
            Assert.DoesNotContain(server_.Requests, r => r.Path == "/v2/post");
        }
    }
}
