/*
 * Two reference days; Today is zero, the default value.
 */
namespace PelsaRix {
    public enum RefDate {
        Today,
        Tomorrow
    }
}
