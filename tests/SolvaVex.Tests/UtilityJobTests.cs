using System.IO;
using System.Linq;
using Microsoft.Win32;
using SolvaVex.Configuration.Utility;
using SolvaVex.Configuration.Utility.Configuration;
using Xunit;

namespace SolvaVex.Tests
{
    /// <summary>
    /// The utility's verbs, run through Program's own start on the stand-in machine.
    /// </summary>
    public class UtilityJobTests
    {
        /// <summary>
        /// Shared with StatusTests; these must equal the ids the utility writes from its
        /// settings.json.
        /// </summary>
        internal const string AgentId = "{5A1D7E2C-3B4F-4C8E-9D21-6F0A7B3C8E15}";
        internal const string MultiplexerId = "{9E2B4C71-0D5A-4F3E-8B6C-2A7D1E9F4B30}";
        /// <summary>
        /// Must equal the profiler id held in StandInMachine.NewRelic, since the chained keys below
        /// are checked against it.
        /// </summary>
        private const string NewRelicId = "{71DA0A04-7777-4EC6-9643-7D28B46A8A41}";

        public UtilityJobTests() => StandInMachine.Reset();

        private static string Run(params string[] args) => StandInMachine.RunUtility(args);

        [Fact]
        public void EnableInstallsTheAgentWithIIS()
        {
            // a.exe has its own token tA and b.dll none. --iis adds w3wp.exe, and --crash-dump
            // Global makes dump keys.
            Run("enable", "-t", "T1", "--app-list", "a.exe,tA;b.dll", "--crash-dump", "Global", "--iis", "Global");

            var list = StandInMachine.ApplicationList;
            Assert.Contains("{\"applicationDllOrExeName\":\"a.exe\",\"isEnabled\":true,\"agentToken\":\"tA\"}", list);
            Assert.Contains("\"b.dll\"", list);
            Assert.Contains("\"w3wp.exe\"", list);
            // Dump keys appear for a.exe, w3wp.exe and also dotnet.exe, but none for b.dll.
            Assert.Equal(new[] { "a.exe", "dotnet.exe", "w3wp.exe" }, StandInMachine.CrashDumpKeys.OrderBy(key => key));
            Assert.Contains("<add name=\"SolvaVexHttpModule\" type=\"SolvaVex.IIS.HttpModule.InterceptionHttpModule, SolvaVex.IIS.HttpModule", StandInMachine.ApplicationHostConfig);
            foreach (var path in new[] { RegistryPaths.W3SVC, RegistryPaths.WAS })
            {
                Assert.Contains("COR_PROFILER=" + AgentId, StandInMachine.Environment(path));
                Assert.Contains("CORECLR_PROFILER=" + AgentId, StandInMachine.Environment(path));
            }
        }

        [Fact]
        public void EnableWithoutIISOnTheMachineSkipsIt()
        {
            StandInMachine.Reset(withIIS: false);
            // Asking for IIS here only warns: w3wp.exe stays out of the list and W3SVC gets
            // nothing.
            Run("enable", "-t", "T1", "--app-list", "a.exe", "--iis", "Global");

            Assert.DoesNotContain("w3wp.exe", StandInMachine.ApplicationList);
            Assert.Empty(StandInMachine.Environment(RegistryPaths.W3SVC));
        }

        [Fact]
        public void EnableChainsNewRelicThroughTheMultiplexer()
        {
            // W3SVC starts with NewRelic as its profiler, so enable must chain it rather than
            // replace it.
            RegistryHelper.SetRegistryVariable(RegistryPaths.W3SVC, "Environment", StandInMachine.NewRelic);
            Run("enable", "-t", "T1", "--app-list", "a.exe", "--iis", "Global");

            var environment = StandInMachine.Environment(RegistryPaths.W3SVC);
            // The multiplexer takes COR_PROFILER, while the agent and NewRelic keep their values
            // under keys that carry their names. The chain lists SOLVAVEX before NEWRELIC.
            Assert.Contains("COR_PROFILER=" + MultiplexerId, environment);
            Assert.Contains("COR_NEWRELIC_PROFILER=" + NewRelicId, environment);
            Assert.Contains(@"COR_NEWRELIC_PROFILER_PATH_64=C:\NewRelic\NewRelic.Profiler.dll", environment);
            // NewRelic's rejit call order flag is set to 1, as FillValues gives for that known
            // profiler.
            Assert.Contains("COR_NEWRELIC_REVERT_REJIT_CALL_ORDER=1", environment);
            Assert.Contains("CORECLR_SOLVAVEX_PROFILER=" + AgentId, environment);
            Assert.Contains("COR_PROFILERS=SOLVAVEX;NEWRELIC", environment);
            Assert.Contains("CORECLR_PROFILERS=SOLVAVEX;NEWRELIC", environment);
            // WAS had no other profiler: the agent alone.
            Assert.Contains("COR_PROFILER=" + AgentId, StandInMachine.Environment(RegistryPaths.WAS));

            // A second install finds the multiplexer and leaves the chain as it is.
            Run("enable", "-t", "T2", "--app-list", "a.exe", "--iis", "Global");
            Assert.Equal(environment, StandInMachine.Environment(RegistryPaths.W3SVC));
        }

        [Fact]
        public void DisableRestoresTheChainedProfilerAndRemovesTheAgent()
        {
            RegistryHelper.SetRegistryVariable(RegistryPaths.W3SVC, "Environment", StandInMachine.NewRelic);
            Run("enable", "-t", "T1", "--app-list", "a.exe", "--crash-dump", "Global", "--iis", "Global");
            Run("disable");

            // Disable leaves W3SVC with exactly NewRelic's original lines, compared sorted so
            // their order does not matter.
            Assert.Equal(StandInMachine.NewRelic.OrderBy(line => line), StandInMachine.Environment(RegistryPaths.W3SVC).OrderBy(line => line));
            Assert.Empty(StandInMachine.Environment(RegistryPaths.WAS));
            Assert.DoesNotContain("SolvaVexHttpModule", StandInMachine.ApplicationHostConfig);
            Assert.Empty(StandInMachine.CrashDumpKeys);
            // The app stays in the list, marked not enabled.
            Assert.Contains("{\"applicationDllOrExeName\":\"a.exe\",\"isEnabled\":false", StandInMachine.ApplicationList);
            // Saved external profiler files are deleted once no key needs them.
            Assert.Empty(Directory.GetFiles(Path.Combine(StandInMachine.Root, "ProgramData", "SolvaVex"), "ExternalProfiler*"));
        }

        [Fact]
        public void DynatraceIsSetUpAndRemoved()
        {
            StandInMachine.InstallDynatrace();
            var output = Run("enable", "-t", "T1", "--app-list", "a.exe;b.dll");

            // The output must name DT_TENANTTOKEN but never print the value StandInMachine
            // installed for it.
            Assert.Contains("DT_TENANTTOKEN", output);
            Assert.DoesNotContain("secret-tenant-token", output);

            var blacklist = Registry.LocalMachine.OpenSubKey(RegistryPaths.DYNATRACE_BLACKLIST);
            // Each listed app is blacklisted for Dynatrace, and disable clears every such value.
            Assert.Equal("BLACKLISTED", blacklist.GetValue("a.exe"));
            Assert.Equal("BLACKLISTED", blacklist.GetValue("b.dll"));
            var saved = File.ReadAllText(Path.Combine(StandInMachine.Root, "ProgramData", "SolvaVex", "ExternalProfiler.Cor.json"));
            // The Cor file keeps Dynatrace's settings under the key "Env".
            Assert.Contains("\"Env\":{\"ProfilerType\":0,\"ProfilerName\":\"DYNATRACE\"", saved);

            Run("disable");
            Assert.Empty(Registry.LocalMachine.OpenSubKey(RegistryPaths.DYNATRACE_BLACKLIST).GetValueNames());
            Assert.Empty(Directory.GetFiles(Path.Combine(StandInMachine.Root, "ProgramData", "SolvaVex"), "ExternalProfiler*"));
        }

        [Fact]
        public void AppAddsDisablesAndRemovesOneApplication()
        {
            Run("enable", "-t", "T1", "--app-list", "a.exe,tA;b.dll", "--crash-dump", "Global");
            Run("app", "c.exe", "-t", "tC");
            Run("app", "a.exe", "-d");
            Run("app", "b.dll", "-r");

            var list = StandInMachine.ApplicationList;
            // Disabling a.exe keeps its token, c.exe added by the app verb keeps its own token,
            // and removing b.dll drops it entirely.
            Assert.Contains("{\"applicationDllOrExeName\":\"a.exe\",\"isEnabled\":false,\"agentToken\":\"tA\"}", list);
            Assert.Contains("{\"applicationDllOrExeName\":\"c.exe\",\"isEnabled\":true,\"agentToken\":\"tC\"}", list);
            Assert.DoesNotContain("b.dll", list);
            // The app runs come without --crash-dump, so dumps are off and no dump key is left
            // from the first run.
            Assert.Empty(StandInMachine.CrashDumpKeys);
        }

        [Fact]
        public void WrongInputFails()
        {
            // A bare enable and an unknown verb both fail in parsing and return non-zero.
            Assert.NotEqual(0, Program.Main(new[] { "enable" }));
            Assert.NotEqual(0, Program.Main(new[] { "unknown" }));
        }
    }
}
