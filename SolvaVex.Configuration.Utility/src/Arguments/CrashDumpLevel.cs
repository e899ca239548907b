/*
 * Values of the --crash-dump option on the app and enable verbs.
 */
namespace SolvaVex.Configuration.Utility.Arguments
{
    public enum CrashDumpLevel
    {
        None,
        Global
    }
}
