namespace PelsaRix
{
    public partial class RequestedWork
    {
        /// <summary>
        /// The requests the transaction block processes one at a time; Fail hands a request's
        /// exception to the caller awaiting it.
        /// </summary>
        private interface ITransaction
        {
            void Fail(System.Exception exception);
        }
    }
}
