/*
 * An IIS HTTP module that hooks the application's Error event and, for MVC and Web API when their
 * assemblies are loaded, hands bridge-calling delegates to a per-framework filter attacher
 * assembly under COR_PROFILER_HOME. This happens only when the bridge's Bootstrap call returned
 * true. Exceptions during setup are swallowed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Web;

namespace SolvaVex.IIS.HttpModule
{
    public class InterceptionHttpModule : IHttpModule
    {
        /// <summary>
        /// Used to decide if we can call bridge methods or not.
        /// If that is false we won't call the bridge.
        /// </summary>
        private readonly bool _bootstrapSucceeded;

        /// <summary>
        /// A null result from CallBridge fails the bool cast; the exception is caught and
        /// _bootstrapSucceeded stays false.
        /// </summary>
        public InterceptionHttpModule()
        {
            try
            {
                _bootstrapSucceeded = (bool)AspNetErrorHelper.CallBridge("Bootstrap");
            }
            catch (Exception)
            {
            }
        }

        void IHttpModule.Init(HttpApplication context)
        {
            if (!_bootstrapSucceeded)
            {
                // if bootstrap fails, we don't need init the module
                return;
            }

            try
            {
                // The request thread blocks until the bridge's error report task completes.
                context.Error += (sender, e) =>
                {
                    AspNetErrorHelper.ErrorOccured(
                            ((HttpApplication) sender).Context.Error)
                        .Wait();
                };

                AttachExceptionFilter("Mvc", "System.Web.Mvc");
                AttachExceptionFilter("WebApi", "System.Web.Http.WebHost");
            }
            catch (Exception)
            {
            }
        }

        private static void AttachExceptionFilter(string tech, string assemblyName)
        {
            try
            {
                // This is a prefix match on the full assembly name, so "System.Web.Mvc, Version=…"
                // matches "System.Web.Mvc".
                var isTechLoaded = AppDomain.CurrentDomain.GetAssemblies().Any(
                    a => a.FullName.StartsWith(assemblyName));
                if (!isTechLoaded)
                {
                    return;
                }

                var profilerHome = Environment.GetEnvironmentVariable(
                    "COR_PROFILER_HOME");

                if (string.IsNullOrWhiteSpace(profilerHome))
                {
                    return;
                }

                // The delegates are passed to Attach by position, in this order: error reporter,
                // shadow stack getter, shadow stack setter, segment creator, segment finisher.
                var args = new List<object>
                {
                    new Func<Exception, Task>(
                        ex => (Task)AspNetErrorHelper.CallBridge(
                                  "ErrorOccuredAsync", ex,
                                  AspNetErrorHelper.GetStatusCode(ex))),
                    new Func<object>(() => AspNetErrorHelper.CallBridge("GetShadowStack")),
                    new Action<object>(
                        shadowStack => AspNetErrorHelper.CallBridge(
                            "SetShadowStack", shadowStack)),
                    new Func<object>(AspNetErrorHelper.CreateEntrySegment),
                    new Action<object, int>(
                        (segment, statusCode) => AspNetErrorHelper.CallBridge(
                            "FinishEntrySegment", segment, statusCode))
                };
                
                // For "Mvc" this loads SolvaVex.IIS.HttpModule.Mvc.dll and calls
                // SolvaVex.IIS.HttpModule.Mvc.MvcExceptionFilterAttacher.Attach. A missing public
                // static Attach is skipped through ?., and a missing type throws and is caught.
                var assembly = Assembly.LoadFrom(
                        Path.Combine(
                            profilerHome, $"SolvaVex.IIS.HttpModule.{tech}.dll"));
                assembly.GetType(
                            $"SolvaVex.IIS.HttpModule.{tech}.{tech}ExceptionFilterAttacher")
                        .GetMethod(
                            "Attach", BindingFlags.Static | BindingFlags.Public)
                        ?.Invoke(null, args.ToArray());
            }
            catch (Exception)
            {
            }
        }

        void IHttpModule.Dispose() {} // not used
    }
}
