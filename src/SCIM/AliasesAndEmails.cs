/*
 * CreatePatches builds an AliasesAndEmails for one directory user. It compares the emails from
 * GetEmails and the aliases from GetAliases with the SCIM user's current lists, and yields a
 * whole-list replace for each list that differs, along with a before-and-after description. Emails
 * are compared as Email objects and aliases by login, ignoring case. CreatePatches is an iterator,
 * so nothing is compared until its result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarmeMex.SCIM
{
    /// <summary>
    /// Builds the SCIM emails and aliases of a directory user. The work mail is the one primary
    /// work email. The aliases are the local parts of the user's SMTP addresses (mail and
    /// proxyAddresses) whose domain is an alias domain, without the user's own login.
    /// </summary>
    public class AliasesAndEmails
    {
        public class Patch
        {
            public Operation Operation { get; set; }
            public string Description { get; set; }
        }

        private readonly List<Domain> _aliasesDomains;
        private readonly AD.User _adUser;

        public AliasesAndEmails(List<Domain> aliasesDomains, AD.User adUser)
        {
            _aliasesDomains = aliasesDomains;
            _adUser = adUser;
        }

        public List<Email> GetEmails()
        {
            var emails = new List<Email>();
            if (!string.IsNullOrEmpty(_adUser.WorkMail))
            {
                // A user without a work mail gets an empty list, so the emails patch then clears
                // every SCIM email.
                emails.Add(new Email() { Value = _adUser.WorkMail, Type = Email.Work, Primary = true });
            }
            return emails;
        }

        public List<Alias> GetAliases()
        {
            var aliases = new List<Alias>();
            // Null alias domains means aliases are not managed, and CreatePatches then skips the
            // aliases check entirely.
            if (_aliasesDomains == null)
            {
                return aliases;
            }

            var domains = new HashSet<string>(_aliasesDomains.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
            var logins = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { EmailParts.ExtractNameId(_adUser.LoginName) ?? "" };
            var addresses = new List<string> { _adUser.WorkMail };
            addresses.AddRange(_adUser.ExtractSmtpProxyAddresses());
            foreach (var address in addresses.Where(x => !string.IsNullOrEmpty(x)))
            {
                var at = address.IndexOf('@');
                // The domain is everything after the first '@', matched against the alias domain
                // names ignoring case. Addresses without '@' or in another domain are skipped.
                if (at == -1 || !domains.Contains(address.Substring(at + 1)))
                {
                    continue;
                }

                var login = address.Substring(0, at);
                if (logins.Add(login))
                {
                    aliases.Add(new Alias() { Login = login });
                }
            }
            return aliases;
        }

        /// <summary>
        /// A replace of the emails when updateEmails is set and they differ, and a replace of the
        /// aliases when alias domains are set and they differ.
        /// </summary>
        public static IEnumerable<Patch> CreatePatches(List<Domain> aliasesDomains, AD.User adUser, User scimUser, bool updateEmails)
        {
            var aliasesAndEmails = new AliasesAndEmails(aliasesDomains, adUser);
            if (updateEmails)
            {
                var emails = aliasesAndEmails.GetEmails();
                var scimEmails = scimUser.Emails ?? new List<Email>();
                // SetEquals compares through Email's equality and ignores order. The count check
                // adds what a set comparison misses, such as a duplicate on one side.
                if (emails.Count != scimEmails.Count || !new HashSet<Email>(emails).SetEquals(scimEmails))
                {
                    yield return new Patch()
                    {
                        Operation = new Operation("replace", "emails", emails),
                        Description = $"emails: [{ToString(scimEmails.Select(x => x.Value))}] -> [{ToString(emails.Select(x => x.Value))}]"
                    };
                }
            }

            if (aliasesDomains != null)
            {
                var adAliases = aliasesAndEmails.GetAliases();
                var aliases = adAliases.Select(x => x.Login).ToList();
                var scimAliases = (scimUser.Yandex360Extension?.Aliases ?? new List<Alias>()).Select(x => x.Login).ToList();
                // Logins compare ignoring case and order. The count check makes a SCIM list of [a,
                // a] differ from [a].
                if (aliases.Count != scimAliases.Count ||
                    !new HashSet<string>(aliases, StringComparer.OrdinalIgnoreCase).SetEquals(scimAliases))
                {
                    yield return new Patch()
                    {
                        Operation = new Operation("replace", SchemaIdentifiers.Y360User + ".aliases", adAliases),
                        Description = $"aliases: [{ToString(scimAliases)}] -> [{ToString(aliases)}]"
                    };
                }
            }
        }

        private static string ToString(IEnumerable<string> values)
        {
            return string.Join(", ", values);
        }
    }
}
