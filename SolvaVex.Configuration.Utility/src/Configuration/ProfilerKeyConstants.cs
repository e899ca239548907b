/*
 * Builds the environment variable names for CLR profiler settings by putting a runtime prefix,
 * optionally followed by a profiler name, into fixed name templates. GetKeys turns one runtime and
 * name into a full ProfilerKeys set. GetProfilersListKey gives the name under which the chained
 * profiler list is stored. The plain runtime names are also kept as constants, along with the
 * agent's global variable names.
 */
using System;

namespace SolvaVex.Configuration.Utility.Configuration
{
    public static class ProfilerKeyConstants
    {
        /// <summary>
        /// Templates hold the literal [PREFIX] marker. Prefix is a const, so these initializers see
        /// its value even though it is declared further down. A static readonly Prefix declared
        /// below would still be null here, and the marker would be missing from every template.
        /// </summary>
        private static readonly string EnableProfiling = $"{Prefix}_ENABLE_PROFILING";
        private static readonly string ProfilerId = $"{Prefix}_PROFILER";
        private static readonly string ProfilerPath = $"{Prefix}_PROFILER_PATH";
        private static readonly string ProfilerPath32 = $"{Prefix}_PROFILER_PATH_32";
        private static readonly string ProfilerPath64 = $"{Prefix}_PROFILER_PATH_64";
        private static readonly string ProfilerPriority = $"{Prefix}_PRIORITY";
        private static readonly string RevertRejitCallOrder = $"{Prefix}_REVERT_REJIT_CALL_ORDER";
        private static readonly string Profilers = $"{Prefix}_PROFILERS";
        public const string CorProfilerHome = "COR_PROFILER_HOME";
        public const string CoreClrProfilerHome = "CORECLR_PROFILER_HOME";
        public const string SolvaVexAgentToken = "SolvaVex_Agent_Token";
        public const string SolvaVexAgentServerAddress = "SolvaVex_Agent_ServerAddress";

        private const string Prefix = "[PREFIX]";
        private const string Cor = "COR";
        private const string CoreClr = "CORECLR";

        /// <summary>
        /// These equal what GetKeys(ProfilerType.Cor, null) produces; for example, CorProfilerId is
        /// COR_PROFILER, the same as that call's ProfilerId.
        /// </summary>
        public const string CorEnableProfiling = Cor + "_ENABLE_PROFILING";
        public const string CorProfilerId = Cor + "_PROFILER";
        public const string CorProfilerPath32 = Cor + "_PROFILER_PATH_32";
        public const string CorProfilerPath64 = Cor + "_PROFILER_PATH_64";
        public const string CorProfilerPath = Cor + "_PROFILER_PATH";

        public const string CoreClrEnableProfiling = CoreClr + "_ENABLE_PROFILING";
        public const string CoreClrProfilerId = CoreClr + "_PROFILER";
        public const string CoreClrProfilerPath32 = CoreClr + "_PROFILER_PATH_32";
        public const string CoreClrProfilerPath64 = CoreClr + "_PROFILER_PATH_64";
        public const string CoreClrProfilerPath = CoreClr + "_PROFILER_PATH";


        /// <summary>
        /// Cor gives COR_PROFILERS and CoreClr gives CORECLR_PROFILERS. Any other enum value
        /// throws.
        /// </summary>
        public static string GetProfilersListKey(this ProfilerType profilerType)
        {
            switch (profilerType)
            {
                case ProfilerType.Cor:
                    return Profilers.Replace(Prefix, Cor);
                case ProfilerType.CoreClr:
                    return Profilers.Replace(Prefix, CoreClr);
                default:
                    throw new ArgumentOutOfRangeException(nameof(profilerType), profilerType, null);
            }
        }

        public static ProfilerKeys GetKeys(this ProfilerType profilerType, string profilerName)
        {
            string prefix;
            switch (profilerType)
            {
                case ProfilerType.Cor:
                    // Null, empty or whitespace names give the plain prefix. Otherwise the name is
                    // inserted as given, with no case change or trimming.
                    prefix = string.IsNullOrWhiteSpace(profilerName) ? Cor : $"{Cor}_{profilerName}";
                    break;
                case ProfilerType.CoreClr:
                    // Example: CoreClr with the name Foo gives the prefix CORECLR_Foo, so the
                    // 64-bit path key is CORECLR_Foo_PROFILER_PATH_64.
                    prefix = string.IsNullOrWhiteSpace(profilerName) ? CoreClr :
                        $"{CoreClr}_{profilerName}";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(profilerType), profilerType, null);
            }

            // Each template holds exactly one marker, so each Replace yields one full variable
            // name.
            var enableProfiling = EnableProfiling.Replace(Prefix, prefix);
            var profilerId = ProfilerId.Replace(Prefix, prefix);
            var profilerPath = ProfilerPath.Replace(Prefix, prefix);
            var profilerPath32 = ProfilerPath32.Replace(Prefix, prefix);
            var profilerPath64 = ProfilerPath64.Replace(Prefix, prefix);
            var priority = ProfilerPriority.Replace(Prefix, prefix);
            var revertRejit = RevertRejitCallOrder.Replace(Prefix, prefix);

            return new ProfilerKeys(enableProfiling,
                                    profilerId,
                                    profilerPath,
                                    profilerPath32,
                                    profilerPath64,
                                    priority,
                                    revertRejit);
        }
    }
}
