/*
 * Bundles lists of users, groups, shared contacts and domains; each field stays null until
 * assigned.
 */
using System.Collections.Generic;

namespace GarmeMex.SCIM
{
    public class DataSnapshot
    {
        public List<User> Users;
        public List<Group> Groups;
        public List<SharedContact> Contacts;
        public List<Domain> Domains;
    }
}
