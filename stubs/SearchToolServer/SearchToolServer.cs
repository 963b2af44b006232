// 替身：账号、在线与更新服务器的本地替身（stand-in），只回答 UserManager 和 UpdateChecker 发送和读取的请求。
// 账号来自旁边的 users.json，更新信息来自旁边的 update.json；所有账号都不是 VIP，只有测试自己调用 SetVip 才能添加开通记录。
// 启动: dotnet run --project stubs/SearchToolServer -- http://127.0.0.1:5080/
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace QuaveZo.Stubs
{
    public class SearchToolServer
    {
        private record Account(int UserId, string Username, string Password, string Email, string DisplayName);

        private static readonly JsonSerializerOptions SnakeCase = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Account> _accounts;
        private readonly object _lock = new object();
        // token -> 用户ID 和设备ID；每个用户只有最新登录的 token 持有在线会话
        private readonly Dictionary<string, (int userId, string deviceId)> _tokens = new();
        private readonly Dictionary<int, string> _sessions = new();
        // VIP 开通记录在查询 VIP 记录（query_vip_records）时才处理到账号上
        private readonly Dictionary<int, (DateTime until, int days)> _vipRecords = new();
        private readonly Dictionary<int, (DateTime until, int days)> _vip = new();

        public SearchToolServer(string prefix)
        {
            _accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")), SnakeCase)!;
            _listener.Prefixes.Add(prefix);
        }

        public static async Task Main(string[] args)
        {
            var server = new SearchToolServer(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
            var serving = server.Start();
            Console.WriteLine("替身服务器已启动，按 Ctrl+C 退出");
            await serving;
        }

        public Task Start()
        {
            _listener.Start();
            return Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    Handle(await _listener.GetContextAsync());
                }
            });
        }

        /// <summary>
        /// 添加一条 VIP 开通记录（只供测试调用）
        /// </summary>
        public void SetVip(int userId, int days)
        {
            lock (_lock)
            {
                _vipRecords[userId] = (DateTime.Now.AddDays(days), days);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string? reply;
            try
            {
                var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                var token = request.Headers["Authorization"]?.Replace("Bearer ", "");
                lock (_lock)
                {
                    reply = request.Url!.AbsolutePath switch
                    {
                        "/api/login" => Login(JsonDocument.Parse(body).RootElement),
                        "/api/user-verify-api.php" when request.QueryString["act"] == "query_vip_records" => QueryVipRecords(JsonDocument.Parse(body).RootElement),
                        "/api/online/heartbeat" => Heartbeat(token),
                        "/api/online/logout" => Logout(token),
                        "/APP/sousuo/update.json" => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update.json")),
                        _ => null
                    };
                }
                context.Response.StatusCode = reply == null ? 404 : 200;
            }
            catch (Exception ex)
            {
                reply = Serialize(new { success = false, message = "请求无效: " + ex.Message });
                context.Response.StatusCode = 400;
            }
            var bytes = Encoding.UTF8.GetBytes(reply ?? "");
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        private string Login(JsonElement request)
        {
            var account = _accounts.FirstOrDefault(a => a.Username == request.GetProperty("username").GetString());
            if (account == null || account.Password != request.GetProperty("password").GetString())
            {
                return Serialize(new { success = false, message = "用户名或密码错误" });
            }

            var deviceId = request.GetProperty("device_id").GetString() ?? "";
            // 账号已在其他设备在线时，新登录接管会话，原设备的心跳变为 offline
            bool conflict = _sessions.TryGetValue(account.UserId, out var oldToken) && _tokens[oldToken].deviceId != deviceId;
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _tokens[token] = (account.UserId, deviceId);
            _sessions[account.UserId] = token;
            return Serialize(new
            {
                success = true,
                data = new
                {
                    user_id = account.UserId,
                    username = account.Username,
                    email = account.Email,
                    display_name = account.DisplayName,
                    token,
                    vip_info = VipInfo(account.UserId),
                    login_type = "password",
                    device_conflict = conflict,
                    conflict_message = conflict ? "该账号已在其他设备登录，原设备已被下线" : ""
                }
            });
        }

        private string QueryVipRecords(JsonElement request)
        {
            var userId = int.Parse(request.GetProperty("user_id").GetString()!);
            if (_vipRecords.Remove(userId, out var record))
            {
                _vip[userId] = record;
            }
            return Serialize(new { success = true, data = new { processed_vip_info = VipInfo(userId) } });
        }

        private string Heartbeat(string? token)
        {
            if (token == null || !_tokens.TryGetValue(token, out var session))
            {
                return Serialize(new { success = false, message = "登录凭证无效" });
            }
            var status = _sessions.GetValueOrDefault(session.userId) == token ? "alive" : "offline";
            return Serialize(new { success = true, data = new { status } });
        }

        private string Logout(string? token)
        {
            if (token == null || !_tokens.TryGetValue(token, out var session))
            {
                return Serialize(new { success = false, message = "登录凭证无效" });
            }
            if (_sessions.GetValueOrDefault(session.userId) == token)
            {
                _sessions.Remove(session.userId);
            }
            return Serialize(new { success = true, message = "已退出登录" });
        }

        private object VipInfo(int userId)
        {
            bool isVip = _vip.TryGetValue(userId, out var vip) && vip.until > DateTime.Now;
            var expiration = isVip ? vip.until.ToString("yyyy-MM-dd HH:mm:ss") : null;
            return new
            {
                is_vip = isVip,
                user_type = isVip ? 1 : 0,
                vip_type_name = isVip ? "VIP会员" : "普通用户",
                vip_status = isVip ? "有效" : "未开通",
                expiration_time = expiration,
                expire_date = expiration,
                remaining_days = isVip ? (int)Math.Ceiling((vip.until - DateTime.Now).TotalDays) : 0,
                duration_days = isVip ? vip.days : 0
            };
        }

        private static string Serialize(object value)
        {
            return JsonSerializer.Serialize(value);
        }
    }
}
