/*
 * Pairs AD users, groups and contacts with SCIM ones taken from two snapshots. Users are matched
 * by login name, and groups and contacts by object GUID against the SCIM external ID. Each pair
 * list holds AD-only pairs first, then matched pairs, then SCIM-only pairs, and matching removes
 * matched entries from the SCIM lists it receives. Process must run before the lists are read.
 * Groups, contacts and domains are set to null when their ADConfig feature is off.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

using GarmeMex.AD;
using GarmeMex.SCIM;

namespace GarmeMex
{
    /// <summary>
    /// Either side may be null: an AD user with no SCIM match, or a SCIM user with no AD match.
    /// </summary>
    public class UsersPair
    {
        public AD.User AdUser { get; set; }
        public SCIM.User ScimUser { get; set; }

        public UsersPair(AD.User adUser, SCIM.User scimUser)
        {
            AdUser = adUser;
            ScimUser = scimUser;
        }
    }

    public class GroupsPair
    {
        public AD.Group AdGroup { get; set; }
        public SCIM.Group ScimGroup { get; set; }

        public GroupsPair(AD.Group adGroup, SCIM.Group scimGroup)
        {
            AdGroup = adGroup;
            ScimGroup = scimGroup;
        }
    }

    /// <summary>
    /// Built with object initialisers rather than a constructor. As with the other pairs, one side
    /// is null when there is no match.
    /// </summary>
    public class ContactsPair
    {
        public AD.Contact AdContact { get; set; }
        public SharedContact ScimContact { get; set; }
    }

    public class SyncData
    {
        public SyncData(ADConfig config, CancellationToken cancelToken)
        {
            _cancelToken = cancelToken;
            _config = config;
        }

        /// <summary>
        /// Users are matched unconditionally, while the SCIM snapshot's domain list is passed
        /// through only when aliases are enabled.
        /// </summary>
        public void Process(AD.DataSnapshot ad, SCIM.DataSnapshot scim)
        {
            this.Users = this.MatchUsers(ad.Users, scim.Users);
            this.Groups = _config.EnableGroups ? this.MatchGroups(ad.Groups, scim.Groups) : null;
            this.Contacts = _config.EnableContacts != ADConfig.EnableFeature.False ?
                this.MatchContacts(ad.Contacts, scim.Contacts) : null;
            this.Domains = _config.EnableAliases ? scim.Domains : null;
        }

        /// <summary>
        /// Gathers the SCIM IDs of users, nested groups and contacts that belong to the given AD
        /// group, skipping any pair that lacks an AD side or a SCIM ID. Process must have run with
        /// groups enabled, since Groups is enumerated directly.
        /// </summary>
        public List<string> CollectMembersScimIdList(AD.Group adGroup)
        {
            var ret = new List<string>();

            string groupDn = adGroup.DistinguishedName ?? "";
            int? groupRid = adGroup.GetRid();

            foreach (var u in Users)
            {
                if (u.AdUser == null || u.ScimUser?.Id == null)
                {
                    continue;
                }

                // A user whose PrimaryGroupID equals the group's RID is added even if MemberOf
                // lacks the group's DN; for example, groupRid 1105 with PrimaryGroupID 1105. The
                // continue then keeps the MemberOf check from adding that user a second time.
                if (groupRid != null && u.AdUser.PrimaryGroupID == groupRid)
                {
                    ret.Add(u.ScimUser.Id);

                    continue;
                }

                // A null MemberOf counts as not a member.
                if (u.AdUser.MemberOf?.Contains(groupDn) ?? false)
                {
                    ret.Add(u.ScimUser.Id);
                }
            }

            // Groups whose own MemberOf names this group are added as nested members, by their
            // SCIM ID.
            foreach (var g in Groups)
            {
                if (g.AdGroup == null || g.ScimGroup?.Id == null)
                {
                    continue;
                }

                if (g.AdGroup.MemberOf?.Contains(groupDn) ?? false)
                {
                    ret.Add(g.ScimGroup.Id);
                }
            }

            // Contacts is null when the contacts feature is off, so this part is skipped then.
            if (Contacts != null)
            {
                foreach (var c in Contacts)
                {
                    if (c.AdContact == null || c.ScimContact?.Id == null)
                    {
                        continue;
                    }

                    if (c.AdContact.MemberOf?.Contains(groupDn) ?? false)
                    {
                        ret.Add(c.ScimContact.Id);
                    }
                }
            }

            return ret;
        }

        public List<GroupsPair> Groups { get; private set; }
        public List<ContactsPair> Contacts { get; private set; }

        public List<UsersPair> Users { get; private set; }
        public List<SCIM.Domain> Domains { get; set; }

        // Merge helpers

        private List<UsersPair> MatchUsers(List<AD.User> adUsers, List<SCIM.User> scimUsers)
        {
            // Each AD user is searched for linearly in the SCIM list. For example, AD [a, b] with
            // SCIM [B, c] gives (a, null), (b, B), (null, c), since names compare ignoring case.
            var usersWoScimMatch = new List<UsersPair>();
            var adScimMatch = new List<UsersPair>();
            foreach (var adUser in adUsers)
            {
                var index = scimUsers.FindIndex(item => AreUsersMatched(adUser, item));
                if (index != -1)
                {
                    // AD and SCIM user matched
                    adScimMatch.Add(new UsersPair(adUser, scimUsers[index]));
                    // Removing the matched SCIM user changes the caller's list and stops it from
                    // matching a second AD user. What remains afterwards is the SCIM-only set.
                    scimUsers.RemoveAt(index);
                }
                else
                {
                    // No SCIM match
                    usersWoScimMatch.Add(new UsersPair(adUser, null));
                }
            }

            // Rest of SCIM users without match
            var scimUsersWoAdMatch = scimUsers.ConvertAll<UsersPair>(scimUser => new UsersPair(null, scimUser));

            var ret = new List<UsersPair>();
            ret.AddRange(usersWoScimMatch);
            ret.AddRange(adScimMatch);
            ret.AddRange(scimUsersWoAdMatch);
            return ret;
        }

        /// <summary>
        /// Uses the same three-part ordering as MatchUsers, keyed on AreGroupsMatched, and likewise
        /// removes matched entries from scimGroups.
        /// </summary>
        private List<GroupsPair> MatchGroups(List<AD.Group> adGroups, List<SCIM.Group> scimGroups)
        {
            var groupsWoScimMatch = new List<GroupsPair>();
            var adScimMatch = new List<GroupsPair>();
            foreach (var adGroup in adGroups)
            {
                var index = scimGroups.FindIndex(item => AreGroupsMatched(adGroup, item));
                if (index != -1)
                {
                    // AD and SCIM group matched
                    adScimMatch.Add(new GroupsPair(adGroup, scimGroups[index]));
                    scimGroups.RemoveAt(index);
                }
                else
                {
                    // No SCIM match
                    groupsWoScimMatch.Add(new GroupsPair(adGroup, null));
                }
            }

            // Rest of SCIM groups without match
            var scimGroupsWoAdMatch = scimGroups.ConvertAll<GroupsPair>(x => new GroupsPair(null, x));

            var ret = new List<GroupsPair>();
            ret.AddRange(groupsWoScimMatch);
            ret.AddRange(adScimMatch);
            ret.AddRange(scimGroupsWoAdMatch);
            return ret;
        }

        private List<ContactsPair> MatchContacts(List<AD.Contact> adContacts, List<SCIM.SharedContact> scimContacts)
        {
            var contactsWoScimMatch = new List<ContactsPair>();
            var adScimMatch = new List<ContactsPair>();
            // A null AD contact list yields only SCIM-only pairs, but scimContacts itself must not
            // be null.
            if (adContacts != null)
            {
                foreach (var adContact in adContacts)
                {
                    var index = scimContacts.FindIndex(item => AreContactsMatched(adContact, item));
                    if (index != -1)
                    {
                        // AD and SCIM contact matched
                        adScimMatch.Add(new ContactsPair { AdContact = adContact, ScimContact = scimContacts[index] });
                        scimContacts.RemoveAt(index);
                    }
                    else
                    {
                        // No SCIM match
                        contactsWoScimMatch.Add(new ContactsPair { AdContact = adContact, ScimContact = null });
                    }
                }
            }

            // Rest of SCIM contacts without match
            var scimContactsWoAdMatch = scimContacts.ConvertAll<ContactsPair>(x => new ContactsPair { AdContact = null, ScimContact = x });

            var ret = new List<ContactsPair>();
            ret.AddRange(contactsWoScimMatch);
            ret.AddRange(adScimMatch);
            ret.AddRange(scimContactsWoAdMatch);
            return ret;
        }

        private bool AreUsersMatched(AD.User adUser, SCIM.User scimUser)
        {
            // A null or empty name on either side never matches, so two blank names do not pair.
            if (string.IsNullOrEmpty(adUser.LoginName) || string.IsNullOrEmpty(scimUser.UserName))
            {
                return false;
            }

            // The comparison uses the current culture and ignores case. With IgnoreUsernameDomain_
            // set, "Jo@x" and "jo@y" match on "jo".
            return string.Equals(ExtractNameId(adUser.LoginName), ExtractNameId(scimUser.UserName), StringComparison.CurrentCultureIgnoreCase);
        }

        private bool AreGroupsMatched(AD.Group adGroup, SCIM.Group scimGroup)
        {
            // Groups match only by object GUID against the SCIM external ID, never by name.
            if (string.IsNullOrEmpty(adGroup.ObjectGuid) || string.IsNullOrEmpty(scimGroup.ExternalId))
            {
                return false;
            }

            return string.Equals(adGroup.ObjectGuid, scimGroup.ExternalId, StringComparison.CurrentCultureIgnoreCase);
        }

        private bool AreContactsMatched(AD.Contact adContact, SharedContact scimContact)
        {
            if (string.IsNullOrEmpty(adContact.ObjectGuid) || string.IsNullOrEmpty(scimContact.ExternalId))
            {
                return false;
            }

            return string.Equals(adContact.ObjectGuid, scimContact.ExternalId, StringComparison.CurrentCultureIgnoreCase);
        }

        private string ExtractNameId(string userName)
        {
            if (_config.IgnoreUsernameDomain_)
            {
                // Only the part before the first '@' is kept, so "jo@x" becomes "jo". A name
                // without '@' stays whole.
                var splitted = userName.Split('@');
                
                return splitted.Length > 0 ? splitted[0] : userName;
            }

            return userName;
        }

        /// <summary>
        /// Returns the distinct domain names, ignoring case and skipping null entries and null
        /// names. A null input gives null rather than an empty list.
        /// </summary>
        private static List<string> CollectDomains(List<SCIM.Domain> scimDomains)
        {
            if (scimDomains == null)
            {
                return null;
            }

            var ret = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var d in scimDomains)
            {
                if (d?.Name == null)
                {
                    continue;
                }
                ret.Add(d.Name);
            }

            return ret.ToList();
        }

        private static readonly Logger logger = new Logger("CORE");
        private readonly ADConfig _config;
        private readonly CancellationToken _cancelToken;
    }
}
