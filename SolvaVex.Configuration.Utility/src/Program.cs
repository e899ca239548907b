/*
 * Command-line entry of the configuration utility: it parses one of the verbs enable, disable,
 * status or app, and runs it on a Program built from settings.json beside the executable. Enable
 * records the apps and sets the profiler in the machine environment. When IIS is asked for and
 * present, it also adds the HTTP module and sets the profiler for the W3SVC and WAS service keys.
 * Disable undoes this for every app in the saved list, and app changes a single entry. Status only
 * reads and prints: machine variables, each client's profilers, IIS pools and each listed app's
 * running processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CommandLine;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Serilog;
using SolvaVex.Configuration.Utility.Arguments;
using SolvaVex.Configuration.Utility.Client;
using SolvaVex.Configuration.Utility.Configuration;
using SolvaVex.Configuration.Utility.Manager;
using SolvaVex.Configuration.Utility.Options;

namespace SolvaVex.Configuration.Utility
{
    /// <summary>
    /// Each verb builds its own Program, so option changes one verb makes never reach another run
    /// in the same process.
    /// </summary>
    public class Program
    {
        private readonly ILogger _logger;
        private readonly ProfilerOptions _profilerOptions;
        /// <summary>
        /// The options objects stay shared with the managers built from them, so edits that Enable
        /// and App make after construction are still seen by those managers.
        /// </summary>
        private readonly MultiplexerOptions _multiplexerOptions;
        private readonly ApplicationConfigurationOptions _applicationOptions;
        private readonly MultiplexerManager _muxManager;
        private readonly ApplicationManager _applicationManager;
        private readonly IISServerManager _iisServerManager;

        /// <summary>
        /// Loads settings.json from beside the exe; environment variables in its values are expanded.
        /// </summary>
        private Program()
        {
            // The file is found by the app's base directory, not the working directory. A missing
            // file or malformed JSON throws before any verb runs.
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json")));
            // Every string value at any depth is expanded, e.g. a value holding %ProgramData% gets
            // the machine's folder. This runs before the ToObject calls below, so every options
            // object receives expanded values.
            foreach (var value in settings.Descendants().OfType<JValue>().Where(value => value.Type == JTokenType.String))
            {
                value.Value = Environment.ExpandEnvironmentVariables((string)value.Value);
            }

            _logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            // A section missing from settings.json makes the indexer give null, and the ToObject
            // call on it then throws.
            _profilerOptions = settings[nameof(ProfilerOptions)].ToObject<ProfilerOptions>();
            _multiplexerOptions = settings[nameof(MultiplexerOptions)].ToObject<MultiplexerOptions>();
            _applicationOptions = settings[nameof(ApplicationConfigurationOptions)].ToObject<ApplicationConfigurationOptions>();
            // Options.Create wraps this very object rather than a copy, so DeveloperMode, which
            // Enable sets after this line, still reaches the multiplexer manager.
            _muxManager = new MultiplexerManager(_logger, Microsoft.Extensions.Options.Options.Create(_multiplexerOptions));
            _applicationManager = new ApplicationManager(_logger, new CrashDumpManager(_logger), Microsoft.Extensions.Options.Options.Create(_applicationOptions));
            _iisServerManager = new IISServerManager(_logger, Microsoft.Extensions.Options.Options.Create(settings[nameof(HttpModuleOptions)].ToObject<HttpModuleOptions>()));
        }

        public static int Main(string[] args)
        {
            // A parse failure or an unknown verb maps to exit code 1 without constructing Program,
            // so settings.json is never read in that case.
            return Parser.Default.ParseArguments<EnableArguments, DisableArguments, StatusArguments, AppConfigArguments>(args)
                .MapResult(
                    (EnableArguments arguments) => new Program().Enable(arguments),
                    (DisableArguments arguments) => new Program().Disable(),
                    (StatusArguments arguments) => new Program().Status(),
                    (AppConfigArguments arguments) => new Program().App(arguments),
                    errors => 1);
        }

        /// <summary>
        /// IIS counts as installed when its registry key can be opened. The key is disposed at
        /// once, since only its presence matters; disposing a null key is skipped by using.
        /// </summary>
        private static bool IsIISInstalled
        {
            get
            {
                using (var key = RegistryHelper.GetRegistryKey(RegistryPaths.IIS))
                {
                    return key != null;
                }
            }
        }

        /// <summary>
        /// A new client on each call; all of them share _muxManager and the same _profilerOptions
        /// object.
        /// </summary>
        private EnvironmentVariablesClient CreateEnvironmentVariablesClient() =>
            new EnvironmentVariablesClient(_logger, Microsoft.Extensions.Options.Options.Create(_profilerOptions), _muxManager);

        /// <summary>
        /// One registry client per IIS service key, W3SVC first and then WAS. Status pairs its
        /// names with this order.
        /// </summary>
        private RegistryClient[] CreateIISClients() => new[] { RegistryPaths.W3SVC, RegistryPaths.WAS }
            .Select(path => new RegistryClient(_logger, Microsoft.Extensions.Options.Options.Create(_profilerOptions), _muxManager, path))
            .ToArray();

        private int Enable(EnableArguments arguments)
        {
            // Arguments overwrite the values loaded from settings.json before any client or
            // manager reads them.
            _profilerOptions.SolvaVexAgentToken = arguments.SolvaVexAgentToken;
            _profilerOptions.SolvaVexAgentServerAddress = arguments.SolvaVexAgentAddress;
            _multiplexerOptions.DeveloperMode = arguments.IsDeveloperMode;
            // Only the Global crash-dump level turns dumps on; any other level leaves them off,
            // and the same rule holds for IIS below.
            _applicationOptions.IsCrashDumpEnabled = arguments.IsCrashDumpEnabled == CrashDumpLevel.Global;

            var configureIIS = arguments.ConfigureIISLevel == ConfigureIISLevel.Global;
            // Asking for IIS on a machine without it only warns, so enable still completes and
            // returns 0.
            if (configureIIS && !IsIISInstalled)
            {
                _logger.Warning("IIS was not found, skipping IIS configuration");
                configureIIS = false;
            }
            if (configureIIS)
            {
                // IIS's worker process runs the sites.
                arguments.EnsureAppInAppList("w3wp.exe");
            }

            // Pairs of app name and token, with an empty token where none is given, e.g.
            // "a.exe,tA;b.dll" gives (a.exe, tA) and (b.dll, ""). It is read after w3wp.exe was
            // added, so IIS's worker gets an entry like any listed app.
            var appList = arguments.GetAppListTuple();
            var environmentVariablesClient = CreateEnvironmentVariablesClient();
            // The machine environment is configured first, then the saved list. Enable's default
            // form replaces the list rather than merging into it.
            environmentVariablesClient.SetGlobalVariables();
            environmentVariablesClient.SetProfiler(true, appList);
            _applicationManager.Enable(appList);

            // configureIIS is false here when IIS was missing, so neither the module nor the
            // service keys are touched.
            if (configureIIS)
            {
                _iisServerManager.AddModule();
                foreach (var client in CreateIISClients())
                {
                    client.SetProfiler(true, appList);
                }
            }
            // Always 0: failures surface as exceptions from Main, not as exit codes.
            return 0;
        }

        private int Disable()
        {
            // The saved list, not any argument, decides which apps are cleaned up, so apps added
            // later by the app verb are covered too.
            var appNames = _applicationManager.LoadApplicationConfigurations().Keys.ToArray();
            var environmentVariablesClient = CreateEnvironmentVariablesClient();
            environmentVariablesClient.RemoveProfiler(true, appNames);
            environmentVariablesClient.RemoveGlobalVariables();

            // IIS presence is checked again, not remembered from enable. A machine without IIS now
            // skips the module and the service keys.
            if (IsIISInstalled)
            {
                _iisServerManager.RemoveModule();
                foreach (var client in CreateIISClients())
                {
                    client.RemoveProfiler(true, appNames);
                }
            }

            // The list is changed last, after the profiler entries that used its names were
            // removed. The entries stay in the file, marked not enabled.
            _applicationManager.Disable(appNames);
            return 0;
        }

        private int App(AppConfigArguments arguments)
        {
            // Crash dumps follow this call's level, not the level given at enable.
            _applicationOptions.IsCrashDumpEnabled = arguments.IsCrashDumpEnabled == CrashDumpLevel.Global;
            var appNames = new[] { arguments.ApplicationDllOrExeName };
            // Remove wins over Disable when both flags are set. With neither, the one app is
            // enabled with false, which merges it into the list and keeps the other entries.
            if (arguments.Remove)
            {
                _applicationManager.Remove(appNames);
            }
            else if (arguments.Disable)
            {
                _applicationManager.Disable(appNames);
            }
            else
            {
                _applicationManager.Enable(new[] { (arguments.ApplicationDllOrExeName, arguments.SolvaVexAgentToken) }, false);
            }
            return 0;
        }

        /// <summary>
        /// Read-only report to the console that always returns 0. A process that cannot be
        /// inspected is printed with its error instead of ending the run.
        /// </summary>
        private int Status()
        {
            Console.WriteLine("Global variables:");
            foreach (var key in new[] { ProfilerKeyConstants.CorProfilerHome, ProfilerKeyConstants.CoreClrProfilerHome, ProfilerKeyConstants.SolvaVexAgentServerAddress })
            {
                Console.WriteLine($"  {key}: {Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.Machine) ?? "not set"}");
            }
            // The token's value is never printed, only whether it is set.
            var isTokenSet = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(ProfilerKeyConstants.SolvaVexAgentToken, EnvironmentVariableTarget.Machine));
            Console.WriteLine($"  {ProfilerKeyConstants.SolvaVexAgentToken}: {(isTokenSet ? "set" : "not set")}");

            WriteProfilerStatus("Machine", CreateEnvironmentVariablesClient());
            if (IsIISInstalled)
            {
                // Zip pairs the names with CreateIISClients by position, so both lists must keep
                // the same order.
                foreach (var (name, client) in new[] { "W3SVC", "WAS" }.Zip(CreateIISClients(), (name, client) => (name, client)))
                {
                    WriteProfilerStatus(name, client);
                }
                Console.WriteLine($"IIS application pools: {string.Join(", ", _iisServerManager.GetApplicationPoolNames())}");
            }
            else
            {
                Console.WriteLine("IIS was not found");
            }

            // ProcessManager is given all four agent configurations before any process is
            // diagnosed.
            var processManager = new ProcessManager(_muxManager);
            foreach (var configuration in _profilerOptions.Configurations)
            {
                processManager.AddConfiguration(configuration);
            }

            var applications = _applicationManager.LoadApplicationConfigurations().Values;
            Console.WriteLine($"Applications ({applications.Count}):");
            foreach (var application in applications)
            {
                // An empty token means the app relies on the machine-wide token.
                var token = string.IsNullOrEmpty(application.AgentToken) ? "machine token" : "own token";
                Console.WriteLine($"  {application.ApplicationDllOrExeName}: {(application.IsEnabled ? "enabled" : "disabled")}, {token}");
                // Processes are found by file name without extension, e.g. "svxloaded.exe" looks
                // for processes named svxloaded and "b.dll" for b.
                var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(application.ApplicationDllOrExeName));
                if (processes.Length == 0)
                {
                    Console.WriteLine("    no running process");
                }
                foreach (var process in processes)
                {
                    // A failure reading one process is printed with its message, and the loop goes
                    // on with the next process.
                    try
                    {
                        var diagnostic = processManager.DiagnoseProcess(process, application);
                        Console.WriteLine($"    process {process.Id}: {(diagnostic.IsAgentLoaded ? "agent loaded" : "agent not loaded")}, " +
                                          $"token {(diagnostic.IsAgentTokenFound ? "found" : "not found")}, " +
                                          $"server address {(diagnostic.IsAgentServerAddressFound ? diagnostic.AgentServerAddress : "not found")}, " +
                                          $"{(diagnostic.IsOk ? "OK" : "not OK")}");
                        var variables = diagnostic.GetSolvaVexEnvironmentVariables();
                        foreach (string key in variables.Keys)
                        {
                            Console.WriteLine($"      {key}={variables[key]}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"    process {process.Id}: cannot be read ({ex.Message})");
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Reports both runtimes for one client. A configuration without ProfilerId counts as no
        /// profiler and skips the rest, and the chained list is printed only when the client
        /// returns one.
        /// </summary>
        private static void WriteProfilerStatus(string name, ClientBase client)
        {
            foreach (var profilerType in new[] { ProfilerType.Cor, ProfilerType.CoreClr })
            {
                var configuration = client.GetProfilerConfiguration(profilerType);
                if (configuration.ProfilerId == null)
                {
                    Console.WriteLine($"{name} {profilerType}: no profiler");
                    continue;
                }
                var match = client.IsConfigurationMatch(configuration) ? "the agent's configuration" : "not the agent's configuration";
                Console.WriteLine($"{name} {profilerType}: {configuration.ProfilerId} {configuration.ProfilerPath64}, {match}");
                var profilers = client.GetProfilersList(profilerType);
                if (profilers != null)
                {
                    Console.WriteLine($"{name} {profilerType} chained profilers: {profilers}");
                }
            }
        }
    }
}
