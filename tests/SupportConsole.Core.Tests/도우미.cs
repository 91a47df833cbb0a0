/*
 * Shared test helpers. 시험서버 answers fixed responses per path on loopback HTTP. One RSA key pair
 * signs version notes for every test, and further helpers create temporary folders, write files
 * with the execute bit, and copy the 대역 script from the test output folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SupportConsole.Core;
using Xunit;

// 시험들이 RUSTDESK_LOG 따위 프로세스 환경과 띄운 스크립트를 나눠 쓰므로 차례로 돈다.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SupportConsole.Core.Tests
{
    /// <summary>지원 서버 노릇: 127.0.0.1 에서 길마다 정해 둔 답(상태, 내용)을 준다. 없는 길은 404.</summary>
    public sealed class 시험서버 : IDisposable
    {
        private readonly HttpListener 듣기 = new HttpListener();
        public Dictionary<string, (int 상태, byte[] 내용)> 답들 { get; } = new Dictionary<string, (int, byte[])>();
        public string 주소 { get; }

        public 시험서버()
        {
            // Binding port 0 lets the system pick a free port, which is released at once so
            // HttpListener can take it.
            var 빈자리 = new TcpListener(IPAddress.Loopback, 0);
            빈자리.Start();
            int 포트 = ((IPEndPoint)빈자리.LocalEndpoint).Port;
            빈자리.Stop();
            주소 = "http://127.0.0.1:" + 포트;
            듣기.Prefixes.Add(주소 + "/");
            듣기.Start();
            // Requests are served on a background task, so the constructor returns as soon as the
            // listener has started.
            Task.Run(돌기);
        }

        private async Task 돌기()
        {
            while (듣기.IsListening)
            {
                HttpListenerContext 요청;
                // After Dispose closes the listener, GetContextAsync throws, which ends the loop.
                try { 요청 = await 듣기.GetContextAsync(); } catch (Exception) { return; }
                // Only the path is matched, so a query string is ignored; an unknown path gets 404
                // with an empty body.
                if (!답들.TryGetValue(요청.Request.Url.AbsolutePath, out var 답)) 답 = (404, new byte[0]);
                // A failed write, for example after the client has gone, is swallowed so later
                // requests are still served.
                try
                {
                    요청.Response.StatusCode = 답.상태;
                    요청.Response.ContentLength64 = 답.내용.Length;
                    await 요청.Response.OutputStream.WriteAsync(답.내용, 0, 답.내용.Length);
                    요청.Response.Close();
                }
                catch (Exception) { }
            }
        }

        public void Dispose() { 듣기.Close(); }
    }

    public static class 도우미
    {
        /// <summary>시험에서 만든 도장 열쇠와 그 공개 반쪽.</summary>
        public static readonly RSA 열쇠 = RSA.Create(2048);
        /// <summary>
        /// Public half only, in XML form, passed wherever the code under test takes a public key to
        /// check signatures.
        /// </summary>
        public static readonly string 공개열쇠 = 열쇠.ToXmlString(false);

        public static string 임시폴더()
        {
            string 폴더 = Path.Combine(Path.GetTempPath(), "sc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(폴더);
            return 폴더;
        }

        /// <summary>찍은판으로 도장을 찍고 쪽지에는 판을 적는다 — 둘이 다르면 고쳐진 쪽지다.</summary>
        public static string 쪽지글(string 판, long 크기, string 지문, string 찍은판 = null)
        {
            // The signature covers 찍은판 when it is given, but the note states 판. Passing a
            // different 찍은판 therefore gives a well-formed signature that does not match the note's
            // own content.
            byte[] 글 = Encoding.UTF8.GetBytes(RustDeskFetch.도장글(찍은판 ?? 판, 크기.ToString(), 지문));
            // PKCS#1 v1.5 over SHA-256, stored as base64 in the note's 도장 field.
            string 도장 = Convert.ToBase64String(열쇠.SignData(글, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            return Json.From(new 판쪽지 { 판 = 판, 크기 = 크기, 지문 = 지문, 도장 = 도장 });
        }

        /// <summary>내용을 적고 실행 비트를 붙인다.</summary>
        public static string 실행파일(string 자리, string 내용)
        {
            File.WriteAllText(자리, 내용);
            // Outside Windows the file gets mode 0700 so shell scripts can run directly; Windows
            // relies on the extension.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(자리, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return 자리;
        }

        /// <summary>RustDesk 대역(stubs/rustdesk)을 폴더에 이 이름으로 놓는다.</summary>
        public static string 대역놓기(string 폴더, string 이름)
            => 실행파일(Path.Combine(폴더, 이름), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "rustdesk")));
    }
}
