/*
 * Notified when the count of Zeitmeldungen changes; the new count is not passed.
 */
namespace PrisaRo.Models
{
    public interface IStempeluhrDelegate
    {
        void ZeitmeldungenCountChanged();
    }
}
