/*
 * WCF contract returning the users who hold a given permission set, optionally including inactive
 * ones, as records carrying just an e-mail address.
 */
using System.ServiceModel;

namespace LANDETRO.FaxMaker.UserManagement
{
    /// <summary>
    /// Contract of the user management service
    /// </summary>
    [ServiceContract]
    public interface IFMUserManagement
    {
        [OperationContract]
        FMUser[] GetFMUsers(FMPermissionSet permissionSet, bool includeInactive);
    }

    public class FMUser
    {
        public string EmailAddress { get; set; }
    }

    public enum FMPermissionSet
    {
        SERVER_ADMINISTRATE
    }
}
