/*
 * Transforms a value for a domain; the example's Counter returns an int plus one.
 */
namespace ElviLor.Enc.Net
{
    public interface IPostProcessor
    {
        object? Handle(object value, int domain);
    }
}
