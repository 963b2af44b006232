/*
 * Reads the running version from the assembly and compares server version strings against it.
 */
using System;

namespace QuaveZo
{
    public static class VersionInfo
    {
        /// <summary>
        /// 当前程序版本（取自程序集版本，如 1.0.0）
        /// </summary>
        public static string GetCurrentVersion()
        {
            return typeof(VersionInfo).Assembly.GetName().Version!.ToString(3);
        }

        /// <summary>
        /// 服务器版本比当前版本新时返回 true；空或无法解析的版本号返回 false
        /// </summary>
        public static bool IsNewVersionAvailable(string? newVersion)
        {
            // Comparison uses Version ordering, so "1.0.10" beats "1.0.9", and an equal version is
            // not new.
            return Version.TryParse(newVersion, out var version) && version > Version.Parse(GetCurrentVersion());
        }
    }
}
