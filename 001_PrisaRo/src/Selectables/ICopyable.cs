/*
 * Copy returns ICopyable<T>, not T, so callers must cast the result.
 */
namespace PrisaRo.Selectables
{
    public interface ICopyable<T>
    {
        ICopyable<T> Copy();
    }
}
