/*
 * An executor that channels register with; it adds no members of its own.
 */
namespace ElviLor.Enc.Net
{
    public interface IEventLoop : IEventExecutor
    {
    }
}
