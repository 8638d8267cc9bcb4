/*
 * Finds or creates a machine-wide folder under the common application data directory, and a
 * "Common" subfolder inside it. If no rule for Everyone already grants write data, it gives
 * Everyone write access to the subfolder. It also holds one service provider for the whole
 * process. The path helpers create missing folders as they go and return an empty string instead
 * of throwing. CreateConfigPath gets its folder from GetCommonConfigPath before reading that
 * folder's access rules. GetSingletons finds singleton registrations of a given type through the
 * provider.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SelvaLin.Client.Service.Extensions
{
    public static class CommonExtension
    {
        /// <summary>
        /// Set only by ConfigureServices and null until then, so anything reading ServiceProvider
        /// must run after startup has called it.
        /// </summary>
        private static IServiceProvider serviceProvider;

        public static IServiceProvider ServiceProvider => serviceProvider;

        public static void ConfigureServices(this IServiceProvider sp)
        {
            if (sp == null)
            {
                throw new ArgumentNullException(nameof(sp));
            }

            // A second call throws instead of replacing the provider, so the first provider stays
            // for the life of the process.
            if (serviceProvider != null)
            {
                throw new Exception("ServiceProvider is already configured.");
            }

            serviceProvider = sp;
        }

        public static void CreateConfigPath()
        {
            var configPath = GetCommonConfigPath();
            try
            {
                var directoryInfo = new DirectoryInfo(configPath);
                var accessControl = directoryInfo.GetAccessControl(AccessControlSections.All);

                // Passing true twice returns both explicit and inherited rules, and NTAccount
                // turns each SID into an account name so the text comparison below can match.
                var authorizationRules = accessControl.GetAccessRules(true, true, typeof(NTAccount));
                foreach (AuthorizationRule rule in authorizationRules)
                {
                    if (rule.IdentityReference.Value.Equals("Everyone", StringComparison.OrdinalIgnoreCase))
                    {
                        var fileSystemRule = (FileSystemAccessRule)rule;
                        // An Allow rule for Everyone that includes WriteData counts as enough, for
                        // example an inherited Modify rule. In that case nothing is added, so
                        // repeated calls do not keep stacking rules.
                        if (((fileSystemRule.FileSystemRights & FileSystemRights.WriteData) > 0)
                            && fileSystemRule.AccessControlType != AccessControlType.Deny)
                        {
                            return;
                        }
                    }
                }
                AddEveryoneModifyPerm(configPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the "Common" subfolder of the machine-wide folder, creating it on demand; if any
        /// exception occurs it returns string.Empty instead of throwing.
        /// </summary>
        public static string GetCommonConfigPath()
        {
            try
            {
                var programDataLocal = Path.Combine(GetCommonHighPrivilegeConfigPath(), "Common");
                if (!Directory.Exists(programDataLocal))
                {
                    Directory.CreateDirectory(programDataLocal);
                }
                return programDataLocal;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string GetCommonHighPrivilegeConfigPath()
        {
            try
            {
                // CommonApplicationData is the per-machine data folder shared by all users, not a
                // per-user profile folder.
                var programDataLocal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Contoso SelvaLin");
                if (!Directory.Exists(programDataLocal))
                {
                    Directory.CreateDirectory(programDataLocal);
                }
                return programDataLocal;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static IEnumerable<T> GetSingletons<T>(this IServiceProvider provider) where T : class
        {
            // The provider must have the IServiceCollection itself registered as a service. Only
            // singleton registrations whose service type is assignable to T are kept, and Distinct
            // keeps each service type once. This matters because GetServices already returns every
            // registration for a type: two singletons registered as IFoo give one IFoo entry but
            // two instances.
            var list = (from x in provider.GetRequiredService<IServiceCollection>()
                        where x.Lifetime == ServiceLifetime.Singleton
                        where typeof(T).IsAssignableFrom(x.ServiceType)
                        select x.ServiceType)
                       .Distinct()
                       .SelectMany(type =>
                       {
                           try
                           {
                               // If resolving one type throws, only that type contributes nothing;
                               // the other types are still returned.
                               return provider.GetServices(type);
                           }
                           catch
                           {
                               return Enumerable.Empty<object>();
                           }
                       })
                       .Where(service => service != null);
            // The cast holds because each object was resolved under a service type assignable to
            // T.
            return list.Cast<T>();
        }

        private static void AddEveryoneModifyPerm(string folderPath)
        {
            // The rule is added to the folder's current security descriptor, so existing entries
            // are kept.
            var directoryInfo = new DirectoryInfo(folderPath).GetAccessControl();
            // Create a SID for Everyone
            var everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

            // Add FileSystemAccessRule for Everyone with modify rights
            directoryInfo.AddAccessRule(new FileSystemAccessRule(
                everyoneSid,
                FileSystemRights.ReadData |
                FileSystemRights.WriteData |
                FileSystemRights.AppendData |
                FileSystemRights.ReadExtendedAttributes |
                FileSystemRights.WriteExtendedAttributes |
                FileSystemRights.ExecuteFile |
                FileSystemRights.ReadAttributes |
                FileSystemRights.WriteAttributes |
                FileSystemRights.Delete |
                FileSystemRights.ReadPermissions |
                FileSystemRights.Synchronize,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            // AddAccessRule only changes the in-memory descriptor; without this write-back the
            // folder's permissions would stay as they were.
            new DirectoryInfo(folderPath).SetAccessControl(directoryInfo);
        }
    }
}
