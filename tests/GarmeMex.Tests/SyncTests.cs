/*
 * Runs whole sync passes from the LDAP fixture to a SCIM stub and checks what the stub holds
 * afterwards. Each test instance resets the directory and starts a new stub on a free loopback
 * port that serves two domains, and Dispose stops that stub. Config writes a settings file with
 * the base connection lines plus extra lines and loads it. Sync runs SyncCore once and then reads
 * back every user, group and contact through DataProvider. Between two syncs, tests change the
 * directory with LDIF to check updates, disabling, deletion and group membership.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GarmeMex.SCIM;
using GarmeMex.Stubs;
using Xunit;

namespace GarmeMex.Tests
{
    /// <summary>
    /// The sync jobs as SyncCore.RunSync joins them, from the directory stand-in to the SCIM
    /// stand-in, with settings read by ADConfig.LoadFromFile.
    /// </summary>
    [Collection("ldap")]
    public class SyncTests : IDisposable
    {
        /// <summary>
        /// DN of the directory entry that several tests edit through LDIF.
        /// </summary>
        private const string Ivanov = "cn=Ivan Ivanov,ou=Users,dc=garmemex,dc=local";
        private readonly LdapFixture _ldap;
        private readonly ScimServer _scim;
        /// <summary>
        /// Set once for each test instance, so every test gets its own port and stub.
        /// </summary>
        private readonly string _url = $"http://127.0.0.1:{FreePort()}/v2/";

        public SyncTests(LdapFixture ldap)
        {
            _ldap = ldap;
            _ldap.Reset();
            // Both domains are passed to the stub; the aliases test relies on them when
            // AliasesDomains is not set.
            _scim = new ScimServer(_url, "token", new[] { "garmemex.local", "corp.garmemex.local" });
            _scim.Start();
        }

        public void Dispose()
        {
            _scim.Stop();
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused port; the listener is stopped again so the
        /// stub can take that port.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The extra lines follow the four base lines, and DryRunSendsNoWrite relies on its
        /// DryRun=true overriding the base DryRun=false.
        /// </summary>
        private ADConfig Config(params string[] lines)
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] { "LDAP=" + _ldap.LdapPath, "DomainUrl=" + _url, "BearerToken=token", "DryRun=false" }
                .Concat(lines));
            return ADConfig.LoadFromFile(path);
        }

        /// <summary>
        /// Blocks on .Result, so the snapshot is read only after RunSync has returned.
        /// </summary>
        private static SCIM.DataSnapshot Sync(ADConfig config)
        {
            new SyncCore(config).RunSync();
            return new SCIM.DataProvider(config, CancellationToken.None).GetDataSnapshotAsync().Result;
        }

        /// <summary>
        /// Single throws if the login has no user or more than one in garmemex.local, which fails
        /// the test.
        /// </summary>
        private static User UserOf(SCIM.DataSnapshot snapshot, string login)
        {
            return snapshot.Users.Single(x => x.UserName == login + "@garmemex.local");
        }

        [Fact]
        public void UsersAreAddedPatchedAndDisabled()
        {
            // A page size below the user count makes every read span pages.
            var config = Config("SCIM.UserListPageSize=3");
            var scim = Sync(config);

            // Four directory users are created, listed here by the login part before the @.
            Assert.Equal(new[] { "ivanov", "kuznetsova", "petrova", "smirnov" },
                scim.Users.Select(x => x.UserName.Split('@')[0]).OrderBy(x => x));
            var ivanov = UserOf(scim, "ivanov");
            Assert.Equal(new[] { "Ivan", "Petrovich", "Ivanov", "Engineer" },
                new[] { ivanov.Name.GivenName, ivanov.Name.MiddleName, ivanov.Name.FamilyName, ivanov.Title });
            Assert.Equal(new[] { "work:+7 495 000-01-01", "mobile:+7 900 000-01-01", "ip:1001" },
                ivanov.PhoneNumbers.Select(x => x.Type + ":" + x.Value));
            Assert.Equal("ivanov@garmemex.local", ivanov.Emails.Single(x => x.Primary && x.Type == "work").Value);
            // Smirnov is already inactive after the first sync.
            Assert.False(UserOf(scim, "smirnov").Active);

            // Three changes: Ivanov's title, Kuznetsova's userAccountControl set to 514 (the
            // normal-account flag 512 plus the disable flag 2), and deletion of Petrova's entry.
            _ldap.Modify($"dn: {Ivanov}\nchangetype: modify\nreplace: title\ntitle: Lead\n\n" +
                "dn: cn=Anna Kuznetsova,ou=Users,dc=garmemex,dc=local\nchangetype: modify\nreplace: userAccountControl\nuserAccountControl: 514\n\n" +
                "dn: cn=Maria Petrova,ou=Users,dc=garmemex,dc=local\nchangetype: delete\n");
            scim = Sync(config);

            // The count stays at four because a user deleted from the directory is made inactive,
            // not removed.
            Assert.Equal(4, scim.Users.Count);
            Assert.Equal("Lead", UserOf(scim, "ivanov").Title);
            Assert.False(UserOf(scim, "kuznetsova").Active);
            Assert.False(UserOf(scim, "petrova").Active);
            Assert.True(UserOf(scim, "ivanov").Active);
        }

        [Fact]
        public void GroupsAreSyncedWithMembershipInBatches()
        {
            // MaxGroupMembersChangePerRequest=2 splits membership changes into requests of at most
            // two members; contacts are enabled because Engineering has a contact as a member.
            var config = Config("EnableGroups=true", "EnableContacts=True", "MaxGroupMembersChangePerRequest=2",
                "PropertyGroupDisplayFlag=extensionAttribute1");
            var scim = Sync(config);

            // ToDictionary throws on two groups with the same name, so this also checks that names
            // are unique.
            var byName = scim.Groups.ToDictionary(x => x.DisplayName);
            Assert.Equal(4, byName.Count);
            Assert.Equal("Sales team", byName["Sales"].Yandex360Extension.Description);
            Assert.Equal("sales@garmemex.local", byName["Sales"].Yandex360Extension.Email);
            Assert.True(byName["Sales"].Yandex360Extension.DisplayFlag);
            string IdOf(string login) => UserOf(scim, login).Id;
            string[] Members(Group g) => g.Members.Select(x => x.Value).OrderBy(x => x).ToArray();
            // Staff is reached through primaryGroupID only; All Staff holds two nested groups.
            Assert.Equal(new[] { IdOf("ivanov"), IdOf("kuznetsova"), IdOf("petrova") }.OrderBy(x => x), Members(byName["Staff"]));
            Assert.Equal(new[] { byName["Sales"].Id, byName["Engineering"].Id }.OrderBy(x => x), Members(byName["All Staff"]));
            var orlov = scim.Contacts.Single(x => x.Name.FamilyName == "Orlov").Id;
            Assert.Equal(new[] { IdOf("ivanov"), IdOf("kuznetsova"), orlov }.OrderBy(x => x), Members(byName["Engineering"]));

            // Moves Kuznetsova's primary group off Staff and takes her out of Engineering, changes
            // the Sales description, and deletes All Staff.
            _ldap.Modify("dn: cn=Anna Kuznetsova,ou=Users,dc=garmemex,dc=local\nchangetype: modify\nreplace: primaryGroupID\nprimaryGroupID: 513\n" +
                "-\ndelete: memberOf\nmemberOf: cn=Engineering,ou=Groups,dc=garmemex,dc=local\n\n" +
                "dn: cn=Sales,ou=Groups,dc=garmemex,dc=local\nchangetype: modify\nreplace: description\ndescription: Sellers\n\n" +
                "dn: cn=All Staff,ou=Groups,dc=garmemex,dc=local\nchangetype: delete\n");
            scim = Sync(config);

            byName = scim.Groups.ToDictionary(x => x.DisplayName);
            // Unlike users, a group deleted from the directory disappears from the SCIM side.
            Assert.Equal(3, byName.Count);
            Assert.Equal("Sellers", byName["Sales"].Yandex360Extension.Description);
            Assert.Equal(new[] { IdOf("ivanov"), IdOf("petrova") }.OrderBy(x => x), Members(byName["Staff"]));
            Assert.Equal(new[] { IdOf("ivanov"), orlov }.OrderBy(x => x), Members(byName["Engineering"]));
        }

        [Fact]
        public void ContactsAreAddedAndClearRemovesThem()
        {
            // A contact stored with no address gets the directory's.
            var config = Config("EnableContacts=True");
            // A contact with only an ExternalId is stored before the first sync.
            new Client(ClientOptions.Create(config)).CreateResource("SharedContact",
                new SharedContact { ExternalId = "9a4f2e60-2222-4b3c-9d4e-000000000002" });
            var scim = Sync(config);

            Assert.Equal(2, scim.Contacts.Count);
            var volkova = scim.Contacts.Single(x => x.Name.FamilyName == "Volkova");
            Assert.Equal("1 Tverskaya St\nMoscow\nMoscow\n125009", volkova.Address);
            // Phones are grouped by type, and the primary one comes first in each group.
            Assert.Equal(new[] { "work:True", "work:False", "work:False", "mobile:True", "mobile:False", "mobile:False", "ip:True", "ip:False" },
                volkova.PhoneNumbers.Select(x => x.Type + ":" + x.Primary));
            Assert.Equal(new[] { "volkova@partner.example", "elena.volkova@partner.example" }, volkova.Emails.Select(x => x.Value));
            Assert.Equal("Kazan\n420111", scim.Contacts.Single(x => x.Name.FamilyName == "Orlov").Address);

            // EnableContacts=Clear removes every contact, including those added by the first sync.
            scim = Sync(Config("EnableContacts=Clear"));

            Assert.Empty(scim.Contacts);
        }

        [Fact]
        public void AliasesComeFromSettingsElseFromScimDomains()
        {
            // A user with no Yandex360Extension counts as having no aliases.
            string[] Aliases(SCIM.DataSnapshot s, string login) =>
                (UserOf(s, login).Yandex360Extension?.Aliases ?? new System.Collections.Generic.List<Alias>()).Select(x => x.Login).ToArray();

            // With AliasesDomains set, only aliases in corp.garmemex.local are kept: Petrova's
            // maria is, and Ivanov gets none.
            var scim = Sync(Config("EnableAliases=true", "AliasesDomains=corp.garmemex.local"));
            Assert.Equal(new[] { "maria" }, Aliases(scim, "petrova"));
            Assert.Empty(Aliases(scim, "ivanov"));

            // Without AliasesDomains, the domains come from the SCIM stub, so Ivanov's alias
            // appears as well.
            scim = Sync(Config("EnableAliases=true"));
            Assert.Equal(new[] { "ivan" }, Aliases(scim, "ivanov"));
            Assert.Equal(new[] { "maria" }, Aliases(scim, "petrova"));
        }

        [Fact]
        public void IgnoreUsernameDomainMatchesLoginsAcrossDomains()
        {
            var config = Config("IgnoreUsernameDomain=true");
            // A user whose login differs from the directory's only in case and domain is stored
            // before the sync.
            new Client(ClientOptions.Create(config)).CreateResource("Users", new User { UserName = "IVANOV@old.example", Active = true });

            var scim = Sync(config);

            Assert.Equal(4, scim.Users.Count);
            var ivanov = scim.Users.Single(x => x.UserName == "IVANOV@old.example");
            Assert.Equal("Engineer", ivanov.Title);
        }

        [Fact]
        public void DryRunSendsNoWrite()
        {
            // The DryRun=true line overrides the base line, so nothing is written to the stub.
            var scim = Sync(Config("EnableGroups=true", "EnableContacts=True", "DryRun=true"));

            Assert.Empty(scim.Users);
            Assert.Empty(scim.Groups);
            Assert.Empty(scim.Contacts);
        }

        [Fact]
        public void IgnoreUserEmailChangeKeepsEmails()
        {
            // An email stored without a type is replaced by the typed one.
            var config = Config();
            // Stored with an email that has no type, before the first sync.
            new Client(ClientOptions.Create(config)).CreateResource("Users", new User
            {
                UserName = "ivanov@garmemex.local", Active = true,
                Emails = new System.Collections.Generic.List<Email> { new Email { Value = "ivanov@garmemex.local" } }
            });
            Assert.Equal("work", UserOf(Sync(config), "ivanov").Emails.Single().Type);
            _ldap.Modify($"dn: {Ivanov}\nchangetype: modify\nreplace: mail\nmail: ivan.ivanov@garmemex.local\n");

            // The directory mail changed above, but IgnoreUserEmailChange keeps the stored email.
            var scim = Sync(Config("IgnoreUserEmailChange=true"));
            Assert.Equal("ivanov@garmemex.local", UserOf(scim, "ivanov").Emails.Single().Value);

            // With the default settings, the changed mail is written on this sync.
            scim = Sync(Config());
            Assert.Equal("ivan.ivanov@garmemex.local", UserOf(scim, "ivanov").Emails.Single().Value);
        }
    }
}
