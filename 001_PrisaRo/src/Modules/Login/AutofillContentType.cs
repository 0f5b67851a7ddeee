namespace PrisaRo.Modules.Login
{
    public enum AutofillContentType
    {
        None,
        UsernameAsNumber,
        Password,
        /// <summary>
        /// Username and UsernameAsNumber are the same value, so they compare equal and ToString may
        /// print either name.
        /// </summary>
        Username = UsernameAsNumber // the name the Android head switches on
    }
}
