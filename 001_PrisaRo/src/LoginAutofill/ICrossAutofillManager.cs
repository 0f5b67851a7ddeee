/*
 * Autofill manager with a single Commit call taking no arguments.
 */
namespace LoginAutofill
{
    public interface ICrossAutofillManager
    {
        void Commit();
    }
}
