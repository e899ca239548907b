using SolvaVex.Configuration.Utility.Configuration;

namespace SolvaVex.Configuration.Utility.Client
{
    /// <summary>
    /// Type which provides explicit support for change the behavior of the muxer to deal with external profilers (like dynatrace or app insights).
    /// We have to define hooks for the commands so the external profilers work well with the  SolvaVex.
    /// Hooks for a monitoring profiler that gets chained alongside this agent; setup receives
    /// app/token pairs, removal receives only names.
    /// </summary>
    public interface IExternalProfilerIntegration
    {
        /// <summary>
        /// When this returns true for the first integration checked, detection stops there.
        /// </summary>
        bool IsProfilerInstalled(ProfilerType profilerType);

        /// <summary>
        /// Creates profiler configuration based on current registry/environment entries 
        /// </summary>
        ProfilerConfiguration GetProfilerConfiguration(ProfilerType profilerType);

        /// <summary>
        /// This method runs exactly before setting the configuration.
        /// </summary>
        /// <param name="appList">service and app names to blacklist</param>
        void PerformAdditionalSetupSteps((string service, string appName)[] appList);

        /// <summary>
        /// This method runs after revert instrumentation and uninstalling SolvaVex profiler. Use to clear service entries.
        /// </summary>
        /// <param name="appList">service and app names to remove blacklist</param>
        void PerformAdditionalRemovalSteps(string[] appList);

        /// <summary>
        /// Checks if it support specific profiler. It is used for services and external profilers.
        /// </summary>
        bool SupportsProfiler(string name);

        /// <summary>
        /// When true, the other profiler's environment variables are put back when this agent is
        /// removed. DT does it on its own.
        /// </summary>
        bool ShouldRestoreEnvironmentVariablesOnUninstall { get; }
    }
}
