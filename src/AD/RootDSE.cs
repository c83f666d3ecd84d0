using System;
using System.DirectoryServices;

namespace GarmeMex.AD
{
    public static class RootDSE
    {
        /// <summary>
        /// The default naming context of the domain this machine is in, such as
        /// "LDAP://DC=fabrikam,DC=com" (without "LDAP://" when withProtocol is false), or null
        /// with the error logged when the root DSE can't be read.
        /// </summary>
        public static string GetDefaultPath(Logger logger, bool withProtocol)
        {
            try
            {
                using (var rootDse = new DirectoryEntry("LDAP://RootDSE"))
                {
                    var context = rootDse.Properties["defaultNamingContext"].Value as string;
                    if (string.IsNullOrEmpty(context))
                    {
                        logger.Error("RootDSE has no defaultNamingContext");
                        return null;
                    }

                    return withProtocol ? "LDAP://" + context : context;
                }
            }
            catch (Exception e)
            {
                logger.Error($"can't read the default LDAP path from RootDSE: {e.Message}");
                return null;
            }
        }
    }
}
