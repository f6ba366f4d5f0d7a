/*
 * Checks the response calls with a real client. SendText must keep the status, the content type
 * and the UTF-8 body. SendBytes and SendData must send exactly their bytes, including 0x00, 0xFF
 * and CR/LF. SetHeadKey must add a header, and the cookie calls are checked too. Each test adds
 * its routes before calling Start from the ServerTest base, and the test gets a fresh port.
 */
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace EHTTP.Tests
{
    public class ResponseTests : ServerTest
    {
        [Fact]
        public void SendTextAnswersCodeContentTypeAndUtf8Text()
        {
            EClass.RouteAdd("GET", "/t", ctx => EClass.SendText(ctx, 201, "text/plain; charset=utf-8", "你好"));
            Start();

            var response = Http.Send(Port, "GET", "/t");
            // A code of 201 shows that the code argument is passed through instead of a fixed 200.
            Assert.Equal(201, (int)response.StatusCode);
            Assert.Equal("text/plain; charset=utf-8", response.ContentType);
            Assert.Equal("你好", Http.Text(response));
        }

        [Fact]
        public void SendBytesAnswersExactlyTheUnmanagedBytes()
        {
            byte[] data = { 0x45, 0x00, 0xFF, 0x0A };
            EClass.RouteAdd("GET", "/b", ctx =>
            {
                var ptr = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, ptr, data.Length);
                EClass.SendBytes(ctx, 200, "application/octet-stream", ptr, data.Length);
                // The memory is freed as soon as SendBytes returns, and the client still receives
                // the exact bytes.
                Marshal.FreeHGlobal(ptr);
            });
            Start();

            Assert.Equal(data, Http.Bytes(Http.Send(Port, "GET", "/b")));
        }

        [Fact]
        public void SendDataAnswersTheFilesBytes()
        {
            string path = Path.GetTempFileName();
            byte[] data = { 0x89, 0x50, 0x00, 0x0D, 0x0A };
            File.WriteAllBytes(path, data);
            EClass.RouteAdd("GET", "/f", ctx => EClass.SendData(ctx, 200, "image/png", path));
            EClass.RouteAdd("GET", "/none", ctx => EClass.SendData(ctx, 200, "image/png", path + ".none"));
            Start();

            Assert.Equal(data, Http.Bytes(Http.Send(Port, "GET", "/f")));
            // A file that does not exist gives 500 and also reports a message through CatchError
            // into Errors.
            Assert.Equal(500, (int)Http.Send(Port, "GET", "/none").StatusCode);
            Assert.False(Errors.IsEmpty);
            File.Delete(path);
        }

        [Fact]
        public void SetHeadKeyPutsTheHeaderOnTheResponse()
        {
            EClass.RouteAdd("GET", "/h", ctx =>
            {
                EClass.SetHeadKey(ctx, "X-Served", "EHTTP");
                EClass.SendText(ctx, 200, "text/plain", "ok");
            });
            Start();

            using (var response = Http.Send(Port, "GET", "/h"))
                Assert.Equal("EHTTP", response.Headers["X-Served"]);
        }

        [Fact]
        public void CookiesAreSetReadAndChecked()
        {
            EClass.RouteAdd("GET", "/c", ctx =>
            {
                int length;
                string value = Http.Read(EClass.GetCookie(ctx, "sid", out length), length);
                int check = EClass.CheckCookie(ctx, "sid");
                // SetCookie runs after the read, so value and check reflect the request's cookie,
                // not "new".
                EClass.SetCookie(ctx, "sid", "new", 1);
                EClass.SendText(ctx, 200, "text/plain", value + "|" + check);
            });
            Start();

            using (var response = Http.Send(Port, "GET", "/c", setup: r => r.Headers.Add("Cookie", "sid=abc")))
            {
                Assert.Contains("sid=new", response.Headers["Set-Cookie"]);
                // The Set-Cookie header carries both the new value and Path=/.
                Assert.Contains("Path=/", response.Headers["Set-Cookie"]);
                Assert.Equal("abc|1", Http.Text(response));
            }
            // With no Cookie header, Http.Read gives null and CheckCookie gives 0, so the body is
            // "|0".
            Assert.Equal("|0", Http.Text(Http.Send(Port, "GET", "/c")));
        }
    }
}
