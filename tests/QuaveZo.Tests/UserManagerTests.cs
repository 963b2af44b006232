/*
 * Tests UserManager login, VIP info, user logging and logout against a SearchToolServer that
 * listens on a free loopback port inside the test process. The server is built and started once
 * through static fields. Each test instance points QUAVEZO_SERVER back at it, because one test
 * redirects that variable. Session state is checked by calling the heartbeat endpoint directly
 * with the user's token.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using QuaveZo.Stubs;
using Xunit;

namespace QuaveZo.Tests
{
    /// <summary>
    /// 在测试进程里的回环端口上启动替身服务器，并用 QUAVEZO_SERVER 让 UserManager 指向它
    /// </summary>
    public class UserManagerTests
    {
        /// <summary>
        /// The address has no trailing slash: the server prefix adds one, and request URLs append
        /// their paths to it.
        /// </summary>
        private static readonly string Address = FreeLoopbackAddress();
        private static readonly SearchToolServer Server = new SearchToolServer(Address + "/");

        static UserManagerTests()
        {
            // Start is not awaited, because it returns the accept loop, which keeps running while
            // the listener listens.
            _ = Server.Start();
        }

        public UserManagerTests()
        {
            // xUnit builds a new instance for each test, so this resets the variable after
            // RefusedLoginLeavesNobodyLoggedIn points it at an unused port.
            Environment.SetEnvironmentVariable("QUAVEZO_SERVER", Address);
        }

        [Fact]
        public async Task LoginFillsUserAndVipInfo()
        {
            // The server moves this record into effect only when VIP records are queried. Its end
            // time is now plus 30 days, so a few milliseconds later the ceiling of the remaining
            // days is still 30.
            Server.SetVip(1, 30);
            var (success, message) = await UserManager.Instance.LoginAsync("test", "123456");
            try
            {
                Assert.True(success, message);
                var user = UserManager.Instance.CurrentUser!;
                Assert.Equal("test", user.Username);
                Assert.False(string.IsNullOrEmpty(user.Token));
                Assert.Equal(30, user.VipInfo!.RemainingDays);
                Assert.True(UserManager.IsVIPUser());

                // With a user logged in, the action line carries the user name instead of 未登录.
                Logger.LogUserAction("登录");
                Assert.Contains("[USER_ACTION] 用户: test - 登录", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "app.log")));
            }
            finally
            {
                // Logging out in finally leaves the shared singleton logged out for the tests that
                // follow.
                UserManager.Instance.Logout();
            }
        }

        [Fact]
        public async Task RefusedLoginLeavesNobodyLoggedIn()
        {
            var (success, message) = await UserManager.Instance.LoginAsync("test", "错误的密码");
            Assert.False(success);
            Assert.Equal("用户名或密码错误", message);
            Assert.False(UserManager.Instance.IsLoggedIn);

            // A newly probed port with nothing listening makes the next login fail at the network
            // level, not with a server reply.
            Environment.SetEnvironmentVariable("QUAVEZO_SERVER", FreeLoopbackAddress());
            (success, message) = await UserManager.Instance.LoginAsync("test", "123456");
            Assert.False(success);
            Assert.StartsWith("网络或服务器错误", message);
            Assert.False(UserManager.Instance.IsLoggedIn);
        }

        [Fact]
        public async Task LogoutEndsSessionAndDeletesSavedUser()
        {
            var (success, message) = await UserManager.Instance.LoginAsync("test", "123456");
            Assert.True(success, message);
            var token = UserManager.Instance.CurrentUser!.Token!;
            Assert.Equal("alive", await HeartbeatStatus(token));
            var userFile = Path.Combine(AppContext.BaseDirectory, "user.json");
            // A placeholder user.json lets the test check that Logout deletes the saved user file.
            File.WriteAllText(userFile, "{}");

            UserManager.Instance.Logout();

            Assert.False(UserManager.Instance.IsLoggedIn);
            Assert.False(File.Exists(userFile));
            // Logout 不等待注销请求完成，所以轮询心跳直到会话结束
            var status = await HeartbeatStatus(token);
            // Polls up to 50 times, 100 ms apart (about five seconds), before the status must read
            // offline.
            for (int i = 0; i < 50 && status == "alive"; i++)
            {
                await Task.Delay(100);
                status = await HeartbeatStatus(token);
            }
            Assert.Equal("offline", status);
        }

        /// <summary>
        /// Sends the token as a bearer header and returns data.status. The status is alive while
        /// the token holds the user's session and offline after logout or a newer login.
        /// </summary>
        private static async Task<string> HeartbeatStatus(string token)
        {
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
            var response = await client.PostAsync($"{Address}/api/online/heartbeat", new StringContent("{}"));
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return doc.RootElement.GetProperty("data").GetProperty("status").GetString()!;
        }

        private static string FreeLoopbackAddress()
        {
            // Port 0 lets the OS pick a free port, and the listener stops at once so only the
            // number is kept.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}";
        }
    }
}
