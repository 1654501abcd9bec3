/*
 * Builds ModelRepositories for an id over a given IAsyncDb.
 */
using PelsaRix;

namespace PelsaRix {
    public interface IModelRepositoryFactory {
        ModelRepositories Create(string id, IAsyncDb db);
    }
}
