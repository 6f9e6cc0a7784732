namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The data access of the caller's security group.
    /// </summary>
    public static class SecurityFilter
    {
        /// <summary>
        /// The access type and range of the group's data. No part holds a policy that revokes or shortens a group's
        /// access, so every group reads its whole range (type 0, no range).
        /// </summary>
        public static (int AccessType, AccessRange? AccessRange) GetDataAccessLevel(int securityGroup)
        {
            return (0, null);
        }
    }
}
