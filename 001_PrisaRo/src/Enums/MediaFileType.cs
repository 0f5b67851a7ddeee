/*
 * Media kind of a file: Image is 0, Video is 1.
 */
namespace PrisaRo.Enums
{
    public enum MediaFileType
    {
        Image,
        Video
    }
}
