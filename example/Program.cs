using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using EHTTP;

namespace Example
{
    /// <summary>
    /// 示例：代替另一种语言的调用方，登记回调与路由，启动服务器，直到它停止
    /// 用法：Example.exe [端口，默认 8080] [/file 发送的文件]
    /// </summary>
    class Program
    {
        static string _routesJson = "";  //RouteInfo 回调收到的最新 JSON
        static string _file;

        static void Main(string[] args)
        {
            // int.Parse throws if the first argument is not a number; with no arguments the port
            // is 8080.
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            // The file to send is taken from args[1] as it stands. Without a second argument,
            // /file sends this program's own assembly.
            _file = args.Length > 1 ? args[1] : typeof(Program).Assembly.Location;

            EClass.CatchError(msg => Console.WriteLine("error: " + msg));
            EClass.RouteInfo(json => _routesJson = json);
            Console.WriteLine(EClass.CheckEnvironment());
            EClass.Init("127.0.0.1", port);

            EClass.RouteAdd("GET", "/text", ctx => EClass.SendText(ctx, 200, "text/plain; charset=utf-8", "你好，EHTTP"));
            EClass.RouteAdd("GET", "/bytes", SendBytes);
            EClass.RouteAdd("GET", "/file", ctx => EClass.SendData(ctx, 200, "application/octet-stream", _file));
            EClass.RouteAdd("POST", "/upload", ctx => EClass.SendUpAsync(ctx, "uploads", ".txt,.png", 1048576, "上传成功", "请用 multipart/form-data 上传"));
            EClass.RouteAdd("POST", "/echo", Echo);
            EClass.RouteAdd("GET", "/task", ctx => EClass.CarryThrObj(c => EClass.SendText(c, 200, "text/plain; charset=utf-8", "后台任务的回答"), ctx));
            EClass.RouteAdd("GET", "/routes", ctx =>
            {
                // NewGetRoutes makes the RouteInfo callback store fresh JSON in _routesJson before
                // this line sends it; the route tests assert it right after the call returns.
                EClass.NewGetRoutes();
                EClass.SendText(ctx, 200, "application/json", _routesJson);
            });
            EClass.RouteAdd("GET", "/remove", ctx =>
            {
                EClass.RouteDlt("GET", "/text");
                EClass.SendText(ctx, 200, "text/plain", "GET /text removed");
            });
            EClass.RouteAdd("GET", "/close", ctx =>
            {
                EClass.SendText(ctx, 200, "text/plain", "closing");
                // The reply is sent before Close, so the client still gets "closing". Close then
                // makes StartStatus false, and Main's loop exits.
                EClass.Close();
            });

            EClass.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + port + "/");
            while (EClass.StartStatus())
            {
                Thread.Sleep(1000);
            }
        }

        static void SendBytes(IntPtr ctx)
        {
            byte[] data = { 0x45, 0x48, 0x54, 0x54, 0x50, 0x00, 0xFF, 0x0A };
            // SendBytes takes an unmanaged pointer and a length, so the managed array is first
            // copied into HGlobal memory, and that memory is freed only after SendBytes returns.
            IntPtr ptr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, ptr, data.Length);
            EClass.SendBytes(ctx, 200, "application/octet-stream", ptr, data.Length);
            Marshal.FreeHGlobal(ptr);
        }

        static void Echo(IntPtr ctx)
        {
            // Each Get call overwrites length through its out parameter, and the Read in the same
            // array element uses it at once, so each pointer is paired with its own length.
            int length;
            string[] lines =
            {
                Read(EClass.GetMethod(ctx, out length), length),
                Read(EClass.GetIp(ctx, out length), length),
                Read(EClass.GetHeadKey(ctx, "X-Token", out length), length),
                Read(EClass.GetUrlData(ctx, out length), length),
                Read(EClass.GetPostData(ctx, out length), length),
                Read(EClass.GetCookie(ctx, "sid", out length), length),
                EClass.CheckCookie(ctx, "sid").ToString(),
            };
            EClass.SetHeadKey(ctx, "X-Served", "EHTTP");
            // Replaces the cookie with a new random 32-hex-digit value ("N" format) on every echo.
            EClass.SetCookie(ctx, "sid", Guid.NewGuid().ToString("N"), 1);
            EClass.SendText(ctx, 200, "text/plain; charset=utf-8", string.Join("\n", lines) + "\n");
        }

        /// 读出 Get… 返回的 UTF-8 缓冲区，并如调用方一样释放它
        static string Read(IntPtr ptr, int length)
        {
            // An absent value comes back as IntPtr.Zero and is shown as an empty string; there is
            // nothing to free.
            if (ptr == IntPtr.Zero) return "";
            byte[] buffer = new byte[length];
            Marshal.Copy(ptr, buffer, 0, length);
            // The buffer is freed right after the copy, so each pointer a Get call returns must be
            // passed to Read exactly once.
            Marshal.FreeHGlobal(ptr);
            return Encoding.UTF8.GetString(buffer);
        }
    }
}
