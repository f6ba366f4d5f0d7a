/*
 * Checks what the Get calls hand a route callback: the method, the query string without '?', the
 * raw POST body, a named header and the client IP. Each comes back as a buffer that Http.Read
 * frees. The IP lookup order is tested too: the last X-Forwarded-For entry first, then X-Real-IP,
 * then the connection's remote address. A header that is not there gives IntPtr.Zero with length
 * 0.
 */
using System;
using Xunit;

namespace EHTTP.Tests
{
    public class RequestTests : ServerTest
    {
        [Fact]
        public void GetCallsReturnTheRequestInFreeableBuffers()
        {
            EClass.RouteAdd("POST", "/r", ctx =>
            {
                int length;
                string[] lines =
                {
                    Http.Read(EClass.GetMethod(ctx, out length), length),
                    Http.Read(EClass.GetUrlData(ctx, out length), length),
                    Http.Read(EClass.GetPostData(ctx, out length), length),
                    Http.Read(EClass.GetHeadKey(ctx, "X-Token", out length), length),
                    Http.Read(EClass.GetIp(ctx, out length), length),
                };
                EClass.SendText(ctx, 200, "text/plain", string.Join("\n", lines));
            });
            Start();

            var response = Http.Send(Port, "POST", "/r?k=v&x=y", "a=1&b=2", r =>
            {
                r.Headers.Add("X-Token", "tok");
                r.Headers.Add("X-Forwarded-For", "1.1.1.1, 2.2.2.2");
            });
            Assert.Equal("POST\nk=v&x=y\na=1&b=2\ntok\n2.2.2.2", Http.Text(response));
        }

        [Fact]
        public void AbsentHeaderIsZeroAndIpFallsBackToRealIpThenRemoteAddress()
        {
            // Non-zero starting values make the later asserts prove that the callback overwrote
            // both.
            IntPtr absent = (IntPtr)1;
            int absentLength = -1;
            EClass.RouteAdd("GET", "/ip", ctx =>
            {
                int length;
                absent = EClass.GetHeadKey(ctx, "X-None", out absentLength);
                EClass.SendText(ctx, 200, "text/plain", Http.Read(EClass.GetIp(ctx, out length), length));
            });
            Start();

            Assert.Equal("3.3.3.3", Http.Text(Http.Send(Port, "GET", "/ip", setup: r => r.Headers.Add("X-Real-IP", "3.3.3.3"))));
            // With no forwarding headers, the address of the loopback connection is used.
            Assert.Equal("127.0.0.1", Http.Text(Http.Send(Port, "GET", "/ip")));
            // absent is checked only after both requests, when the callback has already run.
            Assert.Equal(IntPtr.Zero, absent);
            Assert.Equal(0, absentLength);
        }
    }
}
