/*
 * Stores a text manipulation step as its StepType plus the list of values the step produces in its
 * own Serialize. Deserialize creates an empty step of the matching class, then hands the values
 * back to that step to restore its state.
 */
using CefSharpScraper.TextManipulation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CefSharpScraper.Project.Serialization
{
    [Serializable]
    public class SerializableStep
    {
        public StepType StepType { get; set; }

        /// <summary>
        /// The contents and order of this list are decided by each Step subclass.
        /// </summary>
        public List<object> Values { get; set; }

        public static SerializableStep Serialize(Step step)
        {
            return new SerializableStep() { StepType = step.StepType, Values = step.Serialize().ToList() };
        }

        /// <summary>
        /// Maps each stored kind to its class. A StepType without a case here makes loading throw
        /// "Unexpected step type."
        /// </summary>
        private Step CreateStep()
        {
            switch (StepType)
            {
                case StepType.Slice:
                    return new Slice();

                case StepType.Replace:
                    return new Replace();

                case StepType.Regex:
                    return new RegexManipulation();

                case StepType.DateTimeConversion:
                    return new DateTimeConversion();
                default:
                    throw new Exception("Unexpected step type.");
            }
        }

        public Step Deserialize()
        {
            var step = CreateStep();
            // Values are passed back in saved order, so the step reads them in the order it wrote
            // them.
            step.Deserialize(Utilities.Countable.AsCountable(Values));
            return step;
        }
    }
}
