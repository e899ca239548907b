/*
 * Tests the status verb end to end, together with the two checks beneath it: whether a client's
 * profiler configuration is the agent's, and how a process diagnostic picks its token and judges
 * health. The end-to-end test enables the agent, then starts two renamed sleep processes, one with
 * a library preloaded under the agent's path, and matches the printed report. The unit tests build
 * RegistryClient and ProcessDiagnostic directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Options;
using Serilog;
using SolvaVex.Configuration.Utility;
using SolvaVex.Configuration.Utility.Client;
using SolvaVex.Configuration.Utility.Configuration;
using SolvaVex.Configuration.Utility.Manager;
using SolvaVex.Configuration.Utility.Options;
using Xunit;

namespace SolvaVex.Tests
{
    public class StatusTests
    {
        public StatusTests() => StandInMachine.Reset();

        private static string Status() => StandInMachine.RunUtility("status");

        /// <summary>
        /// Starts a copy of sleep under the given name, with a library copied to preload and mapped into it when given. It is
        /// no child of this process, whose own children Mono names by their full path.
        /// </summary>
        private static void StartChild(string name, string preload)
        {
            // The shell copies sleep under the given name. When AGENT is set, it copies the
            // library to that path, then starts the copy with LD_PRELOAD in a background subshell,
            // so it outlives the shell. With AGENT empty the copy is skipped and LD_PRELOAD is
            // empty.
            var command = $"cp /bin/sleep {name} && ([ -z \"$AGENT\" ] || cp \"$LIB\" \"$AGENT\") && (LD_PRELOAD=\"$AGENT\" exec \"$PWD/{name}\" 30 &)";
            // The command is wrapped in single quotes for sh -c, so a name must not contain a
            // single quote.
            var info = new ProcessStartInfo("/bin/sh", $"-c '{command}'") { UseShellExecute = false, WorkingDirectory = StandInMachine.Root };
            // The paths travel as environment variables rather than in the command text, so their
            // backslashes and spaces need no quoting there.
            info.EnvironmentVariables["AGENT"] = preload;
            info.EnvironmentVariables["LIB"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libpsapi.so");
            Process.Start(info).WaitForExit();
            // Waits up to about ten seconds (100 tries of 100 ms) for the background process to
            // appear. It returns quietly if the process never does, leaving the later asserts to
            // fail.
            for (var tries = 0; tries < 100 && Process.GetProcessesByName(name).Length == 0; tries++)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        [Fact]
        public void StatusShowsTheAgentDownToEachProcess()
        {
            // --iis Global adds w3wp.exe and sets both service keys, which the W3SVC and WAS
            // asserts check; absent.exe carries its own token tX.
            Assert.Equal(0, Program.Main(new[] { "enable", "-t", "T1", "--app-list", "svxloaded.exe;svxplain.exe;absent.exe,tX", "--iis", "Global" }));
            var agent = Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\SolvaVex\Agent\x64\SolvaVex.Profiler.dll");
            StartChild("svxloaded", agent);
            StartChild("svxplain", "");
            string report;
            try
            {
                report = Status();
            }
            finally
            {
                foreach (var child in Process.GetProcessesByName("svxloaded").Concat(Process.GetProcessesByName("svxplain")))
                {
                    child.Kill();
                }
            }

            Assert.Contains($"W3SVC Cor: {UtilityJobTests.AgentId} {agent}, the agent's configuration", report);
            Assert.Contains($"WAS CoreClr: {UtilityJobTests.AgentId} {agent}, the agent's configuration", report);
            Assert.Contains("IIS application pools: DefaultAppPool", report);
            // Only svxloaded has the library mapped at the agent's path, so only it reports the
            // agent as loaded.
            Assert.Matches(@"svxloaded.exe: enabled, machine token\s+process \d+: agent loaded,", report);
            Assert.Matches(@"svxplain.exe: enabled, machine token\s+process \d+: agent not loaded,", report);
            // absent.exe has no running process, and its own token shows as "own token".
            Assert.Matches(@"absent.exe: enabled, own token\s+no running process", report);
        }

        [Fact]
        public void StatusReportsAMachineWithoutTheAgent()
        {
            // With no IIS and no prior enable, the machine client has no profiler and the saved
            // list is empty.
            StandInMachine.Reset(withIIS: false);
            var report = Status();
            Assert.Contains("Machine Cor: no profiler", report);
            Assert.Contains("IIS was not found", report);
            Assert.Contains("Applications (0):", report);
        }

        private static ProfilerConfiguration Configuration(ProfilerType type, string id, string path32, string path64) =>
            new ProfilerConfiguration(type) { ProfilerId = id, ProfilerPath32 = path32, ProfilerPath64 = path64 };

        [Fact]
        public void ConfigurationMatchNeedsTypeIdAndPathsInAnyCase()
        {
            var options = new ProfilerOptions
            {
                CorConfiguration = Configuration(ProfilerType.Cor, "{A}", @"C:\x86\a.dll", @"C:\x64\a.dll"),
                CoreClrConfiguration = Configuration(ProfilerType.CoreClr, "{B}", @"C:\x86\b.dll", @"C:\x64\b.dll"),
                CorMultiplexerConfiguration = Configuration(ProfilerType.Cor, "{M}", @"C:\x86\m.dll", @"C:\x64\m.dll"),
                CoreClrMultiplexerConfiguration = Configuration(ProfilerType.CoreClr, "{M}", @"C:\x86\m.dll", @"C:\x64\m.dll"),
            };
            var logger = new LoggerConfiguration().CreateLogger();
            var muxManager = new MultiplexerManager(logger, Options.Create(new MultiplexerOptions { KnownProfilersDictionary = new Dictionary<string, string>() }));
            var client = new RegistryClient(logger, Options.Create(options), muxManager, RegistryPaths.W3SVC);

            // Id and paths compare ignoring case: "{a}" and "c:\X86\A.DLL" still match the Cor
            // configuration.
            Assert.True(client.IsConfigurationMatch(Configuration(ProfilerType.Cor, "{a}", @"c:\X86\A.DLL", @"C:\x64\a.dll")));
            // The multiplexer's configuration also counts as the agent's.
            Assert.True(client.IsConfigurationMatch(Configuration(ProfilerType.CoreClr, "{M}", @"C:\x86\m.dll", @"C:\x64\m.dll")));
            // The Cor id and paths under the CoreClr type do not match, so the type must agree as
            // well.
            Assert.False(client.IsConfigurationMatch(Configuration(ProfilerType.CoreClr, "{A}", @"C:\x86\a.dll", @"C:\x64\a.dll")));
            Assert.False(client.IsConfigurationMatch(Configuration(ProfilerType.Cor, "{A}", @"C:\x86\a.dll", @"C:\other\a.dll")));
            // A missing 32-bit path fails the match even though the 64-bit path agrees.
            Assert.False(client.IsConfigurationMatch(Configuration(ProfilerType.Cor, "{A}", null, @"C:\x64\a.dll")));
        }

        [Fact]
        public void DiagnosticPrefersTheApplicationsTokenAndNeedsAllThreeToBeOk()
        {
            // Keys as the process environment holds them; the token here is the machine-wide one.
            var variables = new StringDictionary { ["SolvaVex_Agent_Token"] = "machine", ["SolvaVex_Agent_ServerAddress"] = "https://server" };
            var diagnostic = new ProcessManager.ProcessDiagnostic
            {
                Configuration = new ApplicationConfiguration { AgentToken = "own" },
                EnvironmentVariables = variables,
                AgentModule = new ProcessManager.Module("a.dll", "/a.dll", IntPtr.Zero, 0),
            };
            // The application's own token wins over the machine token, and a loaded module, token
            // and address together make IsOk true.
            Assert.Equal("own", diagnostic.AgentToken);
            Assert.True(diagnostic.IsOk);

            // An empty own token falls back to the token from the environment.
            diagnostic.Configuration.AgentToken = "";
            Assert.Equal("machine", diagnostic.AgentToken);
            // Without the server address IsOk turns false. With it restored, dropping the agent
            // module turns IsOk false as well.
            variables.Remove("SolvaVex_Agent_ServerAddress");
            Assert.False(diagnostic.IsOk);
            variables["SolvaVex_Agent_ServerAddress"] = "https://server";
            diagnostic.AgentModule = null;
            Assert.False(diagnostic.IsOk);
        }
    }
}
