/*
 * Saves a file, given an internal path and a file name.
 */
namespace PrisaRo.Data.RestClient
{
    public interface IFileSaver
    {
        void SaveFile(string internalPath, string filename);
    }
}
