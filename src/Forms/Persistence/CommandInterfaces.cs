/*
 * Command contracts: a command type can reverse, serialize and deserialize commands. TOut : TIn
 * lets a reversed or deserialized command be passed back in as input, and the single-parameter
 * form fixes both to T.
 */
namespace CefSharpScraper.Forms.Persistence
{
    public delegate void CommandPerformedEventHandler<S>(object sender, CommandPerformedEventArgs<S> args);
    public interface ICommandType<in TIn, out TOut> where TOut : TIn
    {
        TOut ReverseCommand(TIn command);
        object SerializeCommand(TIn command);
        TOut DeserializeCommand(object data);
    }
    public interface ICommandType<T> : ICommandType<T, T> { }
    public interface ICommand<T>
    {
        ICommandType<T> Type { get; }
    }
    public interface ICommandable<T>
    {
        ICommandType<T> CommandType { get; }
        event CommandPerformedEventHandler<T> CommandPerformed;
        void RunCommand(T command);
    }
}
