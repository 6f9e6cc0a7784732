namespace Obrotro.MetaInstaller.UI.DataModels
{
    /// <summary>
    /// User credential data model
    /// </summary>
    public sealed class UserCredentialDataModel : BaseDataModel
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public UserCredentialDataModel()
        {
        }
    }
}
