/*
 * Tests the RustDesk class's search, launch and ID-reading helpers, each inside its own temporary
 * folder that Dispose deletes. Search tests check that the long launcher name is recognised only
 * when its key part is a 44-character base64 value, that it is ranked before an installed copy,
 * and that each path appears only once. Launch tests place the 대역 script under a chosen name and
 * point RUSTDESK_LOG at a file in the folder. The launched process writes one line per call, so
 * the tests poll that file instead of reading it once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SupportConsole.Core;
using Xunit;

namespace SupportConsole.Core.Tests
{
    public class RustDesk시험 : IDisposable
    {
        /// <summary>
        /// A 44-character base64 key used to build valid long names; the theory rows below alter it
        /// by one character to hit each rejection.
        /// </summary>
        private const string 열쇠 = "QvSj9N6fxSWuRVoMB3vT6VVLe3j6iulskrhkOdUx49U=";
        private readonly string 폴더 = 도우미.임시폴더();

        public void Dispose()
        {
            // Cleared here so a log path set by one test does not reach the next one's launches.
            Environment.SetEnvironmentVariable("RUSTDESK_LOG", null);
            Directory.Delete(폴더, true);
        }

        // 일 3: 이 컴퓨터에서 RustDesk 찾기
        [Fact]
        public void 긴이름을_먼저_찾고_같은길은_한번만()
        {
            string 긴이름 = 도우미.실행파일(Path.Combine(폴더, RustDeskFetch.파일이름), "");
            string 망가진것 = 도우미.실행파일(Path.Combine(폴더, "a-host=b,key=짧다.exe"), "");
            string 설치본 = 도우미.실행파일(Path.Combine(폴더, "rustdesk.exe"), "");

            // The folder is listed twice, and 긴이름 is both in it and in the explicit list, yet the
            // expected result holds each path once. The long name comes first, the missing file is
            // dropped and the broken long name, whose key is too short, is absent.
            var 찾은것 = RustDesk.FindCandidates(new[] { 폴더, 폴더 }, new[] { 설치본, 긴이름, Path.Combine(폴더, "없다.exe") });

            Assert.Equal(new[] { 긴이름, 설치본 }, 찾은것);
            Assert.True(RustDesk.망가진긴이름인가(망가진것));
            Assert.False(RustDesk.망가진긴이름인가(설치본));
        }

        /// <summary>
        /// Rows: upper-case extension still accepted; no extension, one character dropped, the
        /// closing '=' replaced, a '-' inside the key, or no host part are each rejected.
        /// </summary>
        [Theory]
        [InlineData("x-host=h,key=" + 열쇠 + ".exe", true)]
        [InlineData("x-host=h,key=" + 열쇠 + ".EXE", true)]
        [InlineData("x-host=h,key=" + 열쇠, false)]
        [InlineData("x-host=h,key=QvSj9N6fxSWuRVoMB3vT6VVLe3j6iulskrhkOdUx49=.exe", false)]
        [InlineData("x-host=h,key=QvSj9N6fxSWuRVoMB3vT6VVLe3j6iulskrhkOdUx49UU.exe", false)]
        [InlineData("x-host=h,key=QvSj9N6fxSWuRVoMB3vT6VVLe3j6iulskrhkOd-x49U=.exe", false)]
        [InlineData("x-key=" + 열쇠 + ".exe", false)]
        public void 긴이름은_열쇠가_44글자_base64(string 이름, bool 긴이름인가)
        {
            Assert.Equal(긴이름인가, RustDesk.IsBundledLauncher(Path.Combine(폴더, 이름)));
        }

        [Fact]
        public void 찾을_자리들()
        {
            // The first search folder is the download folder under the given data directory, and
            // the no-argument overload uses Paths.DataDir.
            var 폴더들 = RustDesk.SearchFolders(폴더);
            Assert.Equal(RustDeskFetch.받을폴더(폴더), 폴더들[0]);
            Assert.Contains(RustDesk.DownloadsFolder(), 폴더들);
            Assert.Equal(RustDeskFetch.받을폴더(Paths.DataDir), RustDesk.SearchFolders()[0]);
            // LocalApplicationData 는 있는 폴더라야 길을 준다: 시험 폴더를 그 자리로 삼는다.
            string 옛자리 = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", 폴더);
            try
            {
                string 풀어놓은것 = Path.Combine(폴더, "rustdesk", "rustdesk.exe");
                Assert.Contains(풀어놓은것, RustDesk.LastResortPaths());
                Assert.True(RustDesk.풀어놓은복사본인가(풀어놓은것));
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", 옛자리); }
            // A rustdesk.exe that is not inside a "rustdesk" subfolder is not counted as an
            // unpacked copy.
            Assert.False(RustDesk.풀어놓은복사본인가(Path.Combine(폴더, "rustdesk.exe")));
            string 시작 = RustDesk.PickerStartFolder();
            // The result depends on the machine: either empty, or the Downloads folder when that
            // folder exists.
            Assert.True(시작 == "" || (시작 == RustDesk.DownloadsFolder() && Directory.Exists(시작)));
        }

        [Fact]
        public void 쓸만한_설정자리가_후보보다_앞선다()
        {
            string 긴이름 = 도우미.실행파일(Path.Combine(폴더, RustDeskFetch.파일이름), "");
            string 설정 = 도우미.실행파일(Path.Combine(폴더, "rustdesk.exe"), "");
            string 망가진것 = 도우미.실행파일(Path.Combine(폴더, "a-host=b,key=c.exe"), "");
            var 후보들 = new List<string> { "", 긴이름 };

            // A usable configured path wins. A broken long name or a missing file falls back to
            // 긴이름, skipping the empty first candidate.
            Assert.Equal(설정, RustDesk.고른자리(설정, 후보들));
            Assert.Equal(긴이름, RustDesk.고른자리(망가진것, 후보들));
            Assert.Equal(긴이름, RustDesk.고른자리(Path.Combine(폴더, "없다.exe"), 후보들));
            Assert.False(RustDesk.설정자리를쓸까(망가진것));
            Assert.Null(RustDesk.고른자리(null, null));
        }

        // 일 4: 고객 컴퓨터에 붙기
        [Fact]
        public void 대역이_ASCII_번호와_비밀번호를_받는다()
        {
            string 대역 = 도우미.대역놓기(폴더, RustDeskFetch.파일이름);
            string 기록 = 기록받기();

            // Full-width digits become ASCII and spaces are dropped. The password is
            // percent-encoded ("a b" to a%20b) and quoted, and the log shows it without quotes
            // because the shell removes them.
            Assert.Equal("--connect 123456789 --password \"a%20b\"", RustDesk.BuildArguments("１２３ ４５６ ７８９", "a b"));
            // Expects true because no main RustDesk process is running on the test machine; a true
            // "running" flag blocks the start.
            Assert.True(RustDesk.본체를띄울까(RustDesk.본체가도나(), 대역));
            Assert.False(RustDesk.본체를띄울까(true, 대역));
            // Starting the main program passes no arguments, so the log's first line is empty;
            // Launch then adds the second line.
            Assert.Null(RustDesk.본체띄우기(대역));
            Assert.Equal(new[] { "" }, 기록기다리기(기록, 1));
            Assert.Null(RustDesk.Launch(대역, "１２３ ４５６ ７８９", "a b"));
            Assert.Equal(new[] { "", "--connect 123456789 --password a%20b" }, 기록기다리기(기록, 2));
        }

        [Fact]
        public void 번호가_없거나_파일이_없으면_까닭을_말하고_띄우지_않는다()
        {
            string 대역 = 도우미.대역놓기(폴더, RustDeskFetch.파일이름);
            string 기록 = 기록받기();

            // "abc" has no digits, so no arguments are built; "123-456" gives six digits, enough
            // to connect.
            Assert.Null(RustDesk.BuildArguments("abc"));
            Assert.Equal("--connect 123456", RustDesk.BuildArguments("123-456"));
            Assert.Contains("번호가 올바르지 않습니다", RustDesk.Launch(대역, "abc"));
            Assert.Contains("찾을 수 없습니다", RustDesk.Launch(Path.Combine(폴더, "없다.exe"), "123456789"));
            // Starting a file that is not the long name returns no error but runs nothing. The
            // sleep gives any launched process time to write before the log is checked for
            // absence.
            Assert.Null(RustDesk.본체띄우기(도우미.대역놓기(폴더, "rustdesk.exe")));
            Thread.Sleep(500);
            Assert.False(File.Exists(기록));
        }

        // 일 5: 이 컴퓨터의 번호 읽기
        [Fact]
        public void 대역의_번호를_읽는다_긴이름이_아니면_부르지_않는다()
        {
            // The 대역 script prints this ID, and only the long-name copy is asked for it.
            Environment.SetEnvironmentVariable("RUSTDESK_ID", "987654321");
            try
            {
                Assert.Equal("987654321", RustDesk.번호읽기(도우미.대역놓기(폴더, RustDeskFetch.파일이름)));
                Assert.Null(RustDesk.번호읽기(도우미.대역놓기(폴더, "rustdesk.exe")));
            }
            finally { Environment.SetEnvironmentVariable("RUSTDESK_ID", null); }
        }

        [Fact]
        public void 번호는_6에서_16자리_숫자줄의_마지막()
        {
            // "시작 111111" has other text and 12345 is too short. 654321 and the trimmed "
            // 123456789 " both qualify, and the 17-digit line is too long, so the last qualifying
            // line, 123456789, wins.
            Assert.Equal("123456789", RustDesk.번호뽑기("시작 111111\r\n12345\n654321\n 123456789 \n12345678901234567\n"));
            Assert.Null(RustDesk.번호뽑기("번호 없음\n12345\n"));
            Assert.Null(RustDesk.번호뽑기(""));
        }

        private string 기록받기()
        {
            string 기록 = Path.Combine(폴더, "rustdesk.log");
            Environment.SetEnvironmentVariable("RUSTDESK_LOG", 기록);
            return 기록;
        }

        private static string[] 기록기다리기(string 기록, int 줄수)
        {
            // Polls up to 100 times at 50 ms, about 5 seconds. A missing file yields an empty
            // array, so the assertion fails instead of throwing.
            for (int i = 0; i < 100; i++)
            {
                if (File.Exists(기록) && File.ReadAllLines(기록).Length >= 줄수) break;
                Thread.Sleep(50);
            }
            return File.Exists(기록) ? File.ReadAllLines(기록) : new string[0];
        }
    }
}
