/*
 * Popup for editing either the read prompt (read true) or the grammar prompt. It loads the saved
 * text under the matching key, or the OpenAI default when none is saved. Apply saves, Cancel does
 * not, and both raise Closed with the result and prompt before detaching from a parent Panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SylaTra
{
	public partial class PromptEditor : UserControl
	{
		private string _currentPrompt;
		private bool _result;
		private bool _grammar;

		public event Action<bool, string> Closed;

		public PromptEditor(bool read)
		{
			InitializeComponent();

			string prom = OpenAI.ReadPrompt;
			string cur = RegistrySettings.GetStringValue("read.prompt");

			if (!read)
			{
				_grammar = true;

				prom = OpenAI.GrammarPrompt;
				cur = RegistrySettings.GetStringValue("grammerly.prompt");

			}

			// Load current prompt from wherever it's stored
			_currentPrompt = string.IsNullOrEmpty(cur) ? prom : cur;
			PromptTextBox.Text = _currentPrompt;
		}

		public string Prompt { get { return _currentPrompt; } }

		public bool Result { get { return _result; } }

		private void Apply_Click(object sender, RoutedEventArgs e)
		{
			// Saving empty text makes the next open fall back to the default, because the
			// constructor treats an empty value as unset.
			_currentPrompt = PromptTextBox.Text;
			//Save it
			if (_grammar)
				RegistrySettings.SetValue("grammerly.prompt", _currentPrompt);
			else
				RegistrySettings.SetValue("read.prompt", _currentPrompt);

			_result = true;
			ClosePopup();
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			// Closed reports _currentPrompt, which is the loaded or restored text, not unapplied
			// edits in the box.
			_result = false;
			ClosePopup();
		}

		private void RestoreDefault_Click(object sender, RoutedEventArgs e)
		{
			// Only updates the box and field, and nothing is saved until Apply.
			_currentPrompt = _grammar ? OpenAI.GrammarPrompt : OpenAI.ReadPrompt;
			PromptTextBox.Text = _currentPrompt;
		}

		private void ClosePopup()
		{
			// Handlers run while the control is still attached. It is removed only when its parent
			// is a Panel.
			Closed?.Invoke(_result, _currentPrompt);

			if (this.Parent is Panel panel)
			{
				panel.Children.Remove(this);
			}
		}
	}
}
