/*
 * Provides helpers for the tests. FreePort picks a loopback port, Send makes one real HTTP
 * request, Bytes and Text read and then dispose the response, and Read copies and frees the
 * unmanaged UTF-8 buffers that EClass Get calls return. The assembly attribute runs test classes
 * one at a time, because they all share the static EClass server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EHTTP.Tests
{
    /// 测试用：真实的 HTTP 请求，以及调用方读取并释放 EClass 返回的 UTF-8 缓冲区
    static class Http
    {
        public static int FreePort()
        {
            // Port 0 makes the OS choose a free port. The listener is stopped at once so that
            // EClass can bind the same number.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static HttpWebResponse Send(int port, string method, string path, string body = null, Action<HttpWebRequest> setup = null)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
            request.Method = method;
            request.KeepAlive = false;
            request.Timeout = 10000;
            setup?.Invoke(request);
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            }
            // For non-2xx codes, GetResponse throws, and the response carried by the exception is
            // returned so that tests can assert 404, 413 or 500. A refused connection carries no
            // response and still throws.
            try { return (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { return (HttpWebResponse)ex.Response; }
        }

        public static byte[] Bytes(HttpWebResponse response)
        {
            using (response)
            using (var memory = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(memory);
                return memory.ToArray();
            }
        }

        public static string Text(HttpWebResponse response)
        {
            return Encoding.UTF8.GetString(Bytes(response));
        }

        public static string Read(IntPtr ptr, int length)
        {
            // An absent value gives null here, not "" as in the example's Read. String
            // concatenation turns null into nothing, which gives "|0" in the cookie test.
            if (ptr == IntPtr.Zero) return null;
            byte[] buffer = new byte[length];
            Marshal.Copy(ptr, buffer, 0, length);
            Marshal.FreeHGlobal(ptr);
            return Encoding.UTF8.GetString(buffer);
        }
    }
}
