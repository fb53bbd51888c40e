namespace ElviLor.Enc.Net
{
    /// <summary>transport가 분리되었거나 열려 있지 않은 채널에 쓰거나 등록할 때</summary>
    public class ClosedChannelException : Exception
    {
        public ClosedChannelException()
            : base("The channel's transport is detached or not open.")
        {
        }
    }
}
