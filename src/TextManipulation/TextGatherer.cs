/*
 * Holds an ordered list of text-processing steps that are applied one after another to text from a
 * named source, and turns that pipeline into lambda-term code. AddStep and RemoveStep keep step
 * numbers running from 1 when the list is changed only through them. Execute and ExecuteAll feed
 * each step's Run the previous step's output. ProduceAssignment and ProduceGlobal reverse the
 * steps into a linked list, fold them recursively into nested applications over a "text" variable,
 * and map the result over "Gather." plus TextSource. CopyFrom and Clone rebuild the step list from
 * each step's Clone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Utilities;
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;

namespace CefSharpScraper.TextManipulation
{
    public class TextGatherer : INamed
    {
        // Fields ------------------------------------------------------------------------------------------------------

        public BindingList<Step> Steps { get; }
        public string TextSource { get; set; }
        public string Name { get; set; }
        public bool Visible { get; set; }

        // Constructors ------------------------------------------------------------------------------------------------
        public TextGatherer(BindingList<Step> steps, string textSource, string name, bool visible)
        {
            Steps = steps;
            TextSource = textSource;
            Name = name;
            Visible = visible;
        }

        // Step Methods ------------------------------------------------------------------------------------------------


        /// <summary>
        /// Adds a step to the end of the list of steps, edits the step number to be beyond all the old steps
        /// </summary>
        public void AddStep(Step step)
        {
            // With steps numbered 1 to 3, the new step gets 4; this relies on the existing numbers
            // being contiguous from 1.
            step.StepNumber = this.Steps.Count + 1;
            this.Steps.Add(step);
        }

        /// <summary>
        /// Removes the step provided from the list of steps, fixes numbering of following steps
        /// </summary>
        public void RemoveStep(Step step)
        {

            // Only steps numbered after the removed one shift down, so removing step 2 of 4
            // renumbers steps 3 and 4 to 2 and 3.
            foreach (Step s in this.Steps.Where(s => s.StepNumber > step.StepNumber))
            {
                s.StepNumber -= 1;
            }

            this.Steps.Remove(step);
        }


        // Data methods ------------------------------------------------------------------------------------------------

        public void CopyFrom(TextGatherer copy)
        {
            this.TextSource = copy.TextSource;
            this.Name = copy.Name;
            this.Visible = copy.Visible;

            // Clear old steps
            this.Steps.Clear();

            foreach (var step_copy in copy.Steps)
            {
                // Each step is added through its own Clone rather than adding the source list's
                // Step object.
                var newStep = step_copy.Clone();
                this.Steps.Add(newStep);
            }
        }

        public TextGatherer Clone()
        {
            // The constructor values are overwritten by CopyFrom straight away; the new
            // BindingList gives the clone its own list to fill.
            var newGather = new TextGatherer(new BindingList<Step>(), this.TextSource, this.Name, this.Visible);
            newGather.CopyFrom(this);
            return newGather;
        }


        // Execution methods -------------------------------------------------------------------------------------------
        public IReadOnlyList<string> ExecuteAll(string originalText)
        {
            // Track outputs of each step
            var outputs = new List<string>();

            // The original text is the first item
            outputs.Add(originalText);

            // Each step reads the last entry in outputs, so the result has one more entry than
            // there are steps: index 0 is the input and index i is the text after step i.
            foreach(var step in this.Steps)
            {
                // Get the text from the last step
                string inputText = outputs[outputs.Count - 1];
                string outputText = step.Run(inputText);
                outputs.Add(outputText);
            }

            return outputs;
        }

        public string Execute(string originalText)
        {
            foreach(var step in this.Steps)
            {
                // Same chaining as ExecuteAll but keeps only the final text; with no steps the
                // input comes back unchanged.
                originalText = step.Run(originalText);
            }
            return originalText;
        }

        public static ILambdaTerm ProduceApplications(ILambdaTermGenerator gen, IVariableTerm textVariable, ILinkedList<Step> steps, Func<ILambdaTerm, ILambdaTerm> wrapTerm)
        {
            // Because callers reverse the list, the head is the last step and its application
            // wraps the term built from the earlier steps, with textVariable innermost; steps A
            // then B give roughly B(A(text)), and wrapTerm is applied at every level.
            return wrapTerm(steps.Read((h, t) => h.ProduceApplication(gen, ProduceApplications(gen, textVariable, t, wrapTerm), wrapTerm), textVariable));
        }

        public IAssignmentElement ProduceAssignment(ICodedElementGenerator gen)
        {
            var term       = gen.Term;
            var steps      = ((IReadOnlyList<Step>)Steps).AsCountable().Reverse().AsLinkedList();
            var innerTerm  = ProduceApplications(term, term.Var("text"), steps, t => t);
            // The whole step chain becomes a lambda over "text" that is mapped over the gathered
            // source value.
            var mapCall    = term.App("Core.Map", term.Var("Gather." + this.TextSource), term.Abs("text", innerTerm));
            return gen.Top.CreateAssignment("Text." + Name, mapCall, null);
        }

        public IAssignmentElement ProduceGlobal(ICodedElementGenerator gen, string name)
        {
            var term = gen.Term;
            var steps = ((IReadOnlyList<Step>)Steps).AsCountable().Reverse().AsLinkedList();
            // Unlike ProduceAssignment, every step term, the source variable, the lambda and the
            // map call are each wrapped in a one-item do block by Perform, and the caller chooses
            // the assignment name.
            var innerTerm = ProduceApplications(term, term.Var("text"), steps, (t) => Perform(term, t));
            var mapCall = term.App("Core.Map", Perform(term, term.Var("Gather." + this.TextSource)), Perform(term, term.Abs("text", innerTerm)));
            return gen.Top.CreateAssignment(name, Perform(term, mapCall), null);

            IDoBlockTerm Perform(ILambdaTermGenerator trm, ILambdaTerm e) => trm.CreateDoBlock(trm.CreateDoBlockItem(e));
        }

        public string GetCode()
        {
            return ProduceAssignment(InternalTermSource.Generator).Code;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
