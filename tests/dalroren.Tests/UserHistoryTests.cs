using System.IO;
using dalroren.Base;
using dalroren.User;
using Xunit;

namespace dalroren.Tests
{
    public class UserHistoryTests
    {
        [Fact]
        public void InitBringsBackTheSavedLastLoginUser()
        {
            string path = PathUtil.GetUserHistoryPath() + "\\user.bin";
            File.WriteAllText(path, "{\"users\":[{\"userid\":7,\"username\":\"u7\",\"auto_login\":false,\"last_login\":false},"
                                    + "{\"userid\":9,\"username\":\"u9\",\"auto_login\":false,\"last_login\":true}]}");
            try
            {
                UserManager.Get().Init();
                Assert.Equal(9UL, UserManager.Get().GetLastLoginUser().UserID);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
