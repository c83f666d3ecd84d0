using System;
using System.Linq;
using System.Threading;
using GarmeMex.AD;
using Xunit;

namespace GarmeMex.Tests
{
    /// <summary>
    /// Joining the ldap collection gives every test here the one shared LdapFixture instance, which
    /// is started once for the collection.
    /// </summary>
    [Collection("ldap")]
    public class AdTests
    {
        private readonly LdapFixture _ldap;

        public AdTests(LdapFixture ldap)
        {
            _ldap = ldap;
            _ldap.Reset();
        }

        /// <summary>
        /// setup runs after LDAPPath_ is set, so it may change any other setting; .Result blocks
        /// until the snapshot is read and rethrows a failure wrapped in an AggregateException.
        /// </summary>
        private DataSnapshot Read(Action<ADConfig> setup = null)
        {
            var config = new ADConfig { LDAPPath_ = _ldap.LdapPath };
            setup?.Invoke(config);
            return new DataProvider(config, CancellationToken.None).GetDataSnapshotAsync().Result;
        }

        /// <summary>
        /// Dn("Sales", "Groups") gives cn=Sales,ou=Groups,dc=garmemex,dc=local, the form that
        /// MemberOf and DistinguishedName are compared against.
        /// </summary>
        private static string Dn(string cn, string ou) => $"cn={cn},ou={ou},dc=garmemex,dc=local";

        [Fact]
        public void ReadsSeedWithDefaultFilters()
        {
            var plain = Read();
            // Sidorov has no mail, which the default RequiredProperty asks for.
            Assert.Equal(new[] { "ivanov", "kuznetsova", "petrova", "smirnov" },
                plain.Users.Select(x => x.LoginName.Split('@')[0]).OrderBy(x => x));
            // Groups and contacts stay null, not empty, unless they are enabled.
            Assert.Null(plain.Groups);
            Assert.Null(plain.Contacts);

            var all = Read(c => { c.EnableGroups = true; c.EnableContacts = ADConfig.EnableFeature.True; });
            Assert.Equal(new[] { "All Staff", "Engineering", "Sales", "Staff" }, all.Groups.Select(x => x.DisplayName).OrderBy(x => x));
            Assert.Equal(new[] { "Orlov", "Volkova" }, all.Contacts.Select(x => x.LastName).OrderBy(x => x));

            // Clear, like the default, leaves Contacts null.
            Assert.Null(Read(c => c.EnableContacts = ADConfig.EnableFeature.Clear).Contacts);

            // A directory that can't be read fails the snapshot rather than giving empty lists.
            var unreachable = new ADConfig { LDAPPath_ = "LDAP://127.0.0.1:1/dc=garmemex,dc=local" };
            // Port 1 on the loopback has no LDAP server; Wait surfaces the failure, and ThrowsAny
            // accepts it whatever its wrapped type.
            Assert.ThrowsAny<Exception>(() => new DataProvider(unreachable, CancellationToken.None).GetDataSnapshotAsync().Wait());
        }

        [Fact]
        public void MapsUserFields()
        {
            // These are the starter defaults' display name attributes in their default order, so
            // ivanov's DisplayName comes from displayName.
            var users = Read(c => c.DisplayNameADPropertyNames_ = new[] { "displayName", "cn" }.ToList()).Users;
            var ivanov = users.Single(x => x.LoginName == "ivanov@garmemex.local");
            Assert.Equal(("Ivan", "Petrovich", "Ivanov", "Ivan P. Ivanov", "Engineer"),
                (ivanov.FirstName, ivanov.MiddleName, ivanov.LastName, ivanov.DisplayName, ivanov.Title));
            Assert.Equal(("ivanov@garmemex.local", "+7 495 000-01-01", "+7 900 000-01-01", "1001"),
                (ivanov.WorkMail, ivanov.WorkPhoneNumber, ivanov.MobilePhoneNumber, ivanov.IpPhoneNumber));
            // 1105 is the RID of the Staff group (see MapsGroupsAndContacts), yet Staff is not in
            // MemberOf, which holds only Engineering.
            Assert.Equal(1105, ivanov.PrimaryGroupID);
            Assert.Equal(new[] { Dn("Engineering", "Groups") }, ivanov.MemberOf);
            Assert.Equal(new[] { "ivanov@garmemex.local", "ivan@garmemex.local", "ivanov@corp.garmemex.local" },
                ivanov.ExtractSmtpProxyAddresses());

            // First attribute with a value wins; a missing one falls through to the next.
            Assert.Equal("Pavel Smirnov", users.Single(x => x.LoginName.StartsWith("smirnov")).DisplayName);
            // With cn listed first, cn wins even though displayName is set.
            Assert.Equal("Ivan Ivanov", Read(c => c.DisplayNameADPropertyNames_ = new[] { "cn", "displayName" }.ToList())
                .Users.Single(x => x.LoginName.StartsWith("ivanov")).DisplayName);

            // Only the disabled bit counts: 514 and 66050 are disabled, 66048 (512 | 0x10000) is not.
            Assert.False(users.Single(x => x.LoginName.StartsWith("smirnov")).Active);
            Assert.True(users.Single(x => x.LoginName.StartsWith("petrova")).Active);
            Assert.True(ivanov.Active);
            // 66050 is 66048 | 2, so Smirnov is disabled while also carrying the 0x10000 bit.
            _ldap.Modify($"dn: {Dn("Pavel Smirnov", "Users")}\nchangetype: modify\nreplace: userAccountControl\nuserAccountControl: 66050\n");
            Assert.False(Read().Users.Single(x => x.LoginName.StartsWith("smirnov")).Active);

            // Every required property must be there.
            Assert.Equal(5, Read(c => c.RequiredProperties_ = new[] { "userPrincipalName" }.ToList()).Users.Count);
            // Requiring both mail and middleName leaves only ivanov of the five users.
            Assert.Equal(new[] { "ivanov@garmemex.local" },
                Read(c => c.RequiredProperties_ = new[] { "mail", "middleName" }.ToList()).Users.Select(x => x.LoginName));

            // "-" names no attribute: it requires nothing and leaves its field empty.
            var none = Read(c =>
            {
                // Requiring only "-" lets Sidorov, who has no mail, through, so all five users
                // come back.
                c.RequiredProperties_ = new[] { ADConfig.PropertyNameNone }.ToList();
                c.TitleADPropertyNames_ = new[] { ADConfig.PropertyNameNone }.ToList();
            }).Users;
            Assert.Equal(5, none.Count);
            Assert.Contains(none, x => x.LoginName == "sidorov@garmemex.local");
            Assert.Null(none.Single(x => x.LoginName.StartsWith("ivanov")).Title);
        }

        [Fact]
        public void MapsGroupsAndContacts()
        {
            // extensionAttribute1 is the flag source here; ParseDisplayFlag gives null for All
            // Staff and Engineering, and true or false for the other two groups.
            var data = Read(c =>
            {
                c.EnableGroups = true;
                c.EnableContacts = ADConfig.EnableFeature.True;
                c.GroupDisplayFlagADPropertyNames_ = new[] { "extensionAttribute1" }.ToList();
            });
            var groups = data.Groups.ToDictionary(x => x.DisplayName);
            // GetRid reads the last part of ObjectSid, so these values match users'
            // PrimaryGroupID, such as ivanov's 1105.
            Assert.Equal(1105, groups["Staff"].GetRid());
            Assert.Equal(1106, groups["Sales"].GetRid());
            Assert.Equal("7d1c0a52-3a6b-4d0e-9c1f-0a1b2c3d4e02", groups["Sales"].ObjectGuid);
            Assert.Equal(("Sales team", "sales@garmemex.local"), (groups["Sales"].Description, groups["Sales"].Email));
            Assert.Equal(Dn("Sales", "Groups"), groups["Sales"].DistinguishedName);
            Assert.Equal(new[] { Dn("All Staff", "Groups") }, groups["Engineering"].MemberOf);
            Assert.Equal(new bool?[] { null, null, true, false },
                new[] { "All Staff", "Engineering", "Sales", "Staff" }.Select(x => groups[x].ParseDisplayFlag()));

            var volkova = data.Contacts.Single(x => x.LastName == "Volkova");
            Assert.Equal(("Elena", "Sergeevna", "Supplier", "Purchasing", "Volkov Trade"),
                (volkova.FirstName, volkova.MiddleName, volkova.Title, volkova.Department, volkova.Company));
            // The multi-valued phone attributes are sorted before they are compared, so their
            // order from the directory is not asserted.
            Assert.Equal(new[] { "+7 495 111-11-12", "+7 495 111-11-13" }, volkova.OtherWorkPhoneNumber.OrderBy(x => x));
            Assert.Equal(new[] { "+7 900 111-11-12", "+7 900 111-11-13" }, volkova.OtherMobilePhoneNumber.OrderBy(x => x));
            Assert.Equal(new[] { "2002" }, volkova.OtherIpPhoneNumber);
            Assert.Equal("1 Tverskaya St\nMoscow\nMoscow\n125009", volkova.GetFullAddress());
            Assert.Equal(new[] { "volkova@partner.example", "elena.volkova@partner.example" }, volkova.ExtractSmtpProxyAddresses());
            Assert.Equal(new[] { Dn("Sales", "Groups") }, volkova.MemberOf);

            var orlov = data.Contacts.Single(x => x.LastName == "Orlov");
            // GetFullAddress joins the address parts with newlines; Orlov has only a city and a
            // postal code, so he gets two lines, and an empty Contact gives the empty string, not
            // null.
            Assert.Equal("Kazan\n420111", orlov.GetFullAddress());
            // A contact with no other work phones gets null, not an empty list.
            Assert.Null(orlov.OtherWorkPhoneNumber);
            Assert.Equal(new[] { "d.orlov@partner.example", "orlov@corp.garmemex.local" }, orlov.ExtractSmtpProxyAddresses());
            Assert.Equal("", new Contact().GetFullAddress());
        }

        [Fact]
        public void ReadsBinaryGuidAndSid()
        {
            // As Windows' AD gives them: the GUID's first three parts little-endian, and the SID
            // as revision, count, 6-byte authority, then little-endian sub-authorities.
            var guid = new byte[] { 0x10, 0x8f, 0x0e, 0x5b, 0x11, 0x11, 0x2b, 0x4a, 0x8c, 0x3d, 0, 0, 0, 0, 0, 0x01 };
            // The bytes 10 8f 0e 5b reversed give 5b0e8f10, and 11 11 and 2b 4a give 1111 and
            // 4a2b; the last eight bytes print in order.
            Assert.Equal("5b0e8f10-1111-4a2b-8c3d-000000000001", DataProvider.GuidText(guid));
            // A GUID already in text form is accepted and lowercased.
            Assert.Equal("5b0e8f10-1111-4a2b-8c3d-000000000001", DataProvider.GuidText("5B0E8F10-1111-4A2B-8C3D-000000000001"));
            var sid = new byte[] { 1, 5, 0, 0, 0, 0, 0, 5, 21, 0, 0, 0, 0xc7, 0xf7, 0xfe, 0xd7,
                0x7c, 0x77, 0x55, 0xc8, 0x94, 0x5a, 0xce, 0x01, 0x51, 0x04, 0, 0 };
            // The first sub-authority is 21; the next bytes, c7 f7 fe d7, read little-endian as
            // 0xd7fef7c7, which is 3623811015, and the last four, 51 04 00 00, give 0x451, which
            // is 1105.
            string text = DataProvider.SidText(sid);
            Assert.Equal("S-1-5-21-3623811015-3361044348-30300820-1105", text);
            // GetRid takes 1105 from the SID's final part, and a group with no SID gives null.
            Assert.Equal(1105, new Group { ObjectSid = text }.GetRid());
            Assert.Null(new Group().GetRid());
        }
    }
}
