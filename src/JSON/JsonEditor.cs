/*
 * A rich text editor for JSON whose text is held by a highlighter and which tracks whether that
 * text differs from a stored baseline. ResetText sets the baseline and the text together, while
 * SetText and typing change only the text, and every change re-notifies the change flag so
 * listeners can re-read it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CefSharpShared.States;
using Newtonsoft.Json.Linq;
using CefSharp;
using CefSharpShared;
using CefSharpScraper.Extraction;
using CefSharpScraper.Lambda;
using TreeLanguage.Core.TypeChecking;
using CefSharpScraper.Project;
using System.IO;
using Newtonsoft.Json;

using System.Xml.Serialization;
using Utilities;

namespace CefSharpScraper.JSON
{
	[Serializable]
	[ComVisible(true)]
	public class ContextSwitchEventArgs : EventArgs
	{
		public readonly ParseNode PreviousContext;
		public readonly ParseNode NewContext;
		public ContextSwitchEventArgs(ParseNode prevContext, ParseNode nextContext)
		{
			PreviousContext = prevContext;
			NewContext = nextContext;
		}
	}
	public class JsonEditor : RichTextBox
	{
		private string _OriginalText;
		private readonly NotifyingPropertySource<bool> _HasChangesProperty;
		public IPropertySource<bool> HasChangesProperty => _HasChangesProperty;
		public bool HasChanges => HasChangesProperty.Value;
		public string OriginalText => _OriginalText;

		public readonly JsonHighlighter Highlighter;
		public string Text { get { return Highlighter.Text; } set { SetText(value); } }

		public JsonEditor()
		{
			Highlighter = new JsonHighlighter(this, new Parser(new Scanner()));
			AcceptsTab = true;
			// The comparison treats null as empty and removes carriage returns on both sides, so
			// text that differs only in line endings counts as unchanged; for example "a\r\nb"
			// against "a\nb" gives false.
			_HasChangesProperty = PropertySource.Create(() => (_OriginalText ?? "").Replace("\r", "") != (Text ?? "").Replace("\r", ""));
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			_HasChangesProperty.Notify();
		}

		private void SetText(string value)
		{
			// Equal values are skipped, so no highlighter assignment or notification happens.
			if (Highlighter.Text != value)
			{
				Highlighter.Text = value;
				_HasChangesProperty.Notify();
			}
		}

		public void ResetText(string value)
		{
			// The baseline is stored before the text is assigned, so the notification compares the
			// new text against the new baseline.
			_OriginalText = value;
			Highlighter.Text = value;
			_HasChangesProperty.Notify();
		}
	}
}
