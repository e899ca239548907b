/*
 * Runs the example site in-process through one shared SiteHost, sends requests to it, and reads
 * the bridge log file to check which calls the HTTP module and the MVC filter made, in what order
 * and with what arguments. Calls is the path every request-based test takes: it makes a warm-up
 * request, empties the log, runs the given requests, then returns the log lines. Because the host
 * and the log file are shared, each test sees only the calls made by its own requests. The last
 * test instead changes the global MVC filter list and checks where the attacher puts its filter.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using SolvaVex.Example;
using SolvaVex.IIS.HttpModule.Mvc;
using Xunit;

namespace SolvaVex.Tests
{
    /// <summary>
    /// The HTTP module and the MVC filter in ASP.NET, run in-process by the example's host, with the bridge stand-in.
    /// </summary>
    public class WebTests
    {
        /// <summary>
        /// The path climbs five directories from the test output folder to example/Site; Lazy
        /// builds the host once, on first use, for all tests.
        /// </summary>
        private static readonly Lazy<SiteHost> Host = new Lazy<SiteHost>(() =>
            SiteHost.Create(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "example", "Site"))));

        /// <summary>
        /// Sends the requests and returns the bridge calls they made.
        /// </summary>
        private static string[] Calls(params Action<SiteHost>[] requests)
        {
            // This request's calls are wiped by the next line, so calls from the site's first
            // request never reach a test's result.
            Host.Value.Send("GET", "Home/Index");
            // Emptying the log here means only the calls made by the given requests are returned.
            File.WriteAllText(SiteHost.BridgeLog, "");
            foreach (var request in requests)
            {
                request(Host.Value);
            }
            // One line per bridge call, in the order the calls were made.
            return File.ReadAllLines(SiteHost.BridgeLog);
        }

        [Fact]
        public void ModuleReportsFailedRequests()
        {
            // Only the three failing requests (500, 500, 404) should yield Trace lines; the 200
            // request yields none.
            var calls = Calls(
                host => Assert.Equal(200, host.Send("GET", "Home/Index")),
                host => Assert.Equal(500, host.Send("GET", "Home/Fail")),
                host => Assert.Equal(500, host.Send("POST", "Home/Fail", body: "name=value")),
                host => Assert.Equal(404, host.Send("GET", "Missing/Page")));

            // Fields are path, headers, client address, URL, verb, status and body, with the body
            // shown as null for a GET.
            Assert.Equal(new[]
            {
                "Trace(/Home/Fail | {User-Agent: SolvaVex example} | 127.0.0.1 | http://127.0.0.1:80/Home/Fail | GET | 500 | null)",
                "Trace(/Home/Fail | {Content-Length: 10, Content-Type: application/x-www-form-urlencoded, User-Agent: SolvaVex example} | 127.0.0.1 | http://127.0.0.1:80/Home/Fail | POST | 500 | name=value)",
                "Trace(/Missing/Page | {User-Agent: SolvaVex example} | 127.0.0.1 | http://127.0.0.1:80/Missing/Page | GET | 404 | null)",
            }, calls.Where(call => call.StartsWith("Trace(")));
            Assert.Contains("ErrorOccuredAsync(HttpException: The controller for path '/Missing/Page' was not found or does not implement IController. | 404)", calls);
            // Two Home/Fail requests, each reported twice, give four identical lines.
            Assert.Equal(4, calls.Count(call => call == "ErrorOccuredAsync(InvalidOperationException: The action failed | 500)"));
        }

        [Fact]
        public void FilterTracksEachAction()
        {
            // The first five lines belong to the Home/Index request, in call order.
            var calls = Calls(host => host.Send("GET", "Home/Index"), host => host.Send("GET", "Home/Fail"));

            Assert.Equal("GetShadowStack(shadow stack 0)", calls[0]);
            Assert.StartsWith("CreateEntrySegment(/Home/Index | {User-Agent: SolvaVex example} | segment ", calls[1]);
            // The segment id is the last '|' field with the ')' trimmed, e.g. "segment 3" from
            // "... | segment 3)".
            var segment = calls[1].Split('|').Last().Trim(' ', ')');
            Assert.Equal($"PrepareTimeline({segment} | /Home/Index | {{User-Agent: SolvaVex example}} | 127.0.0.1 | http://127.0.0.1:80/Home/Index | GET | null)", calls[2]);
            Assert.Equal("SetShadowStack(shadow stack 0)", calls[3]);
            Assert.Equal($"FinishEntrySegment({segment} | 200)", calls[4]);
            // One entry segment is created per action, so two requests give two.
            Assert.Equal(2, calls.Count(call => call.StartsWith("CreateEntrySegment(")));
            Assert.Contains("ErrorOccuredAsync(InvalidOperationException: The action failed | 500)", calls);
            // The last finished segment is the Home/Fail one, which ends with 500.
            Assert.Matches(@"FinishEntrySegment\(segment \d+ \| 500\)", calls.Last(call => call.StartsWith("FinishEntrySegment(")));
        }

        [Fact]
        public void StatusCodeComesFromTheHttpExceptionOrTheResultAndOnlyFailuresAreTraced()
        {
            // The third argument makes Home/Fail fail with 302; that status is not traced but
            // still closes the segment.
            var redirect = Calls(host => Assert.Equal(302, host.Send("GET", "Home/Fail", "status=302")));
            Assert.DoesNotContain(redirect, call => call.StartsWith("Trace("));
            Assert.Matches(@"FinishEntrySegment\(segment \d+ \| 302\)", redirect.Last());

            var notFound = Calls(host => host.Send("GET", "Home/Fail", "status=404"));
            Assert.Contains(notFound, call => call.StartsWith("Trace(/Home/Fail |") && call.EndsWith("| GET | 404 | null)"));
            Assert.Contains(notFound, call => call.StartsWith("FinishEntrySegment(") && call.EndsWith("| 404)"));

            // Here the 404 comes from the action's result rather than from an exception.
            var notFoundResult = Calls(host => Assert.Equal(404, host.Send("GET", "Home/Missing")));
            Assert.Contains(notFoundResult, call => call.StartsWith("FinishEntrySegment(") && call.EndsWith("| 404)"));
        }

        [Fact]
        public void BodyIsReportedForPostAndPutUnlessBinaryOrTooLarge()
        {
            // Sends one request to Home/Fail and returns the body field, the last one, of its only
            // Trace line.
            string TracedBody(string verb, string body, string contentType = "text/plain") =>
                Calls(host => host.Send(verb, "Home/Fail", body: body, contentType: contentType)).Single(call => call.StartsWith("Trace(")).Split('|').Last().Trim(' ', ')');

            Assert.Equal("put body", TracedBody("PUT", "put body"));
            // DELETE bodies and octet-stream bodies are not reported; 5000 characters pass, and
            // 5001 are replaced by a fixed message.
            Assert.Equal("null", TracedBody("DELETE", "delete body"));
            Assert.Equal("null", TracedBody("POST", "binary", "application/octet-stream"));
            Assert.Equal(new string('x', 5000), TracedBody("POST", new string('x', 5000)));
            Assert.Equal("Too large body", TracedBody("POST", new string('x', 5001)));
            // The action still reads the whole body after the filter's timeline took it.
            Assert.Contains("ErrorOccuredAsync(InvalidOperationException: Read put body | 500)",
                Calls(host => host.Send("PUT", "Home/Echo", body: "put body", contentType: "text/plain")));
        }

        /// <summary>
        /// Its hooks do nothing; it only fills places in the global filter list.
        /// </summary>
        private class OtherFilter : IActionFilter
        {
            public void OnActionExecuting(ActionExecutingContext filterContext)
            {
            }

            public void OnActionExecuted(ActionExecutedContext filterContext)
            {
            }
        }

        [Fact]
        public void AttacherPutsTheFilterFirstOnce()
        {
            var first = new OtherFilter();
            var second = new OtherFilter();
            // Starts from a known list, whatever earlier code registered.
            GlobalFilters.Filters.Clear();
            GlobalFilters.Filters.Add(first);
            // first is added without an order and ends up with -1, as asserted below; second gets
            // 7.
            GlobalFilters.Filters.Add(second, 7);

            // A second Attach must add nothing, so the list ends up with three filters.
            for (var i = 0; i < 2; i++)
            {
                MvcExceptionFilterAttacher.Attach(ex => Task.CompletedTask, () => null, stack => { }, () => null, (segment, status) => { });
            }

            var filters = GlobalFilters.Filters.ToArray();
            Assert.Equal(3, filters.Length);
            // The attacher's filter comes first, with order -1, and the other filters keep their
            // orders.
            Assert.Equal(("MvcExceptionFilter", -1), (filters[0].Instance.GetType().Name, filters[0].Order));
            Assert.Equal((first, -1), (filters[1].Instance, filters[1].Order));
            Assert.Equal((second, 7), (filters[2].Instance, filters[2].Order));
        }
    }
}
