namespace ElviLor.Enc.Net
{
    public interface IPostProcessorWithTypeUtil : IPostProcessor
    {
        /// <summary>해당 도메인으로 보낼 샘플을 돌려줍니다.</summary>
        object? SetDomain(object? sample, int domain);
    }
}
