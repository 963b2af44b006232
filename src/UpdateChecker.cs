/*
 * Fetches a JSON update manifest over HTTP, compares its version through VersionInfo, and reports
 * the result in a dialog. CheckForUpdatesAsync is the entry point. A newer version opens
 * UpdateDialog. The no-update and error dialogs appear only when the caller passes
 * showNoUpdateMessage. Each dialog helper falls back to a MessageBox if creating or showing
 * UpdateDialog throws, and the fallback update prompt can end in DownloadUpdate opening the
 * manifest's link through the shell.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Text.Json;

namespace QuaveZo
{
    /// <summary>
    /// Shape of the manifest. System.Text.Json matches property names case-sensitively by default,
    /// so the JSON keys must read Version, UpdateURL, CompulsoryUP and ReleaseNotes exactly.
    /// </summary>
    public class UpdateInfo
    {
        public string? Version { get; set; }
        public string? UpdateURL { get; set; }
        /// <summary>
        /// Only the exact string "1" marks a forced update in the fallback prompt. Any other value,
        /// or null, gives the optional Yes/No form.
        /// </summary>
        public string? CompulsoryUP { get; set; }
        public string? ReleaseNotes { get; set; }
    }

    public class UpdateChecker
    {
        // 服务器端地址；QUAVEZO_SERVER（如 http://127.0.0.1:5080）设置时替换其中的协议和主机
        private static string UPDATE_URL => (Environment.GetEnvironmentVariable("QUAVEZO_SERVER") ?? "https://updates.example") + "/APP/sousuo/update.json";

        /// <summary>
        /// With showNoUpdateMessage false, only a newer version produces any UI, and network,
        /// timeout and parse failures are swallowed silently.
        /// </summary>
        public static async Task CheckForUpdatesAsync(bool showNoUpdateMessage = false)
        {
            try
            {
                using var httpClient = new HttpClient();
                // A request slower than this throws, and the exception lands in the catch below
                // like any other failure.
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                var response = await httpClient.GetStringAsync(UPDATE_URL);
                // A body of literal JSON null gives null here, which is treated the same as no
                // newer version. Malformed JSON throws instead.
                var updateInfo = JsonSerializer.Deserialize<UpdateInfo>(response);
                
                if (updateInfo != null && IsNewVersionAvailable(updateInfo.Version))
                {
                    ShowUpdateDialog(updateInfo);
                }
                else if (showNoUpdateMessage)
                {
                    ShowNoUpdateDialog();
                }
            }
            catch (Exception ex)
            {
                // 检查更新失败，静默处理
                if (showNoUpdateMessage)
                {
                    ShowErrorDialog(ex.Message);
                }
            }
        }

        private static bool IsNewVersionAvailable(string? newVersion)
        {
            return VersionInfo.IsNewVersionAvailable(newVersion);
        }

        private static void ShowUpdateDialog(UpdateInfo updateInfo)
        {
            try
            {
                var updateDialog = new UpdateDialog(updateInfo, UpdateDialog.UpdateDialogType.HasUpdate);
                updateDialog.ShowDialog();
            }
            catch (Exception)
            {
                // 如果自定义弹窗失败，回退到原来的 MessageBox
                ShowFallbackUpdateDialog(updateInfo);
            }
        }

        private static void ShowNoUpdateDialog()
        {
            try
            {
                var updateDialog = new UpdateDialog(null, UpdateDialog.UpdateDialogType.NoUpdate);
                updateDialog.ShowDialog();
            }
            catch (Exception)
            {
                // 如果自定义弹窗失败，回退到原来的 MessageBox
                MessageBox.Show("当前已是最新版本！", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private static void ShowErrorDialog(string errorMessage)
        {
            try
            {
                var updateDialog = new UpdateDialog(null, UpdateDialog.UpdateDialogType.Error);
                updateDialog.ShowDialog();
            }
            catch (Exception)
            {
                // 如果自定义弹窗失败，回退到原来的 MessageBox
                MessageBox.Show($"检查更新失败: {errorMessage}", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Builds the prompt text from the manifest and the current version. Forced updates offer
        /// only OK, optional ones Yes/No, and the download link is opened only on OK or Yes.
        /// </summary>
        private static void ShowFallbackUpdateDialog(UpdateInfo updateInfo)
        {
            bool isForced = updateInfo.CompulsoryUP == "1";
            string message = $"发现新版本: {updateInfo.Version}\n\n" +
                           $"当前版本: {VersionInfo.GetCurrentVersion()}\n\n" +
                           $"是否立即下载更新？";
            
            if (isForced)
            {
                // 强制更新，只有确定按钮
                var result = MessageBox.Show(message + "\n\n(强制更新)", "发现新版本", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
                if (result == MessageBoxResult.OK)
                {
                    DownloadUpdate(updateInfo.UpdateURL);
                }
            }
            else
            {
                // 非强制更新，显示是/否选项
                var result = MessageBox.Show(message, "发现新版本", 
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    DownloadUpdate(updateInfo.UpdateURL);
                }
            }
        }

        /// <summary>
        /// UseShellExecute lets a URL be opened by the system's default handler instead of being
        /// run as an executable. Any exception from starting it is shown in a MessageBox rather
        /// than passed to the caller.
        /// </summary>
        internal static void DownloadUpdate(string? downloadUrl)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = downloadUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开下载链接失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns VersionInfo.GetCurrentVersion unchanged.
        /// </summary>
        public static string GetCurrentVersion()
        {
            return VersionInfo.GetCurrentVersion();
        }
    }
}
