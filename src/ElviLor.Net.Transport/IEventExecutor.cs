namespace ElviLor.Enc.Net
{
    public interface IEventExecutor
    {
        /// <summary>호출한 스레드가 이 실행기의 스레드인지 여부</summary>
        bool IsEventLoop { get; }

        void Execute(Action<object> action, object state);
    }
}
