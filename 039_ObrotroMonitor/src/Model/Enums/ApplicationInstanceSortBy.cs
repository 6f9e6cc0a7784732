/*
 * Sort keys for application instance lists, numbered from 0 in order, so Unknown is 0 and None is
 * 10.
 */
namespace Obrotro.Monitor.Model.Enums
{
    public enum ApplicationInstanceSortBy
    {
        Unknown,
        PublishedName,
        AssociatedUserName,
        MachineName,
        SessionState,
        SessionIdleTime,
        UserName,
        ApplicationStartTime,
        ApplicationEndTime,
        ApplicationName,
        None,
    }
}
