/*
 * Ties the derived commands to the test-management subsystem. The enum values count up from 0 in
 * declaration order, so ExitTestMode2 is 11 and reordering the list changes every later id.
 */
namespace PelsaRix
{
    public class TestManagementCommand : UartCommand 
    {
        protected override SubSystemId SubSystemId { get; } = SubSystemId.TestManagement;

        public enum UartCommandId : byte
        {
            EnterTestMode1 = 0,
            ExitTestMode1,
            ForceEventLog,
            ReadEventLog,
            ForceTimeUpdate,
            GetRingBufferIndex,
            EnterTestMode2,
            TestMode2Data,
            ExecuteTestMode2,
            ImpactTest2,
            FluidLevelTest2,
            ExitTestMode2,
        };
    }
}
