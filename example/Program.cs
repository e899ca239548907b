using System;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;

namespace SolvaVex.Example
{
    /// <summary>
    /// Does IIS's part for the example: creates the ASP.NET application host for Site/, sends it a few requests and
    /// prints what the agent's bridge received.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            var host = SiteHost.Create(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..")));
            Console.WriteLine("GET /Home/Index: " + host.Send("GET", "Home/Index"));
            Console.WriteLine("GET /Home/Fail: " + host.Send("GET", "Home/Fail"));
            Console.WriteLine("POST /Home/Fail: " + host.Send("POST", "Home/Fail", body: "name=value"));
            Console.WriteLine("GET /Missing/Page: " + host.Send("GET", "Missing/Page"));
            Console.WriteLine("The bridge received:");
            Console.Write(File.ReadAllText(SiteHost.BridgeLog));
            return 0;
        }
    }

    /// <summary>
    /// Lives in the site's application domain and runs each request through ASP.NET's own pipeline.
    /// </summary>
    public class SiteHost : MarshalByRefObject
    {
        /// <summary>
        /// Where the bridge stand-in records its calls: the site's bin/ProfilerHome, which the build fills with it and
        /// with the MVC filter's assembly, is COR_PROFILER_HOME.
        /// </summary>
        public static string BridgeLog { get; private set; }

        public static SiteHost Create(string siteFolder)
        {
            var profilerHome = Path.Combine(siteFolder, "bin", "ProfilerHome");
            Environment.SetEnvironmentVariable("COR_PROFILER_HOME", profilerHome);
            BridgeLog = Path.Combine(profilerHome, "bridge-calls.log");
            File.Delete(BridgeLog);
            return (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", siteFolder);
        }

        /// <summary>
        /// Returns the response's status code.
        /// </summary>
        public int Send(string verb, string page, string query = null, string body = null, string contentType = "application/x-www-form-urlencoded")
        {
            var request = new Request(verb, page, query, body, contentType);
            HttpRuntime.ProcessRequest(request);
            request.Ended.WaitOne(TimeSpan.FromSeconds(30));
            return request.Status;
        }

        public override object InitializeLifetimeService() => null;
    }

    /// <summary>
    /// A request with a verb, a User-Agent header and, when given, a body.
    /// </summary>
    internal class Request : SimpleWorkerRequest
    {
        private readonly string _verb;
        private readonly byte[] _body;
        private readonly string _contentType;

        public Request(string verb, string page, string query, string body, string contentType) : base(page, query, new StringWriter())
        {
            _verb = verb;
            _contentType = contentType;
            _body = body == null ? null : System.Text.Encoding.UTF8.GetBytes(body);
        }

        public ManualResetEvent Ended { get; } = new ManualResetEvent(false);
        public int Status { get; private set; }

        public override string GetHttpVerbName() => _verb;
        public override byte[] GetPreloadedEntityBody() => _body;
        public override bool IsEntireEntityBodyIsPreloaded() => true;

        public override string GetKnownRequestHeader(int index)
        {
            switch (index)
            {
                case HeaderUserAgent: return "SolvaVex example";
                case HeaderContentType: return _body == null ? null : _contentType;
                case HeaderContentLength: return _body?.Length.ToString();
                default: return base.GetKnownRequestHeader(index);
            }
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Status = statusCode;
            base.SendStatus(statusCode, statusDescription);
        }

        public override void EndOfRequest()
        {
            base.EndOfRequest();
            Ended.Set();
        }
    }

    public class Global : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}", new { controller = "Home", action = "Index" });
        }
    }

    public class HomeController : Controller
    {
        public ActionResult Index() => Content("Hello");

        /// <summary>
        /// Throws an HttpException when a status is given.
        /// </summary>
        public ActionResult Fail(int? status) =>
            throw (status == null ? new InvalidOperationException("The action failed") : new HttpException(status.Value, "The action failed"));

        /// <summary>
        /// Answers 404 with a result, without throwing.
        /// </summary>
        public ActionResult Missing() => HttpNotFound();

        /// <summary>
        /// Reads the request body itself, as an API's action does, and fails with what it read.
        /// </summary>
        public ActionResult Echo() => throw new InvalidOperationException("Read " + new StreamReader(Request.InputStream).ReadToEnd());
    }
}
