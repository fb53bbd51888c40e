/*
 * Pairs a name with an asynchronous callback; HandleAsync returns the callback's own task, and
 * AsyncBufferedQueue uses the name when it logs a failed item.
 */
namespace ElviLor.Enc.Common
{
    public sealed class ActionHandler<T>
    {
        private readonly Func<T, Task> action;

        public ActionHandler(string name, Func<T, Task> action)
        {
            this.Name = name;
            this.action = action;
        }

        public string Name { get; }

        public Task HandleAsync(T item)
        {
            return this.action(item);
        }
    }
}
