namespace PelsaRix
{
    public partial class RequestedWork
    {
        /// <summary>
        /// Marker for the requests the transaction block processes one at a time.
        /// </summary>
        private interface ITransaction
        {
        }
    }
}
