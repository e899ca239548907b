/*
 * Holds the enable verb's options and reads and edits the app-list string. AppList is the only
 * store: GetAppListTuple parses it again on every call, HasAppInAppList and EnsureAppInAppList go
 * through that parser, and AddAppToAppList rewrites the string, so later parses see any added
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommandLine;

namespace SolvaVex.Configuration.Utility.Arguments
{
    [Verb("enable", HelpText = "Enable profiling.")]
    public class EnableArguments
    {
        [Option('t', "token", Required = true, HelpText = "SolvaVex agent token.")]
        public string SolvaVexAgentToken { get; set; }

        [Option("server-address", 
            Required = false,
            Default = "https://agent-service.example/",
            HelpText = "SolvaVex server address.")]
        public string SolvaVexAgentAddress { get; set; }

        [Option("iis", Required = false, Default = ConfigureIISLevel.None, HelpText = "Enable IIS profiling.")]
        public ConfigureIISLevel ConfigureIISLevel { get; set; }
  
        [Option("app-list", Required = false, 
            HelpText = "List of applications. Can be dll or exe. " + 
                       "To separate applications, use semicolon, to add custom token for application, use comma. Token is optional. " +
                       "For example : \"1.dll,first_token;2.exe,second_token;3.exe;4.dll\"")]
        public string AppList
        {
            get;
            set;
        }

        [Option('d', 
            "developer", 
            HelpText = "Use developer mode.")]
        public bool IsDeveloperMode { get; set; }

        [Option("crash-dump", Required = false, HelpText = "Enable crash dump for applications.")]
        public CrashDumpLevel IsCrashDumpEnabled { get; set; }

        /// <summary>
        /// Splits on ';' into entries, then on ',' into name and token; for example
        /// "1.dll,t1;2.exe" gives (1.dll, t1) and (2.exe, ""). Text after a second comma is
        /// ignored, and names are not trimmed.
        /// </summary>
        internal (string AppName, string Token)[] GetAppListTuple()
        {
            if (string.IsNullOrWhiteSpace(AppList))
            {
                return Array.Empty<(string AppName, string Token)>();
            }

            return AppList.Split(';')
                .Where(s => s.Length > 0)
                .Select(s =>
                {
                    var tokens = s.Split(',');
                    return tokens.Length is 1 ? (tokens[0], "") : (tokens[0], tokens[1]);
                })
                .ToArray();
        }

        /// <summary>
        /// Matches names ordinally, ignoring case and tokens, so "APP.EXE" finds "app.exe,tok".
        /// </summary>
        internal bool HasAppInAppList(string appName)
        {
            return GetAppListTuple()
                .Select(x => x.AppName)
                .Any(x => x.Equals(appName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Prepends the entry: with AppList "b.exe", adding a.dll with token t gives
        /// "a.dll,t;b.exe". A blank or null token adds the bare name.
        /// </summary>
        internal void AddAppToAppList(string appName, string token = null)
        {
            var app = appName;
            if (!string.IsNullOrWhiteSpace(token))
            {
                app += "," + token;
            }

            if (string.IsNullOrEmpty(AppList))
            {
                AppList = app;
                return;
            }

            AppList = app + ";" + AppList;
        }

        /// <summary>
        /// Adds only names that are absent; an existing entry keeps its token even when a different
        /// one is passed.
        /// </summary>
        internal void EnsureAppInAppList(string appName, string token = null)
        {
            if (!HasAppInAppList(appName))
            {
                AddAppToAppList(appName, token);
            }
        }
    }
}
