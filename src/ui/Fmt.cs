using System.Linq;

namespace SupportConsole.Ui
{
    /// <summary>
    /// 화면에 보일 숫자와 날짜·시각의 모양을 다듬는 도구. WPF 를 쓰지 않는다.
    ///
    ///  - RustDesk 번호는 전각 숫자나 틈이 섞여 있어도 ASCII 숫자만 남기고, 보기 좋게 세 자리씩 묶는다.
    ///  - 시각·날짜는 ISO 글에서 날짜와 시:분 칸만 잘라 보여 준다.
    /// </summary>
    public static class Fmt
    {
        // 전각 숫자도 받아서 자릿수를 센다.
        private const char 전각0 = '０';
        private const char 전각9 = '９';

        /// <summary>글에서 숫자만 남긴다. 전각 숫자는 ASCII 숫자로 되돌린다. 틈·하이픈·글자는 전부 뺀다.</summary>
        public static string Digits(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var ch in s)
            {
                // Full-width digits run in one unbroken block like ASCII ones, so the next branch
                // maps '３' to '3' by offset.
                if (ch >= '0' && ch <= '9') sb.Append(ch);
                else if (ch >= 전각0 && ch <= 전각9) sb.Append((char)('0' + (ch - 전각0)));
            }
            return sb.ToString();
        }

        /// <summary>화면에 ‘123 456 789’로. 숫자가 세 자리 이하면 있는 그대로. 전각 숫자도 받는다.</summary>
        public static string RustdeskId(string s)
        {
            string digits = Digits(s);
            if (digits.Length <= 3) return digits;
            var groups = new System.Collections.Generic.List<string>();
            // Groups are cut from the right, so only the leading group can be short: "1234567"
            // gives "567", "234", "1", reversed to "1 234 567".
            for (int i = digits.Length; i > 0; i -= 3)
            {
                // When fewer than three digits remain, the cut starts at the beginning of the
                // string.
                int start = i - 3 < 0 ? 0 : i - 3;
                groups.Add(digits.Substring(start, i - start));
            }
            groups.Reverse();
            return string.Join(" ", groups.ToArray());
        }

        /// <summary>ISO 시점을 ‘2026-07-14 09:12’로. 빈 값이면 “”, 못 알아보는 꼴이면 있던 그대로.</summary>
        public static string KstDateTime(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return "";
            // The length check keeps Substring(11, 5) in range. The text is cut, not parsed, so
            // "2026-07-14T09:12:33+09:00" shows "2026-07-14 09:12" with no zone conversion.
            if (iso.Length >= 16 && iso[10] == 'T')
            {
                return iso.Substring(0, 10) + " " + iso.Substring(11, 5);
            }
            return iso;
        }

        /// <summary>ISO 시점 따위에서 날짜칸만 ‘2026-07-14’로. 못 알아보는 꼴이면 있던 그대로.</summary>
        public static string KstDate(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return "";
            // Only the dash positions are checked, not the digits around them.
            if (iso.Length >= 10 && iso[4] == '-' && iso[7] == '-')
            {
                return iso.Substring(0, 10);
            }
            return iso;
        }
    }
}
