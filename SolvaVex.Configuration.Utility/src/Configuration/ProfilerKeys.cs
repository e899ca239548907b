/*
 * Holds the seven environment variable names for one runtime and profiler name, as produced by
 * GetKeys and read by the storage code.
 */
namespace SolvaVex.Configuration.Utility.Configuration
{
    public class ProfilerKeys
    {

        /// <summary>
        /// All seven parameters are strings, so a swapped argument still compiles. GetKeys passes
        /// them in this declared order.
        /// </summary>
        public ProfilerKeys(string enableProfiling, string profilerId, string profilerPath, 
            string profilerPath32, string profilerPath64, string profilerPriority, string revertRejitCallOrder)
        {
            EnableProfiling = enableProfiling;
            ProfilerId = profilerId;
            ProfilerPath = profilerPath;
            ProfilerPath32 = profilerPath32;
            ProfilerPath64 = profilerPath64;
            ProfilerPriority = profilerPriority;
            RevertRejitCallOrder = revertRejitCallOrder;
        }


        public string EnableProfiling { get; }
        public string ProfilerId { get; }
        public string ProfilerPath { get; }
        public string ProfilerPath32 { get; }
        public string ProfilerPath64 { get; }
        public string ProfilerPriority { get; }
        public string RevertRejitCallOrder { get; }
    }
}
