/*
 * Marker type for the status verb, which takes no options.
 */
using CommandLine;

namespace SolvaVex.Configuration.Utility.Arguments
{
    [Verb("status", HelpText = "Show agent status on local machine.")]
    public class StatusArguments
    { 
    }
}
