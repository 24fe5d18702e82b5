/*
 * Builds, once for the whole type, the shared builder that holds every built-in this environment
 * offers, and a ready empty-sequence action beside it. The builder starts from the console
 * environment's builder, and the static constructor then adds one group of named built-ins after
 * another: control and type helpers, sequences, states, trees, JSON, browser operations,
 * credentials, actions, database calls, string download, documentation and process built-ins, step
 * elements and, last, definitions read from a data file. Each entry pairs a name, a parameter
 * signature and a result type with a handler. A LazyFunction handler receives the argument array,
 * and a LazyValue handler receives the context. Both static fields are assigned before any
 * registration runs.
 */
using CefSharpScraper.TextManipulation;
using LambdaGUI.Lambda;
using System;
using TreeLanguage.Core;
using TreeLanguage.Core.Actions;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper.Lambda
{
    public partial class HeliumCoreEnvironment
    {
        /// <summary>
        /// The runtime runs a static constructor once, before the first use of any static member or
        /// the first instance. If any step here throws, the exception is wrapped in
        /// TypeInitializationException and the class stays unusable for the rest of the process.
        /// </summary>
        static HeliumCoreEnvironment()
        {
            // The builder starts from the console environment's builder, so everything that
            // environment defines is present before the additions below. Later groups are added on
            // top of it in source order.
            _Builder = ConsoleEnvironment.Instance.ToBuilder();
            // A completed action that wraps the empty pair sequence. It is built once here, so
            // every use shares this one value instead of rebuilding it.
            _NilSequence = LambdaAction.Complete(SequencePair.Nil<ILambdaValue>());

            // Signature strings list parameter types separated by spaces. A parameter may carry a
            // "KIND:name" label, and angle brackets nest generic types such as <LIST ELEM>. Here
            // the result type variable "a" is tied to the third parameter, so DeepEval's result
            // has the type of the value it is given.
            _Builder.AddTopElements(
                BuiltInMaker.LazyFunction("@Control.DeepEval",
                    "ELEM:element TYPE:valueType a:value",
                    "a",
                    DeepEval));

            // Takes a TYPE and yields a TYPE. The handler is passed as a method group and is
            // called at each use, not at registration.
            _Builder.AddTopElements(
                BuiltInMaker.LazyFunction("@.RetType",
                    "TYPE:type",
                    "TYPE",
                    GetReturnType));
            // Reads an argument by its string name and yields a string. The "name" label only
            // documents the parameter; the type is STRING.
            _Builder.AddTopElements(
                BuiltInMaker.LazyFunction("Core.GetArgument",
                    "STRING:name",
                    "STRING",
                    GetArgument));
            // LazyValue takes no parameter signature, only a result type. Its handler is given the
            // context instead of an argument array, as the @Browser.Start lambda further down
            // shows.
            _Builder.AddTopElements(
                BuiltInMaker.LazyValue("@.CanUseParallel",
                    "BOOL",
                    CanUseParallel));

            // The four sequence built-ins move between two views of one value: a pair of a
            // function and a number, and the type <SEQUENCE a>. Create and FullRead return args[0]
            // unchanged, so only the static type differs. Make pairs the given function with the
            // number 0; Make(f) yields (f, 0), the same shape that FullRead exposes. Read unwraps
            // args[0] and keeps only First, dropping the number. The cast requires the sequence
            // value to be an ILambdaPair of ILambdaValue.
            _Builder.AddTopElements(
                BuiltInMaker.LazyFunction("@Sequence.Create",
                    "<PAIR <FUNC ELEM <LIST <PAIR ELEM a>>> NUM>",
                    "<SEQUENCE a>",
                    args => args[0]),
                BuiltInMaker.LazyFunction("@Sequence.FullRead",
                    "<SEQUENCE a>",
                    "<PAIR <FUNC ELEM <LIST <PAIR ELEM a>>> NUM>",
                    args => args[0]),
                BuiltInMaker.LazyFunction("Sequence.Make",
                    "<FUNC ELEM <LIST <PAIR ELEM a>>>",
                    "<SEQUENCE a>",
                    args => StackMonad.Complete(
                        LambdaPair.Create<ILambdaValue, ILiteralValue<double>>(args[0], NumberValue.Create(0d)))),
                BuiltInMaker.LazyFunction("Sequence.Read",
                    "<SEQUENCE a>",
                    "<FUNC ELEM <LIST <PAIR ELEM a>>>",
                    args => StackMonad.Continue<ILambdaValue, ILambdaValue>(args[0],
                        pair => ((ILambdaPair<ILambdaValue, ILambdaValue>)pair).First, null)));

            // Takes a typed list of element/value pairs and yields a plain list of the values'
            // type a.
            _Builder.AddTopElements(
                BuiltInMaker.LazyFunction("@Sequence.DeepParallel",
                    "<TYPED <LIST <PAIR ELEM a>>>",
                    "<LIST a>",
                    DeepParallel));
            // Takes a primary and a secondary element and yields an element. The labels name the
            // two roles, and both parameters are ELEM.
            _Builder.AddTopElements(
                BuiltInMaker.LazyFunction("@Sequence.IdentifyAlsoAs",
                    "ELEM:primary ELEM: secondary",
                    "ELEM",
                    IdentifyAlsoAs));
            // Takes an optional value and two numbers and returns an optional value of the same
            // type a.
            _Builder.AddTopElements(
                BuiltInMaker.LazyFunction("@Sequence.ForceAndWait",
                    "<MAYBE a> NUM NUM",
                    "<MAYBE a>",
                    StatesForceAndWait));
            // A parameterless numeric value. Its handler runs on use with the context, not here.
            _Builder.AddTopElements(
                BuiltInMaker.LazyValue("@Sequence.ElementTimeout",
                    "NUM",
                    ElementTimeout));
            // Takes one string. The result type variable "a" appears in no parameter, so the
            // signature does not tie the result to any input type.
            _Builder.AddTopElements(
                BuiltInMaker.LazyFunction("@Sequence.UrlThrow",
                    "STRING",
                    "a",
                    SequenceThrow));
            // From this group on, many handlers are factory calls with parentheses, not method
            // groups. Each factory runs once, right here during type initialization, and the
            // handler it returns is what gets registered. The state built-ins take and return
            // elements; MetaState also takes a function from an element to an optional element.
            _Builder.AddTopElements(
                BuiltInMaker.LazyFunction("@Sequence.ElementExists",
                "ELEM",
                "BOOL",
                SequenceElementExists()),
            BuiltInMaker.LazyFunction("@State.MetaState",
                "ELEM <FUNC ELEM <MAYBE ELEM>>",
                "ELEM",
                MetaState()),
            BuiltInMaker.LazyFunction("@State.SetParent",
                "ELEM:child ELEM:parent",
                "ELEM",
                SetParentState()),
            BuiltInMaker.LazyFunction("@State.IsReset",
                "ELEM",
                "BOOL",
                SequenceIsReset()));
            // As with sequences, Make and Read return args[0] untouched. They only switch the
            // static type between a tree and a pair of a node value and its sequence of subtrees.
            _Builder.AddTopElements(
                BuiltInMaker.LazyFunction("@Tree.Make",
                    "<PAIR a <SEQUENCE <TREE a>>>",
                    "<TREE a>",
                    args => args[0]),
                BuiltInMaker.LazyFunction("@Tree.Read",
                    "<TREE a>",
                    "<PAIR a <SEQUENCE <TREE a>>>",
                    args => args[0]));
            // Parse and Stringify take a TYPE argument first, which decides the type "a" of the
            // parsed or printed value. StringifyWithElement also takes an element in front.
            // JSON.Read takes a string, a value of type a, and five functions: from string,
            // boolean, number, string list and list of string pairs, each to a. All five share the
            // result type a.
            _Builder.AddTopElements(
                BuiltInMaker.LazyFunction("@JSON.Parse",
                    "TYPE STRING",
                    "a",
                    JSONParse),
                BuiltInMaker.LazyFunction("@JSON.Stringify",
                    "TYPE a",
                    "STRING",
                    JSONStringify),
                BuiltInMaker.LazyFunction("@JSON.StringifyWithElement",
                    "ELEM TYPE a",
                    "STRING",
                    JSONStringifyWithElement),
                BuiltInMaker.LazyFunction("JSON.Read",
                    "STRING a <FUNC STRING a> <FUNC BOOL a> <FUNC NUM a> <FUNC <LIST STRING> a> <FUNC <LIST <PAIR STRING STRING>> a>",
                    "a",
                    JSONRead));

            // Almost every browser built-in takes an element first and returns an element, so
            // calls can be chained. BrowserMethod lambdas receive the context, a cancellation
            // token, that element, and the remaining arguments from index 0; in
            // ValidateByKindName, args[0] is the STRING after ELEM. Advance, AdvanceAll and
            // PerformRequests complete at once with the element unchanged. ClickAt and
            // RightClickAt share ThenClickAt and differ only in the button. MouseDownAt and
            // MouseUpAt take a third number for the button. WriteFile(false) and WriteFile(true)
            // share one factory and differ only in the Base64 flag. The credential built-ins close
            // the group.
            _Builder.AddTopElements(
                BuiltInMaker.LazyFunction("@Browser.GetAutoParallel",
                    "ELEM",
                    "BOOL",
                    BrowserGetAutoParallel),
                BuiltInMaker.LazyFunction("@Browser.SetAutoParallel",
                    "ELEM BOOL",
                    "ELEM",
                    BrowserSetAutoParallel()),
                BuiltInMaker.LazyFunction("@Browser.JustLoad",
                    "STRING",
                    "ELEM",
                    BrowserJustLoad),
                BuiltInMaker.LazyValue("@Browser.Start",
                    "ELEM",
                    context => StackMonad.Complete(RecordedElement.Reset())),
                BuiltInMaker.LazyValue("@Browser.Current",
                    "ELEM",
                    context => StackMonad.Complete(RecordedElement.Current())),
                BuiltInMaker.LazyFunction("@Browser.SelectPath",
                    "ELEM STRING",
                    "ELEM",
                    BrowserSelectPath()),
                BuiltInMaker.LazyFunction("@Browser.SelectSelector",
                    "ELEM STRING",
                    "<LIST ELEM>",
                    BrowserSelectKind()),
                BuiltInMaker.LazyFunction("@Browser.SelectNamed",
                    "ELEM STRING",
                    "<LIST ELEM>",
                    BrowserSelectNamed()),
                BuiltInMaker.LazyFunction("@Browser.SelectXPath",
                    "ELEM STRING",
                    "<LIST ELEM>",
                    BrowserSelectXPath()),
                BuiltInMaker.LazyFunction("@Browser.SelectScript",
                    "ELEM STRING",
                    "<LIST ELEM>",
                    BrowserSelectScript()),
                BuiltInMaker.LazyFunction("@Browser.SelectCss",
                    "ELEM STRING",
                    "<LIST ELEM>",
                    BrowserSelectCss()),
                BuiltInMaker.LazyFunction("@Browser.SelectDocument",
                    "ELEM",
                    "<LIST ELEM>",
                    BrowserSelectDocument()),
                BuiltInMaker.LazyFunction("@Browser.Load",
                    "ELEM STRING",
                    "ELEM",
                    BrowserLoad()),
                BuiltInMaker.LazyFunction("@Browser.WaitForBrowser",
                    "ELEM NUM",
                    "ELEM",
                    BrowserWaitForBrowser()),
                BuiltInMaker.LazyFunction("@Browser.NameState",
                    "ELEM STRING",
                    "ELEM",
                    BrowserNameState()),
                BuiltInMaker.LazyFunction("@Browser.RunScript",
                    "ELEM STRING STRING",
                    "<PAIR ELEM STRING>",
                    RunScript()),
                BuiltInMaker.LazyFunction("@Browser.EvalScript",
                    "ELEM STRING STRING",
                    "STRING",
                    EvaluateScript()),
                BuiltInMaker.LazyFunction("@Browser.Navigate",
                    "ELEM",
                    "ELEM",
                    BrowserNavigate()),
                BuiltInMaker.LazyFunction("@Browser.TypeText",
                    "ELEM STRING",
                    "ELEM",
                    TypeText()),
                BuiltInMaker.LazyFunction("@Browser.PressKey",
                    "ELEM NUM",
                    "ELEM",
                    PressKey()),
                BuiltInMaker.LazyFunction("@Browser.FocusFrame",
                    "ELEM",
                    "ELEM",
                    FocusFrame()),
                BuiltInMaker.LazyFunction("@Browser.Click",
                    "ELEM",
                    "ELEM",
                    BrowserMethod((context, ct, elem, _) => elem.ThenClick(context.Browser, context, ct, true))),
                BuiltInMaker.LazyFunction("@Browser.ClickAt",
                    "ELEM NUM NUM",
                    "ELEM",
                    MouseButtonAt(CefSharp.MouseButtonType.Left, e => e.ThenClickAt)),
                BuiltInMaker.LazyFunction("@Browser.RightClickAt",
                    "ELEM NUM NUM",
                    "ELEM",
                    MouseButtonAt(CefSharp.MouseButtonType.Right, e => e.ThenClickAt)),
                BuiltInMaker.LazyFunction("@Browser.MouseMoveAt",
                    "ELEM NUM NUM",
                    "ELEM",
                    MouseAt(e => e.ThenMouseMoveAt)),
                BuiltInMaker.LazyFunction("@Browser.MouseDownAt",
                    "ELEM NUM NUM NUM",
                    "ELEM",
                    ChooseMouseButtonAt(e => e.ThenMouseDownAt)),
                BuiltInMaker.LazyFunction("@Browser.MouseUpAt",
                    "ELEM NUM NUM NUM",
                    "ELEM",
                    ChooseMouseButtonAt(e => e.ThenMouseUpAt)),
                BuiltInMaker.LazyFunction("@Browser.HandleDownload",
                    "ELEM STRING STRING",
                    "<PAIR ELEM STRING>",
                    BrowserMethod(HandleDownload)),
                BuiltInMaker.LazyFunction("@Browser.ClearAllCookies",
                    "ELEM",
                    "ELEM",
                    BrowserMethod((context, ct, elem, _) => elem.ThenClearAllCookies(context.Browser, ct))),
                BuiltInMaker.LazyFunction("@Browser.Advance",
                    "ELEM",
                    "ELEM",
                    BrowserMethod((context, ct, elem, _) => StackMonad.Complete(elem))),
                BuiltInMaker.LazyFunction("@Browser.AdvanceAll",
                    "ELEM",
                    "ELEM",
                    BrowserMethod((context, ct, elem, _) => StackMonad.Complete(elem))),
                BuiltInMaker.LazyFunction("@Browser.PerformRequests",
                    "ELEM",
                    "ELEM",
                    BrowserMethod((context, ct, elem, _) => StackMonad.Complete(elem))),
                BuiltInMaker.LazyFunction("@Browser.ExtractProperty",
                    "ELEM STRING",
                    "STRING",
                    ExtractProperty()),
                BuiltInMaker.LazyFunction("@Browser.ExtractAttribute",
                    "ELEM STRING",
                    "STRING",
                    ExtractAttribute()),
                BuiltInMaker.LazyFunction("@Browser.DownloadFile",
                    "ELEM STRING",
                    "STRING",
                    DownloadFile()),
                BuiltInMaker.LazyFunction("@Sequence.WriteFile",
                    "ELEM STRING STRING BOOL",
                    "STRING",
                    WriteFile(false)),
                BuiltInMaker.LazyFunction("@Sequence.WriteBase64",
                    "ELEM STRING STRING BOOL",
                    "STRING",
                    WriteFile(true)),
                BuiltInMaker.LazyFunction("@Browser.DownloadFileAs",
                    "ELEM STRING STRING BOOL",
                    "STRING",
                    DownloadFileAs()),
                BuiltInMaker.LazyFunction("@Browser.Extract",
                    "ELEM STRING",
                    "STRING",
                    Extract()),
                BuiltInMaker.LazyFunction("@Browser.SaveGeneratorData",
                    "ELEM",
                    "ELEM",
                    SaveGeneratorData()),
                BuiltInMaker.LazyFunction("@Browser.Screenshot",
                    "ELEM STRING",
                    "STRING",
                    Screenshot()),
                BuiltInMaker.LazyFunction("@Browser.GetCookie",
                    "ELEM STRING",
                    "STRING",
                    GetCookie()),
                BuiltInMaker.LazyFunction("@Browser.Log",
                    "ELEM STRING",
                    "ELEM",
                    BrowserLog()),
                BuiltInMaker.LazyFunction("@Browser.EnterFrame",
                    "ELEM",
                    "ELEM",
                    EnterFrame()),
                BuiltInMaker.LazyFunction("@Browser.ValidateByKindName",
                    "ELEM STRING",
                    "ELEM",
                    BrowserMethod((context, ct, elem, args) =>
                        LambdaStackMonad.ContinueAsLiteral<string>(args[0],
                        msg => elem.ThenValidateByKindName(context.Browser, context, ct, msg)))),
                BuiltInMaker.LazyFunction("@Browser.ValidateByScript",
                    "ELEM STRING",
                    "ELEM",
                    BrowserMethod((context, ct, elem, args) =>
                        LambdaStackMonad.ContinueAsLiteral<string>(args[0],
                        msg => elem.ThenValidateByScript(context.Browser, context, ct, msg)))),
                BuiltInMaker.LazyFunction("@Browser.SetProxy",
                    "ELEM STRING STRING STRING STRING",
                    "ELEM",
                    SetProxy()),
                BuiltInMaker.LazyFunction("Credentials.Load",
                    "STRING:name",
                    "CREDENTIALS",
                    LoadCredential),
                BuiltInMaker.LazyFunction("Credentials.Explicit",
                    "STRING:username STRING:password",
                    "CREDENTIALS",
                    ExplicitCredential),
                BuiltInMaker.LazyFunction("Credentials.GetUsername",
                    "CREDENTIALS",
                    "STRING",
                    GetCredentialUsername),
                BuiltInMaker.LazyFunction("Credentials.GetPassword",
                    "CREDENTIALS",
                    "STRING",
                    GetCredentialPassword));
            // Every built-in in this group returns an ACTION type, and each handler is a method
            // group. The "@Action" and "Action" ExportQuery and ExportData pairs are separate
            // handlers: only the "@" forms take an addHeaders flag. RotateProxy has an empty
            // parameter string, so it takes no arguments. SaveProject is a LazyValue, so it has no
            // parameter list at all.
            _Builder.AddTopElements(
                BuiltInMaker.LazyFunction("@Action.Extract",
                    "<TYPED a> STRING",
                    "<ACTION VOID>",
                    ActionExtract),
                BuiltInMaker.LazyFunction("@Action.Run",
                    "<TYPED a>",
                    "<ACTION VOID>",
                    ActionRun),
                BuiltInMaker.LazyFunction("@Action.ExportQuery",
                    "STRING:query STRING:file BOOL:addHeaders BOOL:overwrite",
                    "<ACTION VOID>",
                    ActionExportQuery),
                BuiltInMaker.LazyFunction("@Action.ExportXML",
                    "TYPE STRING BOOL a",
                    "<ACTION VOID>",
                    ExportXML),
                BuiltInMaker.LazyFunction("@Action.ExportJSON",
                    "TYPE STRING BOOL a",
                    "<ACTION VOID>",
                    ExportJSON),
                BuiltInMaker.LazyFunction("@Action.ExportData",
                    "STRING:table STRING:file BOOL:addHeaders BOOL:overwrite",
                    "<ACTION VOID>",
                    ActionExportData),
                BuiltInMaker.LazyFunction("Action.ExportQuery",
                    "STRING:query STRING:file BOOL:overwrite",
                    "<ACTION VOID>",
                    ActionExportQuery2),
                BuiltInMaker.LazyFunction("Action.ExportData",
                    "STRING:tableSet STRING:file BOOL:overwrite",
                    "<ACTION VOID>",
                    ActionExportData2),
                BuiltInMaker.LazyFunction("Action.ClearData",
                    "STRING:tableSet",
                    "<ACTION VOID>",
                    ActionClearData),
                BuiltInMaker.LazyFunction("Action.ExecuteNonQuery",
                    "STRING:query",
                    "<ACTION NUM>",
                    ActionExecuteNonQuery),
                BuiltInMaker.LazyFunction("Action.ExecuteScalar",
                    "STRING:query",
                    "<ACTION STRING>",
                    ActionExecuteScalar),
                BuiltInMaker.LazyFunction("@Action.Eager",
                    "<TYPED a>:value",
                    "<ACTION a>",
                    ActionEager),
                BuiltInMaker.LazyFunction("Action.Log",
                    "a:value",
                    "<ACTION VOID>",
                    ActionLog),
                BuiltInMaker.LazyFunction("Action.Wait",
                    "NUM:delay",
                    "<ACTION VOID>",
                    ActionWait),
                BuiltInMaker.LazyFunction("Action.RotateProxy",
                    "",
                    "<ACTION STRING>",
                    ActionRotateProxy),
                BuiltInMaker.LazyValue("Action.SaveProject",
                    "<ACTION VOID>",
                    SaveProject));
            // Both take a query string and a list of strings. Query yields an action producing a
            // list of structs of type a; NonQuery yields an action producing a number.
            _Builder.AddTopElements(
                BuiltInMaker.LazyFunction("@Database.Query",
                    "STRING <LIST STRING>",
                    "<ACTION <LIST <STRUCT a>>>",
                    DatabaseQuery),
                BuiltInMaker.LazyFunction("@Database.NonQuery",
                    "STRING <LIST STRING>",
                    "<ACTION NUM>",
                    DatabaseNonQuery));
            // Unlike the action built-ins, String.Download declares a plain STRING result, not an
            // <ACTION STRING>.
            _Builder.AddTopElements(
                BuiltInMaker.LazyFunction("String.Download",
                    "STRING:url",
                    "STRING",
                    StringDownload));
            // The documentation built-ins write the documentation of the environment's globals;
            // the process built-ins run a command line and start a process. All are actions.
            _Builder.AddTopElements(
                BuiltInMaker.LazyFunction("@Documentator.ProduceYaml",
                    "NUM:spaces STRING:path",
                    "<ACTION STRING>",
                    ProduceYaml),
                BuiltInMaker.LazyFunction("@Documentator.ProduceCopyYaml",
                    "STRING:path",
                    "<ACTION STRING>",
                    ProduceCopyYaml),
                BuiltInMaker.LazyFunction("@Documentator.ProduceFiles",
                    "STRING:folder",
                    "<ACTION STRING>",
                    ProduceFiles),
                BuiltInMaker.LazyFunction("@Process.Command",
                    "STRING:workingDirectory STRING:command",
                    "<ACTION NUM>",
                    Command),
                BuiltInMaker.LazyFunction("@Process.Start",
                    "STRING:process",
                    "<ACTION NUM>",
                    StartProcess));
            // Step elements are added after all the built-ins above.
            _Builder.AddTopElements(Step.GetTopElements());

            // Definitions from the data file go in last. The path is relative and uses a backslash
            // separator. Because this runs in the static constructor, an exception while reading
            // it makes the whole class fail to initialize.
            _Builder.AddTopElements(PlainEnvironment.Deserialize("Contents\\helium.dat"));
        }
    }
}
