/*
 * Keeps IHandles by id with one current entry; TryFindForId uses an out parameter, and every
 * destroy call is async.
 */
using System.Threading.Tasks;

namespace PelsaRix {
    public interface IHandlesRepository {
        string CurrentId { get; }
        IHandles FindCurrent();
        IHandles FindById(string id);
        bool TryFindForId(string id, out IHandles handles);
        Task DestroyCurrentHandle();
		Task DestroyForId(string id);
        Task DestroyAll();
    }
}
