/*
 * Two modal dialogs for the medical history template editor. One edits a section's heading text.
 * The other edits one question's text, answer type, maximum length and pick-list choices. Each
 * checks its input when OK is clicked: if something is missing it shows an error and stays open,
 * otherwise it sets DialogResult.OK and closes. The section dialog hands back its result through
 * SectionText, while the question dialog writes into the Question object it was given, and only
 * after every check passes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using static DallaLia.Util;

namespace LorvoNo.Forms
{
	internal class IntakeMedHistory_SectionEditForm : FormBase
	{
		private IContainer components;
		private Label label1;
		private TextBox TextCtl;
		private Button CancelCtl;
		private Button OkCtl;

		/// <summary>
		/// Set by the caller before showing to prefill the box, and an empty value picks the add
		/// title. After a successful OK it holds the trimmed text, which is never empty.
		/// </summary>
		internal string SectionText = "";

		internal IntakeMedHistory_SectionEditForm(FormContext ctx)
			: base(ctx)
		{
			InitializeComponent();
		}

		protected override void OnShown(EventArgs e)
		{
			OkCtl.Click += (s, a) => OnOK();
			Text = (SectionText == "") ? "Add New Section" : "Edit Section Text";
			TextCtl.Text = SectionText;
		}

		private void OnOK()
		{
			// Trimming first makes whitespace-only input count as empty, so it is rejected.
			SectionText = TextCtl.Text.Trim();
			if (SectionText == "")
			{
				ShowErrorDlg("Please enter the text to display for this section.");
				return;
			}
			DialogResult = DialogResult.OK;
			Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			label1 = new Label();
			TextCtl = new TextBox();
			CancelCtl = new Button();
			OkCtl = new Button();
			SuspendLayout();
			//
			// label1
			//
			label1.AutoSize = true;
			label1.Location = new Point(13, 13);
			label1.Name = "label1";
			label1.Size = new Size(67, 13);
			label1.TabIndex = 0;
			label1.Text = "Section Text";
			//
			// TextCtl
			//
			TextCtl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			TextCtl.Location = new Point(13, 30);
			TextCtl.Multiline = true;
			TextCtl.Name = "TextCtl";
			TextCtl.Size = new Size(397, 214);
			TextCtl.TabIndex = 1;
			//
			// CancelCtl
			//
			CancelCtl.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			CancelCtl.DialogResult = DialogResult.Cancel;
			CancelCtl.Location = new Point(334, 262);
			CancelCtl.Name = "CancelCtl";
			CancelCtl.Size = new Size(75, 23);
			CancelCtl.TabIndex = 2;
			CancelCtl.Text = "&Cancel";
			CancelCtl.UseVisualStyleBackColor = true;
			//
			// OkCtl
			//
			OkCtl.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			OkCtl.Location = new Point(253, 262);
			OkCtl.Name = "OkCtl";
			OkCtl.Size = new Size(75, 23);
			OkCtl.TabIndex = 3;
			OkCtl.Text = "&OK";
			OkCtl.UseVisualStyleBackColor = true;
			//
			// IntakeMedHistory_SectionEditForm
			//
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			CancelButton = CancelCtl;
			ClientSize = new Size(422, 297);
			ControlBox = false;
			Controls.Add(OkCtl);
			Controls.Add(CancelCtl);
			Controls.Add(TextCtl);
			Controls.Add(label1);
			Name = "IntakeMedHistory_SectionEditForm";
			StartPosition = FormStartPosition.CenterParent;
			ResumeLayout(false);
			PerformLayout();
		}
	}

	internal class IntakeMedHistory_QuestionEditForm : FormBase
	{
		internal IntakeMedHistoryPresenter.Question Question;

		private IContainer components;
		private Label label1;
		private TextBox QuestionCtl;
		private Label label2;
		private ComboBox TypeCtl;
		private Label label3;
		private TextBox MaxLenCtl;
		private Label label4;
		private TextBox ChoicesCtl;
		private Button CancelCtl;
		private Button OkCtl;

		internal IntakeMedHistory_QuestionEditForm(FormContext ctx, IntakeMedHistoryPresenter.Question question)
			: base(ctx)
		{
			Question = question;
			InitializeComponent();
			Text = (Question.QuestionText == "") ? "Add New Question" : "Edit Question";
			OkCtl.Click += (s, a) => OnOK();
			CancelCtl.Click += (s, a) => OnCancel();
			// Handlers are attached before SelectedIndex is set below, so that assignment raises
			// OnTypeChanged, which fills and enables the length and choices boxes for the
			// question's current type.
			TypeCtl.SelectedIndexChanged += (s, a) => OnTypeChanged();
			foreach (string name in Enum.GetNames(typeof(IntakeMedHistoryPresenter.AnswerTypeEnum)))
				TypeCtl.Items.Add(Enum.Parse(typeof(IntakeMedHistoryPresenter.AnswerTypeEnum), name));
			// The combo items are the enum values themselves, so FindStringExact on the enum name
			// finds the matching entry and SelectedItem can later be cast straight back to
			// AnswerTypeEnum.
			TypeCtl.SelectedIndex = TypeCtl.FindStringExact(Question.AnswerType.ToString());
			QuestionCtl.Text = Question.QuestionText;
			MaxLenCtl.Text = (Question.AnswerType == IntakeMedHistoryPresenter.AnswerTypeEnum.Text) ? Question.AnswerLen.ToString() : "";
		}

		private void OnOK()
		{
			var answerType = (IntakeMedHistoryPresenter.AnswerTypeEnum)TypeCtl.SelectedItem;
			string questionText = QuestionCtl.Text.Trim();
			if (questionText == "")
			{
				ShowErrorDlg("Please enter the text for this question.");
				return;
			}
			// Stays 0 for non-text types, and that 0 is what gets stored in AnswerLen for them.
			int answerLen = 0;
			// Only text answers need a length. A TryParse failure or a value of 0 or less, such as
			// "" or "0", is rejected, and the box's MaxLength of 3 keeps the number at most 999.
			if (answerType == IntakeMedHistoryPresenter.AnswerTypeEnum.Text)
				if (!Int32.TryParse(MaxLenCtl.Text.Trim(), out answerLen) || answerLen <= 0)
				{
					ShowErrorDlg("Please enter a maximum length in characters for the answer to this question.");
					return;
				}
			string choices = ChoicesCtl.Text.Trim();
			if (answerType == IntakeMedHistoryPresenter.AnswerTypeEnum.PickList && (choices == ""))
			{
				ShowErrorDlg("Please enter choices for the answer to this question.");
				return;
			}
			// Nothing is written to Question until all checks pass, so a rejected OK leaves it
			// unchanged.
			Question.QuestionText = questionText;
			Question.AnswerType = answerType;
			Question.AnswerLen = answerLen;
			// An existing choices list is cleared and refilled rather than replaced, and any
			// non-pick-list question gets Choices set to null.
			if (answerType == IntakeMedHistoryPresenter.AnswerTypeEnum.PickList)
			{
				if (Question.Choices == null)
					Question.Choices = new List<string>();
				else
					Question.Choices.Clear();
				// Splitting on \n leaves the \r of each \r\n line ending, which Trim removes.
				// Blank lines are dropped, so "A\r\n\r\nB" gives the choices A and B.
				foreach (string choice in choices.Split('\n'))
					if (choice.Trim() != "")
						Question.Choices.Add(choice.Trim());
			}
			else
				Question.Choices = null;
			DialogResult = DialogResult.OK;
			Close();
		}

		private void OnCancel()
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		private void OnTypeChanged()
		{
			var answerType = (IntakeMedHistoryPresenter.AnswerTypeEnum)TypeCtl.SelectedItem;
			if (answerType == IntakeMedHistoryPresenter.AnswerTypeEnum.Text)
			{
				MaxLenCtl.Enabled = true;
				// Keeps a stored positive length, otherwise suggests 50.
				MaxLenCtl.Text = Question.AnswerLen > 0 ? Question.AnswerLen.ToString() : "50";
			}
			else
			{
				MaxLenCtl.Enabled = false;
				MaxLenCtl.Text = "";
			}
			if (answerType == IntakeMedHistoryPresenter.AnswerTypeEnum.PickList)
			{
				ChoicesCtl.Enabled = true;
				// Each saved choice is added followed by \r\n, one per line, which is the form
				// OnOK splits back apart.
				if (Question.Choices != null)
					foreach (string choice in Question.Choices)
						ChoicesCtl.Text += choice + "\r\n"; 
			}
			else
			{
				ChoicesCtl.Enabled = false;
				ChoicesCtl.Text = "";
			}
			MaxLenCtl.Enabled = answerType == IntakeMedHistoryPresenter.AnswerTypeEnum.Text;
			ChoicesCtl.Enabled = answerType == IntakeMedHistoryPresenter.AnswerTypeEnum.PickList;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			label1 = new Label();
			QuestionCtl = new TextBox();
			label2 = new Label();
			TypeCtl = new ComboBox();
			label3 = new Label();
			MaxLenCtl = new TextBox();
			label4 = new Label();
			ChoicesCtl = new TextBox();
			CancelCtl = new Button();
			OkCtl = new Button();
			SuspendLayout();
			//
			// label1
			//
			label1.AutoSize = true;
			label1.Location = new Point(13, 13);
			label1.Name = "label1";
			label1.Size = new Size(73, 13);
			label1.TabIndex = 0;
			label1.Text = "Question Text";
			//
			// QuestionCtl
			//
			QuestionCtl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			QuestionCtl.Location = new Point(13, 30);
			QuestionCtl.Multiline = true;
			QuestionCtl.Name = "QuestionCtl";
			QuestionCtl.Size = new Size(412, 70);
			QuestionCtl.TabIndex = 1;
			//
			// label2
			//
			label2.AutoSize = true;
			label2.Location = new Point(18, 118);
			label2.Name = "label2";
			label2.Size = new Size(69, 13);
			label2.TabIndex = 2;
			label2.Text = "Answer Type";
			//
			// TypeCtl
			//
			TypeCtl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			TypeCtl.DropDownStyle = ComboBoxStyle.DropDownList;
			TypeCtl.FormattingEnabled = true;
			TypeCtl.Location = new Point(92, 115);
			TypeCtl.Name = "TypeCtl";
			TypeCtl.Size = new Size(121, 21);
			TypeCtl.TabIndex = 3;
			//
			// label3
			//
			label3.AutoSize = true;
			label3.Location = new Point(230, 118);
			label3.Name = "label3";
			label3.Size = new Size(146, 13);
			label3.TabIndex = 4;
			label3.Text = "Maximum Length (characters)";
			//
			// MaxLenCtl
			//
			MaxLenCtl.Location = new Point(383, 115);
			MaxLenCtl.MaxLength = 3;
			MaxLenCtl.Name = "MaxLenCtl";
			MaxLenCtl.Size = new Size(42, 20);
			MaxLenCtl.TabIndex = 5;
			//
			// label4
			//
			label4.AutoSize = true;
			label4.Location = new Point(18, 148);
			label4.Name = "label4";
			label4.Size = new Size(109, 13);
			label4.TabIndex = 6;
			label4.Text = "Choices (one per line)";
			//
			// ChoicesCtl
			//
			ChoicesCtl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			ChoicesCtl.Location = new Point(15, 165);
			ChoicesCtl.Multiline = true;
			ChoicesCtl.Name = "ChoicesCtl";
			ChoicesCtl.ScrollBars = ScrollBars.Both;
			ChoicesCtl.Size = new Size(412, 125);
			ChoicesCtl.TabIndex = 7;
			ChoicesCtl.WordWrap = false;
			//
			// CancelCtl
			//
			CancelCtl.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			CancelCtl.DialogResult = DialogResult.Cancel;
			CancelCtl.Location = new Point(352, 309);
			CancelCtl.Name = "CancelCtl";
			CancelCtl.Size = new Size(75, 23);
			CancelCtl.TabIndex = 8;
			CancelCtl.Text = "Cancel";
			CancelCtl.UseVisualStyleBackColor = true;
			//
			// OkCtl
			//
			OkCtl.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			OkCtl.Location = new Point(271, 309);
			OkCtl.Name = "OkCtl";
			OkCtl.Size = new Size(75, 23);
			OkCtl.TabIndex = 9;
			OkCtl.Text = "&OK";
			OkCtl.UseVisualStyleBackColor = true;
			//
			// IntakeMedHistory_QuestionEditForm
			//
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			CancelButton = CancelCtl;
			ClientSize = new Size(437, 344);
			ControlBox = false;
			Controls.Add(OkCtl);
			Controls.Add(CancelCtl);
			Controls.Add(ChoicesCtl);
			Controls.Add(label4);
			Controls.Add(MaxLenCtl);
			Controls.Add(label3);
			Controls.Add(TypeCtl);
			Controls.Add(label2);
			Controls.Add(QuestionCtl);
			Controls.Add(label1);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			Name = "IntakeMedHistory_QuestionEditForm";
			StartPosition = FormStartPosition.CenterParent;
			Text = "IntakeMedHistory_QuestionEditForm";
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
