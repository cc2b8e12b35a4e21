using System.IO;
using dalroren.Base;
using dalroren.User;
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
    }
}
