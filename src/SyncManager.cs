/*
 * Pushes users, contacts and groups from the ADIntegration side into a SCIM service. It compares
 * each object paired in SyncData and then creates the SCIM object, sends a PATCH or deletes it.
 * Execute fixes the order: it sets the alias domain list that user creation and patching read,
 * then runs users, then contacts if enabled, then groups followed by membership. Each Sync method
 * writes a newly created SCIM object back into its pair, so ResolveMembership also handles groups
 * added earlier in the same run. Cancellation is checked once per pair and throws out of the run
 * partway through. The update helpers build one replace operation per changed field and send no
 * request when nothing differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using GarmeMex.SCIM;
using ADIntegration = GarmeMex.AD;

namespace GarmeMex
{
    public class SyncManager
    {
        private readonly ADConfig _config;
        private readonly CancellationToken _cancelToken;
        private readonly Client _scimClient;
        /// <summary>
        /// Batch size for membership PATCH requests. The constructor keeps it above zero, which
        /// UpdateGroupMembership depends on to make progress.
        /// </summary>
        private readonly int _maxGroupMembersChangePerRequest;
        /// <summary>
        /// Stays null until UpdateAliasesDomains finds domains. While it is null, AddScimUser
        /// attaches no alias extension.
        /// </summary>
        private List<Domain> _aliasesDomains;
        private static readonly Logger logger = new Logger("CORE");

        /// <summary>
        /// When scimClient is null, a client is built from the config, so callers pass one only to
        /// substitute their own.
        /// </summary>
        public SyncManager(ADConfig config, CancellationToken cancelToken, Client scimClient = null)
        {
            _config = config;
            _cancelToken = cancelToken;
            _scimClient = scimClient ?? new Client(ClientOptions.Create(_config), null);
            _maxGroupMembersChangePerRequest = Convert.ToInt32(_config.MaxGroupMembersChangePerRequest);
            // A zero or negative configured batch size is replaced with 20. Without this, the
            // membership loop would take zero members per request and never finish.
            if (_maxGroupMembersChangePerRequest <= 0)
            {
                _maxGroupMembersChangePerRequest = 20; // default value
                logger.Error("Invalid value of MaxGroupMembersChangePerRequest. " +
                    $"Default value {_maxGroupMembersChangePerRequest} will be used.");
            }
        }

        /// <summary>
        /// Order matters here. Alias domains must be set before users are added or patched. Groups
        /// must be synced before membership, because ResolveMembership skips any pair whose
        /// ScimGroup is still null.
        /// </summary>
        public void Execute(SyncData data)
        {
            UpdateAliasesDomains(data.Domains);
            SyncUsers(data);
            // Any EnableContacts value other than False turns contact sync on.
            if (_config.EnableContacts != ADConfig.EnableFeature.False)
            {
                SyncContacts(data);
            }
            if (_config.EnableGroups)
            {
                SyncGroups(data);
                ResolveMembership(data);
            }
        }


        /// <summary>
        /// Each pair falls into one case. Source only means create, both present means patch, and
        /// SCIM only means disable; a pair with both sides null is skipped. Users missing from the
        /// source are deactivated, not deleted.
        /// </summary>
        private void SyncUsers(SyncData data)
        {
            int adUsersAdded = 0;
            int scimUsersRemoved = 0;
            int scimUsersModified = 0;

            foreach (var pair in data.Users)
            {
                _cancelToken.ThrowIfCancellationRequested();
                if (pair.AdUser != null && pair.ScimUser == null)
                {
                    // The created user is stored back into the pair so that later steps working on
                    // the same SyncData see it.
                    pair.ScimUser = AddScimUser(pair.AdUser);
                    adUsersAdded++;
                }
                else if (pair.AdUser != null && pair.ScimUser != null)
                {
                    // The modified count only grows when a PATCH was actually sent. UpdateScimUser
                    // returns false for a pair with no differences.
                    bool modified = UpdateScimUser(pair.AdUser, pair.ScimUser);
                    if (modified)
                    {
                        scimUsersModified++;
                    }
                }
                else if (pair.AdUser == null && pair.ScimUser != null)
                {
                    // A user that is already inactive returns false and is not counted as removed.
                    bool removed = DisableScimUser(pair.ScimUser);
                    if (removed)
                    {
                        scimUsersRemoved++;
                    }
                }
            }
            logger.Info($"Users: added {adUsersAdded}, " +
                $"removed {scimUsersRemoved}, modified {scimUsersModified}");
        }


        /// <summary>
        /// Follows the same three-way pairing as SyncUsers. However, contacts missing from the
        /// source are deleted outright rather than deactivated.
        /// </summary>
        private void SyncContacts(SyncData data)
        {
            int adContactsAdded = 0;
            int scimContactsRemoved = 0;
            int scimContactsUpdated = 0;

            foreach (var pair in data.Contacts)
            {
                _cancelToken.ThrowIfCancellationRequested();
                if (pair.AdContact != null && pair.ScimContact == null)
                {
                    pair.ScimContact = AddScimContact(pair.AdContact);
                    adContactsAdded++;
                }
                else if (pair.AdContact != null && pair.ScimContact != null)
                {
                    bool updated = UpdateScimContact(pair.AdContact, pair.ScimContact);
                    if (updated)
                    {
                        scimContactsUpdated++;
                    }
                }
                else if (pair.AdContact == null && pair.ScimContact != null)
                {
                    bool removed = DeleteScimContact(pair.ScimContact);
                    if (removed)
                    {
                        scimContactsRemoved++;
                    }
                }
            }
            logger.Info($"Contacts: added {adContactsAdded}, " +
                $"removed {scimContactsRemoved}, modified {scimContactsUpdated}");
        }



        /// <summary>
        /// Follows the same pairing rules as users and contacts. Groups missing from the source are
        /// deleted. Each created group is written back into its pair so that ResolveMembership can
        /// set its members in the same run.
        /// </summary>
        private void SyncGroups(SyncData data)
        {
            int adGroupsAdded = 0;
            int scimGroupsRemoved = 0;
            int scimGroupsUpdated = 0;

            foreach (var pair in data.Groups)
            {
                _cancelToken.ThrowIfCancellationRequested();
                if (pair.AdGroup != null && pair.ScimGroup == null)
                {
                    pair.ScimGroup = AddScimGroup(pair.AdGroup);
                    adGroupsAdded++;
                }
                else if (pair.AdGroup != null && pair.ScimGroup != null)
                {
                    bool updated = UpdateScimGroup(pair.AdGroup, pair.ScimGroup);
                    if (updated)
                    {
                        scimGroupsUpdated++;
                    }
                }
                else if (pair.AdGroup == null && pair.ScimGroup != null)
                {
                    bool removed = DeleteScimGroup(pair.ScimGroup);
                    if (removed)
                    {
                        scimGroupsRemoved++;
                    }
                }
            }
            logger.Info($"Groups: added {adGroupsAdded}, " +
                $"removed {scimGroupsRemoved}, modified {scimGroupsUpdated}");
        }

        /// <summary>
        /// Computes membership as two set differences of SCIM member ids, compared with ordinal,
        /// case-sensitive string equality. For example, source ids {a, b, c} against SCIM members
        /// {b, d} give adds {a, c} and removes {d}. Except also drops duplicate ids.
        /// </summary>
        private void ResolveMembership(SyncData data)
        {
            foreach (var pair in data.Groups)
            {
                _cancelToken.ThrowIfCancellationRequested();
                // Groups created this run have a ScimGroup from SyncGroups. Pairs missing either
                // side are not touched.
                if (pair.AdGroup != null && pair.ScimGroup != null)
                {
                    List<string> adMembersIdList = data.CollectMembersScimIdList(pair.AdGroup);
                    // Members whose Value is null are left out, so they are never removed and
                    // never count as present.
                    List<string> scimMembersIdList =
                        pair.ScimGroup.Members
                        .Where(x => x.Value != null)
                        .ToList()
                        .ConvertAll((GroupMember x) => x.Value);

                    List<GroupMember> addMembersList = adMembersIdList
                            .Except(scimMembersIdList)
                            .ToList()
                            .ConvertAll(x => new GroupMember() { Value = x });
                    List<GroupMember> removeMembersList = scimMembersIdList
                            .Except(adMembersIdList)
                            .ToList()
                            .ConvertAll(x => new GroupMember() { Value = x });
                    // The two lists are consumed by UpdateGroupMembership. It may split them over
                    // several requests, and it sends none when both are empty.
                    UpdateGroupMembership(pair.ScimGroup, addMembersList, removeMembersList);
                }
            }
        }

        /// <summary>
        /// Builds the full SCIM user in one create request. Both UserName and ExternalId take the
        /// login name.
        /// </summary>
        private User AddScimUser(ADIntegration.User adUser)
        {
            // AliasesAndEmails gets the domain list even when it is null. Its aliases are only
            // attached below when domains are present.
            var aliasesAndEmails = new AliasesAndEmails(_aliasesDomains, adUser);
            List<PhoneNumber> scimPhoneNumbers = CreateScimPhoneNumberList(adUser);

            var user = new User()
            {
                UserName = adUser.LoginName,
                Active = adUser.Active,
                Name =
                    {
                        FamilyName = adUser.LastName,
                        GivenName = adUser.FirstName,
                        MiddleName = adUser.MiddleName,
                    },
                Title = adUser.Title,
                DisplayName = adUser.DisplayName,
                ExternalId = adUser.LoginName,
                PhoneNumbers = scimPhoneNumbers.Any() ? scimPhoneNumbers : null,
                Emails = aliasesAndEmails.GetEmails(),
            };
            // The alias extension and its schema identifier are added together. An extension
            // without its schema id in the request would not match how SyncManager adds schemas
            // elsewhere.
            if (_aliasesDomains != null)
            {
                user.Yandex360Extension = new Yandex360UserExtension()
                {
                    Aliases = aliasesAndEmails.GetAliases()
                };
                user.AddSchema(SchemaIdentifiers.Y360User);
            }
            logger.Info("Add user: " + ToString(user));
            return _scimClient.CreateResource<User>("Users", user);
        }

        /// <summary>
        /// Collects replace operations for each field that differs and sends them all in a single
        /// PATCH. A human-readable change line is collected alongside for the log. It returns true
        /// only when a request was sent.
        /// </summary>
        private bool UpdateScimUser(ADIntegration.User adUser, User scimUser)
        {
            var logBuilder = new List<string>();
            var opsList = new List<Operation>();
            if (adUser.Active != scimUser.Active)
            {
                opsList.Add(new Operation("replace", "active", adUser.Active));
                logBuilder.Add($"active: {scimUser.Active} -> {adUser.Active}");
            }
            // AreFieldsEqual treats null and empty as the same. A source null is therefore sent as
            // an empty string, which then compares equal on the next run and does not cause a
            // repeated patch.
            if (!AreFieldsEqual(adUser.DisplayName, scimUser.DisplayName))
            {
                opsList.Add(new Operation(
                    "replace", "displayName", adUser.DisplayName ?? string.Empty));
                logBuilder.Add($"displayName: {scimUser.DisplayName} -> {adUser.DisplayName}");
            }
            if (!AreFieldsEqual(adUser.FirstName, scimUser.Name.GivenName))
            {
                opsList.Add(new Operation(
                    "replace", "name.givenName", adUser.FirstName ?? string.Empty));
                logBuilder.Add($"name.givenName: {scimUser.Name.GivenName} -> {adUser.FirstName}");
            }
            if (!AreFieldsEqual(adUser.LastName, scimUser.Name.FamilyName))
            {
                opsList.Add(new Operation(
                    "replace", "name.familyName", adUser.LastName ?? string.Empty));
                logBuilder.Add($"name.familyName: {scimUser.Name.FamilyName} -> {adUser.LastName}");
            }
            if (!AreFieldsEqual(adUser.MiddleName, scimUser.Name.MiddleName))
            {
                opsList.Add(new Operation(
                    "replace", "name.middleName", adUser.MiddleName ?? string.Empty));
                logBuilder.Add($"name.middleName: {scimUser.Name.MiddleName} -> {adUser.MiddleName}");
            }
            if (!AreFieldsEqual(adUser.Title, scimUser.Title))
            {
                opsList.Add(new Operation(
                    "replace", "title", adUser.Title ?? string.Empty));
                logBuilder.Add($"title: {scimUser.Title} -> {adUser.Title}");
            }
            List<PhoneNumber> adPhoneNumbers = CreateScimPhoneNumberList(adUser);
            // The phone list is compared without regard to order or the primary flag, and on any
            // difference the whole list is replaced.
            if (!AreFieldsEqual(adPhoneNumbers, scimUser.PhoneNumbers, true))
            {
                opsList.Add(new Operation("replace", "phoneNumbers", adPhoneNumbers));
                logBuilder.Add($"phoneNumbers: [{ToString(scimUser.PhoneNumbers)}] -> [{ToString(adPhoneNumbers)}]");
            }

            // Email and alias changes come from AliasesAndEmails as ready-made operations. Email
            // changes are requested only when IgnoreUserEmailChange_ is false.
            foreach (AliasesAndEmails.Patch patch in
                AliasesAndEmails.CreatePatches(_aliasesDomains, adUser, scimUser, !_config.IgnoreUserEmailChange_))
            {
                opsList.Add(patch.Operation);
                logBuilder.Add(patch.Description);
            }
            if (opsList.Count == 0)
            {
                return false;
            }
            logger.Info("Update user: {0} ({1})", scimUser.UserName, string.Join("; ", logBuilder));
            var patchOp = new PatchOp()
            {
                Operations = opsList
            };
            _scimClient.UpdateResource("Users", scimUser.Id, patchOp);
            return true;
        }

        /// <summary>
        /// Deactivates instead of deleting. The request is skipped, and false returned, when the
        /// SCIM user is already inactive, so repeated runs do not re-send it.
        /// </summary>
        private bool DisableScimUser(User scimUser)
        {
            if (!scimUser.Active)
            {
                return false;
            }

            logger.Info("Update user: " + scimUser.UserName + " (Active: true -> false)");
            var patchOp = new PatchOp();
            patchOp.Operations.Add(new Operation("replace", "active", false));
            _scimClient.UpdateResource("Users", scimUser.Id, patchOp);
            return true;
        }


        /// <summary>
        /// Contacts use the object GUID as ExternalId. Unlike users, an empty phone list is sent as
        /// an empty list rather than null.
        /// </summary>
        private SharedContact AddScimContact(ADIntegration.Contact adContact)
        {
            var scimContact = new SharedContact()
            {
                ExternalId = adContact.ObjectGuid,
                Name =
                {
                    GivenName = adContact.FirstName,
                    FamilyName = adContact.LastName,
                    MiddleName = adContact.MiddleName,
                },
                Title = adContact.Title,
                Department = adContact.Department,
                Company = adContact.Company,
                PhoneNumbers = CreateScimPhoneNumberList(adContact),
                Emails = CreateScimEmailList(adContact, _config.ContactIgnoreProxyAddresses),
                Address = adContact.GetFullAddress()
            };
            logger.Info($"Add contact: {adContact}");
            return _scimClient.CreateResource<SharedContact>("SharedContact", scimContact);
        }

        /// <summary>
        /// Works like UpdateScimUser, adding department, company, address and emails. Emails are
        /// compared including the primary flag, while phones ignore it.
        /// </summary>
        private bool UpdateScimContact(ADIntegration.Contact adContact, SharedContact scimContact)
        {
            var logBuilder = new List<string>();
            var opsList = new List<Operation>();
            if (!AreFieldsEqual(adContact.FirstName, scimContact.Name.GivenName))
            {
                opsList.Add(new Operation(
                    "replace", "name.givenName", adContact.FirstName ?? string.Empty));
                logBuilder.Add($"name.givenName: {scimContact.Name.GivenName} -> {adContact.FirstName}");
            }
            if (!AreFieldsEqual(adContact.LastName, scimContact.Name.FamilyName))
            {
                opsList.Add(new Operation(
                    "replace", "name.familyName", adContact.LastName ?? string.Empty));
                logBuilder.Add($"name.familyName: {scimContact.Name.FamilyName} -> {adContact.LastName}");
            }
            if (!AreFieldsEqual(adContact.MiddleName, scimContact.Name.MiddleName))
            {
                opsList.Add(new Operation(
                    "replace", "name.middleName", adContact.MiddleName ?? string.Empty));
                logBuilder.Add($"name.middleName: {scimContact.Name.MiddleName} -> {adContact.MiddleName}");
            }
            if (!AreFieldsEqual(adContact.Title, scimContact.Title))
            {
                opsList.Add(new Operation(
                    "replace", "title", adContact.Title ?? string.Empty));
                logBuilder.Add($"title: {scimContact.Title} -> {adContact.Title}");
            }
            if (!AreFieldsEqual(adContact.Department, scimContact.Department))
            {
                opsList.Add(new Operation(
                    "replace", "department", adContact.Department ?? string.Empty));
                logBuilder.Add($"department: {scimContact.Department} -> {adContact.Department}");
            }
            if (!AreFieldsEqual(adContact.Company, scimContact.Company))
            {
                opsList.Add(new Operation(
                    "replace", "company", adContact.Company ?? string.Empty));
                logBuilder.Add($"company: {scimContact.Company} -> {adContact.Company}");
            }
            string address = adContact.GetFullAddress();
            if (!AreFieldsEqual(address, scimContact.Address))
            {
                opsList.Add(new Operation("replace", "address", address));
                // Newlines in the address are escaped so each change stays on a single log line.
                logBuilder.Add($"address: {scimContact.Address?.Replace("\n", "\\n")} -> {address.Replace("\n", "\\n")}");
            }
            List<PhoneNumber> adPhoneNumbers = CreateScimPhoneNumberList(adContact);
            if (!AreFieldsEqual(adPhoneNumbers, scimContact.PhoneNumbers, true))
            {
                opsList.Add(new Operation("replace", "phoneNumbers", adPhoneNumbers));
                logBuilder.Add($"phoneNumbers: [{ToString(scimContact.PhoneNumbers)}] -> [{ToString(adPhoneNumbers)}]");
            }
            List<Email> adEmails = CreateScimEmailList(adContact, _config.ContactIgnoreProxyAddresses);
            if (!AreFieldsEqual(adEmails, scimContact.Emails))
            {
                opsList.Add(new Operation("replace", "emails", adEmails));
                logBuilder.Add($"emails: [{ToString(scimContact.Emails)}] -> [{ToString(adEmails)}]");
            }
            if (opsList.Count == 0)
            {
                return false;
            }
            logger.Info("Update contact: {0} ({1})", ToString(scimContact), string.Join("; ", logBuilder));

            var patchOp = new PatchOp()
            {
                Operations = opsList
            };
            _scimClient.UpdateResource("SharedContact", scimContact.Id, patchOp);
            return true;
        }

        /// <summary>
        /// Always sends the delete and reports true, so every SCIM-only contact counts as removed.
        /// </summary>
        private bool DeleteScimContact(SharedContact contact)
        {
            logger.Info($"Delete contact: {ToString(contact)}");
            _scimClient.DeleteResource("SharedContact", contact.Id);
            return true;
        }

        /// <summary>
        /// The group extension and its schema identifier are always attached, even when
        /// description, flag and email are all null.
        /// </summary>
        private Group AddScimGroup(ADIntegration.Group adGroup)
        {
            var scimGroup = new Group()
            {
                DisplayName = adGroup.DisplayName,
                ExternalId = adGroup.ObjectGuid,
                Yandex360Extension = new Yandex360GroupExtension() 
                { 
                    Description = adGroup.Description,
                    DisplayFlag = adGroup.ParseDisplayFlag(),
                    Email = adGroup.Email
                }
            };
            scimGroup.Schemas.Add(SchemaIdentifiers.Y360Group);
            logger.Info("Add group: " + scimGroup.DisplayName + " (" + scimGroup.ExternalId + ")");
            return _scimClient.CreateResource<Group>("Groups", scimGroup);
        }

        /// <summary>
        /// Patches the display name and the extension fields under SchemaIdentifiers.Y360Group
        /// paths. It returns true only when a PATCH was sent.
        /// </summary>
        private bool UpdateScimGroup(ADIntegration.Group adGroup, Group scimGroup)
        {
            var logBuilder = new List<string>();
            var opsList = new List<Operation>();
            if (!AreFieldsEqual(adGroup.DisplayName, scimGroup.DisplayName))
            {
                opsList.Add(new Operation(
                    "replace", "displayName", adGroup.DisplayName ?? string.Empty));
                logBuilder.Add($"DisplayName: {scimGroup.DisplayName} -> {adGroup.DisplayName}");
            }
            // A missing extension is compared as an empty one, so any value set on the source
            // group counts as a change.
            Yandex360GroupExtension extension = scimGroup.Yandex360Extension ?? new Yandex360GroupExtension();
            if (!AreFieldsEqual(adGroup.Description, extension.Description))
            {
                // Unlike the display name, the description is sent as is, so a source null is sent
                // as null.
                opsList.Add(new Operation(
                    "replace", SchemaIdentifiers.Y360Group + ".description", adGroup.Description));
                logBuilder.Add($"Description: {extension.Description} -> {adGroup.Description}");
            }
            // Emails are compared by the part that ExtractNameId returns, ignoring case. That
            // extracted part, not the full source address, is what gets written.
            string adEmailId = EmailParts.ExtractNameId(adGroup.Email);
            string scimEmailId = EmailParts.ExtractNameId(extension.Email);
            if (!string.Equals(adEmailId, scimEmailId, StringComparison.OrdinalIgnoreCase))
            {
                opsList.Add(new Operation("replace", SchemaIdentifiers.Y360Group + ".email", adEmailId));
                logBuilder.Add($"Email: {extension.Email} -> {adEmailId}");
            }
            bool? adDisplayFlag = adGroup.ParseDisplayFlag();
            // A source flag that does not parse leaves the SCIM flag unchanged. A parsed flag is
            // written when it differs or when the SCIM side has none.
            if (adDisplayFlag != null)
            {
                if (extension.DisplayFlag == null || adDisplayFlag.Value != extension.DisplayFlag.Value)
                {
                    opsList.Add(new Operation("replace", SchemaIdentifiers.Y360Group + ".displayFlag", adDisplayFlag));
                    string jsonExtDisplayFlag = extension.DisplayFlag == null ? "null" : extension.DisplayFlag.ToString();
                    logBuilder.Add($"DisplayFlag: {jsonExtDisplayFlag} -> {adDisplayFlag}");
                }
            }
            if (opsList.Count == 0)
            {
                return false;
            }
            logger.Info("Update Group: {0} ({1})", scimGroup.ExternalId, string.Join("; ", logBuilder));
            var patchOp = new PatchOp()
            {
                Operations = opsList
            };
            // The extension schema is listed on the PatchOp so the service accepts the extension
            // attribute paths.
            patchOp.Schemas.Add(SchemaIdentifiers.Y360Group);
            _scimClient.UpdateResource("Groups", scimGroup.Id, patchOp);
            return true;
        }

        /// <summary>
        /// Always sends the delete and reports true.
        /// </summary>
        private bool DeleteScimGroup(Group scimGroup)
        {
            logger.Info("Delete group: " + scimGroup.DisplayName);
            _scimClient.DeleteResource("Groups", scimGroup.Id);
            return true;
        }

        /// <summary>
        /// Sends membership changes in batches of at most _maxGroupMembersChangePerRequest members
        /// per request, with removals filled first. For example, with a batch of 20, 25 removals
        /// and 10 additions: request one carries 20 removals, request two carries 5 removals and
        /// then all 10 additions. Both lists are emptied in place.
        /// </summary>
        private void UpdateGroupMembership(Group group, 
            List<GroupMember> addMembersList, 
            List<GroupMember> removeMembersList)
        {
            int membersAdded = 0;
            int membersRemoved = 0;
            while (addMembersList.Any() || removeMembersList.Any())
            {
                var patchOp = new PatchOp();
                // Each request gets a fresh budget. Removals use it up first, and additions get
                // whatever is left.
                int ops = _maxGroupMembersChangePerRequest;
                List<GroupMember> subRemoveMembersList = removeMembersList.Take(ops).ToList();
                if (subRemoveMembersList.Any())
                {
                    removeMembersList.RemoveRange(0, subRemoveMembersList.Count);
                    patchOp.Operations.Add(new Operation(
                        "remove", "members", subRemoveMembersList));
                    membersRemoved += subRemoveMembersList.Count;
                    ops -= subRemoveMembersList.Count;
                }
                // When removals used the whole budget, Take(0) yields nothing and the request
                // carries only the remove operation.
                List<GroupMember> subAddMembersList = addMembersList.Take(ops).ToList();
                if (subAddMembersList.Any())
                {
                    addMembersList.RemoveRange(0, subAddMembersList.Count);
                    patchOp.Operations.Add(new Operation(
                        "add", "members", subAddMembersList));
                    membersAdded += subAddMembersList.Count;
                }
                _scimClient.UpdateResource("Groups", group.Id, patchOp);
            }
            // A group with no changes sends no request and logs nothing.
            if (membersAdded > 0 || membersRemoved > 0)
            {
                logger.Info($"Members: group '{group.DisplayName}': added {membersAdded}, removed {membersRemoved}");
            }
        }

        /// <summary>
        /// Adds work, mobile and IP numbers in that order, skipping only null values; an empty
        /// string is still added. No primary flag is set, which is why user phone lists are
        /// compared with the flag ignored.
        /// </summary>
        private static List<PhoneNumber> CreateScimPhoneNumberList(ADIntegration.User adUser)
        {
            var list = new List<PhoneNumber>();
            if (adUser.WorkPhoneNumber != null)
            {
                list.Add(new PhoneNumber()
                {
                    Type = PhoneNumber.Work,
                    Value = adUser.WorkPhoneNumber
                });
            }
            if (adUser.MobilePhoneNumber != null)
            {
                list.Add(new PhoneNumber()
                {
                    Type = PhoneNumber.Mobile,
                    Value = adUser.MobilePhoneNumber
                });
            }
            if (adUser.IpPhoneNumber != null)
            {
                list.Add(new PhoneNumber()
                {
                    Type = PhoneNumber.Ip,
                    Value = adUser.IpPhoneNumber
                });
            }
            return list;
        }

        /// <summary>
        /// Single work, mobile and IP numbers are marked primary. The entries from the Other lists
        /// of each type are added as non-primary numbers of the same type.
        /// </summary>
        private static List<PhoneNumber> CreateScimPhoneNumberList(ADIntegration.Contact contact)
        {
            var list = new List<PhoneNumber>();
            if (contact.WorkPhoneNumber != null)
            {
                list.Add(new PhoneNumber()
                {
                    Primary = true,
                    Type = PhoneNumber.Work,
                    Value = contact.WorkPhoneNumber
                });
            }
            if (contact.OtherWorkPhoneNumber != null)
            {
                list.AddRange(contact.OtherWorkPhoneNumber
                    .ConvertAll(x => new PhoneNumber()
                    {
                        Primary = false,
                        Type = PhoneNumber.Work,
                        Value = x
                    }));
            }
            if (contact.MobilePhoneNumber != null)
            {
                list.Add(new PhoneNumber()
                {
                    Primary = true,
                    Type = PhoneNumber.Mobile,
                    Value = contact.MobilePhoneNumber
                });
            }
            if (contact.OtherMobilePhoneNumber != null)
            {
                list.AddRange(contact.OtherMobilePhoneNumber
                    .ConvertAll(x => new PhoneNumber()
                    {
                        Primary = false,
                        Type = PhoneNumber.Mobile,
                        Value = x
                    }));
            }
            if (contact.IpPhoneNumber != null)
            {
                list.Add(new PhoneNumber()
                {
                    Primary = true,
                    Type = PhoneNumber.Ip,
                    Value = contact.IpPhoneNumber
                });
            }
            if (contact.OtherIpPhoneNumber != null)
            {
                list.AddRange(contact.OtherIpPhoneNumber
                    .ConvertAll(x => new PhoneNumber()
                    {
                        Primary = false,
                        Type = PhoneNumber.Ip,
                        Value = x
                    }));
            }
            return list;
        }

        /// <summary>
        /// The work mail is the primary email. Unless proxy addresses are ignored, the SMTP proxy
        /// addresses are added as non-primary entries.
        /// </summary>
        private static List<Email> CreateScimEmailList(ADIntegration.Contact contact, bool ignoreProxyAddresses)
        {
            var list = new List<Email>();
            if (contact.WorkMail != null)
            {
                list.Add(new Email()
                {
                    Primary = true,
                    Type = Email.Work,
                    Value = contact.WorkMail
                });
            }
            if (!ignoreProxyAddresses)
            {
                // The HashSet drops proxy addresses that differ only in case, and removing
                // WorkMail keeps it from appearing twice. Its enumeration order does not matter,
                // because the email comparison ignores order.
                var proxyAddresses = new HashSet<string>(
                    contact.ExtractSmtpProxyAddresses(), 
                    StringComparer.OrdinalIgnoreCase);
                proxyAddresses.Remove(contact.WorkMail);
                foreach (string proxyAddress in proxyAddresses)
                {
                    list.Add(new Email()
                    {
                        Primary = false,
                        Type = Email.Work,
                        Value = proxyAddress
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// When aliases are enabled, domains listed in the config take priority over the domains
        /// the SCIM service reported. Config entries are deduplicated ignoring case. When aliases
        /// are disabled, the field is not changed.
        /// </summary>
        private void UpdateAliasesDomains(List<Domain> scimDomains)
        {
            if (_config.EnableAliases)
            {
                if (_config.AliasesDomains != null)
                {
                    var configDomains = new HashSet<string>(_config.AliasesDomains, StringComparer.OrdinalIgnoreCase);
                    _aliasesDomains = configDomains
                        .Select(x => new Domain() { Name = x })
                        .ToList();
                }
                else if(scimDomains != null)
                {
                    _aliasesDomains = scimDomains;
                }

                if (_aliasesDomains == null)
                {
                    logger.Warn("There are no domains for aliases. Alias support will be disabled");
                }
                else
                {
                    logger.Info($"Alias domains: {string.Join(", ", _aliasesDomains.Select(x => x.Name))}");
                }
            }
        }

        /// <summary>
        /// Null and empty count as equal; otherwise the comparison is ordinal and case-sensitive.
        /// </summary>
        private static bool AreFieldsEqual(string adValue, string scimValue)
        {
            adValue = adValue ?? string.Empty;
            scimValue = scimValue ?? string.Empty;
            return adValue == scimValue;
        }

        /// <summary>
        /// Lists of equal length are equal when each left entry has a right entry with the same
        /// value and type, ignoring case. The primary flag is checked only when ignorePrimaryFlag
        /// is false. Matches are not consumed, so [A, A] and [A, B] compare equal. Null and empty
        /// lists are equal.
        /// </summary>
        private static bool AreFieldsEqual(List<PhoneNumber> left, List<PhoneNumber> right, bool ignorePrimaryFlag = true)
        {
            int leftCount = left?.Count ?? 0;
            int rightCount = right?.Count ?? 0;
            if (leftCount != rightCount)
            {
                return false;
            }

            if (leftCount == 0 && rightCount == 0)
            {
                return true;
            }
            // The stack only serves to visit every left entry once; the visiting order does not
            // affect the result.
            var leftStack = new Stack<PhoneNumber>(left);
            while (leftStack.Any())
            {
                PhoneNumber number = leftStack.Pop();
                int pos = right.FindIndex(x => 
                    string.Equals(x.Value, number.Value, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.Type, number.Type, StringComparison.OrdinalIgnoreCase) &&
                    (ignorePrimaryFlag || x.Primary == number.Primary));
                if (pos == -1) 
                { 
                    return false; 
                }
            }
            return true;
        }

        /// <summary>
        /// Same matching as the phone comparison, except the primary flag is always compared. A
        /// work mail moving to a non-primary slot therefore counts as a change.
        /// </summary>
        private static bool AreFieldsEqual(List<Email> left, List<Email> right)
        {
            int leftCount = left?.Count ?? 0;
            int rightCount = right?.Count ?? 0;
            if (leftCount != rightCount)
            {
                return false;
            }

            if (leftCount == 0 && rightCount == 0)
            {
                return true;
            }
            var leftStack = new Stack<Email>(left);
            while (leftStack.Any())
            {
                Email email = leftStack.Pop();
                int pos = right.FindIndex(x =>
                    string.Equals(x.Value, email.Value, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.Type, email.Type, StringComparison.OrdinalIgnoreCase) && 
                    x.Primary == email.Primary);
                if (pos == -1)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Formats a user for the add log, showing emails and alias logins only when they are
        /// present.
        /// </summary>
        private static string ToString(User user)
        {
            var sb = new StringBuilder();
            sb.Append($"{user.UserName} (");
            sb.AppendFormat("Active={0}", user.Active.ToString());
            sb.AppendFormat(", DisplayName={0}", user.DisplayName);
            sb.AppendFormat(", Name.GivenName={0}", user.Name.GivenName);
            sb.AppendFormat(", Name.FamilyName={0}", user.Name.FamilyName);
            if (user.Emails != null)
            {
                sb.AppendFormat(", Emails=[{0}]", string.Join(",", 
                    user.Emails.Select(x => $"{x.Value} ({x.Type})")));
            }
            if (user.Yandex360Extension?.Aliases != null)
            {
                sb.AppendFormat(", Aliases=[{0}]", string.Join(",",
                    user.Yandex360Extension.Aliases.Select(x => x.Login)));
            }
            sb.Append(")");
            return sb.ToString();
        }

        /// <summary>
        /// A null list prints as empty text, so a missing SCIM list still logs as "[]".
        /// </summary>
        private static string ToString(List<PhoneNumber> phoneNumbers)
        {
            if (phoneNumbers == null)
            {
                return string.Empty;
            }
            List<string> str = phoneNumbers.ConvertAll(x => $"{x.Value} ({x.Type})");
            return string.Join(", ", str);
        }

        /// <summary>
        /// Joins family, given and middle names, skipping empty parts. A contact with no name parts
        /// prints as empty text.
        /// </summary>
        private static string ToString(SharedContact contact)
        {
            string[] fields = new string[]
            {
                contact.Name?.FamilyName,
                contact.Name?.GivenName,
                contact.Name?.MiddleName
            };
            return string.Join(" ", fields.Where(x => !string.IsNullOrEmpty(x)));
        }

        /// <summary>
        /// An entry with no type is shown as Email.Work, and primary entries are marked. For
        /// example, an entry with no type and Primary true prints as "value (" + Email.Work + ",
        /// primary)".
        /// </summary>
        private static string ToString(List<Email> emails)
        {
            if (emails == null)
            {
                return string.Empty;
            }
            List<string> str = emails.ConvertAll(x =>
            {
                string typeAndPref = x.Type;
                if (string.IsNullOrEmpty(typeAndPref))
                {
                    typeAndPref = Email.Work;
                }
                if (x.Primary)
                {
                    typeAndPref += ", primary";
                }
                return $"{x.Value} ({typeAndPref})";
            });
            return string.Join(", ", str);
        }
    }
}
