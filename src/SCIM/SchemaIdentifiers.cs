/*
 * Composes SCIM URN strings at compile time from private prefix, version and resource-name
 * fragments, exposing only the finished identifiers for user, group, domain and shared-contact
 * schemas plus two API message types.
 */
namespace GarmeMex.SCIM
{
    public static class SchemaIdentifiers
    {
        private const string Prefix = "urn:ietf:params:scim:";

        private const string PrefixSchemas = Prefix + "schemas:";

        private const string Y360 = "yandex360:2.0:";
        private const string Core = "core:2.0:";
        private const string Extension = "extension:";
        private const string ExtensionEnterprise = Extension + "enterprise:2.0:";
        private const string ExtensionY360 = Extension + Y360;

        private const string User = "User";
        private const string Group = "Group";
        private const string Domain = "Domain";

        /// <summary>
        /// Example: Prefix, then "schemas:", "core:2.0:" and "User" join into
        /// "urn:ietf:params:scim:schemas:core:2.0:User".
        /// </summary>
        public const string CoreUser = PrefixSchemas + Core + User;
        public const string EnterpriseUser = PrefixSchemas + ExtensionEnterprise + User;
        public const string Y360User = PrefixSchemas + ExtensionY360 + User;
        public const string CoreGroup = PrefixSchemas + Core + Group;
        public const string Y360Group = PrefixSchemas + ExtensionY360 + Group;
        public const string Y360Domain = PrefixSchemas + ExtensionY360 + Domain;
        /// <summary>
        /// Unlike the other Y360 identifiers, this one puts Y360 directly after the schemas prefix,
        /// with no "extension:" segment.
        /// </summary>
        public const string Y360SharedContact = PrefixSchemas + Y360 + "SharedContact";

        /// <summary>
        /// Message identifiers use the "api:messages:2.0:" path in place of "schemas:".
        /// </summary>
        private const string PrefixMessages = Prefix + "api:messages:2.0:";
        public const string PatchOp = PrefixMessages + "PatchOp";
        public const string ListResponse = PrefixMessages + "ListResponse";
    }
}
