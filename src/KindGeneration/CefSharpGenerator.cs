/*
 * Plain data types and singleton exceptions for generated output. GeneratorResult pairs a kind
 * with an identifier. The two exceptions are only reachable through their static Instance fields,
 * because their constructors are private. GeneratorMember is a read-only triple of member name,
 * kind name and NamedKind.
 */
using System;

namespace CefSharpScraper.KindGeneration
{
    using Project;

    public class GeneratorResult
    {
        public string Kind { get; set; }
        public string Identifier { get; set; }

        public GeneratorResult() { }
        public GeneratorResult(string kind, string identifier)
        {
            Kind = kind;
            Identifier = identifier;
        }
    }

    public class GeneratorDataFullException : Exception
    {
        private GeneratorDataFullException()
        {
        }
        /// <summary>
        /// The one shared instance; there is no other way to create this exception. It is built
        /// with the base default message.
        /// </summary>
        public static readonly GeneratorDataFullException Instance = new GeneratorDataFullException();
    }

    public class GeneratorDataNotEnoughElementsException : Exception
    {
        private GeneratorDataNotEnoughElementsException() : base("Could not find enough elements to generate extract.")
        {
        }
        public static readonly GeneratorDataNotEnoughElementsException Instance = new GeneratorDataNotEnoughElementsException();
    }

    /// <summary>
    /// Every value is fixed by the constructor and has no setter.
    /// </summary>
    public class GeneratorMember
    {
        public string MemberName { get; }
        public string KindName { get; }
        public NamedKind Kind { get; }

        public GeneratorMember(string memberName, string kindName, NamedKind kind)
        {
            MemberName = memberName;
            KindName = kindName;
            Kind = kind;
        }
    }
}
