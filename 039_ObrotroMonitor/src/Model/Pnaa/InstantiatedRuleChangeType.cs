/*
 * Lists the kinds of change an instantiated rule can undergo.
 */
namespace Obrotro.Monitor.Model.Pnaa
{
    public enum InstantiatedRuleChangeType
    {
        Unknown, Add, Modify, Remove
    };
}
