using Xunit;

namespace EHTTP.Tests
{
    public class RouteTests : ServerTest
    {
        [Fact]
        public void RoutedRequestReachesItsCallbackOthersGet404()
        {
            EClass.RouteAdd("GET", "/hello", ctx => EClass.SendText(ctx, 200, "text/plain", "hi"));
            Start();

            Assert.Equal("hi", Http.Text(Http.Send(Port, "GET", "/hello")));
            Assert.Equal(404, (int)Http.Send(Port, "GET", "/nothing").StatusCode);
            Assert.Equal(404, (int)Http.Send(Port, "POST", "/hello", "x").StatusCode);
        }
    }
}
