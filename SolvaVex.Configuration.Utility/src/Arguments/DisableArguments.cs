/*
 * Marker type for the disable verb, which takes no options.
 */
using CommandLine;
namespace SolvaVex.Configuration.Utility.Arguments
{
    [Verb("disable", HelpText = "Disable profiling.")]
    public class DisableArguments
    { 
    }
}
