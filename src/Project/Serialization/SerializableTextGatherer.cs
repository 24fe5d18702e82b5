/*
 * XML form of a text gatherer: its visibility, name, text source and ordered steps. Deserialize
 * builds an empty gatherer and then adds the steps one at a time.
 */
using CefSharpScraper.TextManipulation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Utilities;

namespace CefSharpScraper.Project.Serialization
{
    [Serializable]
    public class SerializableTextGatherer : INamed
    {
        public bool Visible { get; set; }

        public string Name { get; set; }

        public string TextSource { get; set; }

        public List<SerializableStep> Steps { get; set; }

        public static SerializableTextGatherer Serialize(TextGatherer textGatherer)
        {
            return new SerializableTextGatherer()
            {
                Visible = textGatherer.Visible,
                Name = textGatherer.Name,
                TextSource = textGatherer.TextSource,
                Steps = textGatherer.Steps.Select(SerializableStep.Serialize).ToList()
            };
        }

        public TextGatherer Deserialize()
        {
            // Steps are appended through AddStep in saved order. Steps must be non-null.
            var textProcessor = new TextGatherer(new BindingList<Step>(), this.TextSource, this.Name, this.Visible);
            foreach (var step in this.Steps)
            {
                textProcessor.AddStep(step.Deserialize());
            }
            return textProcessor;
        }
    }
}
