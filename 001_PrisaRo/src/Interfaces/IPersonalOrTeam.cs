/*
 * A label object that also carries a settable Name.
 */
namespace PrisaRo.Interfaces
{
    public interface IPersonalOrTeam : ILabelObject
    {
        string Name { get; set; }
    }
}
