using System.Collections.Generic;
using dalroren.Statistics;
using Xunit;

namespace dalroren.Tests
{
    public class StatisticsMailTests
    {
        [Fact]
        public void ABatchPacksEachMailAsOneLineWithItsUserAndExtras()
        {
            var box = new MailBox();
            var mail = new Mail(StatisticsID.VolumeEdit, "点击", "音量\t控制", "音频编辑", new Dictionary<string, string> { { "ivar1", "2" } });
            mail.SetUserInfo(42, 1);
            box.Receive(ref mail);
            long timestamp = 7;
            bool retry = true;

            var batch = box.TakeOut(ref timestamp, ref retry, 50);

            Assert.False(retry);
            Assert.Equal(7, timestamp);
            string[] fields = Assert.Single(batch).Pack().TrimEnd('\r', '\n').Split('\t');
            Assert.Equal(new[] { ((int)StatisticsID.VolumeEdit).ToString(), mail.Time.ToString(), "42", "1", "点击", "音量 控制", "音频编辑", "ivar1=2" }, fields);
        }

        [Fact]
        public void AFailedBatchComesBackForRetryInTurnWithNewMailsUntilDiscarded()
        {
            var box = new MailBox();
            var failed = new List<Mail> { new Mail(StatisticsID.UserLogin, "登录", "登录", null, null) };
            box.ReplaceRetryBox(100, failed);
            box.InsertToRetryBox(0, failed);
            var fresh = new Mail(StatisticsID.Exit, "退出", "退出程序", null, null);
            box.Receive(ref fresh);
            long timestamp = 5;
            bool retry = false;

            Assert.Equal(failed, box.TakeOut(ref timestamp, ref retry, 50));
            Assert.True(retry);
            Assert.Equal(0, timestamp);
            Assert.Equal(new[] { fresh }, box.TakeOut(ref timestamp, ref retry, 50));
            Assert.False(retry);

            box.OnDiscardMails(failed);
            Assert.Empty(box.TakeOut(ref timestamp, ref retry, 50));
        }
    }
}
