/*
 * Pops the overlay asynchronously; callers can await the returned Task.
 */
using System.Threading.Tasks;

namespace PrisaRo.Modules.Kundendienst.Abschluss
{
    public interface IAbschlussOverlayDelegate
    {
        Task Pop();
    }
}
