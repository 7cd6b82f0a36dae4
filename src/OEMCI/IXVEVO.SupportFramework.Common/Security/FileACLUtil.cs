/*
 * Hardens a file's access list: the built-in Administrators group becomes owner and gains full
 * control, every rule granting delete or permission-change rights is dropped, and inheritance from
 * the parent is cut off; any failure is swallowed and the caller is told nothing.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;

namespace IXVEVO.SupportFramework.Common.Security
{
    public static class FileACLUtil
    {
        public static void RemoveFileSecurity(string FileOrFolderName)
        {
            try
            {
                IdentityReference localAdminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                FileSecurity accessControl = File.GetAccessControl(FileOrFolderName);

                // Ownership is reassigned only when another principal owns the file; like the rule
                // changes, it takes effect only when the access list is written at the end.
                if (accessControl.GetOwner(typeof(SecurityIdentifier)) != localAdminSid)
                {
                    accessControl.SetOwner(localAdminSid);
                }

                // remove the explicit and inherited access rules that grant delete or change-permission rights
                foreach (FileSystemAccessRule ace in accessControl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    if ((ace.FileSystemRights & FileSystemRights.Delete) == FileSystemRights.Delete
                        || (ace.FileSystemRights & FileSystemRights.ChangePermissions) == FileSystemRights.ChangePermissions)
                    {
                        accessControl.RemoveAccessRule(ace);
                    }
                }

                accessControl.AddAccessRule(new FileSystemAccessRule(localAdminSid,
                            FileSystemRights.FullControl,
                            AccessControlType.Allow));
                // Protecting the list with preserveInheritance set to false discards inherited
                // rules, so none of them apply after the write, whether or not the loop above
                // removed them.
                accessControl.SetAccessRuleProtection(true, false);

                File.SetAccessControl(FileOrFolderName, accessControl);
            }
            catch
            {
            }
        }
    }
}
