using System.IO;
using System.Linq;
using dalroren.Base;
using dalroren.User;
using Microsoft.Win32;
using Xunit;

// The tests share the program's singletons (UserManager, MIDIOutput, the statistics service): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dalroren.Tests
{
    public class UserHistoryTests
    {
        [Fact]
        public void InitBringsBackTheSavedLastLoginUser()
        {
            string path = PathUtil.GetUserHistoryPath() + "\\user.bin";
            string kept = File.Exists(path) ? File.ReadAllText(path) : null;
            File.WriteAllText(path, "{\"users\":[{\"userid\":7,\"username\":\"u7\",\"auto_login\":false,\"last_login\":false},"
                                    + "{\"userid\":9,\"username\":\"u9\",\"auto_login\":false,\"last_login\":true}]}");
            try
            {
                UserManager.Get().Init();
                Assert.Equal(9UL, UserManager.Get().GetLastLoginUser().UserID);
            }
            finally
            {
                if (kept == null)
                {
                    File.Delete(path);
                }
                else
                {
                    File.WriteAllText(path, kept);
                }
            }
        }

        [Fact]
        public void TwoProjectsOpenedWithinOneSecondBothStayInTheRecentFiles()
        {
            RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"SoftWare\dalroren");
            RegistryKey history = reg.CreateSubKey("History");
            var kept = history.GetValueNames().ToDictionary(n => n, n => history.GetValue(n));
            object last = reg.GetValue("LastProject");
            try
            {
                ProjectHistory.Get().AddItem("first.gj");
                ProjectHistory.Get().AddItem("second.gj");
                var paths = history.GetValueNames().Select(n => history.GetValue(n)).ToList();
                Assert.Contains("first.gj", paths);
                Assert.Contains("second.gj", paths);
            }
            finally
            {
                foreach (string name in history.GetValueNames())
                {
                    history.DeleteValue(name);
                }
                foreach (var value in kept)
                {
                    history.SetValue(value.Key, value.Value);
                }
                if (last == null)
                {
                    reg.DeleteValue("LastProject", false);
                }
                else
                {
                    reg.SetValue("LastProject", last);
                }
            }
        }
    }
}
