/*
 * Carries a batch operation's success flag and its percentage of completion.
 */
namespace PelsaRix
{
    public class BatchResponse
    {
        public bool WasSuccessful { get; set; }
        public int PercentComplete { get; set; }
    }
}
