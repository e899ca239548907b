/*
 * Values of the enable verb's --iis option; None is the default.
 */
namespace SolvaVex.Configuration.Utility.Arguments
{
    public enum ConfigureIISLevel
    {
        None,
        Global
    }
}
