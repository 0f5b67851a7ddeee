/*
 * Receives the edited KDAuftr order once editing finishes.
 */
using PrisaRo.Data;

namespace PrisaRo.Modules.KDEdit
{
    public interface IKDEditDelegate
    {
        void OnEditFinished(KDAuftr order);
    }
}
