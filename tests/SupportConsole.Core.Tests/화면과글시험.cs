/*
 * Tests checking an ID before it is saved, display formatting of IDs and date strings, and the
 * Json helper's round trip, with null returned for bad input.
 */
using SupportConsole.Core;
using SupportConsole.Ui;
using Xunit;

namespace SupportConsole.Core.Tests
{
    public class 화면과글시험
    {
        // 일 1: 저장하기 앞서 번호 보기
        [Theory]
        [InlineData("123 456-789", null)]
        [InlineData("１２３ ４５６ ７８９", null)]
        [InlineData("", RustdeskIdCheck.비었다)]
        [InlineData(" - ", RustdeskIdCheck.비었다)]
        [InlineData("12345", RustdeskIdCheck.자릿수가틀렸다)]
        [InlineData("12345678901234567", RustdeskIdCheck.자릿수가틀렸다)]
        public void 번호를_보고_문제를_말한다(string 번호, string 문제)
        {
            // Null means no problem; empty or separators only gives 비었다, and 5 or 17 digits gives
            // 자릿수가틀렸다.
            Assert.Equal(문제, RustdeskIdCheck.문제(번호));
        }

        // 일 2: 화면에 번호와 날짜 보이기
        [Fact]
        public void 번호는_오른쪽부터_세자리씩_날짜는_칸만()
        {
            // Full-width digits become ASCII and everything else is dropped; grouping runs from
            // the right, so 1234567 gives "1 234 567".
            Assert.Equal("1234567", Fmt.Digits("１２3-4 5a67"));
            Assert.Equal("1 234 567", Fmt.RustdeskId("１２3-4 5a67"));
            Assert.Equal("123", Fmt.RustdeskId("1-2-3"));
            Assert.Equal("2026-07-14 09:12", Fmt.KstDateTime("2026-07-14T09:12:33+09:00"));
            Assert.Equal("2026-07-14", Fmt.KstDate("2026-07-14T09:12:33+09:00"));
        }

        [Fact]
        public void 모르는_꼴은_그대로_빈것은_빈글()
        {
            // Text that does not parse comes back unchanged, and null or empty gives "".
            Assert.Equal("어제", Fmt.KstDateTime("어제"));
            Assert.Equal("2026/07/14", Fmt.KstDate("2026/07/14"));
            Assert.Equal("", Fmt.KstDateTime(null));
            Assert.Equal("", Fmt.KstDate(""));
            Assert.Equal("", Fmt.RustdeskId(null));
        }

        // 일 12: JSON 을 객체로, 객체를 JSON 으로
        [Fact]
        public void Json_은_오가고_나쁜글은_null()
        {
            var 쪽지 = Json.To<판쪽지>(Json.From(new 판쪽지 { 판 = "1.2", 크기 = 7, 지문 = "ab", 도장 = "cd" }));
            Assert.Equal(("1.2", 7L, "ab", "cd"), (쪽지.판, 쪽지.크기, 쪽지.지문, 쪽지.도장));
            // Malformed or blank JSON gives null, and serialising null gives null.
            Assert.Null(Json.To<판쪽지>("{나쁜"));
            Assert.Null(Json.To<판쪽지>(" "));
            Assert.Null(Json.From(null));
        }
    }
}
