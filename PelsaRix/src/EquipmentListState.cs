/*
 * Three list states; SYNCED is zero, so an unset value reads SYNCED.
 */
namespace PelsaRix {
    public enum EquipmentListState {
        SYNCED,
        SYNCING,
        FOUND
    }

}
