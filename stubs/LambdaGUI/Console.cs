// Stand-in for the maker's LambdaGUI library (not available): the language console, the code view,
// the runner and the evaluator. Plain stand-ins: code is shown and kept, and running it answers the
// scripting stand-in's message that the language is not evaluated.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LambdaGUI.LambdaTokens.Parsing;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using WeifenLuo.WinFormsUI.Docking;

namespace LambdaGUI.Lambda
{
    /// <summary>Runs code from the window; its token stops the run.</summary>
    public class UILambdaRunner
    {
        private readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        public CancellationToken CancellationToken => Cancellation.Token;
    }

    /// <summary>Evaluates code that a page sends, in a context; the stand-in keeps them only.</summary>
    public class LambdaEvaluator
    {
        public readonly IConsoleContext Context;
        public readonly CancellationToken CancellationToken;
        public LambdaEvaluator(IConsoleContext context, CancellationToken cancellationToken)
        {
            Context = context;
            CancellationToken = cancellationToken;
        }
    }

    public abstract partial class ConsoleContext
    {
        public LambdaEvaluator LambdaEvaluator { get; set; }

        /// <summary>Prepares a term to write its value; the stand-in does not evaluate the language.</summary>
        public (RunInfo info, ILambdaTerm term, UniversalType type, Func<IUniversalDataWriter, IStackAction<ILambdaValue>> write) PrepareToWrite(ILambdaTerm term) =>
            throw new LambdaEvaluationException(TypeEnvironment.NotEvaluated);
    }
}

namespace LambdaGUI.LambdaTokens.LambdaToken
{
    public class LambdaToken
    {
        /// <summary>The text of the element's value (of a global, what follows its "Name =").</summary>
        public readonly string HiddenText;
        public LambdaToken(string hiddenText) { HiddenText = hiddenText; }
    }

    /// <summary>The editable text of a top element of a page.</summary>
    public class LambdaTokenRoot
    {
        public readonly LambdaToken Token;
        public LambdaTokenRoot(EnvironmentManager.Page<ICodedTopElement> page, ICodedTopElement element) { Token = new LambdaToken(element is IAssignmentElement assignment ? assignment.Value.Code : element.Code); }
    }
}

namespace LambdaGUI.Forms
{
    using LambdaGUI.Lambda;

    /// <summary>The code of a page, one element after another.</summary>
    public class CodeEditorForm : DockContent
    {
        private readonly RichTextBox TextBox = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, WordWrap = false };
        private EnvironmentManager.Page<ICodedTopElement> _EnvPage;

        public CodeEditorForm()
        {
            Text = "Code";
            Controls.Add(TextBox);
        }

        public EnvironmentManager.Page<ICodedTopElement> EnvPage
        {
            get => _EnvPage;
            set
            {
                if (_EnvPage != null) _EnvPage.SetChanged -= Page_SetChanged;
                _EnvPage = value;
                if (_EnvPage != null) _EnvPage.SetChanged += Page_SetChanged;
                ShowCode();
            }
        }

        private void Page_SetChanged(object sender, Utilities.ISetChangedEventArgs e) => ShowCode();

        private void ShowCode() => TextBox.Text = _EnvPage == null ? "" : string.Join(Environment.NewLine + Environment.NewLine, _EnvPage.Select(e => e.Code));
    }

    /// <summary>Takes a line of code and answers what running it gives.</summary>
    public class ConsoleForm : DockContent
    {
        private readonly TextBox Output = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly TextBox Input = new TextBox { Dock = DockStyle.Bottom };

        public EnvironmentManager CodeManager { get; set; }
        public Func<ConsoleContext> CreateContext { get; set; }

        public ConsoleForm()
        {
            Text = "Console";
            Controls.Add(Output);
            Controls.Add(Input);
            Input.KeyDown += Input_KeyDown;
        }

        private void Input_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return || CreateContext == null) return;
            e.SuppressKeyPress = true;
            var code = Input.Text;
            Input.Clear();
            Output.AppendText("> " + code + Environment.NewLine + Run(code) + Environment.NewLine);
        }

        private string Run(string code)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var term = IndentLambdaCompiler.CompileDoBlockTerm(UserTermSource.Generator, code);
                    var result = StackMonad.Run(TypeEnvironment.PrepareToRun(context.Environment, term, true).Thunk, context, CancellationToken.None);
                    return result.HasValue ? result.Value.ToString() : result.Error?.Message ?? "Cancelled.";
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
