/*
 * Looks up error texts by code; 105 is the generic failure message that replies begin with.
 */
namespace BELVITRA.models
{
    public static class errors
    {
        public static readonly Dictionary<int, string> err = new Dictionary<int, string>
        {
            { 105, "Something went wrong while processing the request." },
        };
    }
}
