using System;
using System.Linq;
using System.Windows.Forms;
using CefSharpScraper.Project;
using WinForms;

namespace CefSharpScraper.Forms.Wizard
{
    /// <summary>
    /// Chooses one of the project's selectors, or creates one from the samples selected in the
    /// browser (named by the user) and chooses it.
    /// </summary>
    public class KindSelector : UserControl
    {
        private readonly ScraperProject Project;
        private readonly MainBrowser Browser;
        private readonly ComboBox kindComboBox = new ComboBox { Name = "kindComboBox", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        private readonly ButtonEx newKindButton = new ButtonEx { Name = "newKindButton", Text = "Create Selector from Samples", AutoSize = true, Dock = DockStyle.Right };

        public KindSelector(ScraperProject project, MainBrowser browser)
        {
            Project = project;
            Browser = browser;
            Name = "kindSelector";
            Height = newKindButton.PreferredSize.Height;
            Controls.Add(kindComboBox);
            Controls.Add(newKindButton);
            FillKinds();
            if (kindComboBox.Items.Count > 0) kindComboBox.SelectedIndex = 0;
            // Selectors made or removed elsewhere while the wizard is open show when the list opens.
            kindComboBox.DropDown += (s, e) => FillKinds();
            newKindButton.Click += async (s, e) =>
            {
                try
                {
                    if (await Browser.CreateSelectorFromSamples() is (string name, string json))
                    {
                        Project.Kinds.Add(new NamedKind(name, json));
                        FillKinds();
                        SelectedKind = name;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            };
        }

        /// <summary>The name of the chosen selector; null while none is chosen.</summary>
        public string SelectedKind
        {
            get => kindComboBox.SelectedItem as string;
            set => kindComboBox.SelectedItem = value;
        }

        private void FillKinds()
        {
            var selected = SelectedKind;
            kindComboBox.Items.Clear();
            kindComboBox.Items.AddRange(Project.Kinds.Select(k => k.Name).OrderBy(n => n).ToArray());
            SelectedKind = selected;
        }
    }
}
