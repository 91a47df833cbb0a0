/*
 * Tests the start check's exit codes and replacing the program file with a downloaded one. The old
 * copy is kept beside it as .old, can be restored, and is later deleted. Further tests launch the
 * new version and report a quick exit together with its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SupportConsole.Core;
using Xunit;

namespace SupportConsole.Core.Tests
{
    public class 새판시험 : IDisposable
    {
        private readonly string 폴더 = 도우미.임시폴더();

        public void Dispose() { Directory.Delete(폴더, true); }

        // 일 9: 새 판이 제대로 켜지는지 시험
        [Fact]
        public void 켜짐시험의_종료코드()
        {
            string 내자리 = Path.Combine(폴더, "console.dll");
            File.WriteAllText(내자리, "이 판");
            var 파일 = new FileInfo(내자리);
            string 맞는쪽지 = 글파일("맞는.json", 도우미.쪽지글("1.2.3", 파일.Length, RustDeskFetch.지문구하기(내자리)));
            string 딴쪽지 = 글파일("딴.json", 도우미.쪽지글("1.2.3", 파일.Length, new string('b', 64)));
            // Fixes the expected version "1.2.3", the program path and the note reader, so each
            // call varies only the key and the arguments.
            int 실행(string 공개열쇠, params string[] args) => 켜짐시험.실행(args, "1.2.3", 내자리, 공개열쇠, RustDeskFetch.쪽지읽기);

            // The flag is recognised regardless of case.
            Assert.True(켜짐시험.켜졌나(new[] { "--START-CHECK", "1.2.3" }));
            Assert.False(켜짐시험.켜졌나(new string[0]));
            // A matching version, with or without a matching note file, passes; a different or
            // missing version gives 판다름. A 1024-bit or malformed key gives 열쇠문제, and a note with
            // another fingerprint or a missing note file gives 쪽지안맞음.
            Assert.Equal(켜짐시험.맞음, 실행(도우미.공개열쇠, 켜짐시험.인수, "1.2.3"));
            Assert.Equal(켜짐시험.맞음, 실행(도우미.공개열쇠, 켜짐시험.인수, "1.2.3", 맞는쪽지));
            Assert.Equal(켜짐시험.판다름, 실행(도우미.공개열쇠, 켜짐시험.인수, "1.2.4"));
            Assert.Equal(켜짐시험.판다름, 실행(도우미.공개열쇠, 켜짐시험.인수));
            Assert.Equal(켜짐시험.열쇠문제, 실행(RSA.Create(1024).ToXmlString(false), 켜짐시험.인수, "1.2.3"));
            Assert.Equal(켜짐시험.열쇠문제, 실행("<RSAKeyValue>", 켜짐시험.인수, "1.2.3"));
            Assert.Equal(켜짐시험.쪽지안맞음, 실행(도우미.공개열쇠, 켜짐시험.인수, "1.2.3", 딴쪽지));
            Assert.Equal(켜짐시험.쪽지안맞음, 실행(도우미.공개열쇠, 켜짐시험.인수, "1.2.3", Path.Combine(폴더, "없다.json")));
        }

        // 일 10: 새 판으로 바꿔 넣기
        [Fact]
        public void 새판을_제자리에_옛판은_옆에_되돌리면_옛판()
        {
            string exe = 글파일("console.exe", "옛 판");
            string 받은것 = 글파일("받은.exe", "새 판");

            // The old file moves to exe + ".old" and the downloaded one takes its place.
            var 결과 = 새판바꾸기.바꾸기(exe, 받은것);

            Assert.True(결과.Ok, 결과.기록줄);
            Assert.Equal(exe + ".old", 결과.옛자리);
            Assert.Equal("새 판", File.ReadAllText(exe));
            Assert.Equal("옛 판", File.ReadAllText(결과.옛자리));
            Assert.True(새판바꾸기.되돌리기(exe, 결과.옛자리));
            Assert.Equal("옛 판", File.ReadAllText(exe));
            Assert.False(File.Exists(결과.옛자리));
            Assert.False(새판바꾸기.되돌리기(exe, null));
        }

        [Fact]
        public void 새파일이_없으면_그대로_옛파일은_old와_old숫자만_치운다()
        {
            string exe = 글파일("console.exe", "지금 판");
            // With the new file missing, the original stays untouched and no .old copy is made.
            var 결과 = 새판바꾸기.바꾸기(exe, Path.Combine(폴더, "없다.exe"));
            Assert.False(결과.Ok);
            Assert.NotNull(결과.기록줄);
            Assert.Equal("지금 판", File.ReadAllText(exe));
            Assert.Equal(new[] { exe }, Directory.GetFiles(폴더));

            // Only ".old" and ".old" followed by digits are removed: .old and .old638 make the
            // count 2, while .oldx and .old.txt stay.
            foreach (string 끝 in new[] { ".old", ".old638", ".oldx", ".old.txt" }) 글파일("console.exe" + 끝, "");
            Assert.Equal(2, 새판바꾸기.옛파일지우기(exe));
            Assert.Equal(new[] { exe, exe + ".old.txt", exe + ".oldx" }, Directory.GetFiles(폴더).OrderBy(f => f, StringComparer.Ordinal));
        }

        // 일 11: 새 판을 띄워 살아 있는지 보기
        [Fact]
        public void 곧바로_끝난_새판은_종료코드와_함께_까닭을_준다()
        {
            string 받은인수 = Path.Combine(폴더, "args");
            // A /bin/sh script that writes its arguments one per line and exits with 7.
            string exe = 도우미.실행파일(Path.Combine(폴더, "console.exe"), "#!/bin/sh\nprintf '%s\\n' \"$@\" > '" + 받은인수 + "'\nexit 7\n");
            // A folder name with a space checks that the old path comes back as a single argument.
            string 옛판 = Path.Combine(폴더, "원격 지원", "console.exe.old");

            string 까닭 = 새판바꾸기.띄우기(exe, 옛판);

            Assert.Contains("종료 코드 7", 까닭);
            // The old path is read back from the arguments; the flag alone, or no arguments, gives
            // null.
            Assert.Equal(옛판, 새판바꾸기.새판으로켜졌나(File.ReadAllLines(받은인수)));
            Assert.Null(새판바꾸기.새판으로켜졌나(new[] { 새판바꾸기.새판인수 }));
            Assert.Null(새판바꾸기.새판으로켜졌나(null));
        }

        [Fact]
        public void 계속_도는_새판은_null()
        {
            // sleep outlives the 300 ms wait, so no early exit is reported; it is killed
            // afterwards.
            using (var 띄운것 = Process.Start("sleep", "10"))
            {
                Assert.Null(새판바꾸기.곧바로죽었나(띄운것, TimeSpan.FromMilliseconds(300)));
                띄운것.Kill();
            }
        }

        private string 글파일(string 이름, string 내용)
        {
            string 자리 = Path.Combine(폴더, 이름);
            File.WriteAllText(자리, 내용);
            return 자리;
        }
    }
}
