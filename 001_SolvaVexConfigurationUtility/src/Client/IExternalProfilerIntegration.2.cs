using SolvaVex.Configuration.Utility.Configuration;

namespace SolvaVex.Configuration.Utility.Client
{
    /// <summary>
    /// Hooks for a monitoring profiler that gets chained alongside this agent; setup receives
    /// app/token pairs, removal receives only names.
    /// </summary>
    public interface IExternalProfilerIntegration
    {
        bool IsProfilerInstalled(ProfilerType profilerType);
        ProfilerConfiguration GetProfilerConfiguration(ProfilerType profilerType);
        void PerformAdditionalSetupSteps((string app, string token)[] appList);
        void PerformAdditionalRemovalSteps(string[] appList);
        bool SupportsProfiler(string profilerName);
        /// <summary>
        /// When true, the other profiler's environment variables are put back when this agent is
        /// removed.
        /// </summary>
        bool ShouldRestoreEnvironmentVariablesOnUninstall { get; }
    }
}
