/*
 * Creates an IHandles for a given string id.
 */
namespace PelsaRix {
    public interface IHandlesFactory {
        IHandles Create(string id);
    }
}
