using LANDETRO.Common.WCF.Base;
using LANDETRO.Common.Logging;
using LANDETRO.FaxMaker.Logging;
using LANDETRO.FaxMaker.Common;
using LANDETRO.FaxMaker.UserManagement;


namespace LANDETRO.FaxMaker.WCF.Update.Service
{
    /// <summary>
    /// User management WCF client
    /// </summary>
    public static class WCFUserManagementClient
    {
        /// <summary>
        /// Get active FMUsers for a give permission set.
        /// </summary>
        /// <param name="permissionSet"></param>
        /// <returns></returns>
        public static FMUser[] GetFMUsers(FMPermissionSet permissionSet)
        {
            // One client per call; the client is disposed as soon as the result returns.
            using (var client = new WCFClient<UserManagement.IFMUserManagement, WindowsClientMessageInspector>())
            {
                // false is passed for the second argument of every lookup; its meaning is defined
                // by the user management service.
                return client.Client.GetFMUsers(permissionSet, false);
            }
        }
    }    
}
