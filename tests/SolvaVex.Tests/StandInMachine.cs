/*
 * Builds a fresh machine layout for each test: temp folders reached through the ProgramData,
 * ProgramFiles and windir environment variables, and HKEY_LOCAL_MACHINE keys wiped and refilled
 * through the registry API. A test calls Reset first, may seed another profiler with
 * InstallDynatrace or the NewRelic lines, runs the utility with RunUtility, then reads the outcome
 * through ApplicationHostConfig, ApplicationList, Environment and CrashDumpKeys. Those readers
 * build on Root, so they need Reset to have run. Parallel tests are disabled because the folders,
 * environment variables, registry and Console.Out are all process-wide.
 */
using System;
using System.IO;
using Microsoft.Win32;
using SolvaVex.Configuration.Utility;
using SolvaVex.Configuration.Utility.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvaVex.Tests
{
    /// <summary>
    /// A fresh stand-in Windows machine for each test: its folders (ProgramData, ProgramFiles, windir with
    /// IIS's applicationHost.config) and the registry keys a Windows machine with IIS holds. Mono reads
    /// MONO_REGISTRY_PATH once, so the registry is one folder for the run, reset through the registry API.
    /// </summary>
    internal static class StandInMachine
    {
        /// <summary>
        /// The static constructor runs before any member is used, so the variable is set before the
        /// first registry call; the GUID keeps separate runs apart.
        /// </summary>
        static StandInMachine()
        {
            System.Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "solvavex-tests-" + Guid.NewGuid(), "registry"));
        }

        public static string Root { get; private set; }

        /// <summary>
        /// Runs the utility through its own start, checks that it succeeded and returns what it printed.
        /// </summary>
        public static string RunUtility(params string[] args)
        {
            var output = new StringWriter();
            var standardOutput = Console.Out;
            // Console output is captured so tests can assert on what the utility printed.
            Console.SetOut(output);
            try
            {
                // A nonzero exit code fails the test here.
                Assert.Equal(0, Program.Main(args));
            }
            finally
            {
                // Restoring in finally keeps a failed run from leaving Console redirected for
                // later tests.
                Console.SetOut(standardOutput);
            }
            return output.ToString();
        }

        public static void Reset(bool withIIS = true)
        {
            // A new GUID per call gives each test empty folders without deleting the previous
            // ones.
            Root = Path.Combine(Path.GetTempPath(), "solvavex-tests-" + Guid.NewGuid());
            foreach (var folder in new[] { "ProgramData", "ProgramFiles", "windir" })
            {
                Directory.CreateDirectory(Path.Combine(Root, folder));
                System.Environment.SetEnvironmentVariable(folder, Path.Combine(Root, folder));
            }
            // The false argument makes deletion a no-op when the key is already absent, as on the
            // first reset.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
            // Only the key is created, empty; the handle is closed at once.
            Registry.LocalMachine.CreateSubKey(RegistryPaths.WER).Dispose();
            // With withIIS false, the IIS key and applicationHost.config are both absent.
            if (withIIS)
            {
                Registry.LocalMachine.CreateSubKey(RegistryPaths.IIS).SetValue("MajorVersion", 10);
                var config = Path.Combine(Root, "windir", "System32", "inetsrv", "config");
                Directory.CreateDirectory(config);
                // The copy comes from the machine folder beside the test binaries and throws if
                // that file is missing.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "machine", "windir", "System32", "inetsrv", "config", "applicationHost.config"),
                    Path.Combine(config, "applicationHost.config"));
            }
        }

        public static string ApplicationHostConfig => File.ReadAllText(Path.Combine(Root, "windir", "System32", "inetsrv", "config", "applicationHost.config"));

        public static string ApplicationList => File.ReadAllText(Path.Combine(Root, "ProgramData", "SolvaVex", "Applications.json"));

        public static string[] Environment(string path) => RegistryHelper.GetRegistryValues(path, "Environment");

        /// <summary>
        /// An absent LocalDumps key yields an empty array instead of null.
        /// </summary>
        public static string[] CrashDumpKeys => Registry.LocalMachine.OpenSubKey(RegistryPaths.WER + @"\LocalDumps")?.GetSubKeyNames() ?? new string[0];

        /// <summary>
        /// New Relic as it stands in an IIS service's environment before the agent is installed.
        /// </summary>
        public static readonly string[] NewRelic =
        {
            "COR_ENABLE_PROFILING=1",
            "COR_PROFILER={71DA0A04-7777-4EC6-9643-7D28B46A8A41}",
            @"COR_PROFILER_PATH_64=C:\NewRelic\NewRelic.Profiler.dll",
            "CORECLR_ENABLE_PROFILING=1",
            "CORECLR_PROFILER={71DA0A04-7777-4EC6-9643-7D28B46A8A41}",
            @"CORECLR_PROFILER_PATH_64=C:\NewRelic\NewRelic.Profiler.dll",
        };

        public static void InstallDynatrace()
        {
            // The empty value name writes the key's default value, matching how RegistryHelper
            // reads "".
            Registry.LocalMachine.CreateSubKey(RegistryPaths.DYNATRACE_PROFILER_64).SetValue("", @"C:\dynatrace\lib64\oneagentloader.dll");
            Registry.LocalMachine.CreateSubKey(RegistryPaths.DYNATRACE_PROFILER_32).SetValue("", @"C:\dynatrace\lib\oneagentloader.dll");
            var config = Path.Combine(Root, "ProgramData", "dynatrace", "oneagent", "agent", "config");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "ruxitagentproc.conf"), "tenant abc\ntenantToken secret-tenant-token\nserverAddress https://dynatrace.example\n");
        }
    }
}
