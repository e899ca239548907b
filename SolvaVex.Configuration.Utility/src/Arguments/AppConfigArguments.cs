/*
 * Defines the command-line shape of the app verb: a required positional exe or dll name, plus
 * options for a per-app token, removal, disabling profiling and a crash-dump level. When
 * --crash-dump is omitted, the level stays None, the enum's zero value.
 */
using System.Linq;
using CommandLine;

namespace SolvaVex.Configuration.Utility.Arguments
{
    [Verb("app", HelpText = "Configure applications list.")]
    public class AppConfigArguments
    {
        [Value(0, HelpText = "File name (exe or dll)", Required = true)]
        public string ApplicationDllOrExeName { get; set; }

        [Option('t', "token", Required = false, HelpText = "SolvaVex agent token.")]
        public string SolvaVexAgentToken { get; set; }

        [Option('r', "remove", Required = false, HelpText = "Remove an app from the list.")]
        public bool Remove { get; set; }

        [Option('d', "disable", Required = false, HelpText = "Disable the profiling for a specifc app.")]
        public bool Disable { get; set; }

        [Option("crash-dump", Required = false, HelpText = "Enable crash dump for this application.")]
        public CrashDumpLevel IsCrashDumpEnabled { get; set; }
    }
}
