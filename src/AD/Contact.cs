/*
 * A directory contact: the Person fields plus its objectGUID text, department, company, lists of
 * extra work, mobile and IP phone numbers and up to four address lines, with helpers that join the
 * address lines that are set and render a one-line label.
 */
using System.Collections.Generic;
using System.Linq;

namespace GarmeMex.AD
{
    public class Contact : Person
    {
        public string ObjectGuid { get; set; }
        public string Department { get; set; }
        public string Company { get; set; }
        public List<string> OtherWorkPhoneNumber { get; set; }
        public List<string> OtherMobilePhoneNumber { get; set; }
        public List<string> OtherIpPhoneNumber { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Address3 { get; set; }
        public string Address4 { get; set; }

        /// <summary>
        /// The address lines that are set, in order, one per line; "" when none is.
        /// </summary>
        public string GetFullAddress()
        {
            return string.Join("\n",
                new[] { Address1, Address2, Address3, Address4 }.Where(x => !string.IsNullOrEmpty(x)));
        }

        public override string ToString()
        {
            // Name parts go last, first, middle, with empty ones dropped: LastName "Doe",
            // FirstName "Jo" and no middle name give "Doe Jo".
            string name = string.Join(" ",
                new[] { LastName, FirstName, MiddleName }.Where(x => !string.IsNullOrEmpty(x)));
            return $"{name} <{WorkMail}> ({ObjectGuid})";
        }
    }
}
