// Stand-in for the maker's LambdaGUI library (not available): the compiler of the code the user
// edits. As the stand-in engine's compiler, it keeps code as text in which names are found.
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core;
using TreeLanguage.Parsing;

namespace LambdaGUI.LambdaTokens.Parsing
{
    public static class IndentLambdaCompiler
    {
        public static IReadOnlyList<IAssignmentElement> CompileAssignments(ICodedElementGenerator generator, string code) =>
            LambdaCompiler.CompileTopElements(generator, code).Cast<IAssignmentElement>().ToList();

        public static ILambdaTerm CompileTerm(ICodedElementGenerator generator, string code) => LambdaCompiler.CompileTerm(generator, code);
        public static IDoBlockTerm CompileDoBlockTerm(ICodedElementGenerator generator, string code) => TextTerm.Parse(code ?? "");
        public static IDoBlockItem CompileDoBlockItem(ICodedElementGenerator generator, string code) => TextTerm.Parse(code ?? "");
        public static IStructMember CompileStructMember(ICodedElementGenerator generator, string code) => TextTerm.Parse(code ?? "");
    }
}
