/*
 * Runs a start-up self-check when the first argument is 인수 and returns one of the exit-code
 * constants. 실행 checks in order that args[1] equals 내판 exactly, that the public key loads at 2048
 * bits or more, that the note reader rejects a badly signed note, and, if args[2] is given, that
 * the note file there matches 내판 and this executable's size and SHA-256. Any exception becomes 뜻밖.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SupportConsole.Core
{
    /// <summary>
    /// 새 판이 제대로 켜지는지 확인하는 시험: 판, 공개열쇠, 판 쪽지를 차례로 본다.
    /// </summary>
    public static class 켜짐시험
    {
        public const string 인수 = "--start-check";

        public const int 맞음 = 0;
        public const int 판다름 = 2;
        public const int 열쇠문제 = 3;
        public const int 쪽지안맞음 = 4;
        public const int 뜻밖 = 9;

        public static bool 켜졌나(string[] args)
        {
            return args != null && args.Length > 0 && string.Equals(args[0], 인수, StringComparison.OrdinalIgnoreCase);
        }

        public static int 실행(string[] args, string 내판, string 내자리, string 공개열쇠, Func<string, string, 판쪽지> 쪽지읽기)
        {
            try
            {
                string 시험판 = args != null && args.Length > 1 ? (args[1] ?? "").Trim() : "";
                if (시험판.Length == 0 || !string.Equals(시험판, 내판, StringComparison.Ordinal))
                    return 판다름;
                if (!열쇠가읽히나(공개열쇠)) return 열쇠문제;

                // 도장이 틀린 쪽지는 반드시 거절돼야 한다.
                string 틀린쪽지 = "{\"version\":\"1.0.0\",\"size\":1,\"sha256\":\"0000000000000000000000000000000000000000000000000000000000000000\",\"sig\":\"AAAA\"}";
                // This note is well-formed but its signature should never verify, so acceptance
                // means the reader or key does not enforce signatures.
                if (쪽지읽기(틀린쪽지, 공개열쇠) != null) return 열쇠문제;

                if (args.Length > 2 && !쪽지가맞나(args[2], 내판, 내자리, 공개열쇠, 쪽지읽기))
                    return 쪽지안맞음;

                return 맞음;
            }
            catch (Exception)
            {
                return 뜻밖;
            }
        }

        /// <summary>공개열쇠를 읽을 수 있고 2048비트 이상인가.</summary>
        private static bool 열쇠가읽히나(string 공개열쇠)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(공개열쇠);
                    return rsa.KeySize >= 2048;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>쪽지가 이 판과 이 파일에 맞는 쪽지인가.</summary>
        private static bool 쪽지가맞나(string 쪽지파일, string 내판, string 내자리, string 공개열쇠, Func<string, string, 판쪽지> 쪽지읽기)
        {
            try
            {
                if (!File.Exists(쪽지파일)) return false;
                판쪽지 쪽지 = 쪽지읽기(File.ReadAllText(쪽지파일, Encoding.UTF8), 공개열쇠);
                if (쪽지 == null || !string.Equals(쪽지.판, 내판, StringComparison.Ordinal)) return false;
                // The size is compared before hashing, so a mismatched file fails without being
                // read in full.
                if (new FileInfo(내자리).Length != 쪽지.크기) return false;
                return string.Equals(RustDeskFetch.지문구하기(내자리), 쪽지.지문, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }
    }
}
