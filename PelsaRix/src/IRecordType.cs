/*
 * Minimal record contract consisting of a settable string Id.
 */
namespace PelsaRix {
    public interface IRecordType {
        string Id { get; set; }
    }
}
