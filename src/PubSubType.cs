/*
 * Bit flags for direction; there is no zero member, so the default value 0 has no name, and 3
 * means both.
 */
namespace ElviLor.Enc.Net
{
    [Flags]
    public enum PubSubType
    {
        Publication = 1,
        Subscription = 2,
    }
}
