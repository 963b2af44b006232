/*
 * Shows the app.log file that Logger appends to, and lets the user narrow it by level tag and by a
 * case-insensitive search string, or refresh, clear, export or open it in Notepad. Each reload
 * reads the whole file afresh with shared read/write access and passes the text to ApplyFilter.
 * ApplyFilter rebuilds LogTextBox from the two shared fields currentFilter and searchText. The
 * selection and text-change handlers first update one of those fields and then reread the file, so
 * the view reflects the file as it is at that moment rather than a cached copy.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Text;

namespace QuaveZo
{
    public partial class LogViewer : Window
    {
        private string logFilePath = null!;
        /// <summary>
        /// Holds the text of the selected level item. Any value not matched in ApplyFilter's
        /// switch, this default included, shows every non-blank line.
        /// </summary>
        private string currentFilter = "全部";
        /// <summary>
        /// An empty string means no search restriction. ApplyFilter reads its Length, so it must
        /// stay non-null.
        /// </summary>
        private string searchText = "";

        public LogViewer()
        {
            InitializeComponent();
            // This is the same base-directory app.log path that Logger writes to, which is how the
            // viewer sees the application's entries.
            logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.log");
            LoadLogContent();
        }

        private void LoadLogContent()
        {
            try
            {
                // A missing file is reported in both text blocks rather than treated as an error.
                // Read failures land in the catch below instead.
                if (File.Exists(logFilePath))
                {
                    // Shares write access, so Logger's appends from other threads neither fail nor
                    // make this read fail with a sharing violation.
                    using var reader = new StreamReader(new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8);
                    var content = reader.ReadToEnd();
                    ApplyFilter(content);
                    // Counts the file's lines, blank ones included, whatever the filter shows; the
                    // empty piece after the final newline is not a line.
                    var lineCount = content.Split('\n').Length - (content.Length == 0 || content.EndsWith('\n') ? 1 : 0);
                    StatusTextBlock.Text = $"日志文件已加载，共 {lineCount} 行";
                }
                else
                {
                    LogTextBox.Text = "日志文件不存在";
                    StatusTextBlock.Text = "日志文件不存在";
                }
            }
            catch (Exception ex)
            {
                LogTextBox.Text = $"加载日志文件失败: {ex.Message}";
                StatusTextBlock.Text = "加载失败";
            }
        }

        /// <summary>
        /// Keeps a line only if it is non-blank, contains searchText (ignoring case) when a search
        /// is set, and passes the level test. Lines are split on '\n' only, so any '\r' from CRLF
        /// endings stays on each line, and the join below turns the breaks back into CRLF.
        /// Multi-line entries such as LogError's exception details produce continuation lines with
        /// no tag, so the level filters skip those lines unless they happen to contain a tag.
        /// </summary>
        private void ApplyFilter(string content)
        {
            // Null or empty text clears the view and shows a zero count without splitting
            // anything.
            if (string.IsNullOrEmpty(content))
            {
                LogTextBox.Text = "";
                LogCountTextBlock.Text = "显示 0 条";
                return;
            }

            var lines = content.Split('\n');
            var filteredLines = lines.Where(line =>
            {
                if (string.IsNullOrWhiteSpace(line)) return false;
                if (searchText.Length > 0 && !line.Contains(searchText, StringComparison.OrdinalIgnoreCase)) return false;

                // Tags are matched anywhere in the line, not only at its start. The info case
                // excludes lines that also carry an error or warning tag, so '[INFO] retry after
                // [WARN]' appears under the warning filter but not the info one. USER_ACTION and
                // SYSTEM entries and Logger's startup banner match none of the four level cases.
                return currentFilter switch
                {
                    "错误" => line.Contains("[ERROR]"),
                    "警告" => line.Contains("[WARN]"),
                    "信息" => line.Contains("[INFO]") && !line.Contains("[ERROR]") && !line.Contains("[WARN]"),
                    "调试" => line.Contains("[DEBUG]"),
                    _ => true // "全部"
                };
            }).ToArray();

            // This count covers only the lines shown, unlike the whole-file line total set in
            // LoadLogContent.
            LogTextBox.Text = string.Join("\n", filteredLines);
            LogCountTextBlock.Text = $"显示 {filteredLines.Length} 条";
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            LoadLogContent();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Overwrites the file with empty text rather than deleting it, so Logger's next append
            // continues at the same path. The box shows a notice instead of reloading; pressing
            // Refresh then displays the emptied file.
            if (MessageBox.Show("确定要清空日志文件吗？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    File.WriteAllText(logFilePath, "", Encoding.UTF8);
                    LogTextBox.Text = "日志文件已清空";
                    StatusTextBlock.Text = "日志文件已清空";
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"清空日志文件失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void OpenLogFileButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (File.Exists(logFilePath))
                {
                    // A failure to start the editor is caught below and reported in a message box.
                    System.Diagnostics.Process.Start("notepad.exe", logFilePath);
                }
                else
                {
                    MessageBox.Show("日志文件不存在", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开日志文件失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LogLevelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LogLevelComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                // A null Content falls back to the all-levels filter.
                currentFilter = selectedItem.Content?.ToString() ?? "全部";
                
                // 重新加载并过滤日志内容
                if (File.Exists(logFilePath))
                {
                    // Rereads the file on every selection change. If the file is gone,
                    // currentFilter is still updated, but the view keeps its old text until the
                    // next reload.
                    using var reader = new StreamReader(new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8);
                    var content = reader.ReadToEnd();
                    ApplyFilter(content);
                }
            }
        }

        /// <summary>
        /// Takes the same steps as LogLevelComboBox_SelectionChanged, and also reads the selection
        /// from LogLevelComboBox.
        /// </summary>
        public void LevelFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LogLevelComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                currentFilter = selectedItem.Content?.ToString() ?? "全部";
                if (File.Exists(logFilePath))
                {
                    using var reader = new StreamReader(new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8);
                    var content = reader.ReadToEnd();
                    ApplyFilter(content);
                }
            }
        }

        public void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Rereads and refilters the whole file on each change to the search text.
            searchText = SearchTextBox.Text;
            if (File.Exists(logFilePath))
            {
                using var reader = new StreamReader(new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8);
                var content = reader.ReadToEnd();
                ApplyFilter(content);
            }
        }

        public void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // The default name is app_ followed by the current time as yyyyMMdd_HHmmss, so two
            // exports get the same suggested name only if made within the same second.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "日志文件 (*.log)|*.log|文本文件 (*.txt)|*.txt",
                FileName = $"app_{DateTime.Now:yyyyMMdd_HHmmss}.log"
            };
            // ShowDialog returns a nullable bool, so both cancelling and closing the dialog skip
            // the export.
            if (dialog.ShowDialog() == true)
            {
                // When the box holds a notice, such as the missing-file or cleared text, that
                // notice is what gets written.
                try
                {
                    // 导出当前显示的（已过滤的）日志行
                    File.WriteAllText(dialog.FileName, LogTextBox.Text, Encoding.UTF8);
                    MessageBox.Show($"日志已导出到: {dialog.FileName}", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"导出日志失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        public void LogDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}
