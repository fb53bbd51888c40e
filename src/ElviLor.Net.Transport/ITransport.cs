namespace ElviLor.Enc.Net
{
    public interface ITransport
    {
        /// <summary>트랜스포트 자신의 채널 - 없으면 엔진이 어댑터를 만듭니다.</summary>
        IChannel? Channel { get; }

        ChannelType TransportChannelType { get; }

        /// <summary>Bind 또는 Connect 되었는지 여부</summary>
        bool IsOpen { get; }

        Task SendAsync(object message);
    }
}
