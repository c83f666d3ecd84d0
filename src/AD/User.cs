namespace GarmeMex.AD
{
    public class User : Person
    {
        public string LoginName { get; set; }
        public string DisplayName { get; set; }

        /// <summary>
        /// False when userAccountControl has the account-disabled bit (0x2) set.
        /// </summary>
        public bool Active { get; set; } = true;

        /// <summary>
        /// The RID of the user's primary group, which AD does not list in memberOf.
        /// </summary>
        public int? PrimaryGroupID { get; set; }
    }
}
