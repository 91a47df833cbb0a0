using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using SupportConsole.Ui;

namespace SupportConsole.Core
{
    /// <summary>
    /// 원격제어(RustDesk)를 띄우는 길을 하나로 모은 자리.
    ///
    /// 안내 페이지에서 받은 긴 이름 파일(이름에 서버 자리 host= 와 공개 열쇠 key= 가 적힌 .exe)을 찾아
    /// 고르고, 고객 번호로 붙이는 명령줄을 만들어 띄우며, "--get-id"로 그 본체의 번호를 읽는다.
    /// </summary>
    public static class RustDesk
    {
        public const string PickerTitle = "안내 페이지에서 받은 긴 이름 파일을 골라 주세요";
        /// <summary>
        /// The first pattern lists only long-name files. The second, "*.exe", lets any executable
        /// be picked, so the choice is judged later by IsBundledLauncher or 설정자리를쓸까.
        /// </summary>
        public const string PickerFilter = "RustDesk 프로그램 (긴 이름 파일)|*-host=*,key=*.exe;*.exe";

        /// <summary>RustDesk 번호에서 숫자만 남긴다.</summary>
        public static string Digits(string rustdeskId)
        {
            if (string.IsNullOrEmpty(rustdeskId)) return "";
            // char.IsDigit also accepts non-ASCII decimal digits, so full-width digits are kept
            // here.
            return new string(rustdeskId.Where(char.IsDigit).ToArray());
        }

        /// <summary>RustDesk 에 주는 명령줄: "--connect 12345678" 또는
        /// "--connect 12345678 --password \"비밀번호\"" — 비밀번호는 URL 꼴로 바꿔 따옴표로 감싼다.
        /// 번호에 숫자가 없으면 null.</summary>
        public static string BuildArguments(string rustdeskId, string password = null)
        {
            string digits = Fmt.Digits(rustdeskId);
            // Null, not a shorter command line, is how Launch detects an unusable number.
            if (digits.Length == 0) return null;
            if (string.IsNullOrEmpty(password)) return "--connect " + digits;
            // EscapeDataString turns spaces, quotes and other reserved characters into %XX, so the
            // password can never close the surrounding quotes. For example "a b" becomes "a%20b".
            return "--connect " + digits + " --password \"" + Uri.EscapeDataString(password) + "\"";
        }

        public static bool 파일이있나(string 경로)
        {
            if (string.IsNullOrWhiteSpace(경로)) return false;
            try { return File.Exists(경로); } catch (Exception) { return false; }
        }

        /// <summary>이 파일이 긴 이름 꼴인가 — 이름에 서버 자리(host=)와 공개 열쇠(key=)가 적혀 있고
        /// ".exe"로 끝나며, 마지막 key= 뒤의 열쇠가 44글자 base64 꼴인 것.</summary>
        public static bool IsBundledLauncher(string path)
        {
            string 이름 = 파일이름만(path);
            if (!서버와열쇠가적혀있나(이름)) return false;                 // 없으면 아예 긴 이름이 아님
            if (!이름.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            // key= 뒤에서 맨 끝의 ".exe"만 떼어 낸 것이 열쇠다.
            int key자리 = 이름.LastIndexOf("key=", StringComparison.OrdinalIgnoreCase) + "key=".Length;
            int 끝 = 이름.Length - ".exe".Length;
            // Keeps Substring from getting a negative length.
            if (끝 < key자리) return false;
            return 열쇠꼴인가(이름.Substring(key자리, 끝 - key자리));
        }

        /// <summary>
        /// True only for names that carry both host= and key= but fail the stricter key check, such
        /// as a short key. Names without both markers are never called broken.
        /// </summary>
        public static bool 망가진긴이름인가(string path)
            => 서버와열쇠가적혀있나(파일이름만(path)) && !IsBundledLauncher(path);

        private static bool 서버와열쇠가적혀있나(string 이름)
            => 이름 != null
               && 이름.IndexOf("host=", StringComparison.OrdinalIgnoreCase) >= 0
               && 이름.IndexOf("key=",  StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>경로에서 폴더를 떼고 파일 이름만 꺼낸다. 못 꺼내면 null.</summary>
        private static string 파일이름만(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try { string 이름 = Path.GetFileName(path); return string.IsNullOrEmpty(이름) ? null : 이름; }
            catch (Exception) { return null; }
        }

        // ── 열쇠(key=) 꼴은 해석하지 않고 글자로만 가른다 ──
        // 44글자: 앞 43글자는 A-Z, a-z, 0-9, +, / 이고 맨 끝 하나는 '=' 이다.
        private const int 열쇠길이 = 44;
        /// <summary>
        /// 44 characters ending in one '=' is the base64 length of 32 bytes. Only the character set
        /// is checked; nothing is decoded.
        /// </summary>
        private static bool 열쇠꼴인가(string 열쇠)
        {
            if (열쇠 == null || 열쇠.Length != 열쇠길이) return false;
            if (열쇠[열쇠길이 - 1] != '=') return false;
            for (int i = 0; i < 열쇠길이 - 1; i++)
            {
                char ch = 열쇠[i];
                bool 글자 = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9');
                // '-' and '_' are rejected, so URL-safe base64 does not count.
                if (!글자 && ch != '+' && ch != '/') return false;
            }
            return true;
        }

        /// <summary>고르는 창을 열 때 처음 보여줄 폴더.</summary>
        public static string PickerStartFolder()
        {
            string 받은데 = DownloadsFolder();
            if (string.IsNullOrWhiteSpace(받은데)) return "";
            // "" rather than null, so the picker falls back to its own default folder.
            return Directory.Exists(받은데) ? 받은데 : "";
        }

        /// <summary>긴 이름을 찾아 볼 곳 — 안내 페이지 받기 폴더, 받은 곳, 바탕화면, 문서, 본체 폴더.</summary>
        public static List<string> SearchFolders()
            => SearchFolders(Paths.DataDir);

        /// <summary>
        /// Order matters: FindCandidates keeps the first occurrence, so earlier folders rank first.
        /// </summary>
        public static List<string> SearchFolders(string 자료폴더)
        {
            var folders = new List<string>();
            폴더더하기(folders, RustDeskFetch.받을폴더(자료폴더));
            폴더더하기(folders, DownloadsFolder());
            폴더더하기(folders, 특별폴더(Environment.SpecialFolder.DesktopDirectory));
            폴더더하기(folders, 특별폴더(Environment.SpecialFolder.Personal));
            폴더더하기(folders, 이프로그램폴더());
            return folders;
        }

        /// <summary>긴 이름을 못 찾았을 때 마지막으로 보는 설치 자리들.</summary>
        public static List<string> LastResortPaths()
        {
            var lastResort = new List<string>();
            길더하기(lastResort, 특별폴더(Environment.SpecialFolder.ProgramFiles), "RustDesk", "rustdesk.exe");
            길더하기(lastResort, 특별폴더(Environment.SpecialFolder.ProgramFilesX86), "RustDesk", "rustdesk.exe");
            // Paths are added even when missing; FindCandidates keeps only existing files.
            길더하기(lastResort, 특별폴더(Environment.SpecialFolder.LocalApplicationData), "rustdesk", "rustdesk.exe");
            return lastResort;
        }

        /// <summary>있는 자리만 골라 돌려준다. 폴더에서 찾은 긴 이름이 먼저.</summary>
        public static List<string> FindCandidates()
        {
            return FindCandidates(SearchFolders(), LastResortPaths());
        }

        public static List<string> FindCandidates(
            IEnumerable<string> 긴이름을찾을폴더들, IEnumerable<string> 마지막후보들)
        {
            var 찾은것 = new List<string>();
            // Duplicates are matched on the path text ignoring case. The same file written
            // differently, for example relative or with "..", is not merged.
            var 이미넣음 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (긴이름을찾을폴더들 != null)
                foreach (var folder in 긴이름을찾을폴더들) 긴이름모으기(folder, 찾은것, 이미넣음);
            if (마지막후보들 != null)
                foreach (var path in 마지막후보들)
                {
                    try { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) 넣기(path, 찾은것, 이미넣음); }
                    catch (Exception) { }
                }
            return 찾은것;
        }

        private static void 긴이름모으기(string 폴더, List<string> 찾은것, HashSet<string> 이미넣음)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(폴더) || !Directory.Exists(폴더)) return;
                // Only the top level of each folder is listed, and .exe files that are not long
                // names are skipped.
                foreach (var 파일 in Directory.GetFiles(폴더, "*.exe"))
                    if (IsBundledLauncher(파일)) 넣기(파일, 찾은것, 이미넣음);
            }
            catch (Exception) { } // 못 보면 그 폴더는 건너뜀
        }

        private static void 넣기(string 길, List<string> 찾은것, HashSet<string> 이미넣음)
        {
            if (이미넣음.Add(길)) 찾은것.Add(길);
        }

        private static void 폴더더하기(List<string> 폴더들, string 폴더)
        {
            if (!string.IsNullOrWhiteSpace(폴더)) 폴더들.Add(폴더);
        }

        private static void 길더하기(List<string> 길들, string 뿌리, string 가운데, string 이름)
        {
            if (string.IsNullOrWhiteSpace(뿌리)) return;
            try { 길들.Add(Path.Combine(뿌리, 가운데, 이름)); } catch (Exception) { }
        }

        private static string 특별폴더(Environment.SpecialFolder 어느것)
        {
            try { return Environment.GetFolderPath(어느것); } catch (Exception) { return null; }
        }

        private static string 이프로그램폴더()
        {
            try { return AppDomain.CurrentDomain.BaseDirectory; } catch (Exception) { return null; }
        }

        /// <summary>받은 파일이 쌓이는 폴더 — SHGetKnownFolderPath 로 찾는 공식 자리(폴더를 옮긴 때도 괜찮다).
        /// 못 찾으면 사용자 폴더 아래 Downloads.</summary>
        public static string DownloadsFolder()
        {
            IntPtr path = IntPtr.Zero;
            try
            {
                Guid downloads = 내려받기폴더아이디;
                // The shell allocates the returned string. The finally block frees it with
                // CoTaskMemFree whenever a pointer came back, even if the call reported failure.
                if (SHGetKnownFolderPath(ref downloads, 0, IntPtr.Zero, out path) == 0 && path != IntPtr.Zero)
                {
                    string 자리 = Marshal.PtrToStringUni(path);
                    if (!string.IsNullOrWhiteSpace(자리)) return 자리;
                }
            }
            catch (Exception) { /* 아래 맨 끝 자리로 */ }
            finally { if (path != IntPtr.Zero) Marshal.FreeCoTaskMem(path); }

            // This fallback does not follow a Downloads folder that was moved elsewhere.
            string home = 특별폴더(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(home)) return null;
            try { return Path.Combine(home, "Downloads"); } catch (Exception) { return null; }
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        private static readonly Guid 내려받기폴더아이디 = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        /// <summary>RustDesk 를 고객 컴퓨터로 붙인다. 실패하면 왜 안 됐는지 한 줄의 글을 돌려주고,
        /// 된 것이면 null 을 돌려준다.</summary>
        public static string Launch(string exePath, string rustdeskId, string password = null)
        {
            string arguments = BuildArguments(rustdeskId, password);
            if (arguments == null)
                return "고객 번호가 올바르지 않습니다. 고객 정보에서 번호를 확인해 주세요.";
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                return "RustDesk 를 찾을 수 없습니다. 설정에서 RustDesk 가 설치된 위치를 지정해 주세요.";
            try
            {
                // The file is started directly with the argument string, with no shell association
                // involved.
                Process.Start(new ProcessStartInfo(exePath, arguments) { UseShellExecute = false });
                return null;
            }
            catch (Exception)
            {
                return "RustDesk 를 실행하지 못했습니다. 프로그램이 제대로 설치되어 있는지 확인해 주세요.";
            }
        }

        /// <summary>원격제어를 누를 때 본체를 먼저 띄울지 — 이미 돌고 있지 않고, 고른 자리가 긴 이름 파일일 때만.</summary>
        public static bool 본체를띄울까(bool 이미도나, string 고른자리)
        {
            if (이미도나) return false;
            return IsBundledLauncher(고른자리);
        }

        /// <summary>설정이 가리키는 자리를 쓸 만한지 — 파일이 있고, 망가진 긴 이름이 아니고,
        /// 풀어놓은 복사본(%LocalAppData%\rustdesk\rustdesk.exe)도 아닌지.</summary>
        public static bool 설정자리를쓸까(string 설정경로)
            => 파일이있나(설정경로) && !망가진긴이름인가(설정경로) && !풀어놓은복사본인가(설정경로);

        /// <summary>경로가 %LocalAppData%\rustdesk\rustdesk.exe 를 가리키는지. 못 가리면 false.</summary>
        public static bool 풀어놓은복사본인가(string 경로)
        {
            if (string.IsNullOrWhiteSpace(경로)) return false;
            try
            {
                string 본체 = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "rustdesk", "rustdesk.exe");
                // Both sides go through GetFullPath, so relative or "..\" spellings still match.
                // Case is ignored.
                return string.Equals(Path.GetFullPath(경로), Path.GetFullPath(본체),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>설정 자리와 후보들 중 쓸 길을 고른다 — 설정 자리를 못 쓰면 첫 후보,
        /// 그것도 없으면 null.</summary>
        public static string 고른자리(string 설정경로, IList<string> 후보들)
        {
            if (설정자리를쓸까(설정경로)) return 설정경로;
            // Blank entries are skipped. Candidates are not checked for existence again here;
            // FindCandidates only returns existing files.
            if (후보들 != null)
                foreach (var 후보 in 후보들)
                    if (!string.IsNullOrWhiteSpace(후보)) return 후보;
            return null;
        }

        /// <summary>RustDesk 본체가 이미 돌고 있는지.</summary>
        public static bool 본체가도나()
        {
            try
            {
                // Any process named rustdesk counts, whichever file it was started from.
                return Process.GetProcessesByName("rustdesk").Length != 0;
            }
            catch (Exception)
            {
                // 셈이 막히면 돌고 있는 것으로 친다.
                return true;
            }
        }

        /// <summary>긴 이름 파일(이름에 서버 자리 host= + 공개 열쇠 key= 가 적힌 것)을 띄운다.</summary>
        /// <param name="exePath">긴 이름으로 받은 본체 파일.</param>
        /// <returns>띄웠거나 띄울 것이 아니면 null, 실패하면 사람이 보는 말.</returns>
        public static string 본체띄우기(string exePath)
        {
            // Both refusal and success return null. Only a failed start yields text.
            if (!IsBundledLauncher(exePath)) return null;                  // 긴 이름이 아니면 띄우지 않는다.
            if (!파일이있나(exePath)) return null;
            try
            {
                Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = false });
                return null;
            }
            catch (Exception) { return "원격 프로그램을 켜지 못했습니다. RustDesk 를 직접 켜 두시면 접속됩니다."; }
        }

        /// <summary>프로세스가 끝난 뒤 남은 출력을 더 기다리는 시간.</summary>
        private const int 추가기다림밀리초 = 1500;

        /// <summary>“--get-id” 출력에서 숫자만으로 된 6~16자리 줄 가운데 마지막 것을 번호로 뽑는다. 없으면 null.</summary>
        public static string 번호뽑기(string 출력)
        {
            if (string.IsNullOrEmpty(출력)) return null;
            string 찾은것 = null;
            foreach (string 조각 in 출력.Split('\n'))
            {
                string 줄 = 조각.Trim();
                if (줄.Length < RustdeskIdCheck.최소자리 || 줄.Length > RustdeskIdCheck.최대자리) continue;
                bool 숫자뿐 = true;
                foreach (char ch in 줄) if (!char.IsDigit(ch)) { 숫자뿐 = false; break; }
                if (숫자뿐) 찾은것 = 줄;
            }
            return 찾은것;
        }

        /// <summary>번호읽기를 대신하는 훅 — 있으면 본체를 띄우지 않고 이것을 부른다.</summary>
        public static Func<string, int, string> 번호읽기훅 { get; set; }

        public static string 번호읽기(string exePath, int 몇초까지 = 20)
        {
            var 훅 = 번호읽기훅;
            // The hook runs before the long-name and file checks, so it receives any path.
            if (훅 != null) return 훅(exePath, 몇초까지);
            if (!IsBundledLauncher(exePath)) return null;                  // 긴 이름이 아니면 “--get-id”를 부르지 않는다.
            if (!파일이있나(exePath)) return null;
            // 20 gives 20000 ms. Zero or a negative value gives 1000 ms.
            int 기다림밀리초 = Math.Max(1, 몇초까지) * 1000;
            Process 프로세스 = null;
            ManualResetEventSlim 표준출력닫힘 = null;
            ManualResetEventSlim 표준오류닫힘 = null;
            try
            {
                var 설정 = new ProcessStartInfo(exePath, "--get-id")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                var 모은글 = new StringBuilder();
                var 잠금 = new object();
                표준출력닫힘 = new ManualResetEventSlim(false);
                표준오류닫힘 = new ManualResetEventSlim(false);
                var 출력받음 = new DataReceivedEventHandler((sender, e) =>
                {
                    try
                    {
                        // Null Data marks end of stream and releases the wait below early.
                        if (e.Data == null) { 표준출력닫힘.Set(); return; }
                        lock (잠금) 모은글.AppendLine(e.Data);
                    }
                    catch (ObjectDisposedException) { } // 기다림이 끝나 먼저 치워졌을 수 있다
                });
                var 오류받음 = new DataReceivedEventHandler((sender, e) =>
                {
                    try
                    {
                        if (e.Data == null) { 표준오류닫힘.Set(); return; }
                        lock (잠금) 모은글.AppendLine(e.Data);
                    }
                    catch (ObjectDisposedException) { }
                });
                프로세스 = new Process { StartInfo = 설정 };
                프로세스.OutputDataReceived += 출력받음;
                프로세스.ErrorDataReceived += 오류받음;
                프로세스.Start();
                프로세스.BeginOutputReadLine();
                프로세스.BeginErrorReadLine();
                // On timeout the process is killed and any partial output is discarded.
                if (!프로세스.WaitForExit(기다림밀리초))
                {
                    try { 프로세스.Kill(); } catch (Exception) { }
                    return null;
                }
                // WaitForExit with a timeout can return before the async readers deliver their
                // last lines. Both streams therefore share 1500 ms to reach end of stream. If
                // stdout takes 1200 ms, stderr gets 300 ms. Whatever has arrived by then is
                // parsed.
                var 잰시계 = Stopwatch.StartNew();
                표준출력닫힘.Wait(추가기다림밀리초);
                int 남은 = 추가기다림밀리초 - (int)잰시계.ElapsedMilliseconds;
                if (남은 > 0) 표준오류닫힘.Wait(남은);
                string 읽은글;
                // Handlers may still be appending, so the text is copied under the same lock.
                lock (잠금) 읽은글 = 모은글.ToString();
                return 번호뽑기(읽은글);
            }
            catch (Exception) { return null; }
            finally
            {
                try { 프로세스?.Dispose(); } catch (Exception) { }
                // Late handler calls can hit these disposed events; their ObjectDisposedException
                // catches cover that.
                try { 표준출력닫힘?.Dispose(); } catch (Exception) { }
                try { 표준오류닫힘?.Dispose(); } catch (Exception) { }
            }
        }
    }

    /// <summary>받아 온 본체의 자리와, 사람이 보는 말(Message). 기록줄은 기록에 남길 사정이다.</summary>
    public class 받기결과
    {
        public bool Ok { get; set; }
        public string 자리 { get; set; }
        public string Message { get; set; }
        public string 기록줄 { get; set; }
        public bool 다른파일 { get; set; }

        /// <summary>
        /// 잘됨 leaves Message and 기록줄 null; 안됨 leaves 자리 null.
        /// </summary>
        public static 받기결과 잘됨(string 자리) => new 받기결과(){ Ok = true, 자리 = 자리 };

        public static 받기결과 안됨(string 사람말, string 기록줄)
            => new 받기결과(){ Ok = false, Message = 사람말, 기록줄 = 기록줄 };
    }

    /// <summary>RustDesk 받기 쪽지 — 판, 크기, SHA256 지문, 도장.</summary>
    [DataContract]
    public class 판쪽지
    {
        /// <summary>
        /// The Name values are the JSON keys. Properties can be renamed, but these strings must
        /// stay as they are.
        /// </summary>
        [DataMember(Name = "version")] public string 판 { get; set; }
        [DataMember(Name = "size")] public long 크기 { get; set; }
        [DataMember(Name = "sha256")] public string 지문 { get; set; }
        [DataMember(Name = "sig")] public string 도장 { get; set; }
    }

    /// <summary>쪽지를 가져오고 도장을 검산한 결과. 된 것은 쪽지, 못 했으면 기록줄만.</summary>
    public class 쪽지결과
    {
        public 판쪽지 쪽지 { get; set; }
        public string 기록줄 { get; set; }
        /// <summary>쪽지는 받았는데 도장이 안 맞은 것.</summary>
        public bool 도장틀림 { get; set; }
    }
}
