/*
 * Inspects a running process through psapi to list its loaded modules and decide whether a
 * registered profiler DLL is among them. It bundles that result with the application's settings
 * and environment into a ProcessDiagnostic. Profiler paths come from the ProfilerConfiguration
 * objects given to AddConfiguration, so they must be added before IsAgentLoadedInProcess or
 * DiagnoseProcess, or no module can match. CollectModules calls EnumProcessModulesEx twice: first
 * to learn the byte size, then to fill a buffer of that size. ProcessDiagnostic derives its health
 * flags from the agent module, the token and the server address.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SolvaVex.Configuration.Utility.Configuration;

namespace SolvaVex.Configuration.Utility.Manager
{
    public class ProcessManager
    {
        private static class Native
        {
            /// <summary>
            /// Filter flags for EnumProcessModulesEx; ListModulesAll asks for both 32- and 64-bit
            /// modules.
            /// </summary>
            internal enum ModuleFilter
            {
                ListModulesDefault = 0,
                ListModules32Bit = 1,
                ListModules64Bit = 2,
                ListModulesAll = 3,
            }

            [DllImport("psapi.dll")]
            public static extern bool EnumProcessModulesEx(IntPtr hProcess, [Out][MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U4)][In] IntPtr[] lphModule, int cb, [MarshalAs(UnmanagedType.U4)] out int lpcbNeeded, uint dwFilterFlag);

            [DllImport("psapi.dll")]
            public static extern uint GetModuleFileNameEx(IntPtr hProcess, IntPtr hModule, [Out] StringBuilder lpBaseName, [In][MarshalAs(UnmanagedType.U4)] uint nSize);

            [DllImport("psapi.dll", SetLastError = true)]
            public static extern bool GetModuleInformation(IntPtr hProcess, IntPtr hModule, out ModuleInformation lpmodinfo, uint cb);

            /// <summary>
            /// Field order and types follow the native MODULEINFO layout that GetModuleInformation
            /// fills.
            /// </summary>
            public struct ModuleInformation
            {
                public IntPtr lpBaseOfDll;
                public uint SizeOfImage;
                public IntPtr EntryPoint;
            }
        }

        /// <summary>
        /// ModuleName is the file-name part of the full path in FileName.
        /// </summary>
        public class Module
        {
            public Module(string moduleName, string fileName, IntPtr baseAddress, uint size)
            {
                ModuleName = moduleName;
                FileName = fileName;
                BaseAddress = baseAddress;
                Size = size;
            }
            
            public string ModuleName { get; set; }
            public string FileName { get; set; }
            public IntPtr BaseAddress { get; set; }
            public uint Size { get; set; }
        }

        public class ProcessDiagnostic
        {
            public Process Process { get; set; }
            public List<Module> Modules { get; set; }
            public ApplicationConfiguration Configuration { get; set; }
            public StringDictionary EnvironmentVariables { get; set; }
            /// <summary>
            /// Reads machine-level values for the SolvaVex_ keys found in the process's variables,
            /// not the process's own values. The token and server address are excluded.
            /// </summary>
            public StringDictionary GetSolvaVexEnvironmentVariables()
            {
                // StringDictionary stores keys in lower case, so the returned names come back
                // lower-cased.
                var dic = new StringDictionary();

                // The prefix match and the two exclusions ignore case, as Windows's variable names do.
                foreach (var key in EnvironmentVariables.Keys.Cast<string>()
                                            .Where(key => key.ToLower().Contains("solvavex_"))
                                            .Where(key => !string.Equals(key, ProfilerKeyConstants.SolvaVexAgentToken, StringComparison.OrdinalIgnoreCase))
                                            .Where(key => !string.Equals(key, ProfilerKeyConstants.SolvaVexAgentServerAddress, StringComparison.OrdinalIgnoreCase)))
                {
                    // A key set in the process but unset or empty at machine level is left out of
                    // the result.
                    var value = Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.Machine);
                    if (!string.IsNullOrEmpty(value))
                    {
                        dic[key] = value;
                    }
                }

                return dic;
            }

            public Module AgentModule { get; set; }
            public bool IsAgentLoaded => AgentModule != null;

            /// <summary>
            /// A non-empty token in the application's configuration wins over the process variable.
            /// Configuration must not be null here. The StringDictionary lookup ignores case and
            /// gives null for a missing key.
            /// </summary>
            public string AgentToken =>
                !string.IsNullOrEmpty(Configuration.AgentToken) ? 
                Configuration.AgentToken :
                EnvironmentVariables[ProfilerKeyConstants.SolvaVexAgentToken];

            public bool IsAgentTokenFound => !string.IsNullOrEmpty(AgentToken);

            public string AgentServerAddress => EnvironmentVariables[ProfilerKeyConstants.SolvaVexAgentServerAddress];

            public bool IsAgentServerAddressFound => !string.IsNullOrEmpty(AgentServerAddress);

            /// <summary>
            /// Healthy only when the agent module is loaded and both a token and a server address
            /// are found.
            /// </summary>
            public bool IsOk => IsAgentLoaded && IsAgentTokenFound && IsAgentServerAddressFound;
        }

        private MultiplexerManager _multiplexerManager;
        private List<ProfilerConfiguration> _configurations;

        public ProcessManager(MultiplexerManager multiplexerManager)
        {
            _multiplexerManager = multiplexerManager;
            _configurations = new List<ProfilerConfiguration>();
        }
        
        public void AddConfiguration(ProfilerConfiguration configuration)
        {
            _configurations.Add(configuration);
        }
        
        public List<Module> CollectModules(Process process)
        {
            var processModules = new List<Module>();
            // The first call passes an empty buffer with size 0, so it only reports the bytes
            // needed.
            var moduleHandles = new IntPtr[0];

            // A failing call, e.g. when access is denied, yields an empty module list rather than
            // an exception.
            if (!Native.EnumProcessModulesEx(process.Handle, moduleHandles, 0, out var bytesNeeded, (uint)Native.ModuleFilter.ListModulesAll))
                return processModules;

            // For example, 800 bytes needed in a 64-bit process, where IntPtr.Size is 8, gives 100
            // handles.
            var moduleCount = bytesNeeded / IntPtr.Size;
            moduleHandles = new IntPtr[moduleCount];

            // moduleCount from the first call still bounds the loop below, even though bytesNeeded
            // is overwritten here.
            if (!Native.EnumProcessModulesEx(process.Handle, moduleHandles, bytesNeeded, out bytesNeeded, (uint)Native.ModuleFilter.ListModulesAll))
                return processModules;

            for (var i = 0; i < moduleCount; i++)
            {
                // Paths longer than the 1024-character buffer are cut short. The call's result is
                // not checked, so a failure leaves an empty path and name.
                var modulePath = new StringBuilder(1024);
                Native.GetModuleFileNameEx(process.Handle, moduleHandles[i], modulePath, (uint)modulePath.Capacity);

                var fileName = modulePath.ToString();
                var moduleName = Path.GetFileName(fileName);
                
                Native.GetModuleInformation(process.Handle, moduleHandles[i], out var moduleInfo, (uint)(Marshal.SizeOf(typeof(IntPtr)) * (moduleHandles.Length)));

                var module = new Module(moduleName, fileName, moduleInfo.lpBaseOfDll, moduleInfo.SizeOfImage);
                
                processModules.Add(module);
            }

            return processModules;
        }
        
        /// <summary>
        /// A module matches when its full path equals any of the three paths of any added
        /// configuration; null paths never match.
        /// </summary>
        private bool IsProfilerModule(Module module)
        {
            foreach (var profiler in _configurations)
            {
                // Paths compare without regard to case, as Windows's paths do.
                if (string.Equals(profiler.ProfilerPath, module.FileName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(profiler.ProfilerPath32, module.FileName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(profiler.ProfilerPath64, module.FileName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private Module FindProfilerModuleInProcess(Process process)
        {
            return FindProfilerModuleInProcess(CollectModules(process));
        }

        private Module FindProfilerModuleInProcess(IEnumerable<Module> modules)
        {
            // The first matching module wins, in the order psapi listed them.
            return modules.FirstOrDefault(IsProfilerModule);
        }

        public bool IsAgentLoadedInProcess(Process process)
        {
            return FindProfilerModuleInProcess(process) != null;
        }

        /// <summary>
        /// Modules are collected once and the same list serves both Modules and the agent-module
        /// search.
        /// </summary>
        public ProcessDiagnostic DiagnoseProcess(Process process, ApplicationConfiguration configuration)
        {
            var modules = CollectModules(process);
            var diagnosis = new ProcessDiagnostic
            {
                Process = process,
                Configuration = configuration,

                EnvironmentVariables = process.StartInfo.EnvironmentVariables,
                Modules = modules,
                AgentModule = FindProfilerModuleInProcess(modules)
            };
            return diagnosis;
        }
    }
}
