/*
 * Builds command types from three delegates: reverse, serialize and deserialize. Each delegate is
 * checked for null at construction and is then called unchanged by the matching method. The
 * single-parameter form uses one type for input and output, so reversing or deserializing gives
 * back the same command type that went in.
 */
using System;

namespace CefSharpScraper.Forms.Persistence {
	/// <summary>
	/// The TOut : TIn constraint lets a reversed or deserialized command be used anywhere an input
	/// command is expected.
	/// </summary>
	public class CommandType<TIn, TOut> : ICommandType<TIn, TOut> where TOut : TIn {
		private readonly Func<TIn, TOut> _ReverseCommand;
		private readonly Func<TIn, object> _SerializeCommand;
		private readonly Func<object, TOut> _DeserializeCommand;

		public CommandType(Func<TIn, TOut> reverseCommand, Func<TIn, object> serializeCommand, Func<object, TOut> deserializeCommand) {
			_ReverseCommand = reverseCommand ?? throw new ArgumentNullException(nameof(reverseCommand));
			_SerializeCommand = serializeCommand ?? throw new ArgumentNullException(nameof(serializeCommand));
			_DeserializeCommand = deserializeCommand ?? throw new ArgumentNullException(nameof(deserializeCommand));
		}

		public TOut ReverseCommand(TIn command) => _ReverseCommand(command);
		public object SerializeCommand(TIn command) => _SerializeCommand(command);
		public TOut DeserializeCommand(object data) => _DeserializeCommand(data);
	}

	public class CommandType<T> : CommandType<T, T>, ICommandType<T>, ICommandType<T, T> {
		public CommandType(Func<T, T> reverseCommand, Func<T, object> serializeCommand, Func<object, T> deserializeCommand) :
			base(reverseCommand, serializeCommand, deserializeCommand) { }
	}
}
