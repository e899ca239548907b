/*
 * Two profiler kinds; RegistryClient passes one to ProfilerKeyConstants.GetKeys to choose key
 * names.
 */
namespace SolvaVex.Configuration.Utility.Configuration
{
    public enum ProfilerType
    {
        Cor,
        CoreClr
    }
}
