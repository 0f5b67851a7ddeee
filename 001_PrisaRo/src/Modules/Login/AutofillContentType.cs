namespace PrisaRo.Modules.Login
{
    public enum AutofillContentType
    {
        None,
        UsernameAsNumber,
        Password
    }
}
