/*
 * Gives a per-user folder path under LocalApplicationData; it is only combined here, never
 * created.
 */
using System;
using System.IO;

namespace SupportConsole.Core
{
    /// <summary>사용자별 자료 폴더.</summary>
    public static class Paths
    {
        public static string DataDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "원격지원관리");
    }
}
