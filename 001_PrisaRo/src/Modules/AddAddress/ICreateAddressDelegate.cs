/*
 * Receives an Adresse to create.
 */
using PrisaRo.Data;

namespace PrisaRo.Modules.AddAddress
{
    public interface ICreateAddressDelegate
    {
        void CreateAddress(Adresse adresse);
    }
}
