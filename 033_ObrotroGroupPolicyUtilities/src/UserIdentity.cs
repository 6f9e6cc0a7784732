/*
 * Holds one account's name and display name, as returned in lists by the user picker.
 */
namespace Obrotro.GroupPolicy.Utilities
{
    public sealed class UserIdentity
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }
}
