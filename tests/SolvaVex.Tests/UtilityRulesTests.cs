using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using Serilog;
using SolvaVex.Configuration.Utility.Arguments;
using SolvaVex.Configuration.Utility.Configuration;
using SolvaVex.Configuration.Utility.Manager;
using SolvaVex.Configuration.Utility.Options;
using Xunit;

namespace SolvaVex.Tests
{
    /// <summary>
    /// The rules that the utility's verbs rest on.
    /// </summary>
    public class UtilityRulesTests
    {
        /// <summary>
        /// One logger for all tests; with no sinks configured it writes nothing.
        /// </summary>
        private static readonly ILogger Logger = new LoggerConfiguration().CreateLogger();

        public UtilityRulesTests() => StandInMachine.Reset();

        [Fact]
        public void AppListSkipsEmptySegmentsAndDefaultsTheToken()
        {
            // Segments split on ';' and fields on ','. The empty segment between ";;" is skipped,
            // a third field is ignored, and a missing token becomes an empty string.
            var arguments = new EnableArguments { AppList = "1.dll,t1,extra;;3.exe" };
            Assert.Equal(new[] { ("1.dll", "t1"), ("3.exe", "") }, arguments.GetAppListTuple());
            // A list never set yields an empty result, not an exception.
            Assert.Empty(new EnableArguments().GetAppListTuple());
        }

        [Fact]
        public void EnsureAppInAppListAddsFirstOnlyWhenAbsent()
        {
            var arguments = new EnableArguments { AppList = "W3WP.exe,own;b.dll" };
            // The name check ignores case, so W3WP.exe already counts and the list stays as it
            // was.
            arguments.EnsureAppInAppList("w3wp.exe");
            Assert.Equal("W3WP.exe,own;b.dll", arguments.AppList);
            // An absent app goes in front, with its token after a comma.
            arguments.EnsureAppInAppList("c.exe", "t");
            Assert.Equal("c.exe,t;W3WP.exe,own;b.dll", arguments.AppList);

            var empty = new EnableArguments();
            // A blank token adds the name alone, without a comma.
            empty.EnsureAppInAppList("w3wp.exe", " ");
            Assert.Equal("w3wp.exe", empty.AppList);
        }

        [Fact]
        public void KeyNamesCarryTheRuntimeAndTheProfilerName()
        {
            // A profiler name goes between the runtime prefix and the key's suffix.
            var named = ProfilerType.CoreClr.GetKeys("X");
            Assert.Equal("CORECLR_X_PROFILER_PATH_64", named.ProfilerPath64);
            Assert.Equal("CORECLR_X_REVERT_REJIT_CALL_ORDER", named.RevertRejitCallOrder);
            // A blank name gives the plain runtime keys.
            var plain = ProfilerType.Cor.GetKeys(" ");
            Assert.Equal(new[] { "COR_ENABLE_PROFILING", "COR_PROFILER", "COR_PROFILER_PATH", "COR_PROFILER_PATH_32", "COR_PROFILER_PATH_64", "COR_PRIORITY" },
                new[] { plain.EnableProfiling, plain.ProfilerId, plain.ProfilerPath, plain.ProfilerPath32, plain.ProfilerPath64, plain.ProfilerPriority });
            Assert.Equal("COR_PROFILERS", ProfilerType.Cor.GetProfilersListKey());
            Assert.Equal("CORECLR_PROFILERS", ProfilerType.CoreClr.GetProfilersListKey());
        }

        [Fact]
        public void SavedExternalSettingsAreKeptPerKeyAndTheFileGoesWithTheLast()
        {
            var path = Path.Combine(StandInMachine.Root, "ProgramData", "mux", "cor.json");
            var manager = new MultiplexerManager(Logger, Options.Create(new MultiplexerOptions
            {
                KnownProfilersDictionary = new Dictionary<string, string>(),
                CorConfigurationPath = path,
            }));

            // Entries share one file but are kept per key, and a later store for a key replaces
            // the earlier one: Env ends with {C}, not {A}. A key never stored gives null.
            manager.StoreConfigurationToFile(new ProfilerConfiguration(ProfilerType.Cor) { ProfilerId = "{A}" }, "Env");
            manager.StoreConfigurationToFile(new ProfilerConfiguration(ProfilerType.Cor) { ProfilerId = "{B}" }, "W3SVC");
            manager.StoreConfigurationToFile(new ProfilerConfiguration(ProfilerType.Cor) { ProfilerId = "{C}" }, "Env");
            Assert.Equal("{C}", manager.TryGetConfigurationFromFile(ProfilerType.Cor, "Env").ProfilerId);
            Assert.Null(manager.TryGetConfigurationFromFile(ProfilerType.Cor, "WAS"));

            // Removing one key keeps the others, and removing the last one deletes the file.
            manager.RemoveConfiguration(ProfilerType.Cor, "Env");
            Assert.Null(manager.TryGetConfigurationFromFile(ProfilerType.Cor, "Env"));
            Assert.Equal("{B}", manager.TryGetConfigurationFromFile(ProfilerType.Cor, "W3SVC").ProfilerId);
            manager.RemoveConfiguration(ProfilerType.Cor, "W3SVC");
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void FillValuesNamesTheProfilerAndFindsItsPathsByClsid()
        {
            var manager = new MultiplexerManager(Logger, Options.Create(new MultiplexerOptions
            {
                KnownProfilersDictionary = new Dictionary<string, string> { ["{N}"] = ProfilerNamesConsts.NewRelic },
            }));
            // The CLSID key's default value supplies the profiler's DLL path.
            Registry.LocalMachine.CreateSubKey(RegistryPaths.CLSID.Replace("[CLSID]", "{U}")).SetValue("", @"C:\u.dll");

            var unknown = new ProfilerConfiguration(ProfilerType.Cor) { ProfilerId = "{U}" };
            // An id missing from KnownProfilersDictionary is named UNKNOWN with rejit order 0, and
            // both paths come from its CLSID key.
            manager.FillValues(unknown);
            Assert.Equal(("UNKNOWN", "0", @"C:\u.dll", @"C:\u.dll"), (unknown.ProfilerName, unknown.RevertRejitCallOrder, unknown.ProfilerPath32, unknown.ProfilerPath64));

            var known = new ProfilerConfiguration(ProfilerType.Cor) { ProfilerId = "{N}", ProfilerPath64 = @"C:\n.dll" };
            // A known id takes its name from the dictionary and rejit order 1. The 32-bit path
            // stays null, as {N} has no CLSID key here.
            manager.FillValues(known);
            Assert.Equal(("NEWRELIC", "1", null), (known.ProfilerName, known.RevertRejitCallOrder, known.ProfilerPath32));
        }

        [Fact]
        public void IISModuleIsAddedUpdatedAndRemoved()
        {
            var options = new HttpModuleOptions { HttpModuleName = "M", Type = "T, A", PreConditions = "managedHandler" };
            var manager = new IISServerManager(Logger, Options.Create(options));

            // A second AddModule for the same name updates preCondition but keeps the type first
            // written, and leaves a single entry.
            manager.AddModule();
            Assert.Contains("<add name=\"M\" type=\"T, A\" preCondition=\"managedHandler\" />", StandInMachine.ApplicationHostConfig);
            options.PreConditions = "managedHandler,runtimeVersionv4.0";
            options.Type = "Other, B";
            manager.AddModule();
            Assert.Contains("<add name=\"M\" type=\"T, A\" preCondition=\"managedHandler,runtimeVersionv4.0\" />", StandInMachine.ApplicationHostConfig);
            Assert.Single(StandInMachine.ApplicationHostConfig.Split('\n'), line => line.Contains("name=\"M\""));

            // Removal matches the name ignoring case, so "m" removes "M", while other modules such
            // as UrlRoutingModule-4.0 stay.
            options.HttpModuleName = "m";
            manager.RemoveModule();
            Assert.DoesNotContain("name=\"M\"", StandInMachine.ApplicationHostConfig);
            Assert.Contains("UrlRoutingModule-4.0", StandInMachine.ApplicationHostConfig);
            Assert.Equal(new[] { "DefaultAppPool" }, manager.GetApplicationPoolNames());
        }

        [Fact]
        public void IISModuleFailsWithoutApplicationHostConfig()
        {
            StandInMachine.Reset(withIIS: false);
            var manager = new IISServerManager(Logger, Options.Create(new HttpModuleOptions { HttpModuleName = "M" }));
            // Without IIS there is no applicationHost.config, and AddModule throws an IO exception
            // instead of creating the file.
            Assert.ThrowsAny<IOException>(() => manager.AddModule());
        }

        [Fact]
        public void CrashDumpKeysAreMadeKeptAndDeleted()
        {
            var manager = new CrashDumpManager(Logger);
            var localDumps = Registry.LocalMachine.CreateSubKey(RegistryPaths.WER + @"\LocalDumps");
            // A dump key the utility did not make has no CreatedBySolvaVex value and must survive
            // both calls.
            localDumps.CreateSubKey("own.exe").SetValue("DumpFolder", @"C:\own");

            manager.Enable("a.exe");
            manager.Enable("own.exe");
            var made = localDumps.OpenSubKey("a.exe");
            // Keys made by Enable get DumpCount 3, DumpType 2 and a CreatedBySolvaVex marker of 1.
            Assert.Equal((3, 2, 1), ((int)made.GetValue("DumpCount"), (int)made.GetValue("DumpType"), (int)made.GetValue("CreatedBySolvaVex")));
            // DumpFolder is stored unexpanded, as the read with DoNotExpandEnvironmentNames shows,
            // so it follows each machine's %PROGRAMDATA%.
            Assert.Equal(@"%PROGRAMDATA%\SolvaVex\Dumps\a.exe", localDumps.OpenSubKey("a.exe").GetValue("DumpFolder", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
            // Enabling an existing key leaves it without the marker.
            Assert.Null(localDumps.OpenSubKey("own.exe").GetValue("CreatedBySolvaVex"));

            manager.Disable("a.exe");
            manager.Disable("own.exe");
            // Disable deletes only the keys that carry the marker.
            Assert.Equal(new[] { "own.exe" }, localDumps.GetSubKeyNames());
        }

        [Fact]
        public void CrashDumpsNeedTheWerKey()
        {
            // Without the WER key, Enable creates nothing rather than building the whole path.
            Registry.LocalMachine.DeleteSubKeyTree(RegistryPaths.WER);
            new CrashDumpManager(Logger).Enable("a.exe");
            Assert.Null(Registry.LocalMachine.OpenSubKey(RegistryPaths.WER));
        }

        [Fact]
        public void ApplicationListIsReplacedOrMerged()
        {
            var path = Path.Combine(StandInMachine.Root, "ProgramData", "apps", "list.json");
            var manager = new ApplicationManager(Logger, new CrashDumpManager(Logger), Options.Create(new ApplicationConfigurationOptions { Path = path }));

            // The default Enable replaces the saved list, and a null token is accepted.
            manager.Enable(new[] { ("a.exe", "tA"), ("b.exe", null) });
            // With false it merges: a.exe keeps tA even though null is passed now, and c.exe is
            // added after the existing entries.
            manager.Enable(new[] { ("a.exe", (string)null), ("c.exe", "tC") }, false);
            var merged = manager.LoadApplicationConfigurations();
            Assert.Equal(new[] { "a.exe", "b.exe", "c.exe" }, merged.Keys);
            Assert.Equal("tA", merged["a.exe"].AgentToken);

            // Disabling an unknown name is ignored; disabled entries stay in the list while
            // removed ones go.
            manager.Disable(new[] { "b.exe", "missing.exe" });
            manager.Remove(new[] { "c.exe" });
            var changed = manager.LoadApplicationConfigurations();
            Assert.Equal(new[] { "a.exe", "b.exe" }, changed.Keys);
            Assert.False(changed["b.exe"].IsEnabled);

            // A replacing Enable drops every other entry, disabled ones included.
            manager.Enable(new[] { ("d.exe", (string)null) });
            Assert.Equal(new[] { "d.exe" }, manager.LoadApplicationConfigurations().Keys);
        }
    }
}
