namespace GarmeMex.SCIM
{
    public static class EmailParts
    {
        /// <summary>
        /// The part before '@', or the whole text when there is none. Null stays null.
        /// </summary>
        public static string ExtractNameId(string email)
        {
            if (email == null)
            {
                return null;
            }

            var at = email.IndexOf('@');
            return at == -1 ? email : email.Substring(0, at);
        }
    }
}
