/*
 * Tracks each MVC action as an entry segment and reports its errors through delegates supplied by
 * the caller. Before the action runs, the current shadow stack and a new segment are stored in the
 * request's HttpContext.Items. After it runs, any exception is reported, the stored stack is
 * passed back to the setter, and the segment is finished with the resulting HTTP status code. The
 * two handlers share state only through those Items slots, so the executed handler relies on the
 * executing one having run first for the same action in the same request.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace SolvaVex.IIS.HttpModule.Mvc
{
    internal class MvcExceptionFilter : IExceptionFilter, IActionFilter
    {
        private readonly Func<Exception, Task> _errorOccuredFunc;
        private readonly Func<object> _getShadowStackFunc;
        private readonly Action<object> _setShadowStackAction;
        private readonly Func<object> _createEntrySegmentFunc;
        private readonly Action<object, int> _finishEntrySegmentAction;

        public MvcExceptionFilter(Func<Exception, Task> errorOccuredFunc, Func<object> getShadowStackFunc, Action<object> setShadowStackAction, Func<object> createEntrySegmentFunc, Action<object, int> finishEntrySegmentAction)
        {
            _errorOccuredFunc = errorOccuredFunc;
            _getShadowStackFunc = getShadowStackFunc;
            _setShadowStackAction = setShadowStackAction;
            _createEntrySegmentFunc = createEntrySegmentFunc;
            _finishEntrySegmentAction = finishEntrySegmentAction;
        }

        void IExceptionFilter.OnException(ExceptionContext filterContext)
        {
        }

        void IActionFilter.OnActionExecuting(ActionExecutingContext filterContext)
        {
            var shadowStack = _getShadowStackFunc.Invoke();
            var segment = _createEntrySegmentFunc.Invoke();
            filterContext.HttpContext.Items[GetShadowStackKey(filterContext.ActionDescriptor)] = shadowStack;
            filterContext.HttpContext.Items[GetSegmentKey(filterContext.ActionDescriptor)] = segment;
        }

        void IActionFilter.OnActionExecuted(ActionExecutedContext filterContext)
        {
            if (filterContext.Exception != null)
                _errorOccuredFunc.Invoke(filterContext.Exception).ConfigureAwait(false);

            // Reads back the stack saved for this same action and restores it before the segment
            // is finished.
            var shadowStack = filterContext.HttpContext.Items[GetShadowStackKey(filterContext.ActionDescriptor)];
            _setShadowStackAction.Invoke(shadowStack);

            var segment = filterContext.HttpContext.Items[GetSegmentKey(filterContext.ActionDescriptor)];
            // With no exception, a status-code result reports its code (it is not yet executed, so
            // the response doesn't hold it), and any other result the response's own status. An
            // HttpException reports its HTTP code, and any other exception counts as 500.
            var statusCode = filterContext.Exception == null ? (filterContext.Result as HttpStatusCodeResult)?.StatusCode ?? filterContext.HttpContext.Response.StatusCode : (filterContext.Exception as HttpException)?.GetHttpCode() ?? 500;
            // For example, an HttpNotFoundResult with no exception gives 404, and an
            // InvalidOperationException gives 500.
            _finishEntrySegmentAction.Invoke(segment, statusCode);
        }

        /// <summary>
        /// Each key joins a fixed prefix with the action's UniqueId, so one action's stack and
        /// segment use separate slots, and different actions in the same request don't share slots.
        /// </summary>
        private static string GetShadowStackKey(ActionDescriptor actionDescriptor)
        {
            return Encrypt("__shadow_stack_key__" + actionDescriptor.UniqueId);
        }

        private static string GetSegmentKey(ActionDescriptor actionDescriptor)
        {
            return Encrypt("__segment_key__" + actionDescriptor.UniqueId);
        }

        /// <summary>
        /// Hashes rather than encrypts: it takes the SHA-256 digest of the UTF-8 text and
        /// Base64-encodes it, so every key is a 44-character string whatever the UniqueId's length.
        /// </summary>
        private static string Encrypt(string value)
        {
            using (SHA256Cng sha256 = new SHA256Cng())
            {
                byte[] data = Encoding.UTF8.GetBytes(value);
                byte[] hash = sha256.ComputeHash(data);
                return Convert.ToBase64String(hash);
            }
        }
    }
}
