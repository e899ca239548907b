// Stand-in for the agent's bridge, which is part of the agent and can't be had here: only the methods that the
// HTTP module calls. It records each call and its arguments, one line each, in bridge-calls.log in
// COR_PROFILER_HOME, keeps the shadow stack it is handed, returns a new segment for each entry and calls the
// prepare callback it is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SkyApm.ClrProfiler.Trace.SolvaVex
{
    public static class HttpModuleBridge
    {
        private static int _segments;
        private static object _shadowStack = "shadow stack 0";

        private static void Record(string method, params object[] arguments)
        {
            string Format(object argument) => argument is IDictionary<string, string> dictionary
                ? "{" + string.Join(", ", dictionary.Select(pair => pair.Key + ": " + pair.Value)) + "}"
                : argument is Exception exception ? exception.GetType().Name + ": " + exception.Message : argument?.ToString() ?? "null";
            var log = Path.Combine(Environment.GetEnvironmentVariable("COR_PROFILER_HOME"), "bridge-calls.log");
            lock (typeof(HttpModuleBridge))
            {
                File.AppendAllText(log, method + "(" + string.Join(" | ", arguments.Select(Format)) + ")" + Environment.NewLine);
            }
        }

        public static bool Bootstrap()
        {
            Record(nameof(Bootstrap));
            return true;
        }

        public static void Trace(string path, Dictionary<string, string> headers, string clientIp, string url, string method, int status, string body) =>
            Record(nameof(Trace), path, headers, clientIp, url, method, status, body);

        public static Task ErrorOccuredAsync(Exception exception, int statusCode)
        {
            Record(nameof(ErrorOccuredAsync), exception, statusCode);
            return Task.CompletedTask;
        }

        public static object CreateEntrySegment(string path, Dictionary<string, string> headers, Action<object, bool> prepareTimeline)
        {
            var segment = "segment " + ++_segments;
            Record(nameof(CreateEntrySegment), path, headers, segment);
            // The agent's own tracing changes the shadow stack inside a segment.
            _shadowStack = "shadow stack of " + segment;
            prepareTimeline(segment, true);
            return segment;
        }

        public static void PrepareTimeline(object segment, string path, Dictionary<string, string> headers, string clientIp, string url, string method, string body) =>
            Record(nameof(PrepareTimeline), segment, path, headers, clientIp, url, method, body);

        public static object GetShadowStack()
        {
            Record(nameof(GetShadowStack), _shadowStack);
            return _shadowStack;
        }

        public static void SetShadowStack(object shadowStack)
        {
            Record(nameof(SetShadowStack), shadowStack);
            _shadowStack = shadowStack;
        }

        public static void FinishEntrySegment(object segment, int statusCode) => Record(nameof(FinishEntrySegment), segment, statusCode);
    }
}
