/*
 * Prints a string together with a params array of values.
 */
namespace PelsaRix
{
    public interface ILogPrinter
    {
        void Print(string s, params object[] values);
    }
}
