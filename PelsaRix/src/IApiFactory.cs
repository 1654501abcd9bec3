/*
 * Builds an IApi for a given string id.
 */
namespace PelsaRix {
    public interface IApiFactory {
        IApi Create(string id);
    }
}
