/*
 * GetDataSnapshotAsync runs the whole read on a pool thread. It opens one DirectoryEntry with the
 * configured path and credentials, then runs Search once for users and, as the config allows, for
 * groups and contacts. Each search hands every result to a reader that maps its attributes to a
 * User, Group or Contact. The readers share the helpers First, FirstValues, Values and Raw; only
 * Raw keeps a value's own type, which GuidText and SidText need. An entry whose reader returns
 * null is dropped, and the cancellation token is checked before each result is mapped and after
 * each search.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace GarmeMex.AD
{
    /// <summary>
    /// Reads users, and groups and contacts when they are enabled, from the directory at
    /// config.ADsPath with paged subtree searches. Each mapped field takes the first attribute of
    /// its configured list that has a value. Windows' AD gives objectGUID and objectSid as bytes
    /// and Mono's LDAP gives every value as text; both become the usual text forms. Mono's
    /// DirectorySearcher ignores PageSize and ends quietly at the server's size limit.
    /// </summary>
    public class DataProvider
    {
        /// <summary>
        /// The token is used twice: Task.Run gets it, and Search checks it between results.
        /// </summary>
        public DataProvider(ADConfig config, CancellationToken cancelToken)
        {
            _config = config;
            _cancelToken = cancelToken;
        }

        public Task<DataSnapshot> GetDataSnapshotAsync()
        {
            // The token given to Task.Run only cancels a task that has not started yet. Once the
            // task runs, cancellation surfaces as OperationCanceledException from the checks in
            // Search.
            return Task.Run(() => GetDataSnapshot(), _cancelToken);
        }

        private DataSnapshot GetDataSnapshot()
        {
            // The root entry is disposed only after every search below has finished, so all of
            // them run through this one bound entry.
            using (var root = new DirectoryEntry(_config.ADsPath, _config.ADsPathUsername, _config.ADsPathPassword))
            {
                var snapshot = new DataSnapshot { Users = Search(root, _config.UsersFilter_, ReadUser) };
                if (_config.EnableGroups)
                {
                    snapshot.Groups = Search(root, _config.GroupsFilter_, ReadGroup);
                }
                // Contacts are read only for EnableFeature.True, and any other value leaves
                // Contacts null. SCIM.DataProvider, by contrast, reads SCIM contacts for every
                // value but False.
                if (_config.EnableContacts == ADConfig.EnableFeature.True)
                {
                    snapshot.Contacts = Search(root, _config.ContactsFilter, ReadContact);
                }

                // The "?? \"no\"" makes a disabled feature log "no groups" rather than a count, so
                // it can be told apart from an empty result of 0.
                logger.Info($"Directory: {snapshot.Users.Count} users, " +
                    $"{snapshot.Groups?.Count.ToString() ?? "no"} groups, {snapshot.Contacts?.Count.ToString() ?? "no"} contacts");
                return snapshot;
            }
        }

        /// <summary>
        /// Runs filter over the whole subtree under root and maps each hit through read. Hits for
        /// which read gives null are left out, so the list can be shorter than the result set.
        /// </summary>
        private List<T> Search<T>(DirectoryEntry root, string filter, Func<SearchResult, T> read) where T : class
        {
            var ret = new List<T>();
            // The collection from FindAll holds unmanaged search resources, hence its own using
            // alongside the searcher.
            using (var searcher = new DirectorySearcher(root, filter) { PageSize = PageSize, SearchScope = SearchScope.Subtree })
            using (SearchResultCollection results = searcher.FindAll())
            {
                foreach (SearchResult result in results)
                {
                    // Checked before mapping each entry, so a cancel ends a long listing between
                    // two results with OperationCanceledException.
                    _cancelToken.ThrowIfCancellationRequested();
                    T item = read(result);
                    if (item != null)
                    {
                        ret.Add(item);
                    }
                }
            }
            // This last check also catches a cancel that came during FindAll or after the final
            // result, including a search with no results.
            _cancelToken.ThrowIfCancellationRequested();
            return ret;
        }

        private User ReadUser(SearchResult r)
        {
            // Finds the first required attribute with no non-empty value, passing over
            // PropertyNameNone entries. A single such gap skips the whole user with a warning.
            string missing = _config.RequiredProperties_.FirstOrDefault(x => x != ADConfig.PropertyNameNone && Values(r, x).Count == 0);
            if (missing != null)
            {
                logger.Warn($"Skip user {r.Path}: it has no {missing}");
                return null;
            }

            // Active is true unless userAccountControl parses as a number with bit 0x2 set: 514
            // (0x202) gives false, while 512 or a missing attribute gives true. PrimaryGroupID is
            // null when its attribute is absent or not numeric.
            return new User
            {
                LoginName = First(r, _config.LoginNameADPropertyNames_),
                DisplayName = First(r, _config.DisplayNameADPropertyNames_),
                FirstName = First(r, _config.FirstNameADPropertyNames_),
                LastName = First(r, _config.LastNameADPropertyNames_),
                MiddleName = First(r, _config.MiddleNameADPropertyNames_),
                Title = First(r, _config.TitleADPropertyNames_),
                WorkMail = First(r, _config.WorkMailADPropertyNames_),
                WorkPhoneNumber = First(r, _config.WorkPhoneADPropertyNames_),
                MobilePhoneNumber = First(r, _config.MobilePhoneADPropertyNames_),
                IpPhoneNumber = First(r, _config.IpPhoneADPropertyNames_),
                Active = !int.TryParse(First(r, "userAccountControl"), out int flags) || (flags & AccountDisabled) == 0,
                PrimaryGroupID = int.TryParse(First(r, "primaryGroupID"), out int primaryGroup) ? primaryGroup : (int?)null,
                MemberOf = Values(r, "memberOf"),
                ProxyAddresses = Values(r, "proxyAddresses"),
            };
        }

        private Group ReadGroup(SearchResult r)
        {
            // objectGUID and objectSid go through Raw, not Values, so byte arrays reach GuidText
            // and SidText intact. Convert.ToString on a byte array would give only its type name.
            return new Group
            {
                ObjectGuid = GuidText(Raw(r, "objectGUID")),
                ObjectSid = SidText(Raw(r, "objectSid")),
                DistinguishedName = First(r, "distinguishedName"),
                DisplayName = First(r, _config.GroupDisplayNameADPropertyNames_),
                Description = First(r, _config.GroupDescriptionADPropertyNames_),
                Email = First(r, _config.GroupEmailADPropertyNames_),
                DisplayFlag = First(r, _config.GroupDisplayFlagADPropertyNames_),
                MemberOf = Values(r, "memberOf"),
            };
        }

        private Contact ReadContact(SearchResult r)
        {
            // The Other phone lists keep every value of the first configured attribute that has
            // any, while the other fields keep only its first value. Contacts have no
            // required-attribute check, so this reader never returns null.
            return new Contact
            {
                ObjectGuid = GuidText(Raw(r, "objectGUID")),
                FirstName = First(r, _config.ContactFirstNameProperties),
                LastName = First(r, _config.ContactLastNameProperties),
                MiddleName = First(r, _config.ContactMiddleNameProperties),
                Title = First(r, _config.ContactTitleProperties),
                Department = First(r, _config.ContactDepartmentProperties),
                Company = First(r, _config.ContactCompanyProperties),
                WorkMail = First(r, _config.ContactWorkMailProperties),
                WorkPhoneNumber = First(r, _config.ContactWorkPhoneProperties),
                OtherWorkPhoneNumber = FirstValues(r, _config.ContactOtherWorkPhoneProperties),
                MobilePhoneNumber = First(r, _config.ContactMobilePhoneProperties),
                OtherMobilePhoneNumber = FirstValues(r, _config.ContactOtherMobileProperties),
                IpPhoneNumber = First(r, _config.ContactIpPhoneProperties),
                OtherIpPhoneNumber = FirstValues(r, _config.ContactOtherIpPhoneProperties),
                Address1 = First(r, _config.ContactAddress1Properties),
                Address2 = First(r, _config.ContactAddress2Properties),
                Address3 = First(r, _config.ContactAddress3Properties),
                Address4 = First(r, _config.ContactAddress4Properties),
                MemberOf = Values(r, "memberOf"),
                ProxyAddresses = Values(r, "proxyAddresses"),
            };
        }

        /// <summary>
        /// The values of the first attribute in names that has any; null when none has.
        /// ADConfig.PropertyNameNone names no attribute and is skipped.
        /// </summary>
        private static List<string> FirstValues(SearchResult r, IEnumerable<string> names)
        {
            // Select is lazy, so attributes after the first one with values are never read.
            return names.Where(x => x != ADConfig.PropertyNameNone).Select(x => Values(r, x)).FirstOrDefault(x => x.Count > 0);
        }

        /// <summary>
        /// FirstValues gives either null or a list with at least one entry, so [0] exists whenever
        /// it is reached.
        /// </summary>
        private static string First(SearchResult r, IEnumerable<string> names) => FirstValues(r, names)?[0];

        private static string First(SearchResult r, string name) => First(r, new[] { name });

        private static List<string> Values(SearchResult r, string name)
        {
            var ret = new List<string>();
            // Mono gives null for an attribute the entry lacks, Windows an empty collection.
            foreach (object value in r.Properties[name] ?? (IEnumerable)new object[0])
            {
                // Values become text in the invariant culture. Empty ones are dropped, so an
                // attribute holding only empty strings counts as missing, both for First and for
                // the required check.
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(text))
                {
                    ret.Add(text);
                }
            }
            return ret;
        }

        private static object Raw(SearchResult r, string name)
        {
            var values = r.Properties[name];
            // The first value in its original type, or null when the attribute is missing (null on
            // Mono) or empty.
            return values?.Count > 0 ? values[0] : null;
        }

        /// <summary>
        /// 16 bytes from AD, or text, to the GUID's usual form: 5b0e8f10-1111-4a2b-8c3d-000000000001.
        /// Text that is no GUID is kept as it is.
        /// </summary>
        internal static string GuidText(object value)
        {
            if (value is byte[] bytes)
            {
                // new Guid(byte[]) reads the same mixed byte order that AD stores objectGUID in.
                // It throws ArgumentException unless there are exactly 16 bytes.
                return new Guid(bytes).ToString();
            }
            var text = value as string;
            // Text goes through Guid.ToString (lowercase, dashed), so a GUID read as text and the
            // same GUID read as bytes give one string. A value that is neither bytes nor a string
            // gives null.
            return Guid.TryParse(text, out Guid guid) ? guid.ToString() : text;
        }

        /// <summary>
        /// A binary SID from AD, or text, to the SID's usual form: S-1-5-21-...-1105.
        /// </summary>
        internal static string SidText(object value)
        {
            // SecurityIdentifier reads the binary SID starting at offset 0. A value that is
            // neither bytes nor a string gives null.
            return value is byte[] bytes ? new SecurityIdentifier(bytes, 0).Value : value as string;
        }

        /// <summary>
        /// The ACCOUNTDISABLE bit of userAccountControl.
        /// </summary>
        private const int AccountDisabled = 0x2;
        private const int PageSize = 500;
        private static readonly Logger logger = new Logger("AD");
        private readonly ADConfig _config;
        private readonly CancellationToken _cancelToken;
    }
}
