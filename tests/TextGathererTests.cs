/*
 * Tests TextGatherer, which runs a text through an ordered list of steps, each step taking the
 * previous step's output. The Step helper builds steps from raw values, in the order Deserialize
 * reads them. The tests cover step results, numbering, Slice bounds, unparsable dates, cloning,
 * the code a gatherer emits and the JavaScript for a set of gatherers.
 */
using System.ComponentModel;
using System.Linq;
using CefSharpScraper.TextManipulation;
using Xunit;

namespace CefSharpScraper.UnitTests
{
    public class TextGathererTests
    {
        /// <summary>
        /// Fills the step's parameters from the values in the order Deserialize reads them, for
        /// example start then end for Slice.
        /// </summary>
        static T Step<T>(params object[] values) where T : Step, new()
        {
            var step = new T();
            step.Deserialize(Utilities.Countable.AsCountable(values));
            return step;
        }

        [Fact]
        public void StepsTransformTheTextInOrder()
        {
            var gatherer = new TextGatherer(new BindingList<Step>(), "Text", "Date", true);
            gatherer.AddStep(Step<Slice>(7, 0));
            gatherer.AddStep(Step<Replace>(".", "/"));
            gatherer.AddStep(Step<RegexManipulation>(@"(\d+)/(\d+)/(\d+)", "$3-$2-$1"));
            gatherer.AddStep(Step<DateTimeConversion>("yyyy-MM-dd", "dd MMM yyyy"));

            // ExecuteAll returns the input followed by each step's output, one more entry than
            // there are steps. Slice 7..0 drops "Posted ", the dots become slashes, the regex
            // reorders the day, month and year groups, and the date is reformatted.
            Assert.Equal(new[] { "Posted 13.12.2026", "13.12.2026", "13/12/2026", "2026-12-13", "13 Dec 2026" },
                gatherer.ExecuteAll("Posted 13.12.2026"));
            // Execute returns only the last step's output.
            Assert.Equal("13 Dec 2026", gatherer.Execute("Posted 13.12.2026"));
        }

        [Fact]
        public void AddingAndRemovingStepsRenumbersThem()
        {
            var gatherer = new TextGatherer(new BindingList<Step>(), "Text", "Name", true);
            var steps = new Step[] { new Slice(), new Replace(), new RegexManipulation() };
            foreach (var step in steps) gatherer.AddStep(step);
            // Step numbers are 1-based by position and are renumbered after a removal.
            Assert.Equal(new[] { 1, 2, 3 }, gatherer.Steps.Select(s => s.StepNumber));

            gatherer.RemoveStep(steps[0]);
            Assert.Equal(new[] { 1, 2 }, gatherer.Steps.Select(s => s.StepNumber));
            Assert.Equal(new[] { typeof(Replace), typeof(RegexManipulation) }, gatherer.Steps.Select(s => s.GetType()));
        }

        /// <summary>
        /// Negative positions count back from the length and an end of 0 means the end of the text.
        /// For (1, -1) on "abcdef", the end is 6-1=5, giving "bcde"; a start past the end or past
        /// the length gives "".
        /// </summary>
        [Theory]
        [InlineData(0, 0, "abcdef")]
        [InlineData(2, 4, "cd")]
        [InlineData(-2, 0, "ef")]
        [InlineData(1, -1, "bcde")]
        [InlineData(4, 2, "")]
        [InlineData(10, 20, "")]
        public void SliceCountsNegativePositionsFromTheEnd(int start, int end, string expected)
        {
            Assert.Equal(expected, Step<Slice>(start, end).Run("abcdef"));
        }

        [Fact]
        public void DateThatDoesNotFitTheFormatIsLeftAsItIs()
        {
            // Input that does not fit the source format is returned unchanged rather than failing.
            Assert.Equal("soon", Step<DateTimeConversion>("yyyy-MM-dd", "dd MMM yyyy").Run("soon"));
        }

        [Fact]
        public void CloneKeepsStepsApart()
        {
            var gatherer = new TextGatherer(new BindingList<Step>(), "Text", "Name", true);
            gatherer.AddStep(Step<Replace>("a", "b"));
            // The clone holds its own step copies, so changing its Replace leaves the original's
            // output as it was.
            var clone = gatherer.Clone();
            ((Replace)clone.Steps[0]).ReplaceWith.Value = "c";
            Assert.Equal("b", gatherer.Execute("a"));
            Assert.Equal("c", clone.Execute("a"));
        }

        [Fact]
        public void CodeAppliesTheStepsInsideAMapOverTheSource()
        {
            var gatherer = new TextGatherer(new BindingList<Step>(), "Title", "Short", true);
            gatherer.AddStep(Step<Slice>(0, 5));
            gatherer.AddStep(Step<Replace>("a", "b"));
            // Emits Text.<name> bound to Core.Map over Gather.<source>, with the first step nested
            // innermost and its output fed to the next.
            Assert.Equal("Text.Short = (Core.Map Gather.Title \\text.(Transform.Replace (Transform.Slice text 0 5) \"a\" \"b\"))", gatherer.GetCode());
        }

        [Fact]
        public void VisibleGatherersAreSavedByTheirCode()
        {
            // Only the visible gatherer is emitted, keyed by name with its source in quotes. The
            // quote in "it's" is escaped with a backslash, and the object is named after the
            // argument "g".
            var gatherers = new[]
            {
                new TextGatherer(new BindingList<Step>(), "it's", "A", true),
                new TextGatherer(new BindingList<Step>(), "B source", "B", false),
            };
            Assert.Equal("(function(){ window.g = {}; window.g['A'] = 'it\\'s';  })();", gatherers.GetCode("g"));
        }
    }
}
