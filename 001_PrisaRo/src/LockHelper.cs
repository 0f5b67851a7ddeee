/*
 * Holds one mutable value of T inside a reference-type object.
 */
namespace PrisaRo
{
	public class LockHelper<T>
	{
        public T value;
	}
}
