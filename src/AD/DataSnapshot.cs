using System.Collections.Generic;

namespace GarmeMex.AD
{
    /// <summary>
    /// What one read of the directory found. Groups is null unless groups are enabled, and
    /// Contacts is null unless contacts are enabled with True.
    /// </summary>
    public class DataSnapshot
    {
        public List<User> Users { get; set; }
        public List<Group> Groups { get; set; }
        public List<Contact> Contacts { get; set; }
    }
}
