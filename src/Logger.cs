/*
 * Appends timestamped, level-tagged lines to app.log in the application base directory, the same
 * file LogViewer reads. Every public method builds a message and passes it through WriteLog.
 * WriteLog serialises writers on one lock and swallows I/O errors, so write failures don't reach
 * callers. InitializeLogging is meant to run at startup: it moves an oversized file aside before
 * writing a banner line. Because AppendAllText creates the file, calls made before
 * InitializeLogging still work.
 */
using System;
using System.IO;
using System.Text;

namespace QuaveZo
{
    public static class Logger
    {
        private static readonly string LogFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.log");
        /// <summary>
        /// Guards appends from concurrent threads of this process only; it does not coordinate
        /// writes from other processes.
        /// </summary>
        private static readonly object LogLock = new object();

        /// <summary>
        /// 初始化日志系统
        /// </summary>
        public static void InitializeLogging()
        {
            try
            {
                // 确保日志文件所在目录存在
                var logDir = Path.GetDirectoryName(LogFilePath);
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                // 如果日志文件太大，进行轮转
                if (File.Exists(LogFilePath))
                {
                    var fileInfo = new FileInfo(LogFilePath);
                    // Rotates only when the file exceeds 10,485,760 bytes. The old content is
                    // renamed with a timestamp suffix, e.g. app.log becomes
                    // app_backup_<yyyyMMdd_HHmmss>.log, and the next write starts a new app.log.
                    if (fileInfo.Length > 10 * 1024 * 1024) // 10MB
                    {
                        var backupPath = LogFilePath.Replace(".log", $"_backup_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                        File.Move(LogFilePath, backupPath);
                    }
                }

                // 写入启动日志
                WriteLog($"=== 应用程序日志开始 {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
            }
            catch (Exception)
            {
                // 静默处理初始化错误，避免影响程序启动
            }
        }

        /// <summary>
        /// 写入日志
        /// </summary>
        private static void WriteLog(string message)
        {
            try
            {
                lock (LogLock)
                {
                    // The millisecond timestamp comes first, so level tags sit after it, and the
                    // viewer finds them with Contains anywhere in the line.
                    var logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
                    // Each entry ends with Environment.NewLine. Any exception here is swallowed,
                    // so a failed write drops that entry silently.
                    File.AppendAllText(LogFilePath, logEntry + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception)
            {
                // 静默处理日志写入错误，避免影响程序功能
            }
        }

        /// <summary>
        /// 记录信息日志
        /// </summary>
        public static void LogInfo(string message)
        {
            WriteLog($"[INFO] {message}");
        }

        /// <summary>
        /// 记录警告日志
        /// </summary>
        public static void LogWarning(string message)
        {
            WriteLog($"[WARN] {message}");
        }

        /// <summary>
        /// 记录错误日志
        /// </summary>
        public static void LogError(string message, Exception? ex = null)
        {
            var logEntry = $"[ERROR] {message}";
            if (ex != null)
            {
                // The exception details add embedded '\n' breaks, so one entry spans several file
                // lines and only the first carries the timestamp and error tag.
                logEntry += $"\n异常详情: {ex.Message}\n堆栈跟踪: {ex.StackTrace}";
            }
            WriteLog(logEntry);
        }

        /// <summary>
        /// 记录调试日志
        /// </summary>
        public static void LogDebug(string message)
        {
            WriteLog($"[DEBUG] {message}");
        }

        /// <summary>
        /// 记录用户操作日志
        /// </summary>
        public static void LogUserAction(string action, string details = "")
        {
            // A logged-in user with no CurrentUser or a null Username is recorded with a
            // placeholder name.
            var userInfo = UserManager.Instance.IsLoggedIn ? $"用户: {UserManager.Instance.CurrentUser?.Username ?? "未知"}" : "用户: 未登录";
            var logEntry = $"[USER_ACTION] {userInfo} - {action}";
            if (!string.IsNullOrEmpty(details))
            {
                logEntry += $" - {details}";
            }
            WriteLog(logEntry);
        }

        /// <summary>
        /// 记录搜索日志
        /// </summary>
        public static void LogSearch(string searchText, SearchMode mode, int resultCount)
        {
            // Any mode other than LocalFile is labelled as network search.
            var modeText = mode == SearchMode.LocalFile ? "本地文件搜索" : "网络搜索";
            // Routed through LogInfo, so these lines carry the info tag and show under the
            // viewer's info filter.
            LogInfo($"搜索操作 - 模式: {modeText}, 关键词: '{searchText}', 结果数量: {resultCount}");
        }

        /// <summary>
        /// 记录翻译日志
        /// </summary>
        public static void LogTranslation(string originalText, string translatedText, string source)
        {
            LogInfo($"翻译操作 - 原文: '{originalText}', 译文: '{translatedText}', 来源: {source}");
        }

        /// <summary>
        /// 记录系统事件日志
        /// </summary>
        public static void LogSystemEvent(string eventName, string details = "")
        {
            // The SYSTEM tag matches none of the viewer's level filters, so these entries appear
            // only when the viewer shows all levels.
            var logEntry = $"[SYSTEM] {eventName}";
            if (!string.IsNullOrEmpty(details))
            {
                logEntry += $" - {details}";
            }
            WriteLog(logEntry);
        }
    }
}
