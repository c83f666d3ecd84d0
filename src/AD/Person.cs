using System;
using System.Collections.Generic;
using System.Linq;

namespace GarmeMex.AD
{
    /// <summary>
    /// The fields users and contacts share, each read from the first attribute of its configured
    /// list that has a value.
    /// </summary>
    public abstract class Person
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleName { get; set; }
        public string Title { get; set; }
        public string WorkMail { get; set; }
        public string WorkPhoneNumber { get; set; }
        public string MobilePhoneNumber { get; set; }
        public string IpPhoneNumber { get; set; }
        public List<string> MemberOf { get; set; } = new List<string>();

        /// <summary>
        /// The raw proxyAddresses values, such as "SMTP:a@b.com", "smtp:c@b.com" or "X500:...".
        /// </summary>
        public List<string> ProxyAddresses { get; set; } = new List<string>();

        /// <summary>
        /// The addresses of the proxyAddresses values whose prefix is smtp: in any case, without
        /// the prefix: "SMTP:a@b.com" and "smtp:c@b.com" give a@b.com and c@b.com.
        /// </summary>
        public List<string> ExtractSmtpProxyAddresses()
        {
            return (ProxyAddresses ?? new List<string>())
                .Where(x => x.StartsWith(SmtpPrefix, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Substring(SmtpPrefix.Length))
                .Where(x => x.Length > 0)
                .ToList();
        }

        private const string SmtpPrefix = "smtp:";
    }
}
