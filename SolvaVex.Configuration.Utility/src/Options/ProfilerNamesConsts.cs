/*
 * Four upper-case string constants naming profilers, one of them described as a multiplexer.
 */
namespace SolvaVex.Configuration.Utility.Options
{
    public static class ProfilerNamesConsts
    {
        public const string NewRelic = "NEWRELIC";
        public const string Dynatrace = "DYNATRACE";
        public const string Solvavex = "SOLVAVEX";
        public const string Ozcodemultiplexer = "OZCODEMULTIPLEXER";
    }
}
