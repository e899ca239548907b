/*
 * Registry key paths for IIS, the GAC change notification, the W3SVC and WAS services, COM class
 * registration and Windows Error Reporting. The last three name another .NET agent's 64-bit and
 * 32-bit process keys and a service's AppSettings parameters. The CLSID path contains a literal
 * [CLSID] segment in place of an identifier.
 */
namespace SolvaVex.Configuration.Utility.Configuration
{
    public static class RegistryPaths
    {
        public const string IIS = @"SOFTWARE\Microsoft\InetStp";
        public const string GAC = @"SOFTWARE\Microsoft\Fusion\GACChangeNotification\Default";
        public const string W3SVC = @"SYSTEM\CurrentControlSet\Services\W3SVC";
        public const string WAS = @"SYSTEM\CurrentControlSet\Services\WAS";
        public const string CLSID =  @"SOFTWARE\Classes\CLSID\[CLSID]\InprocServer32";
        public const string WER =  @"SOFTWARE\Microsoft\Windows\Windows Error Reporting";
        public const string DYNATRACE_PROFILER_64 = @"SOFTWARE\Dynatrace\OneAgent\ProcessAgent\dotNetAgent_x64";
        public const string DYNATRACE_PROFILER_32 = @"SOFTWARE\Dynatrace\OneAgent\ProcessAgent\dotNetAgent_x86";
        public const string DYNATRACE_BLACKLIST = @"SYSTEM\CurrentControlSet\Services\oneagentmon\Parameters\AppSettings";
    }
}
