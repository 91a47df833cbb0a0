/*
 * Tests RustDeskFetch against a 시험서버 with fixed responses. It fetches a signed version note and
 * checks it with the test public key, chooses what to do with RustDesk, and picks the file to
 * compare. Downloads land at 받을자리 only after their size and SHA-256 fingerprint match the note.
 * Each test gets a new server and data folder, and both are disposed afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SupportConsole.Core;
using Xunit;

namespace SupportConsole.Core.Tests
{
    public class 받기시험 : IDisposable
    {
        /// <summary>
        /// Has the shape of a SHA-256 hex digest but matches no content used here.
        /// </summary>
        private static readonly string 지문 = new string('a', 64);
        private readonly 시험서버 서버 = new 시험서버();
        private readonly string 자료 = 도우미.임시폴더();

        public void Dispose()
        {
            서버.Dispose();
            Directory.Delete(자료, true);
        }

        // 일 6: 서버에서 도장 찍힌 판 쪽지 받기
        [Fact]
        public async Task 준_열쇠로_찍은_쪽지를_읽는다()
        {
            // The version is padded with spaces and the fingerprint upper-cased; the assertion
            // expects both normalised to "1.2.3" and lower case.
            서버.답들[RustDeskFetch.쪽지길] = (200, Encoding.UTF8.GetBytes(도우미.쪽지글(" 1.2.3 ", 10, 지문.ToUpperInvariant())));

            var 결과 = await RustDeskFetch.쪽지받기(서버.주소 + "/api/", CancellationToken.None, 도우미.공개열쇠);

            Assert.Equal(("1.2.3", 10L, 지문), (결과.쪽지.판, 결과.쪽지.크기, 결과.쪽지.지문));
            // A trailing /API segment is dropped regardless of case before 쪽지길 is added, and a
            // blank root becomes empty.
            Assert.Equal(서버.주소 + RustDeskFetch.쪽지길, RustDeskFetch.쪽지주소(서버.주소 + "/API"));
            Assert.Equal("", RustDeskFetch.뿌리(" "));
            // 내장 열쇠의 비밀 반쪽은 여기 없다: 같은 쪽지가 내장 열쇠로는 읽히지 않는다.
            var 내장 = await RustDeskFetch.쪽지받기(서버.주소, CancellationToken.None);
            Assert.Null(내장.쪽지);
            Assert.NotNull(내장.기록줄);
        }

        [Fact]
        public async Task 못쓸_쪽지는_null과_기록줄_도장틀림은_도장만_틀릴때()
        {
            // Only /changed has a signature over other content, so only it sets 도장틀림. The others
            // fail on a fingerprint that is not 64 hex characters, cut-off JSON, or HTTP 500.
            var 경우들 = new (string 길, int 상태, string 글, bool 도장틀림)[]
            {
                ("/changed", 200, 도우미.쪽지글("1.2.4", 10, 지문, 찍은판: "1.2.3"), true),
                ("/bad-sha", 200, 도우미.쪽지글("1.2.3", 10, "abc"), false),
                ("/bad-json", 200, "{\"version\":", false),
                ("/error", 500, "", false),
            };
            foreach (var 경우 in 경우들)
            {
                서버.답들[경우.길] = (경우.상태, Encoding.UTF8.GetBytes(경우.글));
                // Overload with an explicit timeout and signing-text function, here the same 도장글
                // the test helper signs with.
                var 결과 = await RustDeskFetch.쪽지받기(서버.주소 + 경우.길, TimeSpan.FromSeconds(10), 도우미.공개열쇠, RustDeskFetch.도장글, CancellationToken.None);
                Assert.Null(결과.쪽지);
                Assert.False(string.IsNullOrEmpty(결과.기록줄), 경우.길);
                Assert.Equal(경우.도장틀림, 결과.도장틀림);
            }
            // A blank address fails with a fixed log line.
            var 빈주소 = await RustDeskFetch.쪽지받기(" ", CancellationToken.None, 도우미.공개열쇠);
            Assert.Equal((null, "서버 주소가 비어 있다"), (빈주소.쪽지, 빈주소.기록줄));
        }

        // 일 7: RustDesk 로 무엇을 할지 정하기
        [Fact]
        public void 무엇을할까_모든_갈래()
        {
            string 긴이름 = Path.Combine(자료, RustDeskFetch.파일이름);
            string 설치본 = Path.Combine(자료, "rustdesk.exe");
            var 쪽지 = new 판쪽지 { 판 = "1", 크기 = 1, 지문 = 지문 };

            // No note means leave as is; a note with no file found means download; an installed
            // copy without the long name is left alone; the third flag true means leave as is; the
            // fourth true means replace later; otherwise replace now.
            Assert.Equal(할일.그대로, RustDeskFetch.무엇을할까(null, null, false, false));
            Assert.Equal(할일.받기, RustDeskFetch.무엇을할까(쪽지, null, false, false));
            Assert.Equal(할일.그대로, RustDeskFetch.무엇을할까(쪽지, 설치본, false, false));
            Assert.Equal(할일.그대로, RustDeskFetch.무엇을할까(쪽지, 긴이름, true, false));
            Assert.Equal(할일.다음에, RustDeskFetch.무엇을할까(쪽지, 긴이름, false, true));
            Assert.Equal(할일.바꾸기, RustDeskFetch.무엇을할까(쪽지, 긴이름, false, false));
        }

        [Fact]
        public void 견줄파일과_쪽지가_필요한지와_바꾼뒤_설정()
        {
            string 긴이름 = 도우미.실행파일(Path.Combine(자료, RustDeskFetch.파일이름), "");
            string 설치본 = 도우미.실행파일(Path.Combine(자료, "rustdesk.exe"), "");

            // The configured path wins; otherwise the first long-name candidate; with only an
            // installed copy there is nothing to compare.
            Assert.Equal(설치본, RustDeskFetch.견줄파일(설치본, new[] { 긴이름 }));
            Assert.Equal(긴이름, RustDeskFetch.견줄파일(null, new[] { 설치본, 긴이름 }));
            Assert.Null(RustDeskFetch.견줄파일(null, new[] { 설치본 }));
            // A note is needed with no file and the flag true, or with the long name and the flag
            // false; not for an installed copy, nor for the long name with the flag true.
            Assert.True(RustDeskFetch.쪽지가필요한가(null, true));
            Assert.False(RustDeskFetch.쪽지가필요한가(설치본, false));
            Assert.False(RustDeskFetch.쪽지가필요한가(긴이름, true));
            Assert.True(RustDeskFetch.쪽지가필요한가(긴이름, false));
            // A configured path equal to the replaced file, compared ignoring case, moves to the
            // new path; any other path or null is returned unchanged.
            Assert.Equal("새", RustDeskFetch.바꾼뒤설정경로(긴이름.ToUpperInvariant(), 긴이름, "새"));
            Assert.Equal(설치본, RustDeskFetch.바꾼뒤설정경로(설치본, 긴이름, "새"));
            Assert.Null(RustDeskFetch.바꾼뒤설정경로(null, 긴이름, "새"));
        }

        // 일 8: RustDesk 를 받아 확인하기
        [Fact]
        public async Task 받은파일이_받을자리에_놓이고_진행을_알린다()
        {
            // 131077 bytes: more than two 64 KiB chunks plus a partial one, so progress is
            // reported several times.
            byte[] 본체 = RandomNumberGenerator.GetBytes(65536 * 2 + 5);
            string 본체지문 = Convert.ToHexStringLower(SHA256.HashData(본체));
            서버.답들[RustDeskFetch.받는길] = (200, 본체);
            Directory.CreateDirectory(RustDeskFetch.받을폴더(자료));
            // An old file already at the target must be overwritten by the download.
            File.WriteAllText(RustDeskFetch.받을자리(자료), "옛 본체");
            var 진행들 = new List<(long, long)>();

            var 결과 = await RustDeskFetch.받기(서버.주소 + "/api", 자료,
                new 판쪽지 { 판 = "1", 크기 = 본체.Length, 지문 = 본체지문 }, (받음, 전체) => 진행들.Add((받음, 전체)), CancellationToken.None);

            Assert.True(결과.Ok, 결과.기록줄);
            Assert.Equal(RustDeskFetch.받을자리(자료), 결과.자리);
            Assert.Equal(본체, File.ReadAllBytes(결과.자리));
            // The final progress report is (total, total).
            Assert.Equal(((long)본체.Length, (long)본체.Length), 진행들[^1]);
            Assert.Equal(본체지문, RustDeskFetch.지문구하기(결과.자리));
            // The fingerprint check ignores case.
            Assert.True(RustDeskFetch.맞는파일인가(결과.자리, 본체.Length, 본체지문.ToUpperInvariant()));
            Assert.Equal(서버.주소 + RustDeskFetch.받는길, RustDeskFetch.받을주소(서버.주소 + "/api"));
        }

        [Fact]
        public async Task 크기나_지문이_다르면_파일을_남기지_않는다()
        {
            byte[] 본체 = Encoding.UTF8.GetBytes("RustDesk 본체");
            string 본체지문 = Convert.ToHexStringLower(SHA256.HashData(본체));
            서버.답들[RustDeskFetch.받는길] = (200, 본체);
            // A size one byte too large, or a wrong fingerprint, each mark 다른파일 and leave the
            // download folder empty.
            foreach (var 쪽지 in new[]
            {
                new 판쪽지 { 크기 = 본체.Length + 1, 지문 = 본체지문 },
                new 판쪽지 { 크기 = 본체.Length, 지문 = 지문 },
            })
            {
                var 결과 = await RustDeskFetch.받기(서버.주소, 자료, 쪽지, null, CancellationToken.None);
                Assert.False(결과.Ok);
                Assert.True(결과.다른파일);
                Assert.Equal(RustDeskFetch.문구.못받았다, 결과.Message);
                Assert.Empty(Directory.GetFiles(RustDeskFetch.받을폴더(자료)));
            }
        }

        [Fact]
        public async Task HTTP_오류는_못받았다_멈춤은_조용히()
        {
            var 쪽지 = new 판쪽지 { 크기 = 1, 지문 = 지문 };

            // No response is registered yet, so the server answers 404: the user message is the
            // generic failure and the log line carries the status.
            var 오류 = await RustDeskFetch.받기(서버.주소, 자료, 쪽지, null, CancellationToken.None);
            Assert.Equal(RustDeskFetch.문구.못받았다, 오류.Message);
            Assert.Contains("404", 오류.기록줄);
            Assert.False(오류.다른파일);

            서버.답들[RustDeskFetch.받는길] = (200, new byte[1]);
            // A token cancelled before the call gives a failure with no user message and leaves no
            // file.
            var 멈춤 = await RustDeskFetch.받기(서버.주소, 자료, 쪽지, null, new CancellationToken(true));
            Assert.False(멈춤.Ok);
            Assert.Null(멈춤.Message);
            Assert.False(File.Exists(RustDeskFetch.받을자리(자료)));

            var 주소없음 = await RustDeskFetch.받기("", 자료, 쪽지, null, CancellationToken.None);
            Assert.Equal(RustDeskFetch.문구.못받았다, 주소없음.Message);
        }
    }
}
