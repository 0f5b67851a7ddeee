/*
 * Status codes are string constants rather than numbers, so callers compare them as strings; "0"
 * is Ok and "999" an API error.
 */
namespace PrisaRo.Data.HttpHandling
{
    public static class StatusCodes
    {
        public const string Ok = "0";
        public const string OkButInvalidAuthkey = "1";
        public const string InvalidAuthkey = "5";
        public const string InvalidPassword = "13";
        public const string ApiError = "999";
        public const string FileApiError = "799";
    }
}
