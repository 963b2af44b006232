/*
 * Shows the result of an update check in a window. For HasUpdate it shows both versions and the
 * release notes, and offers a download. For NoUpdate and Error it shows one plain message and a
 * single button. When CompulsoryUP is "1", the close button is hidden and only download stays
 * offered.
 */
using System.Windows;

namespace QuaveZo
{
    public partial class UpdateDialog : Window
    {
        public enum UpdateDialogType
        {
            HasUpdate,
            NoUpdate,
            Error
        }

        private readonly UpdateInfo? updateInfo;

        public UpdateDialog(UpdateInfo? updateInfo, UpdateDialogType type)
        {
            InitializeComponent();
            this.updateInfo = updateInfo;

            // HasUpdate needs a non-null updateInfo, because the null-forgiving access below would
            // throw NullReferenceException on null.
            if (type == UpdateDialogType.HasUpdate)
            {
                // 与 ShowFallbackUpdateDialog 相同：只有 "1" 表示强制更新
                bool isForced = updateInfo!.CompulsoryUP == "1";
                Title = "发现新版本";
                MessageTextBlock.Text = $"发现新版本: {updateInfo.Version}\n当前版本: {VersionInfo.GetCurrentVersion()}" +
                                        (isForced ? "\n(强制更新)" : "");
                ReleaseNotesTextBox.Text = updateInfo.ReleaseNotes ?? "";
                if (isForced)
                {
                    CloseButton.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // NoUpdate and Error share this branch and differ only in the message, and Title
                // is not set here.
                MessageTextBlock.Text = type == UpdateDialogType.NoUpdate ? "当前已是最新版本！" : "检查更新失败";
                ReleaseNotesTextBox.Visibility = Visibility.Collapsed;
                DownloadButton.Visibility = Visibility.Collapsed;
                // Close is the only visible button left, so its text becomes 确定.
                CloseButton.Content = "确定";
            }
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // The download button is collapsed unless type is HasUpdate, so updateInfo is normally
            // set when this runs.
            UpdateChecker.DownloadUpdate(updateInfo?.UpdateURL);
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
