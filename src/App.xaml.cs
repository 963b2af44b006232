/*
 * Startup calls Logger.InitializeLogging, then UserManager.Instance.LoadUser, then starts
 * UpdateChecker.CheckForUpdatesAsync without awaiting it.
 */
using System.Windows;

namespace QuaveZo
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Logger.InitializeLogging();
            UserManager.Instance.LoadUser();
            // 后台静默检查更新，不等待结果
            _ = UpdateChecker.CheckForUpdatesAsync();
        }
    }
}
