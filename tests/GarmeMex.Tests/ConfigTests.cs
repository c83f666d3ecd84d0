/*
 * Writes config files to temp paths and loads them through ADConfig.LoadFromFile, with LogManager
 * pointed at a second temp file. It then checks the parsed settings, the log lines and the masked
 * ToString. A second test saves a starter file with SaveToFile and reads it back to compare
 * against the defaults.
 */
using System.IO;
using Xunit;

namespace GarmeMex.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void LoadFromFileAppliesKeyRules()
        {
            var path = Path.GetTempFileName();
            var log = Path.GetTempFileName();
            File.WriteAllText(path, string.Join("\n",
                "# a comment", "   # an indented comment", "",
                "usersfilter = (&(objectClass=user))", "UsersFilter=(second)",
                "DryRun=False", "dryrun=True", "EnableGroups=yes",
                "PropertyLastName = surName", "PropertyLastName = sn", "PropertyLastName = lastName",
                "EnableContacts=clear", "UpdateEveryMins=-5", "SCIM.UserListPageSize=7",
                "BearerToken=secret-token", "ADsPath.Password=secret-password", "ADsPath=LDAP://dc1/dc=a",
                "AliasesDomains=a.com, b.com", "AliasesDomains=b.com;c.com", "DomainId =", "Unknown=1"));
            LogManager.Init(log);

            var config = ADConfig.LoadFromFile(path);
            LogManager.Shutdown();

            // Of the two UsersFilter lines, whose keys differ only in case, the first value is
            // kept.
            Assert.Equal("(&(objectClass=user))", config.UsersFilter_);
            Assert.True(config.DryRun_);
            Assert.False(config.EnableGroups);
            // Repeated list keys add up: three PropertyLastName lines give three names in file
            // order.
            Assert.Equal(new[] { "surName", "sn", "lastName" }, config.LastNameADPropertyNames_);
            Assert.Equal(ADConfig.EnableFeature.Clear, config.EnableContacts);
            // The negative -5 is not taken; 40 is what the setting holds afterwards.
            Assert.Equal(40u, config.UpdateEveryMins_);
            Assert.Equal(7, config.ScimUserListPageSize);
            Assert.Equal("LDAP://dc1/dc=a", config.ADsPath);
            // Commas and semicolons both split the list, and b.com, given twice, appears only
            // once.
            Assert.Equal(new[] { "a.com", "b.com", "c.com" }, config.AliasesDomains);
            var text = File.ReadAllText(log);
            Assert.Contains("Wrong line 20: DomainId =", text);
            // Ignored keys are logged in upper case; EnableGroups=yes is among them, so
            // EnableGroups stays false.
            Assert.Contains("file contains settings that were ignored: [ENABLEGROUPS,UNKNOWN]", text);
            Assert.DoesNotContain("secret-token", text);
            // Secrets print as <not empty>, and ToString leaves GroupsFilter out.
            Assert.Contains("BearerToken=<not empty>", config.ToString());
            Assert.Contains("ADsPath.Password=<not empty>", config.ToString());
            Assert.DoesNotContain("GroupsFilter", config.ToString());
            // A file that does not exist gives null rather than a default config.
            Assert.Null(ADConfig.LoadFromFile(path + ".missing"));

            // An unparsable value keeps the default.
            File.WriteAllText(path, "DryRun=yes\nEnableContacts=maybe");
            config = ADConfig.LoadFromFile(path);
            Assert.True(config.DryRun_);
            Assert.Equal(ADConfig.EnableFeature.False, config.EnableContacts);
        }

        [Fact]
        public void StarterFileLoadsBackWithItsDefaults()
        {
            var path = Path.GetTempFileName();
            // The given LDAP path is written into the starter file, and the remaining values load
            // back as the defaults asserted below.
            ADConfig.SaveToFile(path, "LDAP://dc1/DC=fabrikam,DC=com");
            var config = ADConfig.LoadFromFile(path);

            Assert.Equal("LDAP://dc1/DC=fabrikam,DC=com", config.ADsPath);
            Assert.True(config.DryRun_);
            Assert.Equal(new[] { "surName", "sn" }, config.LastNameADPropertyNames_);
            Assert.Equal(new[] { "displayName", "cn" }, config.DisplayNameADPropertyNames_);
            Assert.Equal(new[] { "userPrincipalName", "mail" }, config.RequiredProperties_);
            // An unset token loads as the empty string, not null.
            Assert.Equal("", config.BearerToken_);

            // Here RootDSE finds no default naming context, so the file gets no LDAP line.
            ADConfig.SaveToFile(path);
            Assert.DoesNotContain("\nLDAP=", File.ReadAllText(path));
            Assert.Equal("", ADConfig.LoadFromFile(path).ADsPath);
        }
    }
}
