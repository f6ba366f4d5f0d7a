/*
 * Runs an embedded HTTP server on HttpListener whose route handlers are delegates that receive the
 * request context as an IntPtr. Static helpers read request data into unmanaged UTF-8 buffers and
 * write responses. Init builds the listen prefix and route table, RouteAdd registers handlers by
 * path and method, and Start runs the accept loop, handing each request to ProcessRequest on the
 * thread pool. ProcessRequest finds the route, pins the context behind a GCHandle and passes its
 * IntPtr to the handler, which uses the Get/Set accessors and ends with a Send method that writes
 * the body, closes the response and frees the handle. All state is static and shared, so only one
 * server runs at a time; Close aborts the listener and Start can run again afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace  EHTTP
{
    /// <summary>
    /// Receives the messages passed to _errorCall: texts of exceptions caught in EClass, plus the
    /// status messages from Close.
    /// </summary>
    public delegate void ErrorCallBack(string msg);
    /// <summary>
    /// Route handler; the IntPtr is a GCHandle to the HttpListenerContext, to be passed back to the
    /// accessors and then to exactly one of the Send methods.
    /// </summary>
    public delegate void RouteCallBack(IntPtr context);
    /// <summary>
    /// Receives the JSON text built by GetRoutesInfo.
    /// </summary>
    public delegate void RoutesCallBack(string msg);
    /// <summary>
    /// Work that CarryThrObj runs on the thread pool with the same context pointer it was given.
    /// </summary>
    public delegate void TaskAsync(IntPtr context);

    public class RouteInfo
    {
        public string Method;  //获取或设置请求方法（GET、POST、PUT等）。   
        public RouteCallBack Call ;  //回调
        /// <summary>
        /// A field rather than a property so ProcessRequest can increment it atomically with
        /// Interlocked while requests run concurrently.
        /// </summary>
        public int Num;  //调用次数
    }

    /// <summary>
    /// Two keys are equal only when Path and Method both match exactly with ordinal, case-sensitive
    /// string comparison, so a route registered as "get" never matches a request whose method is
    /// "GET".
    /// </summary>
    public class RouteKey
    {
        public string Path;
        public string Method;
        public override bool Equals(object obj)
        {
            var key = obj as RouteKey;
            if (key == null) return false;
            return Path == key.Path && Method == key.Method;
        }
        public override int GetHashCode()
        {
            // Hashes the concatenation, e.g. "/a" and "GET" give "/aGET"; "/aG" with "ET" hashes
            // the same, but Equals still tells such keys apart, so this only costs lookup time.
            return (Path + Method).GetHashCode();
        }
    }

    /// <summary>
    /// FileName stays null when the part header has no filename="..." entry.
    /// </summary>
    public class MultipartPart
    {
        public string FileName { get; set; }
        public byte[] FileContent { get; set; }
    }


    public class EClass
    {
        static HttpListener _listener;  //服务器
        static string _url;
        /// <summary>
        /// The key uses the exact absolute path and method; ProcessRequest looks up
        /// Url.AbsolutePath, so the query string is never part of a match.
        /// </summary>
        static ConcurrentDictionary<RouteKey, RouteInfo> _route;   //路由
        static ErrorCallBack _errorCall; //错误事件
        /// <summary>
        /// Set true when the listener starts and false when the accept loop fails or Close runs;
        /// StartStatus returns it.
        /// </summary>
        static bool _httpStatus; //检测http状态
        static RoutesCallBack _routesCall; //路由事件


        /// <summary>
        /// Counts requests currently inside ProcessRequest; changed only under _requestLock.
        /// </summary>
        private static int _activeRequests = 0;
        private static readonly object _requestLock = new object();
        /// <summary>
        /// Volatile so the accept loop and request threads see Close's write without taking
        /// _disposeLock; it stays true after Close until the next Start clears it.
        /// </summary>
        private static volatile bool _isDisposed = false;
        private static readonly object _disposeLock = new object();
        private static readonly object _closeLock = new object();
        /// <summary>
        /// Stops Close from re-entering while a close is under way; cleared again when Close
        /// finishes.
        /// </summary>
        private static volatile bool _isClosing = false;

        public static void Init(string ip, int port)
        {
            try
            {
                _url = string.Format("http://{0}:{1}/", ip, port); //初始化访问路径
                _route = new ConcurrentDictionary<RouteKey, RouteInfo>();
            }
            catch (Exception ex) {
                _errorCall(ex.Message);
            }
        }

        /// <summary>
        /// 错误信息捕获回调
        /// </summary>
        /// <param name="call"></param>
        public static void CatchError(ErrorCallBack call)
        {
            // Most catch blocks invoke _errorCall without a null check, so this should be set
            // before the other methods run; only Close and CheckEnvironment use ?.Invoke.
            _errorCall = call;
        }


        /// <summary>
        /// 路由添加(method、route、路由方法)
        /// </summary>
        /// <param name="route"></param>
        /// <param name="routeCallBack"></param>
        public static void RouteAdd(string method,string route, RouteCallBack routeCallBack)
        {
            try
            {
                RouteInfo info = new RouteInfo { Method=method ,Call= routeCallBack, Num = 0 };
                RouteKey key = new RouteKey
                {
                    Path= route,
                    Method= method,
                };
                // GetOrAdd keeps the first registration: adding the same method and path again
                // leaves the old callback and Num in place and drops the new one, so replacing a
                // handler needs RouteDlt first.
                _route.GetOrAdd(key, info);
               
            }
            catch (Exception ex) {
                _errorCall(ex.Message);
            }
        }


        /// <summary>
        /// 移除指定路由
        /// </summary>
        /// <param name="method"></param>
        /// <param name="route"></param>
        public static void RouteDlt(string method, string route)
        {
            try
            {
                RouteKey key = new RouteKey
                {
                    Path= route,
                    Method= method,
                };
                RouteInfo info;
                // TryRemove returns false for an unknown route and that is ignored, so removing a
                // missing route does nothing; requests already dispatched still finish with the
                // removed callback.
                _route.TryRemove(key, out info);  

            }
            catch (Exception ex) {
                _errorCall(ex.Message);
            }
        }

        /// <summary>
        /// 路由访问统计回调
        /// </summary>
        public static void RouteInfo (RoutesCallBack routesCall) {
            // Only stores the callback; NewGetRoutes and StartStatus invoke it.
            _routesCall = routesCall;
        }

        /// <summary>
        /// 获取路由访问数据(使用StringBuilder优化性能)
        /// </summary>
        static string GetRoutesInfo()
        {
            try
            {
                // Builds the JSON by hand. Example: one GET route "/a" hit 3 times gives {"data":
                // [{"Path":"/a","Method":"GET","Call":"EHTTP.RouteCallBack","Num":3}]}.
                StringBuilder json = new StringBuilder();
                json.Append("{");
                json.Append("\"data\": [");

                bool isFirst = true;
                // Enumerating the ConcurrentDictionary takes no lock, so routes added or removed
                // meanwhile may or may not appear, and each Num is read as it stands at that
                // moment.
                foreach (var item in _route)
                {
                    // The comma goes only between entries, so an empty table yields {"data": []}.
                    if (!isFirst)
                    {
                        json.Append(",");
                    }
                    isFirst = false;

                    // 转义特殊字符以确保JSON格式正确
                    string path = EscapeJsonString(item.Key.Path);
                    string method = EscapeJsonString(item.Key.Method);
                    // Delegate.ToString gives the delegate's type name, not the target method, so
                    // every entry carries the same Call text.
                    string callString = EscapeJsonString(item.Value.Call.ToString());
                    int num = item.Value.Num;

                    json.Append("{");
                    json.Append("\"Path\":\"" + path + "\",");
                    json.Append("\"Method\":\"" + method + "\",");
                    json.Append("\"Call\":\"" + callString + "\",");
                    // Written unquoted so Num parses as a JSON number.
                    json.Append(string.Format("\"Num\":{0}", num));
                    json.Append("}");
                }

                json.Append("]");
                json.Append("}");

                return json.ToString();
            }
            catch (Exception ex)
            {
                _errorCall(ex.Message);
                // On failure the callers receive an empty string rather than JSON.
                return "";
            }
        }

        /// <summary>
        /// 转义JSON字符串中的特殊字符
        /// </summary>
        private static string EscapeJsonString(string input)
        {
            // Null and empty both come back as "", so a null path is written as an empty JSON
            // string.
            if (string.IsNullOrEmpty(input))
                return "";

            // Backslashes are doubled before quotes are escaped; in the other order the backslash
            // added for a quote would be doubled again. Example: a"b becomes a\"b and c:\x becomes
            // c:\\x.
            return input
                .Replace("\\", "\\\\")  // 先替换反斜杠
                .Replace("\"", "\\\"");  // 再替换双引号
        }


        /// <summary>
        /// 获取路由访问数据
        /// </summary>
        public static void NewGetRoutes()
        {
           // RouteInfo must have stored a callback first, since _routesCall is invoked without a
           // check.
           _routesCall(GetRoutesInfo());       
        }

        /// <summary>
        /// 启动http服务
        /// </summary>
        public static async void Start()
        {
            // The lock keeps Start and Close from swapping _listener at the same time; an earlier
            // listener is closed and replaced, which lets Start run again after Close.
            lock (_disposeLock)
            {
                // 重置状态并清理旧的监听器
                _isDisposed = false;
                _isClosing = false;
                
                if (_listener != null)
                {
                    try { _listener.Close(); } catch { }
                    _listener = null;
                }
                
                // 创建新的监听器
                _listener = new HttpListener();
                // _url comes from Init, so Init must have run first; this part runs outside the
                // try below.
                _listener.Prefixes.Add(_url);
            }

            try
            {
                // Start is async void: its caller regains control at the first await below, and
                // later failures surface only through _errorCall and _httpStatus.
                _listener.Start();
                _httpStatus = true;

                // Ends when Close sets _isDisposed or the listener stops listening.
                while (!_isDisposed && _listener.IsListening)
                {
                    try
                    {
                        // Close's Abort makes this pending await throw; the catch clauses below
                        // turn that into a normal end of the loop.
                        HttpListenerContext context = await _listener.GetContextAsync();

                        if (!_isDisposed)
                        {
                            // Each request goes to the thread pool without being awaited, so a
                            // slow handler does not hold up accepting the next request.
                            _ = Task.Run(() => ProcessRequest(context))
                                .ConfigureAwait(false);
                        }
                    }
                    catch (HttpListenerException) when (_isDisposed)
                    {
                        // 服务器已关闭，正常退出
                    }
                    catch (ObjectDisposedException)
                    {
                        // 监听器已被释放，正常退出
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions caused by Close are not reported; any other failure is reported once
                // and ends the loop.
                if (!_isDisposed)
                {
                    _errorCall(ex.Message);
                }
                _httpStatus = false;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread for each request: counts itself in _activeRequests, answers
        /// 404 when no route has the exact path and method, and otherwise hands the context to the
        /// route callback, leaving the response open for that callback to finish.
        /// </summary>
        static void ProcessRequest(HttpListenerContext context)
        {
            lock (_requestLock)
            {
                // A request accepted just before Close is closed at once, without a status being
                // set.
                if (_isDisposed)
                {
                    context.Response.Close();
                    return;
                }
                _activeRequests++;
            }

            var request = context.Request;
            var response = context.Response;
            RouteInfo info;
            var method = request.HttpMethod;
            // AbsolutePath leaves out the query, so "/a?x=1" matches the route "/a"; it stays
            // percent-encoded, so a path with a space arrives as "/a%20b".
            var url = request.Url.AbsolutePath;

            try
            {
                var key = new RouteKey { Path = url, Method = method };

                if (!_isDisposed && _route.TryGetValue(key, out info))
                {
                    // A normal GCHandle keeps the context alive and gives it a stable IntPtr for
                    // the callback; only the Send methods free it, so a handler must end with
                    // exactly one of them.
                    GCHandle handle = GCHandle.Alloc(context);
                    IntPtr contextPtr = GCHandle.ToIntPtr(handle);
                    // Counted before the callback runs, so calls that then throw are counted too.
                    Interlocked.Increment(ref info.Num);
                    // The callback runs synchronously on this thread; when it returns, the
                    // response is left as the callback left it.
                    info.Call(contextPtr);
                }
                else
                {
                    response.StatusCode = 404;
                    response.Close();
                }
            }
            catch (Exception ex)
            {
                // A callback that throws gets a 500 reply, and the exception text goes to
                // _errorCall.
                response.StatusCode = 500;
                response.Close();
                _errorCall(ex.Message);
            }
            finally
            {
                // The finally keeps the count balanced on every path after the increment,
                // including 404 and exceptions.
                lock (_requestLock)
                {
                    _activeRequests--;
                }
            }
        }

        /// <summary>
        /// 检测http状态
        /// </summary>
        public static Boolean StartStatus()
        {
            // Also pushes the route statistics to _routesCall, so RouteInfo must have been given a
            // callback before this is called.
            _routesCall(GetRoutesInfo()); 
            return _httpStatus;
        }

        /// <summary>
        /// 数据提交（文本格式）
        /// </summary>
        /// <param name="context">context.Request.HttpMethod  context.Request.Url.AbsolutePath</param>
        public static async void SendText(IntPtr contextPtr, int code, string contextType, string data)
        {
            // The pointer must be a live handle from ProcessRequest that no other Send call has
            // freed yet.
            GCHandle handle = GCHandle.FromIntPtr(contextPtr);
            HttpListenerContext context = (HttpListenerContext)handle.Target;
            var response = context.Response;

            try
            {
                // The body is sent only while the output stream is writable; otherwise the
                // response is closed below with whatever status it already had.
                if (context.Response.OutputStream != null && context.Response.OutputStream.CanWrite)
                {
                    response.ContentType = contextType; // 设置返回数据类型
                    // The string is encoded before the first await, so the caller's data is
                    // consumed before this async void method returns; ContentLength64 counts
                    // bytes, so "é" adds 2.
                    byte[] buffer = Encoding.UTF8.GetBytes(data);
                    response.ContentLength64 = buffer.Length;
                    response.StatusCode = code;
                    // A client that has disconnected shows up as HttpListenerException or
                    // IOException, which are ignored; other failures go to _errorCall.
                    await response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                }
            }
            catch (HttpListenerException)
            {
                // 连接已关闭或其他HTTP相关异常，忽略
            }
            catch (IOException)
            {
                // IO异常（如连接中断），忽略
            }
            catch (Exception ex)
            {
                _errorCall(ex.Message);
            }
            finally
            {
                try
                {
                    if (response.OutputStream != null)
                    {
                        // Close runs on every path so the client is not left waiting; its own
                        // errors are swallowed because the connection may already be gone.
                        response.Close();
                    }
                }
                catch { }

                // After this the context is no longer pinned, and any later use of contextPtr,
                // including a second Send call, is invalid.
                handle.Free();
            }
        }

        /// <summary>
        /// 数据提交（字节格式）
        /// </summary>
        /// <param name="context">context.Request.HttpMethod  context.Request.Url.AbsolutePath</param>
        public static async void SendBytes(IntPtr contextPtr, int code, string contextType, IntPtr dataPtr, int dataLength)
        {
            GCHandle handle = GCHandle.FromIntPtr(contextPtr);
            HttpListenerContext context = (HttpListenerContext)handle.Target;
            var response = context.Response;

            try
            {
                if (context.Response.OutputStream != null && context.Response.OutputStream.CanWrite)
                {
                    response.ContentType = contextType; // 设置返回数据类型
                    byte[] buffer = new byte[dataLength];
                    // dataLength bytes are copied from dataPtr before the first await, so the
                    // caller may release its buffer once SendBytes returns; a negative dataLength
                    // makes the array allocation throw, which is reported through _errorCall.
                    Marshal.Copy(dataPtr, buffer, 0, dataLength);

                    response.ContentLength64 = buffer.Length;
                    response.StatusCode = code;
                    await response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                }
            }
            catch (HttpListenerException)
            {
                // 连接已关闭或其他HTTP相关异常，忽略
            }
            catch (IOException)
            {
                // IO异常（如连接中断），忽略
            }
            catch (Exception ex)
            {
                // 其他未知异常，通过回调处理
                _errorCall(ex.Message);
            }
            finally
            {
                // 在最后才进行清理工作
                try
                {
                    if (response.OutputStream != null)
                    {
                        response.Close();
                    }
                }
                catch { }

                // Same ownership as in SendText: contextPtr is dead after this.
                handle.Free();
            }
        }

        /// <summary>
        /// 数据提交（打开二进制文件作为数据推送）
        /// </summary>
        /// <param name="context">context.Request.HttpMethod  context.Request.Url.AbsolutePath</param>
        public static async void SendData(IntPtr contextPtr, Int32 code, string contextType, string path)
        {
            GCHandle handle = GCHandle.FromIntPtr(contextPtr);
            HttpListenerContext context = (HttpListenerContext)handle.Target;
            var response = context.Response;
            try
            {
                if (context.Response.OutputStream != null && context.Response.OutputStream.CanWrite)
                {
                    response.ContentType = contextType; // 设置返回数据类型
                    // The whole file is read into memory before anything is sent; this happens
                    // after ContentType is set but before StatusCode, so a missing file leaves the
                    // status for the catch below to set.
                    byte[] buffer = File.ReadAllBytes(path);
                    response.ContentLength64 = buffer.Length;
                    response.StatusCode = code;
                    await response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
              
                }
            }
            catch (HttpListenerException)
            {
                // 连接已关闭或其他HTTP相关异常，忽略
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is UnauthorizedAccessException)
            {
                // 文件不存在或无法读取，返回500并通过回调处理
                response.StatusCode = 500;
                // Nothing has been written yet on this path, so the 500 set above is what the
                // client gets when the response closes. This clause comes before catch IOException
                // because FileNotFoundException and DirectoryNotFoundException derive from
                // IOException and would otherwise be ignored without a report.
                _errorCall(ex.Message);
            }
            catch (IOException)
            {
                // IO异常（如连接中断），忽略
            }
            catch (Exception ex)
            {
                // 其他未知异常，通过回调处理
                _errorCall(ex.Message);
            }
            finally
            {
                // 在最后才进行清理工作
                try
                {
                    if (response.OutputStream != null)
                    {
                        response.Close();
                    }
                }
                catch { }

                // Frees the context handle as the other Send methods do.
                handle.Free();
            }
        }

        /// <summary>
        /// 文件上传（允许多文件上传）
        /// </summary>
        /// <param name="context">context.Request.HttpMethod  context.Request.Url.AbsolutePath</param>
        public static async void SendUpAsync(IntPtr contextPtr, string strPath, string fileType, long maxFileSize, string successMsg, string errorMsg)
        {
            // Saves each file part of a multipart/form-data body into strPath. It stops at the
            // first part that is too large or has a disallowed extension and replies with
            // errorMsg, an error text, or successMsg.
            GCHandle handle = GCHandle.FromIntPtr(contextPtr);
            HttpListenerContext context = (HttpListenerContext)handle.Target;
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            try
            {
                // 处理请求
                using (Stream body = request.InputStream)
                {
                    using (StreamReader reader = new StreamReader(body, Encoding.UTF8))
                    {
                        byte[] sendMsg = new byte[0];
                        // 解析multipart/form-data请求体，获取文件内容
                        string boundary = GetBoundary(request.ContentType);
                        // GetBoundary returns null when Content-Type lacks "boundary="; errorMsg
                        // is then sent with 400.
                        if (boundary == null)
                        {
                            // 不是合法的multipart/form-data请求
                            sendMsg = Encoding.UTF8.GetBytes(errorMsg);
                            response.ContentLength64 = sendMsg.Length;
                            response.StatusCode = (int)HttpStatusCode.BadRequest;
                            using (Stream output = response.OutputStream)
                            {
                                await output.WriteAsync(sendMsg, 0, sendMsg.Length).ConfigureAwait(false);              
                            }
                            return;
                        }
                        // 将允许上传的文件类型字符串分割为列表
                        var allowedExts = new HashSet<string>((fileType ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(ext => ext.Trim().ToLower()));

                        // 解析multipart/form-data请求体，获取文件内容
                        var multipartData = ParseMultipartFormData(body, boundary);
                        // 创建上传目录（如果不存在）
                        Directory.CreateDirectory(strPath);
                        // 遍历文件数据列表，逐个验证并保存文件
                        foreach (var part in multipartData)
                        {
                            // Size is checked before type and also applies to parts without a
                            // filename, such as plain form fields; maxFileSize is compared with
                            // the part's byte count. Files saved for earlier parts stay on disk
                            // when a later part causes an early return.
                            if (part.FileContent.Length > maxFileSize)
                            {
                                // 文件超出指定，返回错误响应
                                sendMsg = Encoding.UTF8.GetBytes(string.Format("上传文件体积超出设定值 {0}MB", maxFileSize));
                                response.ContentLength64 = sendMsg.Length;
                                // The early return still passes through finally, which closes the
                                // response and frees the handle.
                                response.StatusCode = 413;
                                using (Stream output = response.OutputStream)
                                {
                                    await output.WriteAsync(sendMsg, 0, sendMsg.Length).ConfigureAwait(false);   
                                 }
                                return;
                            }

                            // 验证文件类型
                            if (part.FileName != null)
                            {
                                string fileExt = Path.GetExtension(part.FileName).ToLower();
                                // Path.GetExtension keeps the dot, so fileType entries need it
                                // too: with fileType ".jpg, .PNG" the set is {".jpg", ".png"} and
                                // "photo.JPG" passes, while an entry "jpg" never matches. A null
                                // or empty fileType rejects every named file.
                                if (!allowedExts.Contains(fileExt))
                                {
                                    // 不支持的文件类型，返回错误响应
                                    sendMsg = Encoding.UTF8.GetBytes("不支持的文件类型: " + fileExt);
                                    response.ContentLength64 = sendMsg.Length;
                                    response.StatusCode = 415;
                                    using (Stream output = response.OutputStream)
                                    {
                                        await output.WriteAsync(sendMsg, 0, sendMsg.Length).ConfigureAwait(false);
                                    }
                                    return;
                                }

                                // 使用原始文件名作为保存文件名
                                string filePath = Path.Combine(strPath, Path.GetFileName(part.FileName));
                                File.WriteAllBytes(filePath, part.FileContent);
                            }
                        }
                        // 返回成功响应
                        sendMsg = Encoding.UTF8.GetBytes(successMsg);
                        response.ContentLength64 = sendMsg.Length;
                        response.StatusCode = 200;
                        using (var output = response.OutputStream)
                        {
                            await output.WriteAsync(sendMsg, 0, sendMsg.Length).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (Exception ex) {
                try { response.StatusCode = 500; } catch { } // 回答已开始发送时状态码无法再改
                _errorCall(ex.Message);
               }
            finally
            {
                // 在最后才进行清理工作
                try
                {
                    if (response.OutputStream != null)
                    {
                        response.Close();
                    }
                }
                catch { }

                // Frees the context handle on every path, early returns included.
                handle.Free();
            }
        }

        static string GetBoundary(string contentType)
        {
            // With "boundary=" followed by nothing, the split below yields a single element, index
            // 1 is out of range, and SendUpAsync's catch answers 500.
            if (string.IsNullOrEmpty(contentType) || !contentType.Contains("boundary="))
            {
                return null;
            }
            // Takes all text after "boundary=" and prefixes "--", the form the delimiter has
            // inside the body. Example: "multipart/form-data; boundary=XyZ" gives "--XyZ"; any
            // text after the value stays in the result.
            return "--" + contentType.Split(new[] { "boundary=" }, StringSplitOptions.RemoveEmptyEntries)[1];
        }

        // 从请求体中解析文件部分
        static List<MultipartPart> ParseMultipartFormData(Stream body, string boundary) {
            // Each span from one boundary to the next is one part. The closing delimiter "--XyZ--"
            // begins with the boundary, so it ends the last part, and the loop stops when no
            // boundary follows it.
            var parts = new List<MultipartPart>();
            byte[] boundaryBytes = Encoding.UTF8.GetBytes(boundary);

            using (var memory = new MemoryStream()) {
                // CopyTo buffers the entire upload, so memory use grows with the request size.
                body.CopyTo(memory);
                byte[] buffer = memory.ToArray();

                int startPos = FindSubArray(buffer, boundaryBytes, 0);
                while (startPos >= 0) {
                    // The search starts past the current boundary so the same match is not found
                    // again.
                    int endPos = FindSubArray(buffer, boundaryBytes, startPos + boundaryBytes.Length);
                    if (endPos < 0) break;

                    var part = ExtractPart(buffer, startPos, endPos);
                    if (part != null) {
                        parts.Add(part);
                    }

                    // The end boundary becomes the next start, so neighbouring parts share one
                    // delimiter.
                    startPos = endPos;
                }
            }

            return parts;
        }

        /// <summary>
        /// The header block runs from the boundary to the first four-byte separator; the content
        /// lies between that separator and the next boundary, minus the last two bytes before it.
        /// Example: startPos 0, separator at 40 and endPos 100 give contentStart 44 and
        /// contentLength 54.
        /// </summary>
        static MultipartPart ExtractPart(byte[] buffer, int startPos, int endPos) {
            int headerEndPos = FindSubArray(buffer, new byte[] { 0x0D, 0x0A, 0x0D, 0x0A }, startPos);
            // A separator that is missing or lies beyond the next boundary means the span has no
            // header block, and the span is skipped.
            if (headerEndPos < 0 || headerEndPos >= endPos) {
                return null;
            }
            string headerText = Encoding.UTF8.GetString(buffer, startPos, headerEndPos - startPos);

            int contentStart = headerEndPos + 4;
            int contentLength = endPos - contentStart - 2;
            // Example: separator at 97 with endPos 100 gives contentStart 101 and contentLength
            // -3, so the span is skipped.
            if (contentLength < 0 || contentStart + contentLength > buffer.Length) {
                return null;
            }
            byte[] content = new byte[contentLength];
            Array.Copy(buffer, contentStart, content, 0, contentLength);

            string fileName = null;
            // Takes only the first filename="..." and stops at the next quote; nameStart skips the
            // 10 characters of filename=".
            int nameMarker = headerText.IndexOf("filename=\"");
            if (nameMarker >= 0) {
                int nameStart = nameMarker + 10;
                int nameEnd = headerText.IndexOf("\"", nameStart);
                // filename="" yields "" rather than null, so such a part is still type-checked
                // with extension "" and gets 415 unless fileType contains an empty entry, which
                // the split drops.
                if (nameEnd >= nameStart) {
                    fileName = headerText.Substring(nameStart, nameEnd - nameStart);
                }
            }

            return new MultipartPart { FileName = fileName, FileContent = content };

        }

        /// <summary>
        /// Tries subArray at each offset from startIndex and returns the first match or -1; cost
        /// grows with array length times pattern length, and when the pattern is longer than the
        /// remaining array the loop does not run.
        /// </summary>
        static int FindSubArray(byte[] array, byte[] subArray, int startIndex = 0) {
            for (int i = startIndex; i <= array.Length - subArray.Length; i++) {
                bool found = true;
                for (int j = 0; j < subArray.Length; j++) {
                    if (array[i + j] != subArray[j]) {
                        found = false;
                        break;
                    }
                }
                if (found) return i;
            }
            return -1;
        }

        /// <summary>
        /// 获取请求用户IP
        /// </summary>
        /// <param name="context">context.Request.HttpMethod  context.Request.Url.AbsolutePath</param>
        public static IntPtr GetIp(IntPtr contextPtr, out Int32 length)
        {
            GCHandle handle = GCHandle.FromIntPtr(contextPtr);
            HttpListenerContext context = (HttpListenerContext)handle.Target;
            var request = context.Request;
            // The context handle is only read here, not freed; it must still be live, before any
            // Send call.
            length = 0;
            try
            {
                // 优先从 X-Forwarded-For 获取客户端真实 IP（取链路中最右边的）
                string clientIp = request.Headers["X-Forwarded-For"]?.Split(',').Last().Trim();

                // 若无 X-Forwarded-For，尝试 X-Real-IP
                if (string.IsNullOrEmpty(clientIp))
                {
                    clientIp = request.Headers["X-Real-IP"];
                }

                // 若无代理头，直接使用 RemoteEndPoint
                if (string.IsNullOrEmpty(clientIp))
                {
                    IPAddress ipAddress = request.RemoteEndPoint?.Address;
                    if (ipAddress != null)
                    {
                        // 处理 IPv6 映射的 IPv4 地址
                        if (ipAddress.IsIPv4MappedToIPv6)
                            ipAddress = ipAddress.MapToIPv4();
                        clientIp = ipAddress.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(clientIp))
                {

                    byte[] buffer = Encoding.UTF8.GetBytes(clientIp);
                    // The bytes are UTF-8 with no terminator, and length gives their count; the
                    // block comes from AllocHGlobal and is not freed here, so the caller owns it
                    // and releases it with Marshal.FreeHGlobal.
                    IntPtr ptr = Marshal.AllocHGlobal(buffer.Length);
                    Marshal.Copy(buffer, 0, ptr, buffer.Length);
                    length = buffer.Length;
                    return ptr;


                }
                else
                {
                    // IntPtr.Zero with length 0 means no address could be found.
                    return IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                _errorCall(ex.Message);
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// 获取请求头
        /// </summary>
        /// <param name="context">context.Request.HttpMethod  context.Request.Url.AbsolutePath</param>
        public static IntPtr GetHeadKey(IntPtr contextPtr, string key, out Int32 length)
        {
            GCHandle handle = GCHandle.FromIntPtr(contextPtr);
            HttpListenerContext context = (HttpListenerContext)handle.Target;
            var request = context.Request;
            length = 0;
            try
            {
                // The header lookup ignores case; an absent header and an empty one both return
                // IntPtr.Zero, so the caller cannot tell them apart.
                string headerValue = request.Headers[key];
                if (!string.IsNullOrEmpty(headerValue))
                {

                    byte[] buffer = Encoding.UTF8.GetBytes(headerValue);
                    // Same unmanaged ownership as GetIp: the caller frees the block.
                    IntPtr ptr = Marshal.AllocHGlobal(buffer.Length);
                    Marshal.Copy(buffer, 0, ptr, buffer.Length);
                    length = buffer.Length;
                    return ptr;


                }
                else
                {
                    return IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                _errorCall(ex.Message);
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// 设置请求头(自定义必须以X-开头)
        /// </summary>
        /// <param name="context">context.Request.HttpMethod  context.Request.Url.AbsolutePath</param>
        public static void SetHeadKey(IntPtr contextPtr, String key, String value)
        {
            GCHandle handle = GCHandle.FromIntPtr(contextPtr);
            HttpListenerContext context = (HttpListenerContext)handle.Target;
            var response = context.Response;
            try
            {
                // Must run before a Send call writes the body; once the response has started,
                // AddHeader throws and the message goes to _errorCall.
                response.AddHeader(key, value);
            }
            catch (Exception ex)
            {
                _errorCall(ex.Message);
            }
        }

        /// <summary>
        ///  获取请求方法
        /// </summary>
        /// <param name="context">context.Request.HttpMethod  context.Request.Url.AbsolutePath</param>
        public static IntPtr GetMethod(IntPtr contextPtr, out Int32 length)
        {
            GCHandle handle = GCHandle.FromIntPtr(contextPtr);
            HttpListenerContext context = (HttpListenerContext)handle.Target;
            var request = context.Request;
            length = 0;
            try
            {
                string method = request.HttpMethod;
                if (!string.IsNullOrEmpty(method))
                {

                    // Same unmanaged UTF-8 buffer as GetIp, owned and freed by the caller.
                    byte[] buffer = Encoding.UTF8.GetBytes(method);
                    IntPtr ptr = Marshal.AllocHGlobal(buffer.Length);
                    Marshal.Copy(buffer, 0, ptr, buffer.Length);
                    length = buffer.Length;
                    return ptr;


                }
                else
                {
                    return IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                _errorCall(ex.Message);
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// 获取请求方法附带的get参数
        /// </summary>
        /// <param name="context">context.Request.HttpMethod  context.Request.Url.AbsolutePath</param>
        public static IntPtr GetUrlData(IntPtr contextPtr, out Int32 length)
        {
           
            GCHandle handle = GCHandle.FromIntPtr(contextPtr);
            HttpListenerContext context = (HttpListenerContext)handle.Target;
            var request = context.Request;
            length = 0;
            string urlData = null;

            try
            {
                var qs = request.QueryString;

                foreach (string k in qs)
                {
                    if (!string.IsNullOrEmpty(urlData))
                    {
                        urlData += "&";
                    }
                    // Values come back decoded, and a repeated key appears once with its values
                    // comma-joined: "?a=1&b=x%20y&a=2" gives "a=1,2&b=x y".
                    urlData = urlData + k + "=" + qs[k];
                }
                if (!string.IsNullOrEmpty(urlData))
                {

                    // Same unmanaged ownership as GetIp.
                    byte[] buffer = Encoding.UTF8.GetBytes(urlData);
                    IntPtr ptr = Marshal.AllocHGlobal(buffer.Length);
                    Marshal.Copy(buffer, 0, ptr, buffer.Length);
                    length = buffer.Length;
                    return ptr;


                }
                else
                {
                    return IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                _errorCall(ex.Message);
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// 获取请求方法附带的post数据
        /// </summary>
        /// <param name="context">context.Request.HttpMethod  context.Request.Url.AbsolutePath</param>
        public static IntPtr GetPostData(IntPtr contextPtr, out Int32 length)
        {
            GCHandle handle = GCHandle.FromIntPtr(contextPtr);
            HttpListenerContext context = (HttpListenerContext)handle.Target;
            var request = context.Request;
            length = 0;
            string postData = null;

            try
            {
                // 检查输入流是否可读
                if (request.InputStream == null || !request.InputStream.CanRead)
                {
                    return IntPtr.Zero;
                }

                // 读取请求体
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    postData = reader.ReadToEnd();
                }

                if (!string.IsNullOrEmpty(postData))
                {
                    // Same unmanaged ownership as GetIp.
                    byte[] buffer = Encoding.UTF8.GetBytes(postData);
                    IntPtr ptr = Marshal.AllocHGlobal(buffer.Length);
                    Marshal.Copy(buffer, 0, ptr, buffer.Length);
                    length = buffer.Length;
                    return ptr;
                }
                else
                {
                    return IntPtr.Zero;
                }
            }
            catch (HttpListenerException)
            {
                // HTTP相关异常（如连接中断），返回空
                return IntPtr.Zero;
            }
            catch (IOException)
            {
                // IO异常（如流读取错误），返回空
                return IntPtr.Zero;
            }
            catch (Exception ex)
            {
                _errorCall(ex.Message);
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// 获取请求方法Cookies
        /// </summary>
        /// <param name="context">context.Request.HttpMethod  context.Request.Url.AbsolutePath</param>
        public static IntPtr GetCookie(IntPtr contextPtr, string name, out Int32 length)
        {
            GCHandle handle = GCHandle.FromIntPtr(contextPtr);
            HttpListenerContext context = (HttpListenerContext)handle.Target;
            var request = context.Request;
            length = 0;
            try
            {

                foreach (Cookie item in request.Cookies)
                {
                    // The requested name is percent-escaped before comparison, so "a b" matches a
                    // cookie named "a%20b"; the value is returned as stored, not unescaped.
                    if (item.Name == Uri.EscapeDataString(name))
                    {
                        if (!string.IsNullOrEmpty(item.Value))
                        {
                            byte[] buffer = Encoding.UTF8.GetBytes(item.Value);
                            IntPtr ptr = Marshal.AllocHGlobal(buffer.Length);
                            Marshal.Copy(buffer, 0, ptr, buffer.Length);
                            length = buffer.Length;
                            return ptr;
                        }
                        // A matching cookie with an empty value ends the search and yields
                        // IntPtr.Zero, the same as no cookie.
                        break;
                    }
                }
                return IntPtr.Zero;
            }
            catch (Exception ex)
            {
                _errorCall(ex.Message);
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// 设置Cookies
        /// </summary>
        /// <param name="context.Response">context.Response</param>
        public static void SetCookie(IntPtr contextPtr, string name, string value, double time) {
            GCHandle handle = GCHandle.FromIntPtr(contextPtr);
            HttpListenerContext context = (HttpListenerContext)handle.Target;
            var response = context.Response;
            try
            {
                // The Cookie constructor throws CookieException for a name with characters such as
                // '=' or ';', and that message goes to _errorCall.
                Cookie cookie = new Cookie(name, value);
                // time is in days and may be fractional: 0.5 expires twelve hours from now, and a
                // negative value sets an expiry in the past.
                cookie.Expires = DateTime.Now.AddDays(time); 
                cookie.Path = "/";
                cookie.HttpOnly = true;
                response.Cookies.Add(cookie);
            }
            catch (Exception ex)
            {
                _errorCall(ex.Message);
            }
        }

        /// <summary>
        /// 检查Cookies
        /// </summary>
        /// <param name="context">context.Request.HttpMethod  context.Request.Url.AbsolutePath</param>
        public static Int32 CheckCookie(IntPtr contextPtr, string name)
        {
            // Result codes: 1 present and not expired, -1 expired, 0 absent, -2 exception. The
            // name is compared as given, without the escaping GetCookie applies.
            GCHandle handle = GCHandle.FromIntPtr(contextPtr);
            HttpListenerContext context = (HttpListenerContext)handle.Target;
            var request = context.Request;
            try
            {
                foreach (Cookie item in request.Cookies)
                {
                    if (item.Name == name)
                    {
                        // A request Cookie header carries only names and values, so Expires is
                        // normally MinValue here and any present cookie counts as valid.
                        if (item.Expires == DateTime.MinValue)
                        {
                            return 1;
                        }
                        else if (item.Expires.ToUniversalTime() > DateTime.UtcNow)
                        {
                            return 1;
                        }
                        else
                        {
                            return -1;
                        }
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                _errorCall(ex.Message);
                return -2;
            }
        }

        /// <summary>
        /// 关闭服务器
        /// </summary>
        public static void Close() {
            // Unlocked check as a fast path; it is repeated inside the lock because another thread
            // may finish Close in between.
            if (_isClosing || _isDisposed) return;

            lock (_disposeLock)
            {
                if (_isClosing || _isDisposed) return;
                _isClosing = true;

                try
                {


                    if (_listener != null)
                    {
                        // Set before Abort so Start's catch filter and outer catch treat the
                        // exception that Abort causes as a normal stop, not an error.
                        _isDisposed = true;
                        _httpStatus = false;

                        try
                        {
                            // 使用Abort()强制关闭监听器，这会中断等待中的GetContextAsync
                            if (_listener.IsListening)
                            {
                                // Abort drops queued and open connections; handlers still running
                                // may then fail their writes, which the Send methods ignore.
                                _listener.Abort();
                            }
                        }
                        catch (HttpListenerException)
                        {
                            // Abort可能会抛出异常，忽略
                        }
                        catch (ObjectDisposedException)
                        {
                            // 已被释放，忽略
                        }

                        try
                        {
                            _listener.Close();
                        }
                        catch (Exception)
                        {
                            // 忽略关闭时的异常
                        }

                        _listener = null;
                        // Normal shutdown is also reported through the error callback, so that
                        // callback receives status messages as well as errors.
                        _errorCall?.Invoke("服务器已停止运行");
                    }
                }
                catch (Exception ex)
                {
                    _errorCall?.Invoke("关闭服务器时出错: " + ex.Message);
                }
                finally
                {
                    // Only _isClosing is cleared; _isDisposed stays true, so further Close calls
                    // return at the first check until Start runs again.
                    _isClosing = false;
                }
            }
        }

        /// <summary>
        /// 创建后台任务运行
        /// </summary>
        public static async void CarryThrObj(TaskAsync del, IntPtr context)
        {
            // The caller is not blocked; nothing here waits for del to finish or catches
            // exceptions from it.
            await Task.Run(() => del(context));
        }

        /// <summary>
        /// 环境监测（检测是否安装.NET4.6.2环境）
        /// </summary>
        public static string CheckEnvironment()
        {
            try
            {
                // 要求的最低版本
                Version requiredVersion = new Version(4, 6, 2);

                    // 读取注册表确认.NET 4.x版本
                    using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                        .OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    {
                        // The 32-bit registry view is read; when the key is missing, ndpKey is
                        // null and the method falls through to the message below.
                        if (ndpKey?.GetValue("Release") is int releaseKey)
                        {
                            // 4.8:   528040; 4.7.2: 461808
                            // 4.7.1: 461308; 4.7:   460798
                            // 4.6.2: 394802; 4.6.1: 394254; 4.6: 393295
                            // 4.5.2: 379893; 4.5.1: 378675; 4.5: 378389
                            if (releaseKey >= 394802) // 4.6.2或更高版本
                            {
                                // The Version value as text, or the placeholder when that value is
                                // absent.
                                string version = ndpKey.GetValue("Version")?.ToString() ?? "未知";
                                return "环境监测通过，当前版本为："+version;
                            }
                        }
                    }


                // 未找到所需版本
                Version currentVersion = Environment.Version;
                // Environment.Version is the version of the running runtime, shown as the current
                // version next to the required one.
                return $"需要安装.NET Framework {requiredVersion}或更高版本 (当前版本: {currentVersion})";
            }
            catch (Exception ex)
            {
                _errorCall?.Invoke(ex.Message);
                return "环境检查失败: " + ex.Message;
            }
        }

    }

}
