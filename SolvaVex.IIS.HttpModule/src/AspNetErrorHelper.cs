/*
 * Collects details of the current ASP.NET request and passes them by reflection to static methods
 * of a bridge type in a separately loaded tracing assembly. For errors with status 400 or above it
 * sends a trace of the request and then an asynchronous error report. CreateEntrySegment gives the
 * bridge a callback that fills a segment's timeline from the request captured when the segment was
 * created. Every bridge call goes through CallBridge, which loads the assembly lazily and returns
 * null when the assembly or the bridge type cannot be found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;

namespace SolvaVex.IIS.HttpModule
{
    internal static class AspNetErrorHelper
    {
        /// <summary>
        /// Set only once a load succeeds; while loading fails it stays null, so every CallBridge
        /// call tries the load again.
        /// </summary>
        private static Assembly _solvaVexManagedAssembly;

        /// <summary>
        /// Any failure, including a missing HttpContext, is caught and turns into a completed task.
        /// </summary>
        internal static Task ErrorOccured(Exception ex)
        {
            try
            {
                var context = HttpContext.Current;
                // An HttpException with code 404 is traced; any other exception counts as 500, so
                // it is traced too.
                var status = GetStatusCode(ex);
                if (status < 400)
                {
                    return Task.CompletedTask;
                }

                var path = context.Request.Path;
                var headers = new Dictionary<string, string>();
                // Headers become a plain string dictionary, which is the form the bridge receives.
                foreach (string key in context.Request.Headers.AllKeys)
                {
                    headers[key] = context.Request.Headers[key];
                }

                var clientIp = context.Request.UserHostAddress;
                var url = context.Request.Url.OriginalString;
                var method = context.Request.HttpMethod;

                string body = null;
                // The body is read only for POST and PUT, never for application/octet-stream
                // content, and never when the input stream is bufferless.
                if (context.Request.RequestType == "POST" ||
                    context.Request.RequestType == "PUT")
                {
                    if (!string.Equals(context.Request.ContentType,
                        "application/octet-stream",
                        StringComparison.InvariantCultureIgnoreCase) &&
                        GetReadEntityBodyMode(context.Request) !=
                        ReadEntityBodyMode.Bufferless)
                    {
                        body = GetBodyFromStream(context.Request.InputStream);
                    }
                }

                // The trace goes out before the error report, and its result is ignored.
                CallBridge("Trace", path, headers, clientIp, url, method, status, body);

                // A null result, from a missing assembly or bridge type, becomes a completed task
                // so the error handler can still Wait on it.
                return (Task)CallBridge(
                           "ErrorOccuredAsync", ex, GetStatusCode(ex)) ??
                       Task.CompletedTask;
            }
            catch
            {
                return Task.CompletedTask;
            }
        }

        public static int GetStatusCode(Exception ex)
        {
            return (ex as HttpException)?.GetHttpCode() ?? 500;
        }

        /// <summary>
        /// Unlike ErrorOccured, this method does not catch exceptions, so they reach its caller.
        /// </summary>
        internal static object CreateEntrySegment()
        {
            var httpContext = HttpContext.Current;

            var headers = new Dictionary<string, string>();
            foreach (string key in httpContext.Request.Headers.AllKeys)
            {
                headers[key] = httpContext.Request.Headers[key];
            }

            // The callback uses the HttpContext captured here rather than HttpContext.Current at
            // the time the bridge invokes it.
            Action<object, bool> prepareTimelineForTracing = (segment, shouldGetBody) =>
                    PrepareTimeline(
                        segment, shouldGetBody, httpContext);

            return CallBridge(
                "CreateEntrySegment",
                httpContext.Request.Path,
                headers,
                prepareTimelineForTracing);
        }

        /// <summary>
        /// Collects the same request details as ErrorOccured, but reads the body only when the
        /// bridge passes shouldGetBody as true.
        /// </summary>
        private static void PrepareTimeline(
            object segment, bool shouldGetBody, HttpContext httpContext)
        {
            var path = httpContext.Request.Path;
            var headers = new Dictionary<string, string>();
            foreach (string key in httpContext.Request.Headers.AllKeys)
            {
                headers[key] = httpContext.Request.Headers[key];
            }

            var clientIp = httpContext.Request.UserHostAddress;
            var url = httpContext.Request.Url.OriginalString;
            var method = httpContext.Request.HttpMethod;

            string body = null;
            if (shouldGetBody)
            {
                if (httpContext.Request.RequestType == "POST" ||
                    httpContext.Request.RequestType == "PUT")
                {
                    if (!string.Equals(
                            httpContext.Request.ContentType,
                            "application/octet-stream",
                            StringComparison.InvariantCultureIgnoreCase) &&
                        GetReadEntityBodyMode(httpContext.Request) !=
                        ReadEntityBodyMode.Bufferless)
                    {
                        body = GetBodyFromStream(httpContext.Request.InputStream);
                    }
                }
            }

            CallBridge("PrepareTimeline", segment, path, headers, clientIp, url, method, body);
        }

        /// <summary>
        /// Mono's ASP.NET has no HttpRequest.ReadEntityBodyMode (a method that names it fails to compile there); its
        /// request body is always buffered.
        /// </summary>
        private static ReadEntityBodyMode GetReadEntityBodyMode(HttpRequest request) =>
            (ReadEntityBodyMode?)typeof(HttpRequest).GetProperty("ReadEntityBodyMode")?.GetValue(request) ?? ReadEntityBodyMode.Classic;

        /// <summary>
        /// Read errors, such as a stream that cannot seek, come back as message text instead of an
        /// exception.
        /// </summary>
        private static string GetBodyFromStream(Stream stream)
        {
            try
            {
                // Rewinds so the body is read from the start even if the application already
                // consumed it, then puts the position back for the application; the reader is not
                // disposed, leaving the request stream open.
                var position = stream.Position;
                stream.Position = 0;
                var body = new StreamReader(stream).ReadToEnd();
                stream.Position = position;
                // A 6000-character body comes back as "Too large body", and a 5000-character body
                // comes back unchanged.
                return body.Length > 5000 ? "Too large body" : body;
            }
            catch (Exception ex)
            {
                return $"Can't get body from stream. Error was {ex.Message}";
            }
        }

        /// <summary>
        /// Works like CallBridge, but an exception is written to the console and the call returns
        /// null.
        /// </summary>
        internal static object CallBridgeSafe(string method, params object[] parameters)
        {
            try
            {
                return CallBridge(method, parameters);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return null;
            }
        }

        /// <summary>
        /// The bridge type and method are looked up on every call. Reflection wraps exceptions
        /// thrown by the target method in TargetInvocationException.
        /// </summary>
        internal static object CallBridge(string method, params object[] parameters)
        {
            _solvaVexManagedAssembly = _solvaVexManagedAssembly ?? GetSolvaVexManagedAssembly();
            if (_solvaVexManagedAssembly == null)
            {
                return null;
            }

            var bridgeClass = _solvaVexManagedAssembly.GetType(
                "SkyApm.ClrProfiler.Trace.SolvaVex.HttpModuleBridge");
            if (bridgeClass == null)
            {
                return null;
            }

            var methodInfo = bridgeClass.GetMethod(method);
            return methodInfo.Invoke(
                null,
                BindingFlags.InvokeMethod | BindingFlags.Static,
                null,
                parameters,
                CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// First tries a load by strong name. If that fails, it loads the DLL from the
        /// COR_PROFILER_HOME folder, and it returns null when that variable is blank or the file
        /// load fails.
        /// </summary>
        private static Assembly GetSolvaVexManagedAssembly()
        {
            const string AssemblyFullName = "SkyApm.ClrProfiler.Trace, Version=1.0.0.0, Culture=neutral, PublicKeyToken=b2248d6c400b487d";

            try
            {
                return Assembly.Load(AssemblyFullName);
            }
            catch
            {
                var profilerHome = Environment.GetEnvironmentVariable(
                    "COR_PROFILER_HOME");

                if (string.IsNullOrWhiteSpace(profilerHome))
                {
                    return null;
                }

                try
                {
                    return Assembly.LoadFrom(Path.Combine(profilerHome, "SkyApm.ClrProfiler.Trace.dll"));
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
