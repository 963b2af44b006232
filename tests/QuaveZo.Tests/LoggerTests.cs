/*
 * Checks the Logger output in app.log next to the binaries. Each logging method must write a line
 * that starts with a millisecond timestamp followed by its tag. InitializeLogging must move a log
 * over 10 MB into one app_backup_*.log file and start a fresh log that holds only the opening
 * line.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// 所有测试共用程序旁的 app.log 和 UserManager.Instance，依次运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaveZo.Tests
{
    public class LoggerTests
    {
        private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "app.log");
        /// <summary>
        /// Regex for a bracketed date and time with three-digit milliseconds, followed by a space.
        /// </summary>
        private const string Timestamp = @"\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\] ";

        [Fact]
        public void EachMethodWritesItsTaggedLine()
        {
            // Deleting the log first means the opening line must be the very first text, which the
            // anchored match below checks.
            File.Delete(LogPath);
            Logger.InitializeLogging();
            Logger.LogInfo("信息");
            Logger.LogWarning("警告");
            Exception error;
            // Throwing gives the exception a real stack trace, which the ERROR entry must
            // reproduce after 堆栈跟踪:.
            try { throw new InvalidOperationException("出错了"); } catch (Exception ex) { error = ex; }
            Logger.LogError("错误", error);
            Logger.LogDebug("调试");
            // The expected line assumes nobody is logged in, which shows up as 未登录.
            Logger.LogUserAction("打开", "日志查看器");
            Logger.LogSearch("关键词", SearchMode.LocalFile, 3);
            Logger.LogSearch("关键词", SearchMode.Web, 0);
            Logger.LogTranslation("hello", "你好", "本地");
            Logger.LogSystemEvent("启动", "详情");

            var text = File.ReadAllText(LogPath);
            Assert.Matches("^" + Timestamp + "=== 应用程序日志开始 ", text);
            foreach (var entry in new[]
            {
                "[INFO] 信息", "[WARN] 警告", "[ERROR] 错误\n异常详情: 出错了\n堆栈跟踪: " + error.StackTrace,
                "[DEBUG] 调试", "[USER_ACTION] 用户: 未登录 - 打开 - 日志查看器",
                "[INFO] 搜索操作 - 模式: 本地文件搜索, 关键词: '关键词', 结果数量: 3",
                "[INFO] 搜索操作 - 模式: 网络搜索, 关键词: '关键词', 结果数量: 0",
                "[INFO] 翻译操作 - 原文: 'hello', 译文: '你好', 来源: 本地", "[SYSTEM] 启动 - 详情"
            })
            {
                // Each entry must follow a timestamp and end a line with LF or CRLF, while the
                // three lines inside the ERROR entry must be joined by LF alone.
                Assert.Matches(Timestamp + Regex.Escape(entry) + "\r?\n", text);
            }
        }

        [Fact]
        public void InitializeLoggingRotatesLogOver10MB()
        {
            foreach (var old in Directory.GetFiles(AppContext.BaseDirectory, "app_backup_*.log"))
            {
                File.Delete(old);
            }
            // This writes 10,485,761 bytes, one byte over 10 MB.
            File.WriteAllText(LogPath, new string('x', 10 * 1024 * 1024 + 1));

            Logger.InitializeLogging();

            // Old backups were deleted first, so exactly one backup must exist and it must hold
            // the whole old file.
            var backup = Assert.Single(Directory.GetFiles(AppContext.BaseDirectory, "app_backup_*.log"));
            Assert.Equal(10 * 1024 * 1024 + 1, new FileInfo(backup).Length);
            // After rotation the new log holds a single line, the opening line.
            Assert.Matches("^" + Timestamp + "=== 应用程序日志开始 ", Assert.Single(File.ReadAllLines(LogPath)));
        }
    }
}
