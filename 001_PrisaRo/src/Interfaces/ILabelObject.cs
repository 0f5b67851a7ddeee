/*
 * Marks objects that carry a settable integer LabelId.
 */
namespace PrisaRo.Interfaces
{
    public interface ILabelObject
    {
        int LabelId { get; set; }
    }
}
