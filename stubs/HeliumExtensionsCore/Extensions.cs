// Stand-in for the maker's HeliumExtensionsCore library (not available): the types that extension
// assemblies and the program share. An extension is a class deriving from HeliumExtension; its
// public methods marked [ExtensionMethod] are found by reflection and called with .NET values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace HeliumExtensionsCore
{
    /// <summary>The version of the scripting API that projects and extensions are written for.</summary>
    public static class ApiVersion
    {
        public const int Number = 27;
    }

    /// <summary>A database that an extension can use.</summary>
    public interface IDatabase { }

    public interface IExtensionManifest
    {
        string Guid { get; }
        string Name { get; }
        string Updates { get; }
        string Module { get; }
        string Version { get; }
    }

    public class ExtensionManifest : IExtensionManifest
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Updates { get; set; }
        public string Module { get; set; }
        public string Version { get; set; }
    }

    /// <summary>What an extension is loaded with.</summary>
    public class ExtensionContext
    {
        public IExtensionManifest Manifest { get; }
        public string Folder { get; }
        public ExtensionContext(IExtensionManifest manifest, string folder) { Manifest = manifest; Folder = folder; }
    }

    /// <summary>What an extension's method is called with.</summary>
    public class EvaluationContext
    {
        public string ProjectFolder { get; }
        public IDatabase Database { get; }
        public CancellationToken CancellationToken { get; }
        public EvaluationContext(string projectFolder, IDatabase database, CancellationToken cancellationToken)
        {
            ProjectFolder = projectFolder;
            Database = database;
            CancellationToken = cancellationToken;
        }
    }

    public class ExecutionEventArgs : EventArgs
    {
        public EvaluationContext Context { get; }
        public ExecutionEventArgs(EvaluationContext context) { Context = context; }
    }

    public enum MethodVisibility { Public, Builtin }

    /// <summary>How a method's list result is read: as a plain list, or as a sequence of browser states.</summary>
    public enum SequenceMode { NoSequence, Sync, Async, Auto }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExtensionMethodAttribute : Attribute
    {
        public MethodVisibility Visibility { get; set; }
        public SequenceMode Sequence { get; set; }
        /// <summary>The method is an action: it runs when the script performs it.</summary>
        public bool Action { get; set; }
    }

    public class HeliumParameterInfo
    {
        public string Name { get; }
        public Type ParameterType { get; }
        public HeliumParameterInfo(string name, Type parameterType) { Name = name; ParameterType = parameterType; }
    }

    public class HeliumMethodInfo
    {
        public string Name { get; }
        /// <summary>Null for a method without parameters, which is read as a value.</summary>
        public IReadOnlyList<HeliumParameterInfo> Parameters { get; }
        public Type ReturnType { get; }
        public ExtensionMethodAttribute Attributes { get; }
        public Func<EvaluationContext, object[], object> Function { get; }

        public HeliumMethodInfo(string name, IReadOnlyList<HeliumParameterInfo> parameters, Type returnType, ExtensionMethodAttribute attributes, Func<EvaluationContext, object[], object> function)
        {
            Name = name;
            Parameters = parameters;
            ReturnType = returnType;
            Attributes = attributes;
            Function = function;
        }
    }

    /// <summary>The class an extension assembly derives from.</summary>
    public abstract class HeliumExtension
    {
        public ExtensionContext Context { get; private set; }

        /// <summary>Who the extension is.</summary>
        protected abstract IExtensionManifest CreateManifest();

        public virtual void NotifyExecutionStarted(ExecutionEventArgs args) { }
        public virtual void NotifyExecutionEnded(ExecutionEventArgs args) { }

        /// <summary>
        /// The public methods marked [ExtensionMethod]. A first parameter of type EvaluationContext
        /// is given the context of the call and is not one of the script's parameters.
        /// </summary>
        public IReadOnlyList<HeliumMethodInfo> GetMethods() => GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Select(m => (method: m, attribute: m.GetCustomAttribute<ExtensionMethodAttribute>()))
            .Where(m => m.attribute != null)
            .Select(m =>
            {
                var parameters = m.method.GetParameters();
                var takesContext = parameters.Length > 0 && parameters[0].ParameterType == typeof(EvaluationContext);
                var scriptParameters = parameters.Skip(takesContext ? 1 : 0).Select(p => new HeliumParameterInfo(p.Name, p.ParameterType)).ToList();
                return new HeliumMethodInfo(m.method.Name, scriptParameters.Count == 0 ? null : scriptParameters, m.method.ReturnType, m.attribute,
                    (context, values) =>
                    {
                        try { return m.method.Invoke(this, takesContext ? new object[] { context }.Concat(values).ToArray() : values); }
                        catch (TargetInvocationException ex) { throw ex.InnerException; }
                    });
            }).ToList();

        /// <summary>Every extension class of the assemblies in the folder, made and given its context.</summary>
        public static IReadOnlyList<HeliumExtension> LoadFolder(string folder)
        {
            if (!Directory.Exists(folder)) return new HeliumExtension[0];
            return Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories)
                .SelectMany(path => Assembly.LoadFrom(path).GetTypes())
                .Where(t => typeof(HeliumExtension).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t =>
                {
                    var extension = (HeliumExtension)Activator.CreateInstance(t);
                    extension.Context = new ExtensionContext(extension.CreateManifest(), folder);
                    return extension;
                }).ToList();
        }
    }
}
