/*
 * Checks routing through the real server. A route answers only its exact method and path, and
 * RouteDlt removes one route while the server runs. The RouteInfo JSON counts the requests each
 * route served. A taken port and a throwing callback are both reported through CatchError. Close
 * stops serving until Start runs again, and CarryThrObj answers from another thread after the
 * route callback has returned.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace EHTTP.Tests
{
    public class RouteTests : ServerTest
    {
        static void Answer(IntPtr ctx)
        {
            EClass.SendText(ctx, 200, "text/plain", "ok");
        }

        [Fact]
        public void RoutedRequestReachesItsCallbackOthersGet404()
        {
            EClass.RouteAdd("GET", "/hello", ctx => EClass.SendText(ctx, 200, "text/plain", "hi"));
            Start();

            Assert.Equal("hi", Http.Text(Http.Send(Port, "GET", "/hello")));
            // An unknown path and a known path with the wrong method both give 404.
            Assert.Equal(404, (int)Http.Send(Port, "GET", "/nothing").StatusCode);
            Assert.Equal(404, (int)Http.Send(Port, "POST", "/hello", "x").StatusCode);
        }

        [Fact]
        public void RemovedRouteAnswers404OthersStillAnswer()
        {
            EClass.RouteAdd("GET", "/a", Answer);
            EClass.RouteAdd("GET", "/b", Answer);
            Start();
            // The route is removed after Start and takes effect for the next request.
            EClass.RouteDlt("GET", "/a");

            Assert.Equal(404, (int)Http.Send(Port, "GET", "/a").StatusCode);
            Assert.Equal("ok", Http.Text(Http.Send(Port, "GET", "/b")));
        }

        [Fact]
        public void RouteInfoCountsTheRequestsEachRouteServed()
        {
            EClass.RouteAdd("GET", "/a", Answer);
            Start();
            Http.Text(Http.Send(Port, "GET", "/a"));
            Http.Text(Http.Send(Port, "GET", "/a"));

            EClass.NewGetRoutes();
            // Num is 2 after the two GET /a requests.
            Assert.Equal("{\"data\": [{\"Path\":\"/a\",\"Method\":\"GET\",\"Call\":\"EHTTP.RouteCallBack\",\"Num\":2}]}", RoutesJson);
            string pushed = RoutesJson;
            // RoutesJson is cleared so the next assert proves that StartStatus on its own pushes
            // the same JSON through RouteInfo again.
            RoutesJson = null;
            Assert.True(EClass.StartStatus());
            Assert.Equal(pushed, RoutesJson);
        }

        [Fact]
        public void TakenPortIsReportedAndStatusIsFalse()
        {
            // Binding the port first makes Start fail. The listener is stopped in finally so the
            // port is released even if an assert fails.
            var taken = new TcpListener(IPAddress.Loopback, Port);
            taken.Start();
            try
            {
                Start();
                Assert.False(EClass.StartStatus());
                Assert.NotEmpty(Errors);
            }
            finally { taken.Stop(); }
        }

        [Fact]
        public void ThrowingCallbackAnswers500AndReportsItsMessage()
        {
            EClass.RouteAdd("GET", "/boom", ctx => { throw new InvalidOperationException("boom"); });
            Start();

            Assert.Equal(500, (int)Http.Send(Port, "GET", "/boom").StatusCode);
            // The error message can arrive after the 500 answer, so it is polled for up to 5
            // seconds.
            Assert.True(ErrorArrives("boom"));
        }

        [Fact]
        public void CloseStopsTheServerAndStartServesTheRoutesAgain()
        {
            EClass.RouteAdd("GET", "/a", Answer);
            Start();
            EClass.Close();

            Assert.False(EClass.StartStatus());
            Assert.Contains("服务器已停止运行", Errors);
            // After Close the connection is refused, and Http.Send rethrows that WebException
            // because it has no response.
            Assert.Throws<WebException>(() => Http.Send(Port, "GET", "/a"));

            // Routes survive Close, so a second Start serves /a again without RouteAdd.
            Start();
            Assert.True(EClass.StartStatus());
            Assert.Equal("ok", Http.Text(Http.Send(Port, "GET", "/a")));
        }

        [Fact]
        public void CarryThrObjAnswersFromABackgroundTask()
        {
            var routeReturned = new ManualResetEventSlim();
            EClass.RouteAdd("GET", "/task", ctx =>
            {
                // The answer waits up to 5 seconds for routeReturned, which is set only after the
                // route callback returns. If CarryThrObj ran the action on this same thread, Wait
                // would time out and answer "inline"; "background" proves it ran elsewhere.
                EClass.CarryThrObj(c => EClass.SendText(c, 200, "text/plain", routeReturned.Wait(5000) ? "background" : "inline"), ctx);
                routeReturned.Set();
            });
            Start();

            Assert.Equal("background", Http.Text(Http.Send(Port, "GET", "/task")));
        }
    }
}
