/*
 * Carries a scan's error message or code; the private constructor means it is built only through
 * the two factories.
 */
namespace PrisaRo.Models
{
    public class ScanResult
    {
        public string ErrorMessage { get; private set; }
        public string Code { get; private set; }

        ScanResult() { }

        public static ScanResult CreateErrorResult(string errorMessage) => new ScanResult()
        {
            ErrorMessage = errorMessage,
            Code = "",
        };
        /// <summary>
        /// An empty code together with an empty error means no code was read.
        /// </summary>
        public static ScanResult CreateResult(string code) => new ScanResult()
        {
            ErrorMessage = "",
            Code = code,
        };
    }
}
