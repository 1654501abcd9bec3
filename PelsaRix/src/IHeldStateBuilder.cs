/*
 * Builder contract: seed from a TState, build one, or get a default.
 */
namespace PelsaRix
{
    public interface IHeldStateBuilder<TState, TBuilder>
    {
        void InitializeFrom(TState state);
        TState Build();
        TState DefaultState();
    }
}
