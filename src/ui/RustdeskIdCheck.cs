namespace SupportConsole.Ui
{
    /// <summary>
    /// 저장을 누르기 앞서 RustDesk 번호의 꼴을 보는 셈법. WPF 를 쓰지 않는다.
    /// </summary>
    public static class RustdeskIdCheck
    {
        // RustDesk 번호는 숫자만으로 된 번호(6~16자리)다. 그보다 짧거나 길면 받지 않는다.
        public const int 최소자리 = 6;
        public const int 최대자리 = 16;

        public const string 비었다 = "RustDesk 번호를 넣어 주세요. 숫자만 넣으시면 됩니다.";
        public const string 자릿수가틀렸다 = "RustDesk 번호가 자릿수에 맞지 않습니다. 프로그램 화면의 번호를 그대로 넣어 주세요.";

        // 글에서 숫자만 추려낸 길이로 본다(전각 숫자도 받는다 — Fmt.Digits). 틈·하이픈이 번호 사이에 있어도 숫자만 센다.
        // 받으면 문제가 없다는 뜻에서 null, 못 받으면 왜 틀렸는지 한 줄.
        public static string 문제(string rustdeskId)
        {
            string 숫자 = Fmt.Digits(rustdeskId);
            // Input with no digits at all, such as letters only, gets the empty message rather
            // than the length message.
            if (숫자.Length == 0) return 비었다;
            // Both bounds are inclusive. Spaces are not counted, so "123 456" passes as six
            // digits.
            if (숫자.Length < 최소자리 || 숫자.Length > 최대자리) return 자릿수가틀렸다;
            return null;
        }
    }
}
