using System;
using System.Diagnostics;
using System.IO;

namespace SupportConsole.Core
{
    /// <summary>판 바꾸기 결과.</summary>
    public class 바꾸기결과
    {
        public bool Ok { get; set; }

        public string 옛자리 { get; set; }

        public string 기록줄 { get; set; }
    }

    /// <summary>
    /// Swaps the executable for a downloaded one in the same folder. The previous file is kept as
    /// "&lt;exe&gt;.old", or "&lt;exe&gt;.old&lt;ticks&gt;", for 되돌리기 and later cleanup by 옛파일지우기.
    /// </summary>
    public static class 새판바꾸기
    {
        public const string 새판인수 = "--updated-from";

        public static readonly TimeSpan 지켜볼시간 = TimeSpan.FromSeconds(3);

        /// <summary>같은 자리에 새 판을 놓고 예전 판은 옆으로 옮긴다.</summary>
        public static 바꾸기결과 바꾸기(string 지금exe, string 받아둔파일)
        {
            string 옛이름 = 지금exe + ".old";
            // Both work names sit beside the exe, so the moves below stay inside one folder.
            string 받기이름 = 지금exe + ".new";
            try
            {
                if (string.IsNullOrEmpty(받아둔파일) || !File.Exists(받아둔파일))
                    return new 바꾸기결과 { 기록줄 = "받아 둔 새 판 파일이 없다 " + 받아둔파일 };
                // If an earlier .old cannot be deleted, a ticks suffix is added, e.g.
                // "app.exe.old638000000000000000". 옛파일지우기 accepts digit-only suffixes.
                if (File.Exists(옛이름) && !숨긴채지우기(옛이름))
                    옛이름 = 지금exe + ".old" + DateTime.Now.Ticks;

                if (File.Exists(받기이름)) 숨긴채지우기(받기이름);
                // Copying leaves 받아둔파일 untouched, so the final step is only a move within the
                // folder.
                File.Copy(받아둔파일, 받기이름, true);
                숨기기(받기이름);

                File.Move(지금exe, 옛이름);
                숨기기(옛이름);
                try
                {
                    File.Move(받기이름, 지금exe);
                    숨김벗기기(지금exe);
                }
                catch (Exception)
                {
                    // Puts the old file back under the exe name, then rethrows so the outer catch
                    // reports the failure.
                    try { 숨김벗기기(옛이름); File.Move(옛이름, 지금exe); } catch (Exception) { }
                    throw;
                }
                return new 바꾸기결과 { Ok = true, 옛자리 = 옛이름 };
            }
            catch (Exception e)
            {
                try { if (File.Exists(받기이름)) File.Delete(받기이름); } catch (Exception) { }
                // Restores the old file only when the exe name is left empty. 옛자리 stays null on
                // failure.
                if (!File.Exists(지금exe) && File.Exists(옛이름))
                {
                    try { File.Move(옛이름, 지금exe); 숨김벗기기(지금exe); } catch (Exception) { }
                }
                return new 바꾸기결과 { 기록줄 = "새 판으로 바꾸지 못했다 " + 한줄(e) };
            }
        }

        /// <summary>옛 판을 제자리로 되돌린다.</summary>
        public static bool 되돌리기(string 지금exe, string 옛자리)
        {
            // An empty 옛자리 falls back to "<exe>.old".
            string 옛이름 = string.IsNullOrEmpty(옛자리) ? 지금exe + ".old" : 옛자리;
            if (!File.Exists(옛이름)) return false;
            try
            {
                if (File.Exists(지금exe))
                {
                    string 치울이름 = 지금exe + ".old" + DateTime.Now.Ticks;
                    File.Move(지금exe, 치울이름);
                    숨기기(치울이름);
                    // If deletion fails, the set-aside file stays hidden under a ticks name for
                    // 옛파일지우기.
                    숨긴채지우기(치울이름);
                }
                File.Move(옛이름, 지금exe);
                숨김벗기기(지금exe);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>남은 옛 판 파일들을 치운다.</summary>
        public static int 옛파일지우기(string 지금exe)
        {
            int 치운수 = 0;
            try
            {
                string 폴더 = Path.GetDirectoryName(지금exe);
                string 이름 = Path.GetFileName(지금exe) + ".old";
                foreach (string 파일 in Directory.GetFiles(폴더, 이름 + "*"))
                {
                    string 끝줄 = Path.GetFileName(파일).Substring(이름.Length);
                    // Only "<name>.old" and "<name>.old<digits>" are removed; "app.exe.old.bak"
                    // stays. Only successful deletions are counted.
                    if (끝줄.Length > 0 && !숫자뿐인가(끝줄)) continue;
                    if (숨긴채지우기(파일)) 치운수++;
                }
            }
            catch (Exception) { }
            return 치운수;
        }

        public static string 띄우기(string exe, string 옛판)
        {
            try
            {
                // Each array item is passed as one argument without manual quoting. "?" keeps the
                // value non-blank so 새판으로켜졌나 still sees the flag.
                var psi = new ProcessStartInfo(exe, new[] { 새판인수, string.IsNullOrEmpty(옛판) ? "?" : 옛판 })
                { UseShellExecute = false, CreateNoWindow = true };
                psi.WorkingDirectory = Path.GetDirectoryName(exe) ?? "";
                // Disposing the Process object does not stop the started process.
                using (var 띄운것 = Process.Start(psi))
                {
                    if (띄운것 == null) return "새 판을 띄우지 못했다 — 프로세스가 안 생겼다";
                    return 곧바로죽었나(띄운것, 지켜볼시간);
                }
            }
            catch (Exception e) { return "새 판을 띄우지 못했다 " + 한줄(e); }
        }

        /// <summary>띄운 것이 지켜보는 동안 끝나 버렸으면 그 까닭 글, 계속 돌면 null.</summary>
        public static string 곧바로죽었나(Process 띄운것, TimeSpan 지켜볼시간)
        {
            try
            {
                var 띄운때 = Stopwatch.StartNew();
                // Still running after the window gives null. An exit inside the window reports the
                // elapsed ms and the exit code.
                if (!띄운것.WaitForExit((int)지켜볼시간.TotalMilliseconds)) return null;
                return "띄운 새 판이 " + 띄운때.ElapsedMilliseconds + "ms 만에 끝났다(종료 코드 "
                    + 띄운것.ExitCode + ") — 백신이 막았거나 뜨다 죽었다";
            }
            catch (Exception e) { return "띄운 새 판을 지켜보지 못했다 " + 한줄(e); }
        }

        /// <summary>새 판으로 띄웠으면 옛 판, 아니면 null.</summary>
        public static string 새판으로켜졌나(string[] args)
        {
            if (args == null) return null;
            // A trailing flag without a value is ignored, and the first match wins.
            for (int i = 0; i + 1 < args.Length; i++)
                if (string.Equals(args[i], 새판인수, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(args[i + 1]))
                    return args[i + 1].Trim();
            return null;
        }

        // ------------------------------------------------------

        private static bool 숨긴채지우기(string 파일)
        {
            try
            {
                FileAttributes 속성 = File.GetAttributes(파일);
                // File.Delete fails on read-only files, so that flag is cleared first.
                if ((속성 & FileAttributes.ReadOnly) != 0) File.SetAttributes(파일, 속성 & ~FileAttributes.ReadOnly);
                File.Delete(파일);
                return true;
            }
            catch (Exception) { return false; }
        }

        private static void 숨기기(string 파일)
        {
            try { File.SetAttributes(파일, File.GetAttributes(파일) | FileAttributes.Hidden); }
            catch (Exception) { }
        }

        private static void 숨김벗기기(string 파일)
        {
            try { File.SetAttributes(파일, File.GetAttributes(파일) & ~FileAttributes.Hidden); } catch (Exception) { }
        }

        private static bool 숫자뿐인가(string 글)
        {
            foreach (char c in 글) if (c < '0' || c > '9') return false;
            return true;
        }

        private static string 한줄(Exception 예외)
        {
            return 예외.GetType().Name + ": " + (예외.Message ?? "").Replace("\r\n", " ").Replace("\n", " ");
        }
    }
}
