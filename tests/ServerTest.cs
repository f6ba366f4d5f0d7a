/*
 * Serves as the base class for server tests: xunit creates a new instance for each test. The
 * constructor takes a fresh free port, points the error and route-info callbacks at this
 * instance's Errors and RoutesJson, and calls Init. Dispose closes the server.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EHTTP.Tests
{
    /// 每个测试：新的端口与路由表，错误与路由统计回调如调用方一样登记，结束时关闭服务器
    public abstract class ServerTest : IDisposable
    {
        protected readonly ConcurrentQueue<string> Errors = new ConcurrentQueue<string>();
        protected volatile string RoutesJson;
        protected readonly int Port = Http.FreePort();

        protected ServerTest()
        {
            EClass.CatchError(msg => Errors.Enqueue(msg));
            EClass.RouteInfo(json => RoutesJson = json);
            EClass.Init("127.0.0.1", Port);
        }

        /// 调用方的线程没有 SynchronizationContext，xunit 的有：在线程池上启动，如同调用方
        protected static void Start()
        {
            // Wait blocks until Start has returned, so requests made afterwards find the server
            // listening.
            Task.Run(() => EClass.Start()).Wait();
        }

        /// 错误回调可能在回答之后才到
        protected bool ErrorArrives(string msg)
        {
            return SpinWait.SpinUntil(() => Errors.Contains(msg), 5000);
        }

        public void Dispose()
        {
            EClass.Close();
        }
    }
}
