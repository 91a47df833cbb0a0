/*
 * Fetches a signed version note and a matching executable from a support server, and decides
 * whether the local copy should be downloaded or swapped. The note is a JSON object with version,
 * size and SHA-256, and it is accepted only when its RSA signature verifies over a fixed text
 * built from those three fields. 무엇을할까 picks an action from the note and the file chosen by 견줄파일.
 * 받기 downloads to a temporary file and checks its size and hash against the note before moving it
 * into place. Failures come back as result objects carrying a one-line log text, not as
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SupportConsole.Core
{
    public static class RustDeskFetch
    {
        /// <summary>
        /// Name the download is saved under inside 받을폴더; it differs from 받는길, which is only the
        /// path requested from the server.
        /// </summary>
        public const string 파일이름 = "melvato_remote-host=relay.example,key=QvSj9N6fxSWuRVoMB3vT6VVLe3j6iulskrhkOdUx49U=.exe";

        public const string 받는길 = "/download/melvato_remote.exe";

        /// <summary>
        /// Used for both the read buffer and the FileStream buffer size.
        /// </summary>
        private const int 덩어리 = 65536; // 64KB


        public static string 받을폴더(string 자료폴더) { return Path.Combine(자료폴더, "rustdesk"); }

        public static string 받을자리(string 자료폴더) { return Path.Combine(받을폴더(자료폴더), 파일이름); }

        public static string 뿌리(string serverUrl)
        {
            string v = (serverUrl ?? "").Trim().TrimEnd('/');
            if (v.Length == 0) return "";
            if (v.EndsWith("/api", StringComparison.OrdinalIgnoreCase)) v = v.Substring(0, v.Length - "/api".Length);
            return v;
        }

        /// <summary>
        /// Returns "" when there is no base URL, so callers test Length instead of null.
        /// </summary>
        public static string 받을주소(string serverUrl)
        {
            string 뿌 = 뿌리(serverUrl);
            return 뿌.Length == 0 ? "" : 뿌 + 받는길;
        }

        public const string 쪽지길 = "/download/rustdesk-version.json";

        // 판 쪽지의 도장을 확인하는 공개열쇠.
        public const string 쪽지공개열쇠 = "<RSAKeyValue><Modulus>sPLmqgZZvvsnJ3v1ESGcjRinGB0VFPpfoETzAYTf4A1FEguMFy4KDqeUyQ8ocmH+igxh9Z1sBT0vThlS0n41/3iGYirLtI47nxSLSptd0Yp2NlT41byuB3EtcOwshq2/xh0gnIXw33zYEi2k7Kund34ewWoiRw1b5qUUTKsVKqc3qRCu4gI4j0bLF0YwmIFRRHPCiMdi0jwljdLD38GXePIvJ+sAP8ng/duDQM1HuTLXJoU75CWyzzfGbU4fWVO5fDRj/XyWuwOQ7U3fkL2ERTr9jXgtXefi5pRU+POzI13aVGKtzjHvU51MTNy4aNkqnfslZgAg67P0OObFk+qMwyL6lWlrSOitW1qkYiXILJH8zSlqQ1cOdqnMu7tzKHNkT9iXUYBRXQsKquoN4dDW+RvXKOs/ajjobdY3oMPOBGHQpXhQIqhoy5QM0C4l9V0oPK8VHI+gR/OyQNbKzPOfnfM34OfVV+Z8NDBwVuSgo3wFV/GATFulMItobdYN8fpF</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static string 쪽지주소(string serverUrl)
        {
            string 뿌 = 뿌리(serverUrl);
            return 뿌.Length == 0 ? "" : 뿌 + 쪽지길;
        }

        /// <summary>
        /// The exact text the signature covers: a fixed header line, then version, size and hash,
        /// joined by "\n". The signer must produce byte-identical text, or verification fails.
        /// </summary>
        public static string 도장글(string 판, string 크기, string 지문)
        {
            return "rustdesk-note-v1\n" + 판 + "\n" + 크기 + "\n" + 지문;
        }

        /// <summary>
        /// Rebuilds the signed text from the note's own fields, with the size in invariant culture
        /// so 1234567 is always "1234567", base64-decodes the signature, and verifies a SHA-256 RSA
        /// signature. Bad base64, bad key XML or any other exception gives false.
        /// </summary>
        private static bool 도장이맞나(판쪽지 쪽지, string 공개열쇠, Func<string, string, string, string> 찍은글)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(쪽지.도장)) return false;
                byte[] 글 = Encoding.UTF8.GetBytes(찍은글(쪽지.판, 쪽지.크기.ToString(System.Globalization.CultureInfo.InvariantCulture), 쪽지.지문));
                byte[] 도장 = Convert.FromBase64String(쪽지.도장.Trim());
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key from being stored in a key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(공개열쇠);
                    return rsa.VerifyData(글, "SHA256", 도장);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static 판쪽지 쪽지읽기(string json) { return 쪽지읽기(json, 쪽지공개열쇠); }

        public static 판쪽지 쪽지읽기(string json, string 공개열쇠) { return 쪽지읽기(json, 공개열쇠, 도장글); }

        /// <summary>
        /// Checks run in order: parse, non-blank version and positive size, a 64-hex-digit hash,
        /// then the signature. Trimming and lowercasing happen only after verification, so the
        /// signature covers the fields as received; a version " 1.2 " is verified with its spaces.
        /// </summary>
        public static 판쪽지 쪽지읽기(string json, string 공개열쇠, Func<string, string, string, string> 찍은글)
        {
            var 쪽지 = Json.To<판쪽지>(json);
            if (쪽지 == null) return null;
            if (string.IsNullOrWhiteSpace(쪽지.판) || 쪽지.크기 <= 0) return null;
            if (쪽지.지문 == null || !Regex.IsMatch(쪽지.지문, "^[0-9a-fA-F]{64}$")) return null;
            if (!도장이맞나(쪽지, 공개열쇠, 찍은글)) return null; // 도장이 맞지 않으면 받지 않는다
            쪽지.판 = 쪽지.판.Trim();
            쪽지.지문 = 쪽지.지문.ToLowerInvariant();
            return 쪽지;
        }

        public static Task<쪽지결과> 쪽지받기(string serverUrl, CancellationToken 멈춤) { return 쪽지받기(serverUrl, 멈춤, 쪽지공개열쇠); }

        public static Task<쪽지결과> 쪽지받기(string serverUrl, CancellationToken 멈춤, string 공개열쇠)
        {
            string 주소 = 쪽지주소(serverUrl);
            return 쪽지받기(주소, 쪽지기다릴시간, (글) => 쪽지읽기(글, 공개열쇠), 멈춤);
        }

        /// <summary>
        /// Catching Exception also catches cancellation and the 10-second HttpClient timeout, so
        /// this overload never throws. 쪽지결과 holds either the note or a log line in 기록줄.
        /// </summary>
        public static async Task<쪽지결과> 쪽지받기(string 주소, TimeSpan 기다릴시간, Func<string, 판쪽지> 읽기, CancellationToken 멈춤)
        {
            if (string.IsNullOrEmpty(주소)) return new 쪽지결과 { 기록줄 = "서버 주소가 비어 있다" };
            try
            {
                using (var http = new HttpClient { Timeout = 기다릴시간 })
                using (var 답 = await http.GetAsync(주소, 멈춤).ConfigureAwait(false))
                {
                    if (!답.IsSuccessStatusCode) return new 쪽지결과 { 기록줄 = "판 쪽지 받기 실패 " + (int)답.StatusCode + " " + 주소 };
                    string 글 = await 답.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var 쪽지 = 읽기(글);
                    return 쪽지 == null ? new 쪽지결과 { 기록줄 = "판 쪽지를 못 읽었거나 도장이 맞지 않다 (" + (글 ?? "").Length + "자)" } : new 쪽지결과 { 쪽지 = 쪽지 };
                }
            }
            catch (Exception e)
            {
                // Newlines are flattened so the message stays on one log line.
                return new 쪽지결과 { 기록줄 = "판 쪽지 받기 실패 " + e.GetType().Name + ": " + (e.Message ?? "").Replace("\r\n", " ").Replace("\n", " ") };
            }
        }

        // 쪽지를 못 썼을 때 도장만 틀렸는지 따로 표시한다.
        public static async Task<쪽지결과> 쪽지받기(string 주소, TimeSpan 기다릴시간, string 공개열쇠, Func<string, string, string, string> 찍은글, CancellationToken 멈춤)
        {
            string 받은글 = null;
            // The lambda captures the raw body, so it can be examined again after a failed read;
            // it stays null when the request failed before any body was read.
            var 결과 = await 쪽지받기(주소, 기다릴시간, (글) => { 받은글 = 글; return 쪽지읽기(글, 공개열쇠, 찍은글); }, 멈춤).ConfigureAwait(false);
            // 도장틀림 is set only when the body was received and 도장만틀렸나 confirms that everything
            // except the signature passed.
            if (결과.쪽지 == null && 받은글 != null && 도장만틀렸나(받은글, 공개열쇠, 찍은글)) 결과.도장틀림 = true;
            return 결과;
        }

        /// <summary>
        /// Repeats the parse, version, size and hash checks of 쪽지읽기. If these pass and 쪽지읽기 still
        /// returns null, only the signature step can have failed.
        /// </summary>
        public static bool 도장만틀렸나(string json, string 공개열쇠, Func<string, string, string, string> 찍은글)
        {
            var 쪽지 = Json.To<판쪽지>(json);
            if (쪽지 == null || string.IsNullOrWhiteSpace(쪽지.판) || 쪽지.크기 <= 0) return false;
            if (쪽지.지문 == null || !Regex.IsMatch(쪽지.지문, "^[0-9a-fA-F]{64}$")) return false;
            return 쪽지읽기(json, 공개열쇠, 찍은글) == null;
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lowercase hex digits, or null on any
        /// error, such as a missing or locked file.
        /// </summary>
        public static string 지문구하기(string 자리)
        {
            try
            {
                using (var sha = SHA256.Create())
                using (var 파일 = File.OpenRead(자리))
                {
                    byte[] 해시 = sha.ComputeHash(파일);
                    var 글 = new StringBuilder(해시.Length * 2);
                    foreach (byte b in 해시) 글.Append(b.ToString("x2"));
                    return 글.ToString();
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The size is compared first, so a file of the wrong length is never hashed.
        /// </summary>
        public static bool 맞는파일인가(string 자리, long 기대크기, string 기대지문)
        {
            try
            {
                var fi = new FileInfo(자리);
                if (!fi.Exists || fi.Length != 기대크기) return false;
                string 지문 = 지문구하기(자리);
                return 지문 != null && string.Equals(지문, 기대지문, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Prefers the configured path when RustDesk.설정자리를쓸까 accepts it, otherwise takes the first
        /// candidate that RustDesk.IsBundledLauncher accepts. Returns null when none qualifies or
        /// the list is null.
        /// </summary>
        public static string 견줄파일(string 설정경로, IList<string> 후보들)
        {
            if (RustDesk.설정자리를쓸까(설정경로)) return 설정경로;
            if (후보들 != null)
                foreach (var 후보 in 후보들)
                    if (RustDesk.IsBundledLauncher(후보)) return 후보;
            return null;
        }

        public static bool 쪽지가필요한가(string 견줄파일, bool 본체가도나)
        {
            if (견줄파일 == null) return true;
            if (!RustDesk.IsBundledLauncher(견줄파일)) return false;
            return !본체가도나;
        }

        /// <summary>
        /// The order of checks decides the result. With no note nothing changes; with no file found
        /// it downloads; a non-bundled file or an identical file is left alone; when 본체가도나 is true
        /// the swap is put off; otherwise it swaps.
        /// </summary>
        public static 할일 무엇을할까(판쪽지 쪽지, string 견줄파일, bool 같은파일인가, bool 본체가도나)
        {
            if (쪽지 == null) return 할일.그대로;         // 주소 없음·읽기 실패
            if (견줄파일 == null) return 할일.받기;        // 못 찾았음
            if (!RustDesk.IsBundledLauncher(견줄파일)) return 할일.그대로;
            if (같은파일인가) return 할일.그대로;
            if (본체가도나) return 할일.다음에;
            return 할일.바꾸기;
        }

        /// <summary>
        /// Points the configured path at 새자리 only when it named the compared file exactly,
        /// case-insensitively; "C:\a\x.exe" against "c:\A\x.exe" switches, and any other path is
        /// kept.
        /// </summary>
        public static string 바꾼뒤설정경로(string 설정경로, string 견줄파일, string 새자리)
        {
            if (string.IsNullOrEmpty(설정경로) || 견줄파일 == null) return 설정경로;
            if (!string.Equals(설정경로, 견줄파일, StringComparison.OrdinalIgnoreCase)) return 설정경로;
            return 새자리;
        }

        // --- 받기 ---

        public static Task<받기결과> 받기(string serverUrl, string 자료폴더, 판쪽지 쪽지,
            Action<long, long> 진행, CancellationToken 멈춤)
        {
            string 주소 = 받을주소(serverUrl);
            // Returns an already finished failure, with no request, when the URL or the note is
            // missing.
            if (주소.Length == 0 || 쪽지 == null) return Task.FromResult(받기결과.안됨(문구.못받았다, "서버 주소나 판 쪽지가 없다"));
            return 받아서확인하기(주소, 받을자리(자료폴더),
                쪽지.크기, 쪽지.지문, 진행, 멈춤);
        }

        /// <summary>
        /// Downloads to "&lt;target&gt;.tmp" and verifies it before touching the target, so a
        /// failed or partial download never overwrites a working file.
        /// </summary>
        public static async Task<받기결과> 받아서확인하기(
            string 주소, string 받을자리, long 기대크기, string 기대지문,
            Action<long, long> 진행, CancellationToken 멈춤)
        {
            string 임시 = 받을자리 + ".tmp";
            try
            {
                string 폴더 = Path.GetDirectoryName(받을자리);
                if (!string.IsNullOrEmpty(폴더) && !Directory.Exists(폴더)) Directory.CreateDirectory(폴더);
                try { if (File.Exists(임시)) File.Delete(임시); } catch (Exception) { }

                using (var http = new HttpClient { Timeout = 기다릴시간 })
                using (var 답 = await http.GetAsync(주소, HttpCompletionOption.ResponseHeadersRead, 멈춤).ConfigureAwait(false))
                {
                    if (!답.IsSuccessStatusCode)
                        return 받기결과.안됨(문구.못받았다,
                            "받기 실패 " + (int)답.StatusCode + " " + 주소);

                    // Progress receives -1 as the total when the server sends no Content-Length.
                    long 전체 = 답.Content.Headers.ContentLength ?? -1L;
                    using (var 들어오는것 = await 답.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var 쓸것 = new FileStream(임시, FileMode.Create, FileAccess.Write, FileShare.None, 덩어리, true))
                    {
                        var 그릇 = new byte[덩어리];
                        long 받음 = 0;
                        int 읽은만큼;
                        while ((읽은만큼 = await 들어오는것.ReadAsync(그릇, 0, 그릇.Length, 멈춤).ConfigureAwait(false)) > 0)
                        {
                            await 쓸것.WriteAsync(그릇, 0, 읽은만큼, 멈춤).ConfigureAwait(false);
                            받음 += 읽은만큼;
                            // Because of ConfigureAwait(false), 진행 may run off the caller's
                            // synchronization context.
                            if (진행 != null) 진행(받음, 전체);
                        }
                    }
                }

                // Runs after the using blocks dispose the FileStream, so every byte is flushed and
                // the file is no longer held open.
                if (!맞는파일인가(임시, 기대크기, 기대지문))
                {
                    long 받은크기 = -1;
                    try { 받은크기 = new FileInfo(임시).Length; } catch (Exception) { }
                    치우기(임시);
                    var 결과 = 받기결과.안됨(문구.못받았다,
                        "받은 것이 확인한 파일과 다르다 (크기 " + 받은크기 + ", 기대 " + 기대크기 + ")");
                    // 다른파일 marks that the download finished but its content did not match, as
                    // opposed to a network failure.
                    결과.다른파일 = true;
                    return 결과;
                }

                // File.Replace swaps over an existing target without keeping a backup; Move is
                // used when no target exists.
                if (File.Exists(받을자리)) File.Replace(임시, 받을자리, null, true);
                else File.Move(임시, 받을자리);
                return 받기결과.잘됨(받을자리);
            }
            catch (OperationCanceledException)
            {
                치우기(임시);
                // A cancelled token means the caller stopped, so the result has a null message and
                // an empty log; any other cancellation comes from the HttpClient timeout.
                return 멈춤.IsCancellationRequested
                    ? 받기결과.안됨(null, "") // 창을 닫아 멈춤 — 조용히 멈춤
                    : 받기결과.안됨(문구.못받았다, "받는 데 너무 오래 걸려 끊었다");
            }
            catch (Exception e)
            {
                치우기(임시);
                return 받기결과.안됨(문구.못받았다,
                    e.GetType().Name + ": " + (e.Message ?? "").Replace("\r\n", " ").Replace("\n", " "));
            }
        }

        /// <summary>
        /// 10 minutes for the executable download, 10 seconds for the small note.
        /// </summary>
        private static readonly TimeSpan 기다릴시간 = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan 쪽지기다릴시간 = TimeSpan.FromSeconds(10);

        private static void 치우기(string 자리)
        {
            try { if (File.Exists(자리)) File.Delete(자리); } catch (Exception) { }
        }

        // 창 글
        public static class 문구
        {
            public const string 못받았다 = "원격 프로그램을 자동으로 준비하지 못했습니다. 접속할 때 파일을 직접 고르시면 됩니다.";
        }
    }
}
