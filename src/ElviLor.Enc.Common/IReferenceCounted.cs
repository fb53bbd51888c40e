/*
 * Retain and Release are paired; DefaultChannelGroup retains once per channel write and releases
 * when that write fails.
 */
namespace ElviLor.Enc.Common
{
    public interface IReferenceCounted
    {
        void Retain();

        void Release();
    }
}
