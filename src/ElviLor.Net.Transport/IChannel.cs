namespace ElviLor.Enc.Net
{
    public interface IChannel
    {
        ChannelType ChannelType { get; set; }

        bool Registered { get; }

        IEventLoop? EventLoop { get; }

        ITransport? Transport { get; set; }

        Task RegisterAsync(IEventLoop eventLoop);

        Task DeregisterAsync();

        /// <summary>보낸 메시지의 참조 하나를 넘겨받아 전송 후 해제하며, 실패하면 넘겨받지 않습니다.</summary>
        Task WriteAndFlushAsync(object message);
    }
}
