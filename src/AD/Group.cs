using System.Collections.Generic;

namespace GarmeMex.AD
{
    public class Group
    {
        public string ObjectGuid { get; set; }
        public string ObjectSid { get; set; }
        public string DistinguishedName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Email { get; set; }
        public List<string> MemberOf { get; set; } = new List<string>();

        /// <summary>
        /// The text of the attribute named by PropertyGroupDisplayFlag, if any.
        /// </summary>
        public string DisplayFlag { get; set; }

        /// <summary>
        /// True or False in any case gives that value; an absent or other value gives null.
        /// </summary>
        public bool? ParseDisplayFlag()
        {
            return bool.TryParse(DisplayFlag?.Trim(), out bool value) ? value : (bool?)null;
        }

        /// <summary>
        /// The last sub-authority of the SID, which users name in primaryGroupID:
        /// S-1-5-21-1-2-3-1105 gives 1105. Null without a SID of that form.
        /// </summary>
        public int? GetRid()
        {
            int dash = ObjectSid?.LastIndexOf('-') ?? -1;
            return dash >= 0 && int.TryParse(ObjectSid.Substring(dash + 1), out int rid) ? rid : (int?)null;
        }
    }
}
