/*
 * Checks user and project history against the current user's real file and registry, saving what
 * is there first and restoring it in finally. The first test writes a user.bin and expects Init to
 * choose the user flagged last_login. The others add paths through ProjectHistory and read back
 * the History registry key or the Items list.
 */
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
            // null means no file existed, so cleanup deletes the file instead of rewriting it.
            string kept = File.Exists(path) ? File.ReadAllText(path) : null;
            File.WriteAllText(path, "{\"users\":[{\"userid\":7,\"username\":\"u7\",\"auto_login\":false,\"last_login\":false},"
                                    + "{\"userid\":9,\"username\":\"u9\",\"auto_login\":false,\"last_login\":true}]}");
            try
            {
                UserManager.Get().Init();
                // User 9 is the one flagged last_login, though it is listed second.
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

        // Runs act with the recent files kept aside and puts them back afterwards.
        private static void KeepingTheRecentFiles(System.Action act)
        {
            RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"SoftWare\dalroren");
            RegistryKey history = reg.CreateSubKey("History");
            // Snapshots every History value by name, plus LastProject, before act runs so that all
            // of them can be put back.
            var kept = history.GetValueNames().ToDictionary(n => n, n => history.GetValue(n));
            object last = reg.GetValue("LastProject");
            try
            {
                act();
            }
            finally
            {
                // Mono's registry closes every handle on a key when one of them is disposed.
                reg = Registry.CurrentUser.CreateSubKey(@"SoftWare\dalroren");
                history = reg.CreateSubKey("History");
                // Values that act added are deleted first, so none outside the snapshot remain.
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
                    // The false argument means no exception is thrown if LastProject doesn't
                    // exist.
                    reg.DeleteValue("LastProject", false);
                }
                else
                {
                    reg.SetValue("LastProject", last);
                }
            }
        }

        [Fact]
        public void TwoProjectsOpenedWithinOneSecondBothStayInTheRecentFiles()
        {
            KeepingTheRecentFiles(() =>
            {
                // Two adds in quick succession; both paths must be present, whatever value names
                // they were stored under.
                ProjectHistory.Get().AddItem("first.gj");
                ProjectHistory.Get().AddItem("second.gj");
                RegistryKey history = Registry.CurrentUser.CreateSubKey(@"SoftWare\dalroren\History");
                var paths = history.GetValueNames().Select(n => history.GetValue(n)).ToList();
                Assert.Contains("first.gj", paths);
                Assert.Contains("second.gj", paths);
            });
        }

        [Fact]
        public void SixProjectsOpenedLeaveTheFiveNewestInTheList()
        {
            KeepingTheRecentFiles(() =>
            {
                for (int i = 0; i < 6; i++)
                {
                    ProjectHistory.Get().AddItem("p" + i + ".gj");
                }
                // Six adds leave five, newest first, so p0 has been dropped.
                Assert.Equal(new[] { "p5.gj", "p4.gj", "p3.gj", "p2.gj", "p1.gj" }, ProjectHistory.Get().Items.Select(item => item.Path));
            });
        }
    }
}
