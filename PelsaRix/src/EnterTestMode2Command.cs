/*
 * A bare two-byte test-management request that expects no reply payload.
 */
namespace PelsaRix
{
    public class EnterTestMode2Command : TestManagementCommand
    {
        protected override byte CommandId { get; set; } = (byte)UartCommandId.EnterTestMode2;
    }
}
