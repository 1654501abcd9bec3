/*
 * Holds a single string constant, ApiKey, in an internal class.
 */
using Xamarin;

namespace PelsaRix
{
    internal class XamarinInsights
    {
        public const string ApiKey = "YOUR_INSIGHTS_API_KEY";
    }
}
