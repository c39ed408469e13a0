/*
 * Holds the medical history template in memory as an introduction plus ordered sections of
 * questions, and drives the editor form through IIntakeMedHistoryForm. Load fetches the template
 * XML with a GET.MED.HISTORY.TEMPLATE request and parses it into Sections. The On* handlers react
 * to form events by changing Sections and the selected indexes, setting Modified, and asking the
 * form to redraw through LoadModel. OnOK serializes the model back to XML and sends it with
 * PUT.MED.HISTORY.TEMPLATE, closing only when that succeeds, and OnClosing asks before discarding
 * unsaved edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using PelraLix;
using static DallaLia.Util;

namespace LorvoNo.Forms
{
	/// <summary>
	/// Presenter for medical history template editor.
	/// </summary>
	class IntakeMedHistoryPresenter
	{
		internal enum AnswerTypeEnum { YesNo, Text, PickList }

		internal class Section
		{
			internal string SectionText;
			internal List<Question> Questions = new List<Question>();
		}

		internal class Question
		{
			internal string QuestionText = "";
			internal AnswerTypeEnum AnswerType;
			/// <summary>
			/// Used only when AnswerType is Text, and Load falls back to 50 when the stored length
			/// does not parse.
			/// </summary>
			internal int AnswerLen;
			/// <summary>
			/// Filled for PickList questions by Load and by the question edit dialog, which sets it
			/// to null for other types. Save iterates it for every PickList question.
			/// </summary>
			internal List<string> Choices;
		}

		internal interface IIntakeMedHistoryForm : IFormBase
		{
			/// <summary>
			/// Called with true after changes that touch only the selected section's questions, and
			/// with false after section-level changes or a load.
			/// </summary>
			void LoadModel(bool questionsOnly);
			/// <summary>
			/// Callers treat an empty result as no change.
			/// </summary>
			string EditSectionText(string currentText);
			bool EditQuestion(Question question);
			void Close(bool ok);
		}

		IIntakeMedHistoryForm Form;
		FormContext Ctx;

		/// <summary>
		/// True while LoadModel runs, so selection events raised as the form repopulates its lists
		/// are ignored.
		/// </summary>
		bool FormLoading;
		/// <summary>
		/// Set by every model change. Save reads it and skips the request when it is false, and
		/// OnClosing reads it to decide whether to prompt.
		/// </summary>
		bool Modified;

		internal List<Section> Sections = new List<Section>();
		/// <summary>
		/// -1 means no section is selected, otherwise it is an index into Sections.
		/// SelectedQuestionIx likewise indexes the selected section's Questions, with -1 meaning
		/// none.
		/// </summary>
		internal int SelectedSectionIx = -1;
		internal int SelectedQuestionIx = -1;

		string _IntroText = "";
		internal string IntroText
		{
			get { return _IntroText; }
			set
			{
				// Only an actual change marks the template modified.
				if (value != _IntroText)
				{
					_IntroText = value;
					Modified = true;
				}
			}
		}

		internal IntakeMedHistoryPresenter(IIntakeMedHistoryForm form, FormContext ctx)
		{
			Form = form;
			Ctx = ctx;
		}

		internal void Load(bool defaultTemplate)
		{
			using (new ScopeExit(
				() => Form.EnableUI(false),
				() => Form.EnableUI(true)))
			{
				try
				{
					var req = FhMessage.MakeRequest("GET.MED.HISTORY.TEMPLATE")
						.PushArg(Ctx.DbPath)
						.PushArg(defaultTemplate);
					var reply = LorvoNo.SendReceiveRPC(Ctx.Server, req);
					if (reply.Type != "OK")
						throw new Exception("IntakeMedHistoryPresenter:Load failed - " + reply.ErrMessage);
					var xml = new XmlDocument();
					xml.LoadXml(reply.GetArg<string>(0, null));
					XmlNode templateNode = xml.ChildNodes[0];
					// Assigns the backing field rather than IntroText, so loading does not set
					// Modified.
					_IntroText = templateNode["Introduction"].InnerText;
					Sections.Clear();
					foreach (XmlNode qbNode in templateNode["QuestionBlocks"])
					{
						Section section = new Section();
						section.SectionText = qbNode["DisplayText"].InnerText;
						foreach (XmlNode answerNode in qbNode["Answers"])
						{
							Question question = new Question();
							question.QuestionText = answerNode["DisplayText"].InnerText;
							question.AnswerType = (AnswerTypeEnum)Enum.Parse(typeof(AnswerTypeEnum), answerNode["FieldType"].InnerText);
							if (question.AnswerType == AnswerTypeEnum.Text)
							{
								// A FieldLength that is empty or not a number, such as "", falls
								// back to 50.
								if (!Int32.TryParse(answerNode["FieldLength"].InnerText, out question.AnswerLen))
									question.AnswerLen = 50;
							}
							else if (question.AnswerType == AnswerTypeEnum.PickList)
							{
								question.Choices = new List<string>();
								foreach (XmlNode valueNode in answerNode["Values"])
									question.Choices.Add(valueNode.InnerText);
							}
							section.Questions.Add(question);
						}
						Sections.Add(section);
					}
					// The section must be chosen before the question, because
					// SelectDefaultQuestion reads SelectedSectionIx.
					SelectDefaultSection();
					SelectDefaultQuestion();
					RefreshForm(false);
				}
				catch (Exception ex)
				{
					// Errors, including a non-OK reply, are shown rather than thrown, so callers
					// such as OnReset carry on afterward.
					Form.ShowErrorDlg(ex.Message);
				}
			}
		}

		private bool Save()
		{
			// With nothing changed, no request is sent and the caller treats the save as a
			// success.
			if (!Modified)
				return true;
			StringBuilder sb = new StringBuilder();
			sb.Append(@"<MedicalHistoryTemplate xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">" + "\n");
			sb.Append("\t<Name>Default</Name>\n");
			// SecurityElement.Escape turns <, >, &, " and ' into entities, so "A & B" is written
			// as A &amp; B.
			sb.AppendFormat("\t<Introduction>{0}</Introduction>\n", System.Security.SecurityElement.Escape(IntroText));
			sb.Append("\t<QuestionBlocks>\n");
			foreach (Section section in Sections)
			{
				sb.Append("\t\t<QuestionBlock>\n");
				sb.AppendFormat("\t\t\t<DisplayText>{0}</DisplayText>\n", System.Security.SecurityElement.Escape(section.SectionText));
				sb.Append("\t\t\t<Answers>\n");
				foreach (Question question in section.Questions)
				{
					sb.Append("\t\t\t\t<Answer>\n");
					sb.AppendFormat("\t\t\t\t\t<DisplayText>{0}</DisplayText>\n", System.Security.SecurityElement.Escape(question.QuestionText));
					sb.AppendFormat("\t\t\t\t\t<FieldType>{0}</FieldType>\n", System.Security.SecurityElement.Escape(question.AnswerType.ToString()));
					// Non-text answers get an empty FieldLength and non-pick-list answers a single
					// empty Value, and Load ignores both for those types.
					sb.AppendFormat("\t\t\t\t\t<FieldLength>{0}</FieldLength>\n", (question.AnswerType == AnswerTypeEnum.Text) ? System.Security.SecurityElement.Escape(question.AnswerLen.ToString()) : "");
					sb.Append("\t\t\t\t\t<Values>\n");
					if (question.AnswerType == AnswerTypeEnum.PickList)
						foreach (string choice in question.Choices)
							sb.AppendFormat("\t\t\t\t\t\t<Value>{0}</Value>\n", System.Security.SecurityElement.Escape(choice));
					else
						sb.Append("\t\t\t\t\t\t<Value></Value>\n");
					sb.Append("\t\t\t\t\t</Values>\n");
					sb.Append("\t\t\t\t</Answer>\n");
				}
				sb.Append("\t\t\t</Answers>\n");
				sb.Append("\t\t</QuestionBlock>\n");
			}
			sb.Append("\t</QuestionBlocks>\n");
			sb.Append("</MedicalHistoryTemplate>");
			string xml = sb.ToString();

			using (new ScopeExit(
				() => Form.EnableUI(false),
				() => Form.EnableUI(true)))
			{
				try
				{
					var req = FhMessage.MakeRequest("PUT.MED.HISTORY.TEMPLATE")
						.PushArg(Ctx.DbPath)
						.PushArg(xml);
					var reply = LorvoNo.SendReceiveRPC(Ctx.Server, req);
					if (reply.Type != "OK")
						throw new Exception("IntakeMedHistoryPresenter:Save failed - " + reply.ErrMessage);
				}
				catch (Exception ex)
				{
					Form.ShowErrorDlg(ex.Message);
					// Returning false keeps OnOK from clearing Modified and closing, so the user
					// can retry.
					return false;
				}
			}
			return true;
		}

		private void RefreshForm(bool questionsOnly)
		{
			using (new ScopeExit(
				() => FormLoading = true,
				() => FormLoading = false))
			{
				Form.LoadModel(questionsOnly);
			}
		}

		private void SelectDefaultSection()
		{
			SelectedSectionIx = Sections.Count == 0 ? -1 : 0;
		}

		private void SelectDefaultQuestion()
		{
			// Selects the first question (index 0) of the selected section, or -1 when no section
			// is selected or the section has no questions.
			SelectedQuestionIx = (SelectedSectionIx == -1 || Sections[SelectedSectionIx].Questions.Count == 0) ? -1 : 0;
		}

		internal void OnSectionSelected(int ix)
		{
			if (FormLoading)
				return;
			// Changing section resets the question selection to the new section's first question
			// before its question list is redrawn.
			SelectedSectionIx = ix;
			SelectDefaultQuestion();
			RefreshForm(true);
		}

		internal void OnQuestionSelected(int ix)
		{
			if (FormLoading)
				return;
			// No redraw here, because choosing a question only updates the index that edit and
			// delete use.
			SelectedQuestionIx = ix;
		}

		internal void OnAddSection()
		{
			string sectionText = Form.EditSectionText("");
			if (sectionText == "")
				return;
			var newSection = new Section();
			newSection.SectionText = sectionText;
			Sections.Add(newSection);
			Modified = true;
			// The new section becomes the selected one, and since it has no questions
			// SelectDefaultQuestion sets -1.
			SelectedSectionIx = Sections.Count - 1;
			SelectDefaultQuestion();
			RefreshForm(false);
		}

		internal void OnEditSection()
		{
			if (SelectedSectionIx == -1)
			{
				Form.ShowErrorDlg("Select a section to edit.");
				return;
			}
			Section section = Sections[SelectedSectionIx];
			string newSectionText = Form.EditSectionText(section.SectionText);
			if (newSectionText == "")
				return;
			section.SectionText = newSectionText;
			Modified = true;
			RefreshForm(false);
		}

		internal void OnDeleteSection()
		{
			if (SelectedSectionIx == -1)
			{
				Form.ShowErrorDlg("Select a section to delete.");
				return;
			}
			if (!Form.ShowConfirmDlg("Delete Section", "This will delete the selected section, and all questions in the section.\r\n\r\nContinue?"))
				return;
			Sections.RemoveAt(SelectedSectionIx);
			Modified = true;
			// Keeps the selection in range. Deleting index 2 of 3 leaves 2 sections and selects
			// index 1, and deleting the only section gives -1.
			if (SelectedSectionIx >= Sections.Count)
				--SelectedSectionIx;
			SelectDefaultQuestion();
			RefreshForm(false);
		}

		internal void OnAddQuestion()
		{
			if (SelectedSectionIx == -1)
			{
				Form.ShowErrorDlg("Select a section first.");
				return;
			}
			var question = new Question();
			// The new question is added only when the dialog reports OK, and it then becomes the
			// selected question.
			if (Form.EditQuestion(question))
			{
				Sections[SelectedSectionIx].Questions.Add(question);
				Modified = true;
				SelectedQuestionIx = Sections[SelectedSectionIx].Questions.Count - 1;
				RefreshForm(true);
			}
		}
	
		internal void OnEditQuestion()
		{
			if (SelectedSectionIx == -1 || SelectedQuestionIx == -1)
			{
				Form.ShowErrorDlg("Select a question to edit.");
				return;
			}
			Question question = Sections[SelectedSectionIx].Questions[SelectedQuestionIx];
			// The dialog gets the live list entry, so its edits apply in place, and only a true
			// result marks Modified and redraws.
			if (!Form.EditQuestion(question))
				return;
			Modified = true;
			RefreshForm(true);
		}

		internal void OnDeleteQuestion()
		{
			if (SelectedSectionIx == -1 || SelectedQuestionIx == -1)
			{
				Form.ShowErrorDlg("Select a question to delete.");
				return;
			}
			if (!Form.ShowConfirmDlg("Delete Question", "Are you sure you want to delete the selected question?"))
				return;
			Sections[SelectedSectionIx].Questions.RemoveAt(SelectedQuestionIx);
			Modified = true;
			// Same bound adjustment as for sections: removing the last question moves the
			// selection back one, down to -1 when none remain.
			if (SelectedQuestionIx >= Sections[SelectedSectionIx].Questions.Count)
				--SelectedQuestionIx;
			RefreshForm(true);
		}

		internal void OnReset()
		{
			if (!Form.ShowConfirmDlg("Reset to Defaults", "This will discard any changes you have made, and reload the default template.\r\n\r\nContinue?"))
				return;
			Load(true);
			// Load does not set Modified, so it is set here to make OK save the reloaded default
			// template.
			Modified = true;
		}

		internal void OnOK()
		{
			try
			{
				if (!Save())
					return;
				// Cleared before closing so that OnClosing, if it is consulted, no longer reports
				// unsaved changes.
				Modified = false;
				Form.Close(true);
			}
			catch (Exception ex)
			{
				Form.ShowErrorDlg(ex.Message);
			}
		}

		internal void OnCancel()
		{
			// Modified is left as it is, so pending edits still lead OnClosing to ask.
			Form.Close(false);
		}

		internal bool OnClosing()
		{
			// Returns false only when there are unsaved changes and the user declines to exit
			// without saving.
			if (Modified)
				if (!Form.ShowConfirmDlg("Unsaved Changes", "Exit without saving changes?"))
					return false;
			return true;
		}
	}
}
