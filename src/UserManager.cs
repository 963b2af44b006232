/*
 * Keeps the app's single signed-in user and talks to a remote account server over JSON HTTP posts.
 * LoginAsync fills CurrentUser from the login reply, refreshes its VIP data with a second request,
 * raises UserStatusChanged and starts a 60-second heartbeat. The heartbeat logs the user out and
 * shows a warning when the server rejects the session. SaveUser and LoadUser keep CurrentUser in
 * user.json beside the executable, encrypted with Windows DPAPI. Logout stops the heartbeat, tells
 * the server to release the device, clears the user and deletes the file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Security.Cryptography;
using System.Text;

namespace QuaveZo
{
    /// <summary>
    /// All callers share one instance through Instance, so CurrentUser, the timer and the cached
    /// machine code are shared state.
    /// </summary>
    public class UserManager
    {
        private static UserManager? _instance;
        /// <summary>
        /// Saved users go next to the application binaries, not in a per-user folder.
        /// </summary>
        private string _userFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user.json");
        private string? _machineCode;
        private System.Timers.Timer? _heartbeatTimer;
        // 服务器端地址；QUAVEZO_SERVER（如 http://127.0.0.1:5080）设置时替换其中的协议和主机
        private static string Server => Environment.GetEnvironmentVariable("QUAVEZO_SERVER") ?? "https://www.searchtool.example";

        /// <summary>
        /// The instance is created on first access.
        /// </summary>
        public static UserManager Instance => _instance ??= new UserManager();

        public UserInfo? CurrentUser { get; private set; }
        /// <summary>
        /// A user loaded from disk counts as logged in only if its token is non-empty.
        /// </summary>
        public bool IsLoggedIn => CurrentUser != null && !string.IsNullOrEmpty(CurrentUser.Token);

        public event Action? UserStatusChanged;

        /// <summary>
        /// The value is built once and cached, e.g. machine HOST and account user give "HOST_user".
        /// The same string is sent as device_id at login, logout and heartbeat, so the server can
        /// match them.
        /// </summary>
        public string GetMachineCode()
        {
            if (_machineCode != null) return _machineCode;
            _machineCode = Environment.MachineName + "_" + Environment.UserName;
            return _machineCode;
        }

        /// <summary>
        /// Returns (false, message) rather than throwing. A network error, bad JSON or a missing
        /// required field such as user_id lands in the catch block and returns its exception text.
        /// The user is not written to disk here; SaveUser does that.
        /// </summary>
        public async Task<(bool success, string message)> LoginAsync(string username, string password)
        {
            try
            {
                var client = new HttpClient();
                var loginData = new
                {
                    username = username,
                    password = password,
                    device_id = GetMachineCode(),
                    device_name = Environment.OSVersion.ToString()
                };
                var content = new StringContent(JsonSerializer.Serialize(loginData), System.Text.Encoding.UTF8, "application/json");
                var response = await client.PostAsync($"{Server}/api/login", content);
                var result = await response.Content.ReadAsStringAsync();
                
                using var doc = JsonDocument.Parse(result);
                var root = doc.RootElement;
                
                // On rejection the server's own message is passed back and CurrentUser is left as
                // it was.
                if (!root.GetProperty("success").GetBoolean())
                {
                    return (false, root.GetProperty("message").GetString()!);
                }
                
                var data = root.GetProperty("data");
                VipInfo? vipInfo = null;
                // vip_info is optional; without it the user starts with no VIP data.
                if (data.TryGetProperty("vip_info", out var vipElement))
                {
                    vipInfo = JsonSerializer.Deserialize<VipInfo>(vipElement.GetRawText());
                }
                
                CurrentUser = new UserInfo
                {
                    UserId = data.GetProperty("user_id").GetInt32(),
                    Username = data.GetProperty("username").GetString()!,
                    Email = data.GetProperty("email").GetString()!,
                    DisplayName = data.GetProperty("display_name").GetString()!,
                    Token = data.GetProperty("token").GetString()!,
                    VipInfo = vipInfo,
                    LoginType = data.TryGetProperty("login_type", out var lt) ? lt.GetString()! : "",
                    DeviceConflict = data.TryGetProperty("device_conflict", out var dc) && dc.GetBoolean(),
                    ConflictMessage = data.TryGetProperty("conflict_message", out var cm) ? cm.GetString()! : ""
                };
                
                // 登录成功后单独查询一次最新VIP信息
                try
                {
                    var vipQueryData = new { user_id = CurrentUser.UserId.ToString() };
                    var vipContent = new StringContent(JsonSerializer.Serialize(vipQueryData), System.Text.Encoding.UTF8, "application/json");
                    var vipResponse = await client.PostAsync($"{Server}/api/user-verify-api.php?act=query_vip_records", vipContent);
                    var vipResult = await vipResponse.Content.ReadAsStringAsync();
                    using var vipDoc = JsonDocument.Parse(vipResult);
                    var vipRoot = vipDoc.RootElement;
                    // VipInfo is replaced only if the reply holds data.processed_vip_info.
                    // Otherwise, or on any error, the value from the login reply stays.
                    if (vipRoot.TryGetProperty("data", out var vipData) && vipData.TryGetProperty("processed_vip_info", out var processedVip))
                    {
                        var vip = JsonSerializer.Deserialize<VipInfo>(processedVip.GetRawText());
                        CurrentUser.VipInfo = vip;
                    }
                }
                catch { /* 查询失败不影响主流程 */ }
                
                // Listeners are notified before the heartbeat timer starts, with the new user
                // already set.
                UserStatusChanged?.Invoke();
                StartHeartbeat(); // 启动心跳
                return (true, "登录成功");
            }
            catch (Exception ex)
            {
                return (false, "网络或服务器错误: " + ex.Message);
            }
        }

        public void Logout()
        {
            // The timer is stopped first so no heartbeat fires while the user is being cleared.
            StopHeartbeat(); // 停止心跳
            if (CurrentUser != null)
            {
                // LogoutApi is not awaited. Its code runs in step up to the first await, so the
                // token and device id are read before CurrentUser is set to null below.
                LogoutApi(); // 释放设备
            }
            CurrentUser = null;
            if (File.Exists(_userFile))
                File.Delete(_userFile);
            UserStatusChanged?.Invoke();
        }

        /// <summary>
        /// Posts the device id with the bearer token so the server can free the device. Network
        /// errors are swallowed, so logout always finishes locally.
        /// </summary>
        private async Task LogoutApi()
        {
            try
            {
                if (CurrentUser == null) return;
                var client = new HttpClient();
                client.DefaultRequestHeaders.Add("Authorization", $"Bearer {CurrentUser.Token}");
                var data = new { device_id = GetMachineCode() };
                var content = new StringContent(JsonSerializer.Serialize(data), System.Text.Encoding.UTF8, "application/json");
                await client.PostAsync($"{Server}/api/online/logout", content);
            }
            catch { /* 忽略网络异常 */ }
        }

        public void SaveUser()
        {
            if (CurrentUser == null) return;
            var json = JsonSerializer.Serialize(CurrentUser);
            // DataProtectionScope.CurrentUser means only the same Windows account can decrypt the
            // file. It is bound to that account, not just to the machine.
            var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_userFile, encrypted);
        }

        /// <summary>
        /// A missing file leaves CurrentUser unchanged. A file that fails both decryption and
        /// plain-JSON parsing sets it to null.
        /// </summary>
        public void LoadUser()
        {
            if (File.Exists(_userFile))
            {
                try
                {
                    var encrypted = File.ReadAllBytes(_userFile);
                    var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                    var json = Encoding.UTF8.GetString(decrypted);
                    CurrentUser = JsonSerializer.Deserialize<UserInfo>(json);
                }
                catch
                {
                    // 兼容老明文
                    try
                    {
                        // This fallback handles a file written as plain JSON. It re-saves the file
                        // at once, so the next load takes the encrypted path.
                        var json = File.ReadAllText(_userFile);
                        CurrentUser = JsonSerializer.Deserialize<UserInfo>(json);
                        // 自动升级为加密
                        SaveUser();
                    }
                    catch
                    {
                        CurrentUser = null;
                    }
                }
            }
        }

        private void StartHeartbeat()
        {
            // Any earlier timer is stopped first, so only one heartbeat runs at a time.
            StopHeartbeat();
            if (CurrentUser == null) return;
            _heartbeatTimer = new System.Timers.Timer(60000); // 60秒
            // Elapsed fires on a thread-pool thread. Everything HeartbeatApi does, including
            // Logout and the UserStatusChanged it raises, runs off the UI thread.
            _heartbeatTimer.Elapsed += async (s, e) => await HeartbeatApi();
            _heartbeatTimer.AutoReset = true;
            _heartbeatTimer.Start();
        }
        private void StopHeartbeat()
        {
            _heartbeatTimer?.Stop();
            _heartbeatTimer = null;
        }
        /// <summary>
        /// A failed request or unreadable reply is ignored and the session stays. Only a reply with
        /// success false, or with data.status other than "alive", forces logout.
        /// </summary>
        private async Task HeartbeatApi()
        {
            try
            {
                if (CurrentUser == null) return;
                var client = new HttpClient();
                client.DefaultRequestHeaders.Add("Authorization", $"Bearer {CurrentUser.Token}");
                var data = new {
                    device_id = GetMachineCode(),
                    device_name = Environment.OSVersion.ToString()
                };
                var content = new StringContent(JsonSerializer.Serialize(data), System.Text.Encoding.UTF8, "application/json");
                var response = await client.PostAsync($"{Server}/api/online/heartbeat", content);
                var result = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(result);
                var root = doc.RootElement;
                if (!root.GetProperty("success").GetBoolean())
                {
                    // 被踢下线或账号异常
                    Logout();
                    // MessageBox must be shown on the UI thread, so it is marshalled through the
                    // WPF dispatcher after logout.
                    Application.Current.Dispatcher.Invoke(() => {
                        MessageBox.Show("您的账号已在其他设备登录，已被强制下线！", "下线通知", MessageBoxButton.OK, MessageBoxImage.Warning);
                    });
                    return;
                }
                var dataEl = root.GetProperty("data");
                var status = dataEl.GetProperty("status").GetString();
                if (status != "alive")
                {
                    Logout();
                    Application.Current.Dispatcher.Invoke(() => {
                        MessageBox.Show("您的账号已在其他设备登录，已被强制下线！", "下线通知", MessageBoxButton.OK, MessageBoxImage.Warning);
                    });
                }
            }
            catch { /* 忽略网络异常 */ }
        }

        /// <summary>
        /// Returns false when no user is set or VipInfo is absent. It reads the shared instance, so
        /// callers need no reference.
        /// </summary>
        public static bool IsVIPUser()
        {
            return Instance.CurrentUser != null &&
                   Instance.CurrentUser.VipInfo != null &&
                   Instance.CurrentUser.VipInfo.IsVip;
        }
    }
}
