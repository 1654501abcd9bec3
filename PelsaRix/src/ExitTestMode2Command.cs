/*
 * A bare two-byte test-management request whose ExpectsDisconnect flag tells callers the link is
 * expected to drop afterwards.
 */
namespace PelsaRix
{
    public class ExitTestMode2Command : TestManagementCommand
    {
        public override bool ExpectsDisconnect
        {
            get
            {
                return true;
            }
        }

        protected override byte CommandId { get; set; } = (byte)UartCommandId.ExitTestMode2;
    }
}
