/*
 * Loads the sync service's settings from a key=value text file into an ADConfig object, writes a
 * commented starter file, and renders the loaded settings as one log line with secrets masked.
 * LoadFromFile first parses every non-comment line into a dictionary that maps upper-cased keys to
 * their values in file order. It then runs one typed setter per known key. Each setter overwrites
 * a field's default only when its key is present, and removes that key from a shared set, so
 * whatever keys remain at the end are logged as ignored. SaveToFile produces a template that
 * LoadFromFile reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarmeMex.AD;

namespace GarmeMex
{
    /// <summary>
    /// Holds one snapshot of settings. Fields start at built-in defaults, LoadFromFile replaces
    /// them key by key, and callers read the public fields directly.
    /// </summary>
    public class ADConfig
    {
        /// <summary>
        /// Key names for contact settings. They match the file case-insensitively, because
        /// LoadFromFile upper-cases both the file keys and these names before comparing.
        /// </summary>
        private const string ContactsFilterSetting = "ContactsFilter";
        private const string PropertyContactFirstNameSetting = "PropertyContactFirstName";
        private const string PropertyContactLastNameSetting = "PropertyContactLastName";
        private const string PropertyContactMiddleNameSetting = "PropertyContactMiddleName";
        private const string PropertyContactCompanySetting = "PropertyContactCompany";
        private const string PropertyContactDepartmentSetting = "PropertyContactDepartment";
        private const string PropertyContactTitleSetting = "PropertyContactTitle";
        private const string PropertyContactMailSetting = "PropertyContactMail";
        private const string PropertyContactWorkPhoneSetting = "PropertyContactWorkPhone";
        private const string PropertyContactOtherWorkPhoneSetting = "PropertyContactOtherWorkPhone";
        private const string PropertyContactMobileSetting = "PropertyContactMobile";
        private const string PropertyContactOtherMobileSetting = "PropertyContactOtherMobile";
        private const string PropertyContactIpPhoneSetting = "PropertyContactIpPhone";
        private const string PropertyContactOtherIpPhoneSetting = "PropertyContactOtherIpPhone";
        private const string PropertyContactAddress1Setting = "PropertyContactAddress1";
        private const string PropertyContactAddress2Setting = "PropertyContactAddress2";
        private const string PropertyContactAddress3Setting = "PropertyContactAddress3";
        private const string PropertyContactAddress4Setting = "PropertyContactAddress4";
        private const string ContactIgnoreProxyAddressesSetting = "ContactIgnoreProxyAddresses";

        public const string PropertyNameNone = "-";
        /// <summary>
        /// Set only by the ADsPath key and null otherwise. While it is null, ADsPath falls back to
        /// LDAPPath_ and ToString prints the LDAP key instead.
        /// </summary>
        private string _adsPath;

        /// <summary>
        /// Both stay null unless ADsPath.Username or ADsPath.Password appears in the file. ToString
        /// prints the username but replaces the password with a placeholder.
        /// </summary>
        public string ADsPathUsername, ADsPathPassword;
        /// <summary>
        /// Read with bool.TryParse, and the last occurrence wins. When this is false, ToString
        /// leaves out the whole group section: filter, group attribute lists and member change
        /// limit.
        /// </summary>
        public bool EnableGroups;
        /// <summary>
        /// Null unless the DomainUrl key is present. When it is set, ToString shows it in place of
        /// DomainId_.
        /// </summary>
        public string DomainUrl_;

        public bool VerboseLog_;

        // If true: the username will not be edited if the e-mail has changed
        public bool IgnoreUsernameDomain_;

        // If true: the email will not be edited if the username has changed
        public bool IgnoreUserEmailChange_;

        // If true: ProxyAddresses attribute of Contacts will be ignored entirely
        public bool ContactIgnoreProxyAddresses;

        /// <summary>
        /// Gates only the aliases section of ToString. AliasesDomains is loaded whether this is
        /// true or false.
        /// </summary>
        public bool EnableAliases;
        /// <summary>
        /// Null when the file has no AliasesDomains key. Otherwise it holds the split,
        /// de-duplicated domain tokens produced by ParseAliasesDomains.
        /// </summary>
        public List<string> AliasesDomains;
        // If true: builds labelled "alpha" can be downloaded by normal users
        public bool AllowAlphaBuilds_;

        public string ADsPath => _adsPath ?? LDAPPath_;

        public string LDAPPath_ = "";
        /// <summary>
        /// These default LDAP filters are replaced verbatim by a file value, and only the first
        /// line for a key counts. A file value is never empty, because LoadFromFile rejects lines
        /// with nothing after '='.
        /// </summary>
        public string UsersFilter_ = "(&(objectCategory=person)(objectClass=user))";
        public string GroupsFilter_ = "(&(objectClass=group))";
        public string ContactsFilter = "(&(objectClass=contact))";
        /// <summary>
        /// Read with uint.Parse. A negative or non-numeric value logs an error and falls back to
        /// 40, which matches this default.
        /// </summary>
        public uint UpdateEveryMins_ = 40;
        /// <summary>
        /// Logged and printed only as &lt;empty&gt; or &lt;not empty&gt;. A blank 'BearerToken ='
        /// line is rejected by LoadFromFile, so it keeps this empty default.
        /// </summary>
        public string BearerToken_ = "";
        public string DomainId_ = "";

        /// <summary>
        /// Defaults to true. Only a parsable DryRun value in the file turns it off; bool.TryParse
        /// accepts True or False in any letter case.
        /// </summary>
        public bool DryRun_ = true;

        /// <summary>
        /// Parsed as uint, with the first value winning. An unparsable value becomes 40, not this
        /// default of 20.
        /// </summary>
        public uint MaxGroupMembersChangePerRequest = 20;

        /// <summary>
        /// Parsed by the int setter, with the first value winning. An unparsable value becomes 40
        /// rather than 3.
        /// </summary>
        public int ScimMaxRetryCount = 3;

        /// <summary>
        /// The user and group page sizes are read from SCIM.UserListPageSize and
        /// SCIM.GroupListPageSize. LoadFromFile reads no key for ScimContactsListPageSize, so a
        /// loaded config keeps 50 for it.
        /// </summary>
        public int ScimUserListPageSize = 100;
        public int ScimGroupListPageSize = 50;
        public int ScimContactsListPageSize = 50;

        /// <summary>
        /// Each list holds candidate attribute names in order. A matching key in the file replaces
        /// the whole list with its values in file order rather than adding to it. For example, two
        /// PropertyLastName lines, surName and then sn, give [surName, sn].
        /// </summary>
        public List<string> LoginNameADPropertyNames_ = new List<string> { "userPrincipalName" };
        public List<string> FirstNameADPropertyNames_ = new List<string> { "givenName" };
        public List<string> LastNameADPropertyNames_ = new List<string> { "surName", "sn" };
        public List<string> MiddleNameADPropertyNames_ = new List<string> { "middleName" };
        public List<string> DisplayNameADPropertyNames_ = new List<string> { "displayName" };
        public List<string> TitleADPropertyNames_ = new List<string> { "title" };
        public List<string> WorkMailADPropertyNames_ = new List<string> { "mail" };
        public List<string> MobilePhoneADPropertyNames_ = new List<string> { "mobile" };
        public List<string> WorkPhoneADPropertyNames_ = new List<string> { "telephoneNumber" };
        public List<string> IpPhoneADPropertyNames_ = new List<string> { "ipPhone" };
        /// <summary>
        /// Replaced wholesale like the lists above. One RequiredProperty line per attribute is
        /// needed, because each line adds exactly one value.
        /// </summary>
        public List<string> RequiredProperties_ = new List<string> { "userPrincipalName", "mail" };

        // Contact properties
        public List<string> ContactFirstNameProperties = new List<string> { "givenName" };
        /// <summary>
        /// Contact lists are loaded through the optional setters with the same
        /// replace-the-whole-list rule. Of the contact settings, ToString prints only the filter
        /// and ContactIgnoreProxyAddresses.
        /// </summary>
        public List<string> ContactLastNameProperties = new List<string> { "surName", "sn" };
        public List<string> ContactMiddleNameProperties = new List<string> { "middleName" };
        public List<string> ContactTitleProperties = new List<string> { "title" };
        public List<string> ContactDepartmentProperties = new List<string> { "department" };
        public List<string> ContactCompanyProperties = new List<string> { "company" };
        public List<string> ContactWorkMailProperties = new List<string> { "mail" };
        public List<string> ContactWorkPhoneProperties = new List<string> { "telephoneNumber" };
        public List<string> ContactOtherWorkPhoneProperties = new List<string> { "otherTelephone" };
        public List<string> ContactMobilePhoneProperties = new List<string> { "mobile" };
        public List<string> ContactOtherMobileProperties = new List<string> { "otherMobile" };
        public List<string> ContactIpPhoneProperties = new List<string> { "ipPhone" };
        public List<string> ContactOtherIpPhoneProperties = new List<string> { "otherIpPhone" };
        public List<string> ContactAddress1Properties = new List<string> { "streetAddress" };
        public List<string> ContactAddress2Properties = new List<string> { "l" };
        public List<string> ContactAddress3Properties = new List<string> { "st" };
        public List<string> ContactAddress4Properties = new List<string> { "postalCode" };

        /// <summary>
        /// Matched case-insensitively against the last EnableContacts value. Enum.TryParse also
        /// accepts numeric text, so '2' reads as Clear.
        /// </summary>
        public enum EnableFeature
        {
            True,
            False,
            Clear
        }

        /// <summary>
        /// Any value other than False, Clear included, makes ToString print the contact section.
        /// </summary>
        public EnableFeature EnableContacts = EnableFeature.False;

        public List<string> GroupDisplayNameADPropertyNames_ = new List<string> { "name", "cn" };
        public List<string> GroupDescriptionADPropertyNames_ = new List<string> { "description" };
        /// <summary>
        /// Empty by default, unlike the other group lists, so ToString shows [] until the file
        /// supplies values.
        /// </summary>
        public List<string> GroupDisplayFlagADPropertyNames_ = new List<string>();
        public List<string> GroupEmailADPropertyNames_ = new List<string> { "mail" };

        public bool AutoUpdate_ = true;
        public string UpdateUrl_ = "https://cloud-api.yandex.net/v1/adscim/win/installer";

        /// <summary>
        /// Builds a single line in the form {ADConfig:Key=Value;...}, using the same key names as
        /// the file so a logged config can be compared with the file directly. Feature sections are
        /// appended only when their feature is on, in the order aliases, groups, contacts, with
        /// AutoUpdate last.
        /// </summary>
        public override string ToString()
        {
            // Stays empty unless EnableGroups is true, so a disabled feature adds nothing to the
            // line.
            var adGroupSettings = "";
            if (EnableGroups)
            {
                adGroupSettings =
                    $"{enableGroupsSetting_}={EnableGroups};" +
                    $"{groupsFilterSetting_}={GroupsFilter_};" +
                    $"{propertyGroupDisplayNameSetting_}={collectionToString(GroupDisplayNameADPropertyNames_)};" +
                    $"{propertyGroupDescriptionSetting_}={collectionToString(GroupDescriptionADPropertyNames_)};" +
                    $"{propertyGroupDisplayFlagSetting_}={collectionToString(GroupDisplayFlagADPropertyNames_)};" +
                    $"{propertyGroupEmailSetting_}={collectionToString(GroupEmailADPropertyNames_)};" +
                    $"{maxGroupMembersChangePerRequestSetting_}={MaxGroupMembersChangePerRequest};";
            }

            var contactConfig = "";
            // Uses != False rather than == True, so a Clear value also includes the contact filter
            // and the proxy flag.
            if (EnableContacts != EnableFeature.False)
            {
                contactConfig =
                    $"{enableContactsSetting_}={EnableContacts};" +
                    $"{ContactsFilterSetting}={ContactsFilter};" +
                    $"{ContactIgnoreProxyAddressesSetting}={ContactIgnoreProxyAddresses};";
            }

            var aliasesConfig = "";
            // AliasesDomains may be null here; collectionToString prints that as <null>.
            if (EnableAliases)
            {
                aliasesConfig =
                    $"{enableAliasesSetting_}={EnableAliases};" +
                    $"{aliasesDomainsSetting_}={collectionToString(AliasesDomains)};";
            }

            // Prints exactly one of ADsPath or LDAP, and one of DomainUrl or DomainId, choosing by
            // whether the first is non-null. The password and token values themselves never enter
            // the string.
            return "{ADConfig:" +
                   (_adsPath != null ? $"{adsPathSetting_}={_adsPath};" : $"{ldapSetting_}={LDAPPath_};") +
                   (ADsPathUsername != null ? $"{adsPathUsernameSetting_}={ADsPathUsername};" : "") +
                   (ADsPathPassword != null ? $"{adsPathPasswordSetting_}=<not empty>;" : "") +
                   (DomainUrl_ != null ? $"{domainUrlSetting_}={DomainUrl_};" : $"{domainIdSetting_}={DomainId_};") +
                   $"{bearerTokenSetting_}=" + (string.IsNullOrEmpty(BearerToken_) ? "<empty>" : "<not empty>") +
                   $";{dryRunSetting_}={DryRun_};" +
                   $"{usersFilterSetting_}={UsersFilter_};" +
                   $"{updateEveryMinsSetting_}={UpdateEveryMins_};" +
                   $"{propertyLoginSetting_}={collectionToString(LoginNameADPropertyNames_)};" +
                   $"{propertyFirstNameSetting_}={collectionToString(FirstNameADPropertyNames_)};" +
                   $"{propertyMiddleNameSetting_}={collectionToString(MiddleNameADPropertyNames_)};" +
                   $"{propertyLastNameSetting_}={collectionToString(LastNameADPropertyNames_)};" +
                   $"{propertyDisplayNameSetting_}={collectionToString(DisplayNameADPropertyNames_)};" +
                   $"{propertyTitleSetting_}={collectionToString(TitleADPropertyNames_)};" +
                   $"{propertyWorkMailSetting_}={collectionToString(WorkMailADPropertyNames_)};" +
                   $"{propertyMobilePhoneSetting_}={collectionToString(MobilePhoneADPropertyNames_)};" +
                   $"{propertyWorkPhoneSetting_}={collectionToString(WorkPhoneADPropertyNames_)};" +
                   $"{propertyIpPhoneSetting_}={collectionToString(IpPhoneADPropertyNames_)};" +
                   $"{requiredPropertiesSetting_}={collectionToString(RequiredProperties_)};" +
                   $"{scimMaxRetryCountSetting_}={ScimMaxRetryCount};" +
                   $"{scimUserListPageSizeSetting_}={ScimUserListPageSize};" +
                   $"{scimGroupListPageSizeSetting_}={ScimGroupListPageSize};" +
                   $"{aliasesConfig}" +
                   $"{adGroupSettings}" +
                   $"{contactConfig}" +
                   $"{autoUpdateSetting_}={AutoUpdate_}" +
                   "}";
        }

        /// <summary>
        /// Returns null when the file cannot be read. Otherwise it returns a config in which any
        /// key that is absent or rejected keeps its field default.
        /// </summary>
        public static ADConfig LoadFromFile(string filePath)
        {
            logger.Info($"config loading... File path: {filePath}");

            // Holds every key seen in the file, upper-cased. Each setter removes the key it
            // consumes, and the leftovers are reported at the end as ignored settings.
            var fileProperties = new HashSet<string>();

            // Discovering the file and putting the all properties of a file to dictionary
            var dict = new Dictionary<string, List<string>>();
            try
            {
                // Splits at the first '=', so a value may itself contain '=' as LDAP filters do:
                // 'UsersFilter=(&(objectClass=user))' gives key UsersFilter and the whole filter
                // as its value. Returns null for a line with no '=' or with nothing after it, such
                // as 'DomainId =' once trimmed.
                Func<string, Tuple<string, string>> string2tuple = (line) =>
                {
                    if (string.IsNullOrEmpty(line))
                    {
                        return null;
                    }

                    var idx = line.IndexOf("=");
                    if (idx == -1 || idx == line.Length - 1)
                    {
                        return null;
                    }

                    return new Tuple<string, string>(line.Substring(0, idx), line.Substring(idx + 1));
                };

                // Any IO failure here, such as a missing file, reaches the catch below and makes
                // the whole load return null.
                var configFileLines = File.ReadAllLines(filePath);

                for (var i = 0; i < configFileLines.Length; i++)
                {
                    var rawLine = configFileLines[i];
                    // Trimming before the '#' check means indented comments are skipped too. The
                    // untrimmed text is kept for the warning message.
                    var line = rawLine.Trim();
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
                    {
                        continue;
                    }

                    var tuple = string2tuple(line);
                    if (tuple == null)
                    {
                        // Rejected lines are only warned about, with a 1-based line number, and
                        // they do not stop the load.
                        logger.Warn($"Wrong line {i + 1}: {rawLine}");
                        continue;
                    }

                    // Keys are upper-cased so that lookups ignore case: 'dryrun', 'DryRun' and
                    // 'DRYRUN' all land in one list. The value keeps its case.
                    var key = tuple.Item1.ToUpper().Trim();
                    var value = tuple.Item2.Trim();

                    if (!dict.ContainsKey(key))
                    {
                        dict.Add(key, new List<string>());
                    }

                    // Repeated keys accumulate in file order. Whether the first or the last entry
                    // wins depends on the setter type.
                    dict[key].Add(value);

                    fileProperties.Add(key);
                }
            }
            catch (Exception e)
            {
                logger.Error($"config can't be loaded: {e.Message}");
                return null;
            }

            // Construct the AD-config-object from the dictionary
            var config = new ADConfig();
            // Setters run only after the whole file is parsed. Each writes its field only when its
            // key exists, so absent keys leave the initializer defaults in place. The true flag on
            // BearerToken masks it in the read log.
            setValueFromDictionary(ref fileProperties, dict, adsPathSetting_, ref config._adsPath, false);
            setValueFromDictionary(ref fileProperties, dict, usersFilterSetting_, ref config.UsersFilter_, false);
            setValueFromDictionary(ref fileProperties, dict, updateEveryMinsSetting_, ref config.UpdateEveryMins_);
            setValueFromDictionary(ref fileProperties, dict, bearerTokenSetting_, ref config.BearerToken_, true);
            setValueFromDictionary(ref fileProperties, dict, domainIdSetting_, ref config.DomainId_, false);
            setValueFromDictionary(ref fileProperties, dict, propertyLoginSetting_, ref config.LoginNameADPropertyNames_);
            setValueFromDictionary(ref fileProperties, dict, propertyFirstNameSetting_, ref config.FirstNameADPropertyNames_);
            setValueFromDictionary(ref fileProperties, dict, propertyMiddleNameSetting_, ref config.MiddleNameADPropertyNames_);
            setValueFromDictionary(ref fileProperties, dict, propertyLastNameSetting_, ref config.LastNameADPropertyNames_);
            setValueFromDictionary(ref fileProperties, dict, propertyDisplayNameSetting_, ref config.DisplayNameADPropertyNames_);
            setValueFromDictionary(ref fileProperties, dict, propertyTitleSetting_, ref config.TitleADPropertyNames_);
            setValueFromDictionary(ref fileProperties, dict, propertyWorkMailSetting_, ref config.WorkMailADPropertyNames_);
            setValueFromDictionary(ref fileProperties, dict, propertyMobilePhoneSetting_, ref config.MobilePhoneADPropertyNames_);
            setValueFromDictionary(ref fileProperties, dict, propertyWorkPhoneSetting_, ref config.WorkPhoneADPropertyNames_);
            setValueFromDictionary(ref fileProperties, dict, propertyIpPhoneSetting_, ref config.IpPhoneADPropertyNames_);
            setValueFromDictionary(ref fileProperties, dict, requiredPropertiesSetting_, ref config.RequiredProperties_);

            // Contact properties
            setOptionalValueFromDictionary(ref fileProperties, dict, ContactsFilterSetting, ref config.ContactsFilter, false);
            // Contact settings are read whether or not EnableContacts is set; within this class
            // the flag affects only what ToString prints.
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactFirstNameSetting, ref config.ContactFirstNameProperties);
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactLastNameSetting, ref config.ContactLastNameProperties);
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactMiddleNameSetting, ref config.ContactMiddleNameProperties);
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactCompanySetting, ref config.ContactCompanyProperties);
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactDepartmentSetting, ref config.ContactDepartmentProperties);
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactTitleSetting, ref config.ContactTitleProperties);
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactMailSetting, ref config.ContactWorkMailProperties);
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactWorkPhoneSetting, ref config.ContactWorkPhoneProperties);
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactOtherWorkPhoneSetting, ref config.ContactOtherWorkPhoneProperties);
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactMobileSetting, ref config.ContactMobilePhoneProperties);
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactOtherMobileSetting, ref config.ContactOtherMobileProperties);
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactIpPhoneSetting, ref config.ContactIpPhoneProperties);
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactOtherIpPhoneSetting, ref config.ContactOtherIpPhoneProperties);
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactAddress1Setting, ref config.ContactAddress1Properties);
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactAddress2Setting, ref config.ContactAddress2Properties);
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactAddress3Setting, ref config.ContactAddress3Properties);
            setOptionalValueFromDictionary(ref fileProperties, dict, PropertyContactAddress4Setting, ref config.ContactAddress4Properties);
            setOptionalValueFromDictionary(ref fileProperties, dict, ContactIgnoreProxyAddressesSetting, ref config.ContactIgnoreProxyAddresses);

            // group properties
            setOptionalValueFromDictionary(ref fileProperties, dict, groupsFilterSetting_, ref config.GroupsFilter_, false);
            // Group attribute lists load even when EnableGroups is false, so turning groups on
            // later needs no other change to these lines.
            setOptionalValueFromDictionary(ref fileProperties, dict, propertyGroupDisplayNameSetting_, ref config.GroupDisplayNameADPropertyNames_);
            setOptionalValueFromDictionary(ref fileProperties, dict, propertyGroupDescriptionSetting_, ref config.GroupDescriptionADPropertyNames_);
            setOptionalValueFromDictionary(ref fileProperties, dict, propertyGroupDisplayFlagSetting_, ref config.GroupDisplayFlagADPropertyNames_);
            setOptionalValueFromDictionary(ref fileProperties, dict, propertyGroupEmailSetting_, ref config.GroupEmailADPropertyNames_);

            // An unparsable MaxGroupMembersChangePerRequest becomes 40 through the uint setter's
            // fallback.
            setOptionalValueFromDictionary(ref fileProperties, dict, maxGroupMembersChangePerRequestSetting_, ref config.MaxGroupMembersChangePerRequest);

            // These int settings share one fallback: any parse failure sets 40, whichever field it
            // is.
            setOptionalValueFromDictionary(ref fileProperties, dict, scimMaxRetryCountSetting_, ref config.ScimMaxRetryCount);
            setOptionalValueFromDictionary(ref fileProperties, dict, scimUserListPageSizeSetting_, ref config.ScimUserListPageSize);
            setOptionalValueFromDictionary(ref fileProperties, dict, scimGroupListPageSizeSetting_, ref config.ScimGroupListPageSize);

            // Bool and enum setters take the last occurrence, unlike the string and number
            // setters, which take the first.
            setOptionalValueFromDictionary(ref fileProperties, dict, enableGroupsSetting_, ref config.EnableGroups);
            setOptionalValueFromDictionary(ref fileProperties, dict, enableContactsSetting_, ref config.EnableContacts);
            // LDAP is read with the optional string setter. The value takes effect through ADsPath
            // only when no ADsPath key was given.
            setOptionalValueFromDictionary(ref fileProperties, dict, ldapSetting_, ref config.LDAPPath_, false);
            setOptionalValueFromDictionary(ref fileProperties, dict, dryRunSetting_, ref config.DryRun_);
            setOptionalValueFromDictionary(ref fileProperties, dict, domainUrlSetting_, ref config.DomainUrl_, false);
            setOptionalValueFromDictionary(ref fileProperties, dict, adsPathUsernameSetting_, ref config.ADsPathUsername, false);
            setOptionalValueFromDictionary(ref fileProperties, dict, adsPathPasswordSetting_, ref config.ADsPathPassword, false);
            setOptionalValueFromDictionary(ref fileProperties, dict, verboseLogSetting_, ref config.VerboseLog_);
            setOptionalValueFromDictionary(ref fileProperties, dict, autoUpdateSetting_, ref config.AutoUpdate_);
            setOptionalValueFromDictionary(ref fileProperties, dict, allowAlphaBuildsSetting_, ref config.AllowAlphaBuilds_);
            setOptionalValueFromDictionary(ref fileProperties, dict, updateUrlSetting_, ref config.UpdateUrl_, false);
            setOptionalValueFromDictionary(ref fileProperties, dict, ignoreUsernameDomainSetting_, ref config.IgnoreUsernameDomain_);
            setOptionalValueFromDictionary(ref fileProperties, dict, ignoreUserEmailChangeSetting_, ref config.IgnoreUserEmailChange_);
            setOptionalValueFromDictionary(ref fileProperties, dict, enableAliasesSetting_, ref config.EnableAliases);
            // stringList stays null when AliasesDomains is absent, and ParseAliasesDomains passes
            // that null through to AliasesDomains. Every AliasesDomains line is kept, because the
            // list setter takes all values.
            List<string> stringList = null;
            setOptionalValueFromDictionary(ref fileProperties, dict, aliasesDomainsSetting_, ref stringList);
            config.AliasesDomains = ParseAliasesDomains(stringList);

            // Non-empty for keys no setter consumed, such as misspelled names, and for values a
            // bool or enum setter could not parse, since those setters leave their key in place.
            if (fileProperties.Count > 0)
            {
                logger.Warn($"file contains settings that were ignored: {collectionToString(fileProperties)}");
            }

            // Logging through ToString keeps the token and password values out of this line.
            logger.Info($"config loaded: {config}");

            return config;
        }

        /// <summary>
        /// Overwrites filePath with a commented starter config. Failures are logged and swallowed,
        /// so the caller gets no exception and no return value to check.
        /// </summary>
        public static void SaveToFile(string filePath, string defaultLdapPath = "")
        {
            try
            {
                // The template's blank 'BearerToken =' and 'DomainId =' lines end in '=', so
                // LoadFromFile warns about them as wrong lines and keeps the defaults until values
                // are filled in. Its repeated PropertyLastName and PropertyDisplayName lines load
                // as ordered lists.
                var template = @"
# Comments. Lines that start from symbol                '#' are ignored. Blank lines are also ignored.

# All settings are pairs: key and its value separated by symbol '='. Like this:
# LDAP = LDAP://DC=fabrikam,DC=com
# PropertyWorkMail = mail

# Supported settings:

# LDAP=<LDAP path>
# UpdateEveryMins=<How many minutes to wait before updating data>
# DryRun=<True or False>                                # if enabled, application will not actually do anything, but only write its intentions to the log>

# UsersFilter=<User search filter>                      # See: https://social.technet.microsoft.com/wiki/contents/articles/5392.active-directory-ldap-syntax-filters.aspx
# PropertyLoginName=<User identifier>
# PropertyFirstName=<User first name>
# PropertyMiddleName=<User middle name>
# PropertyLastName=<User last name>
# PropertyDisplayName=<User display name>
# PropertyWorkMail=<User e-mail>
# PropertyTitle=<User job title>
# PropertyMobilePhoneNumber=<Mobile phone number>
# PropertyWorkPhoneNumber=<Work phone number>
# PropertyIpPhoneNumber=<User ip phone number>
# RequiredProperty=<Required user properties that has to be in a director entry>

# EnableContacts=<True or False>                          # Enable/disable contacts synchronization

<-LDAP_TEMPLATE->

UpdateEveryMins =40
DryRun = true

BearerToken =
DomainId =

# Unknown settings will be ignored. See the log to find the ignored settings ('AD_CONFIG file contains settings that were ignored: [...]').

# Some settings (properties) can contains several values.
# Property*: we will search values in array of property. The order is important!
# RequiredProperty: if directory entry doesn't contain that property we ignore the entry
# Example (where we 'say' that the last name can be as value of 'surName'-property or 'sn'-property):

PropertyLastName = surName
PropertyLastName = sn

PropertyDisplayName = displayName
PropertyDisplayName = cn

# You can mark property as required (if a directory entry doesn't contain it we will ignore the entry)
# Examples (where we mark 'mail' and 'userPrincipalName' as required properties):
RequiredProperty = userPrincipalName
RequiredProperty = mail 
";

                // A null or empty argument asks RootDSE.GetDefaultPath for a path, and whatever it
                // returns is used as is.
                if (string.IsNullOrEmpty(defaultLdapPath))
                {
                    defaultLdapPath = RootDSE.GetDefaultPath(logger, true);
                }

                // When no path is available, the placeholder is replaced by an empty line, so the
                // written file has no LDAP key and LDAPPath_ keeps its empty default on load.
                var ldapGuessProperty = defaultLdapPath != null ? $"LDAP={defaultLdapPath}" : "";

                var text = template.Replace("<-LDAP_TEMPLATE->", ldapGuessProperty);
                File.WriteAllText(filePath, text);
            }
            catch (Exception e)
            {
                logger.Error($"config can't be saved: {e.Message}");
            }
        }

        /// <summary>
        /// File key names, compared upper-cased, so casing in the file does not matter. Dotted
        /// names such as SCIM.MaxRetryCount are ordinary keys, because only '=' separates a key
        /// from its value.
        /// </summary>
        private static string ldapSetting_ = "LDAP";
        private static string adsPathSetting_ = "ADsPath";
        private static string adsPathUsernameSetting_ = "ADsPath.Username";
        private static string adsPathPasswordSetting_ = "ADsPath.Password";
        private static string usersFilterSetting_ = "UsersFilter";
        private static string groupsFilterSetting_ = "GroupsFilter";
        private static string updateEveryMinsSetting_ = "UpdateEveryMins";
        private static string propertyLoginSetting_ = "PropertyLoginName";
        private static string propertyFirstNameSetting_ = "PropertyFirstName";
        private static string propertyMiddleNameSetting_ = "PropertyMiddleName";
        private static string propertyLastNameSetting_ = "PropertyLastName";
        private static string propertyDisplayNameSetting_ = "PropertyDisplayName";
        private static string propertyTitleSetting_ = "PropertyTitle";
        private static string propertyWorkMailSetting_ = "PropertyWorkMail";
        private static string propertyMobilePhoneSetting_ = "PropertyMobilePhoneNumber";
        private static string propertyWorkPhoneSetting_ = "PropertyWorkPhoneNumber";
        private static string propertyIpPhoneSetting_ = "PropertyIpPhoneNumber";
        private static string requiredPropertiesSetting_ = "RequiredProperty";
        private static string propertyGroupDisplayNameSetting_ = "PropertyGroupDisplayName";
        private static string propertyGroupDescriptionSetting_ = "PropertyGroupDescription";
        private static string propertyGroupDisplayFlagSetting_ = "PropertyGroupDisplayFlag";
        private static string propertyGroupEmailSetting_ = "PropertyGroupEmail";
        private static string dryRunSetting_ = "DryRun";
        private static string verboseLogSetting_ = "VerboseLog";
        private static string autoUpdateSetting_ = "AutoUpdate";
        private static string allowAlphaBuildsSetting_ = "AllowAlphaBuilds";
        private static string updateUrlSetting_ = "UpdateUrl";
        private static string ignoreUsernameDomainSetting_ = "IgnoreUsernameDomain";
        private static string ignoreUserEmailChangeSetting_ = "IgnoreUserEmailChange";
        private static string enableGroupsSetting_ = "EnableGroups";
        private static string enableContactsSetting_ = "EnableContacts";
        private static string enableAliasesSetting_ = "EnableAliases";
        private static string aliasesDomainsSetting_ = "AliasesDomains";
        private static string bearerTokenSetting_ = "BearerToken";
        private static string domainIdSetting_ = "DomainId";
        private static string domainUrlSetting_ = "DomainUrl";
        private static string maxGroupMembersChangePerRequestSetting_ = "MaxGroupMembersChangePerRequest";
        private static string scimMaxRetryCountSetting_ = "SCIM.MaxRetryCount";
        private static string scimUserListPageSizeSetting_ = "SCIM.UserListPageSize";
        private static string scimGroupListPageSizeSetting_ = "SCIM.GroupListPageSize";

        /// <summary>
        /// Shared by every static loader and setter, and constructed with the CONFIG tag.
        /// </summary>
        private static readonly Logger logger = new Logger("CONFIG");

        /// <summary>
        /// Single-valued string setter. It takes the first value and warns when the key appears
        /// more than once; with isSecret set, it logs only whether the value is empty.
        /// </summary>
        private static void setValueFromDictionary(ref HashSet<string> fileProperties, Dictionary<string, List<string>> dict, string key,
            ref string targetValue, bool isSecret = false)
        {
            var keyUpper = key.ToUpper();

            if (dict.ContainsKey(keyUpper))
            {
                var strings = dict[keyUpper];

                if (strings.Count > 0)
                {
                    if (strings.Count > 1)
                    {
                        logger.Warn(
                            $"there are {strings.Count} values for property '{key}'. Warning: this property can be the only one. We will use the first value we found");
                    }

                    // The first occurrence wins: UsersFilter=A followed by UsersFilter=B yields A.
                    targetValue = strings[0];

                    // Removing the key marks it as consumed, so the final warning does not list it
                    // as ignored.
                    fileProperties.Remove(keyUpper);

                    var guiTargetValue = targetValue;
                    if (isSecret)
                    {
                        guiTargetValue = string.IsNullOrEmpty(guiTargetValue) ? "<empty>" : "<not empty>";
                    }
                    logger.Info($"read property {key}={guiTargetValue}");
                }
                else
                {
                    logger.Error($"there is no value for {key} in file");
                }
            }
        }

        /// <summary>
        /// Parses the first value with uint.Parse. On any parse error, including negatives or
        /// values above 4294967295, it logs the error, sets 40, and still consumes the key.
        /// </summary>
        private static void setValueFromDictionary(ref HashSet<string> fileProperties, Dictionary<string, List<string>> dict, string key,
            ref uint targetValue)
        {
            var keyUpper = key.ToUpper();

            if (dict.ContainsKey(keyUpper))
            {
                var strings = dict[keyUpper];

                if (strings.Count > 0)
                {
                    if (strings.Count > 1)
                    {
                        logger.Warn(
                            $"there are {strings.Count} values for property '{key}'. Warning: this property can be the only one. We will use the first value we found");
                    }

                    try
                    {
                        targetValue = uint.Parse(strings[0]);
                        logger.Info($"read property {key}={targetValue}");
                    }
                    catch (Exception e)
                    {
                        logger.Error($"there is a value for property '{key}'. But it can't be read. Error description: {e.Message}");
                        targetValue = 40;
                    }
                    fileProperties.Remove(keyUpper);
                }
                else
                {
                    logger.Error($"there is no value for {key} in file");
                }
            }
        }

        /// <summary>
        /// Assigns the dictionary's list itself, so the field ends up with every value for the key
        /// in file order and the default list is dropped.
        /// </summary>
        private static void setValueFromDictionary(ref HashSet<string> fileProperties, Dictionary<string, List<string>> dict, string key,
            ref List<string> targetValue)
        {
            var keyUpper = key.ToUpper();

            if (dict.ContainsKey(keyUpper))
            {
                var strings = dict[keyUpper];

                if (strings.Count > 0)
                {
                    targetValue = strings;

                    fileProperties.Remove(keyUpper);

                    logger.Info($"read property {key}={collectionToString(targetValue)}");
                }
                else
                {
                    logger.Error($"there is no value for {key} in file");
                }
            }
        }

        /// <summary>
        /// Behaves like the list overload of setValueFromDictionary and is used for the contact and
        /// group attribute lists and for AliasesDomains.
        /// </summary>
        private static void setOptionalValueFromDictionary(ref HashSet<string> fileProperties, Dictionary<string, List<string>> dict,
            string key,
            ref List<string> targetValue)
        {
            var keyUpper = key.ToUpper();

            if (dict.ContainsKey(keyUpper))
            {
                var strings = dict[keyUpper];

                if (strings.Count > 0)
                {
                    targetValue = strings;

                    fileProperties.Remove(keyUpper);

                    logger.Info($"read property {key}={collectionToString(targetValue)}");
                }
                else
                {
                    logger.Error($"there is no value for {key} in file");
                }
            }
        }

        /// <summary>
        /// Uses the last occurrence and parses case-insensitively, so 'EnableContacts=clear' yields
        /// Clear. On a parse failure the key is not removed, so it also appears in the
        /// ignored-settings warning.
        /// </summary>
        private static void setOptionalValueFromDictionary(ref HashSet<string> fileProperties, Dictionary<string, List<string>> dict,
            string key,
            ref EnableFeature targetValue)
        {
            var keyUpper = key.ToUpper();

            if (dict.ContainsKey(keyUpper))
            {
                var strings = dict[keyUpper];

                if (strings.Count > 0)
                {
                    if (Enum.TryParse(strings.Last(), true, out EnableFeature value))
                    {
                        targetValue = value;
                        fileProperties.Remove(keyUpper);

                        logger.Info($"read property {key}={targetValue}");
                    }
                    else
                    {
                        logger.Error($"unable to parse value of {key} in file");
                    }
                }
                else
                {
                    logger.Error($"there is no value for {key} in file");
                }
            }
        }

        /// <summary>
        /// The last occurrence wins: DryRun=False followed by DryRun=True gives true. bool.TryParse
        /// accepts only True or False in any case, so 'yes' or '1' fails and the key stays in
        /// fileProperties.
        /// </summary>
        private static void setOptionalValueFromDictionary(ref HashSet<string> fileProperties, Dictionary<string, List<string>> dict,
            string key,
            ref bool targetValue)
        {
            var keyUpper = key.ToUpper();

            if (dict.ContainsKey(keyUpper))
            {
                var strings = dict[keyUpper];

                if (strings.Count > 0)
                {
                    if (bool.TryParse(strings.Last(), out bool value))
                    {
                        targetValue = value;
                        fileProperties.Remove(keyUpper);

                        logger.Info($"read property {key}={targetValue}");
                    }
                    else
                    {
                        logger.Error($"unable to parse value of {key} in file");
                    }
                }
                else
                {
                    logger.Error($"there is no value for {key} in file");
                }
            }
        }

        /// <summary>
        /// Used for the SCIM retry count and page sizes. The first value wins, and any Int32.Parse
        /// failure sets 40 regardless of the field's own default while still consuming the key.
        /// </summary>
        private static void setOptionalValueFromDictionary(ref HashSet<string> fileProperties, Dictionary<string, List<string>> dict,
            string key,
            ref int targetValue)
        {
            var keyUpper = key.ToUpper();

            if (dict.ContainsKey(keyUpper))
            {
                var strings = dict[keyUpper];

                if (strings.Count > 0)
                {
                    if (strings.Count > 1)
                    {
                        logger.Warn(
                            $"there are {strings.Count} values for property '{key}'. Warning: this property can be the only one. We will use the first value we found");
                    }

                    try
                    {
                        targetValue = Int32.Parse(strings[0]);
                        logger.Info($"read property {key}={targetValue}");
                    }
                    catch (Exception e)
                    {
                        logger.Error($"there is a value for property '{key}'. But it can't be read. Error description: {e.Message}");
                        targetValue = 40;
                    }
                    fileProperties.Remove(keyUpper);
                }
            }
        }

        /// <summary>
        /// Matches the uint overload of setValueFromDictionary, including the fallback to 40 on a
        /// bad value.
        /// </summary>
        private static void setOptionalValueFromDictionary(ref HashSet<string> fileProperties, Dictionary<string, List<string>> dict,
            string key,
            ref uint targetValue)
        {
            var keyUpper = key.ToUpper();

            if (dict.ContainsKey(keyUpper))
            {
                var strings = dict[keyUpper];

                if (strings.Count > 0)
                {
                    if (strings.Count > 1)
                    {
                        logger.Warn(
                            $"there are {strings.Count} values for property '{key}'. Warning: this property can be the only one. We will use the first value we found");
                    }

                    try
                    {
                        targetValue = uint.Parse(strings[0]);
                        logger.Info($"read property {key}={targetValue}");
                    }
                    catch (Exception e)
                    {
                        logger.Error($"there is a value for property '{key}'. But it can't be read. Error description: {e.Message}");
                        targetValue = 40;
                    }
                    fileProperties.Remove(keyUpper);
                }
                else
                {
                    logger.Error($"there is no value for {key} in file");
                }
            }
        }

        /// <summary>
        /// Unlike the string overload of setValueFromDictionary, this does not warn about
        /// duplicates; the first value still wins.
        /// </summary>
        private static void setOptionalValueFromDictionary(ref HashSet<string> fileProperties, Dictionary<string, List<string>> dict,
            string key,
            ref string targetValue, bool isSecret = false)
        {
            var keyUpper = key.ToUpper();

            if (dict.ContainsKey(keyUpper))
            {
                var strings = dict[keyUpper];

                if (strings.Count > 0)
                {
                    targetValue = strings[0];

                    fileProperties.Remove(keyUpper);

                    var guiTargetValue = targetValue;
                    if (isSecret)
                    {
                        guiTargetValue = string.IsNullOrEmpty(guiTargetValue) ? "<empty>" : "<not empty>";
                    }
                    logger.Info($"read property {key}={guiTargetValue}");
                }
                else
                {
                    logger.Error($"there is no value for {key} in file");
                }
            }
        }

        /// <summary>
        /// Formats values as [a,b,c] for logs. A null collection prints &lt;null&gt;, and a null
        /// item prints &lt;null&gt; in its place. Example: sn and surName become [sn,surName].
        /// </summary>
        private static string collectionToString(IEnumerable<string> strings)
        {
            if (strings == null)
            {
                return "<null>";
            }

            var result = "";

            foreach (var str in strings)
            {
                result += (string.IsNullOrEmpty(result) ? "" : ",") + (str ?? "<null>");
            }

            return $"[{result}]";
        }

        /// <summary>
        /// Each AliasesDomains line may list several domains separated by spaces, commas,
        /// semicolons or tabs. Empty pieces are dropped and exact duplicates removed, keeping
        /// first-seen order, so lines 'a.com, b.com' and 'b.com;c.com' give [a.com,b.com,c.com]. A
        /// null input stays null.
        /// </summary>
        private static List<string> ParseAliasesDomains(List<string> stringList)
        {
            if (stringList == null)
            {
                return null;
            }

            var result = new List<string>();

            foreach (var item in stringList)
            {
                var splitCharacters = new[] { ' ', ',', ';', '\t' };

                var list = item.Split(
                    splitCharacters,
                    StringSplitOptions.RemoveEmptyEntries);

                if (list.Length != 0)
                {
                    result.AddRange(list);
                }
            }

            // Distinct uses the default case-sensitive string comparison, so A.com and a.com are
            // both kept. Input with no tokens yields an empty list, not null.
            return result.Distinct().ToList();
        }
    }
}
