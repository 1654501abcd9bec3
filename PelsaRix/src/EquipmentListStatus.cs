/*
 * Describes an equipment list's state plus a sync percentage. Only the Syncing factory sets the
 * percentage, so the other constructors leave it at zero.
 */
namespace PelsaRix
{
	public class EquipmentListStatus
	{
		public EquipmentListState State { get; private set; }
		public int SyncPercentage { get; private set; }

        public EquipmentListStatus()
        {
		}

        public EquipmentListStatus(EquipmentListState state)
        {
            State = state;
        }

        public static EquipmentListStatus Syncing (int syncPercentage)
		{
			return new EquipmentListStatus {
				State = EquipmentListState.SYNCING,
                SyncPercentage = syncPercentage
			};
		}
	}
}
