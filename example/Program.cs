/*
 * Runs a command-line tool with two modes. If 켜짐시험.켜졌나 accepts the arguments, it passes the
 * assembly version and location, the note key and a reader to 켜짐시험.실행, and returns that exit code.
 * Otherwise it validates the ID, uses RustDeskFetch to decide whether to fetch a note and
 * download, then picks a path from the candidates, may start it, and calls Launch.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SupportConsole.Core;
using SupportConsole.Ui;

namespace SupportConsole.Example
{
    /// <summary>
    /// 예: 원격지원관리 창이 이 라이브러리로 하는 몫만 명령줄에서 한다.
    ///   --start-check &lt;판&gt; [쪽지 파일]           새 판 켜짐 시험, 종료 코드로 답한다
    ///   &lt;서버 주소&gt; &lt;RustDesk 번호&gt; [비밀번호]   RustDesk 를 찾고, 필요하면 받아 확인하고, 고객에게 붙는다
    /// 쪽지 공개열쇠는 내장 열쇠, 또는 SUPPORT_NOTE_KEY_FILE 이 가리키는 파일의 XML.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            string 열쇠파일 = Environment.GetEnvironmentVariable("SUPPORT_NOTE_KEY_FILE");
            // The key file is read before the mode check, so a missing file makes File.ReadAllText
            // throw in both modes.
            string 공개열쇠 = string.IsNullOrEmpty(열쇠파일) ? RustDeskFetch.쪽지공개열쇠 : File.ReadAllText(열쇠파일);
            if (켜짐시험.켜졌나(args))
            {
                Assembly 나 = typeof(Program).Assembly;
                return 켜짐시험.실행(args, 나.GetName().Version.ToString(), 나.Location, 공개열쇠, RustDeskFetch.쪽지읽기);
            }
            if (args.Length < 2)
            {
                Console.Error.WriteLine("쓰는 법: <서버 주소> <RustDesk 번호> [비밀번호] | --start-check <판> [쪽지 파일]");
                return 1;
            }
            string 서버 = args[0], 번호 = args[1], 비밀번호 = args.Length > 2 ? args[2] : null;
            string 문제 = RustdeskIdCheck.문제(번호);
            // A non-null result is the message to show, and the program exits with 1 before any
            // lookup or network work.
            if (문제 != null)
            {
                Console.WriteLine(문제);
                return 1;
            }

            var 후보들 = RustDesk.FindCandidates();
            string 견줄 = RustDeskFetch.견줄파일(null, 후보들);
            bool 도나 = RustDesk.본체가도나();
            판쪽지 쪽지 = null;
            if (RustDeskFetch.쪽지가필요한가(견줄, 도나))
            {
                var 받은쪽지 = await RustDeskFetch.쪽지받기(서버, CancellationToken.None, 공개열쇠);
                쪽지 = 받은쪽지.쪽지;
                if (받은쪽지.기록줄 != null) Console.WriteLine("쪽지: " + 받은쪽지.기록줄);
            }
            // Short-circuiting means 맞는파일인가 runs only when both a note and a file to compare
            // exist. Without a note, 같은파일 is false.
            bool 같은파일 = 쪽지 != null && 견줄 != null && RustDeskFetch.맞는파일인가(견줄, 쪽지.크기, 쪽지.지문);
            할일 할것 = RustDeskFetch.무엇을할까(쪽지, 견줄, 같은파일, 도나);
            Console.WriteLine("할 일: " + 할것);
            if (할것 == 할일.받기 || 할것 == 할일.바꾸기)
            {
                var 받음 = await RustDeskFetch.받기(서버, Paths.DataDir, 쪽지,
                    (받은만큼, 전체) => Console.WriteLine("받는 중 " + 받은만큼 + "/" + 전체), CancellationToken.None);
                if (받음.Ok)
                {
                    // Windows 가 아니면 받은 파일에 실행 비트가 없다.
                    if (!OperatingSystem.IsWindows())
                        File.SetUnixFileMode(받음.자리, File.GetUnixFileMode(받음.자리) | UnixFileMode.UserExecute);
                    // Inserting at index 0 puts the downloaded path ahead of the found ones for
                    // 고른자리. A failed download leaves the list unchanged and the run goes on.
                    후보들.Insert(0, 받음.자리);
                }
                else Console.WriteLine("받기: " + 받음.Message + " (" + 받음.기록줄 + ")");
            }

            string 자리 = RustDesk.고른자리(null, 후보들);
            if (RustDesk.본체를띄울까(도나, 자리))
            {
                string 말 = RustDesk.본체띄우기(자리);
                if (말 != null) Console.WriteLine(말);
            }
            Console.WriteLine("이 컴퓨터 번호: " + Fmt.RustdeskId(RustDesk.번호읽기(자리)));
            string 안됨 = RustDesk.Launch(자리, 번호, 비밀번호);
            Console.WriteLine(안됨 ?? "붙였습니다: " + Fmt.RustdeskId(번호));
            // Returns exit code 0 only when Launch returned null, and 1 otherwise.
            return 안됨 == null ? 0 : 1;
        }
    }
}
