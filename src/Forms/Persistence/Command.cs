/*
 * Pairs a command with its type object, and adds extension methods that send reversing and
 * serializing a command through that type.
 */
namespace CefSharpScraper.Forms.Persistence {
	public class Command<T> : ICommand<T> {
		public ICommandType<T> Type { get; }

		public Command(ICommandType<T> type) {
			Type = type ?? throw new System.ArgumentNullException(nameof(type));
		}
	}

	public static class Command {
		public static T Reverse<T>(this T command) where T : ICommand<T> => command.Type.ReverseCommand(command);
		public static object Serialize<T>(this T command) where T : ICommand<T> => command.Type.SerializeCommand(command);
	}
}
