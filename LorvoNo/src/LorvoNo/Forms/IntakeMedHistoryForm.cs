using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LorvoNo.Forms
{
	/// <summary>
	/// The medical history template editor: introduction text, sections and their questions. Every
	/// button goes to the presenter, which calls back through IIntakeMedHistoryForm.
	/// </summary>
	internal class IntakeMedHistoryForm : FormBase, IntakeMedHistoryPresenter.IIntakeMedHistoryForm
	{
		private IntakeMedHistoryPresenter Presenter;

		private Label label1;
		private TextBox IntroTextCtl;
		private Label label2;
		private ListBox SectionsCtl;
		private Button AddSectionCtl;
		private Button EditSectionCtl;
		private Button DeleteSectionCtl;
		private Label label3;
		private ListBox QuestionsCtl;
		private Button AddQuestionCtl;
		private Button EditQuestionCtl;
		private Button DeleteQuestionCtl;
		private Button ResetCtl;
		private Button OkCtl;
		private Button CancelCtl;

		internal IntakeMedHistoryForm(FormContext ctx)
			: base(ctx)
		{
			InitializeComponent();
			// The presenter is created after InitializeComponent, so the controls exist before it
			// can call back into LoadModel.
			Presenter = new IntakeMedHistoryPresenter(this, ctx);
			// LoadModel's assignment also raises this, writing the same text back to the
			// presenter.
			IntroTextCtl.TextChanged += (s, a) => Presenter.IntroText = IntroTextCtl.Text;
			// Setting SelectedIndex in LoadModel raises this too, so the presenter is called back
			// during a reload.
			SectionsCtl.SelectedIndexChanged += (s, a) => Presenter.OnSectionSelected(SectionsCtl.SelectedIndex);
			QuestionsCtl.SelectedIndexChanged += (s, a) => Presenter.OnQuestionSelected(QuestionsCtl.SelectedIndex);
			AddSectionCtl.Click += (s, a) => Presenter.OnAddSection();
			EditSectionCtl.Click += (s, a) => Presenter.OnEditSection();
			DeleteSectionCtl.Click += (s, a) => Presenter.OnDeleteSection();
			AddQuestionCtl.Click += (s, a) => Presenter.OnAddQuestion();
			EditQuestionCtl.Click += (s, a) => Presenter.OnEditQuestion();
			DeleteQuestionCtl.Click += (s, a) => Presenter.OnDeleteQuestion();
			ResetCtl.Click += (s, a) => Presenter.OnReset();
			OkCtl.Click += (s, a) => Presenter.OnOK();
			CancelCtl.Click += (s, a) => Presenter.OnCancel();
			// Cancel, the close box and Escape all ask about unsaved changes here.
			FormClosing += (s, a) => a.Cancel = !Presenter.OnClosing();
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			Presenter.Load(false);
		}

		void IntakeMedHistoryPresenter.IIntakeMedHistoryForm.LoadModel(bool questionsOnly)
		{
			// With questionsOnly, the intro and the section list stay as they are, and only the
			// question list is rebuilt.
			if (!questionsOnly)
			{
				IntroTextCtl.Text = Presenter.IntroText;
				SectionsCtl.Items.Clear();
				foreach (var section in Presenter.Sections)
					SectionsCtl.Items.Add(section.SectionText);
				SectionsCtl.SelectedIndex = Presenter.SelectedSectionIx;
			}
			QuestionsCtl.Items.Clear();
			if (Presenter.SelectedSectionIx != -1)
				foreach (var question in Presenter.Sections[Presenter.SelectedSectionIx].Questions)
					QuestionsCtl.Items.Add(question.QuestionText);
			// The presenter's index must be -1 or within the rebuilt list, or ListBox throws.
			QuestionsCtl.SelectedIndex = Presenter.SelectedQuestionIx;
		}

		/// <summary>
		/// Returns "" when the dialog is cancelled.
		/// </summary>
		string IntakeMedHistoryPresenter.IIntakeMedHistoryForm.EditSectionText(string currentText)
		{
			using (var dlg = new IntakeMedHistory_SectionEditForm(Ctx))
			{
				dlg.SectionText = currentText;
				// The edit dialog never returns empty text on OK, so "" means cancelled.
				return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SectionText : "";
			}
		}

		bool IntakeMedHistoryPresenter.IIntakeMedHistoryForm.EditQuestion(IntakeMedHistoryPresenter.Question question)
		{
			using (var dlg = new IntakeMedHistory_QuestionEditForm(Ctx, question))
				return dlg.ShowDialog(this) == DialogResult.OK;
		}

		void IntakeMedHistoryPresenter.IIntakeMedHistoryForm.Close(bool ok)
		{
			// Close still raises FormClosing, so Presenter.OnClosing can keep the form open even
			// on OK.
			DialogResult = ok ? DialogResult.OK : DialogResult.Cancel;
			Close();
		}

		private void InitializeComponent()
		{
			label1 = new Label();
			IntroTextCtl = new TextBox();
			label2 = new Label();
			SectionsCtl = new ListBox();
			AddSectionCtl = new Button();
			EditSectionCtl = new Button();
			DeleteSectionCtl = new Button();
			label3 = new Label();
			QuestionsCtl = new ListBox();
			AddQuestionCtl = new Button();
			EditQuestionCtl = new Button();
			DeleteQuestionCtl = new Button();
			ResetCtl = new Button();
			OkCtl = new Button();
			CancelCtl = new Button();
			SuspendLayout();
			//
			// label1
			//
			label1.AutoSize = true;
			label1.Location = new Point(13, 13);
			label1.Name = "label1";
			label1.Size = new Size(63, 13);
			label1.TabIndex = 0;
			label1.Text = "Introduction";
			//
			// IntroTextCtl
			//
			IntroTextCtl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			IntroTextCtl.Location = new Point(13, 30);
			IntroTextCtl.Multiline = true;
			IntroTextCtl.Name = "IntroTextCtl";
			IntroTextCtl.ScrollBars = ScrollBars.Vertical;
			IntroTextCtl.Size = new Size(566, 60);
			IntroTextCtl.TabIndex = 1;
			//
			// label2
			//
			label2.AutoSize = true;
			label2.Location = new Point(13, 100);
			label2.Name = "label2";
			label2.Size = new Size(48, 13);
			label2.TabIndex = 2;
			label2.Text = "Sections";
			//
			// SectionsCtl
			//
			SectionsCtl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			SectionsCtl.IntegralHeight = false;
			SectionsCtl.Location = new Point(13, 117);
			SectionsCtl.Name = "SectionsCtl";
			SectionsCtl.Size = new Size(485, 110);
			SectionsCtl.TabIndex = 3;
			//
			// AddSectionCtl
			//
			AddSectionCtl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			AddSectionCtl.Location = new Point(504, 117);
			AddSectionCtl.Name = "AddSectionCtl";
			AddSectionCtl.Size = new Size(75, 23);
			AddSectionCtl.TabIndex = 4;
			AddSectionCtl.Text = "Add...";
			AddSectionCtl.UseVisualStyleBackColor = true;
			//
			// EditSectionCtl
			//
			EditSectionCtl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			EditSectionCtl.Location = new Point(504, 146);
			EditSectionCtl.Name = "EditSectionCtl";
			EditSectionCtl.Size = new Size(75, 23);
			EditSectionCtl.TabIndex = 5;
			EditSectionCtl.Text = "Edit...";
			EditSectionCtl.UseVisualStyleBackColor = true;
			//
			// DeleteSectionCtl
			//
			DeleteSectionCtl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			DeleteSectionCtl.Location = new Point(504, 175);
			DeleteSectionCtl.Name = "DeleteSectionCtl";
			DeleteSectionCtl.Size = new Size(75, 23);
			DeleteSectionCtl.TabIndex = 6;
			DeleteSectionCtl.Text = "Delete";
			DeleteSectionCtl.UseVisualStyleBackColor = true;
			//
			// label3
			//
			label3.AutoSize = true;
			label3.Location = new Point(13, 237);
			label3.Name = "label3";
			label3.Size = new Size(54, 13);
			label3.TabIndex = 7;
			label3.Text = "Questions";
			//
			// QuestionsCtl
			//
			QuestionsCtl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			QuestionsCtl.IntegralHeight = false;
			QuestionsCtl.Location = new Point(13, 254);
			QuestionsCtl.Name = "QuestionsCtl";
			QuestionsCtl.Size = new Size(485, 150);
			QuestionsCtl.TabIndex = 8;
			//
			// AddQuestionCtl
			//
			AddQuestionCtl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			AddQuestionCtl.Location = new Point(504, 254);
			AddQuestionCtl.Name = "AddQuestionCtl";
			AddQuestionCtl.Size = new Size(75, 23);
			AddQuestionCtl.TabIndex = 9;
			AddQuestionCtl.Text = "Add...";
			AddQuestionCtl.UseVisualStyleBackColor = true;
			//
			// EditQuestionCtl
			//
			EditQuestionCtl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			EditQuestionCtl.Location = new Point(504, 283);
			EditQuestionCtl.Name = "EditQuestionCtl";
			EditQuestionCtl.Size = new Size(75, 23);
			EditQuestionCtl.TabIndex = 10;
			EditQuestionCtl.Text = "Edit...";
			EditQuestionCtl.UseVisualStyleBackColor = true;
			//
			// DeleteQuestionCtl
			//
			DeleteQuestionCtl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			DeleteQuestionCtl.Location = new Point(504, 312);
			DeleteQuestionCtl.Name = "DeleteQuestionCtl";
			DeleteQuestionCtl.Size = new Size(75, 23);
			DeleteQuestionCtl.TabIndex = 11;
			DeleteQuestionCtl.Text = "Delete";
			DeleteQuestionCtl.UseVisualStyleBackColor = true;
			//
			// ResetCtl
			//
			ResetCtl.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			ResetCtl.Location = new Point(13, 418);
			ResetCtl.Name = "ResetCtl";
			ResetCtl.Size = new Size(110, 23);
			ResetCtl.TabIndex = 12;
			ResetCtl.Text = "Reset to Defaults";
			ResetCtl.UseVisualStyleBackColor = true;
			//
			// OkCtl
			//
			OkCtl.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			OkCtl.Location = new Point(423, 418);
			OkCtl.Name = "OkCtl";
			OkCtl.Size = new Size(75, 23);
			OkCtl.TabIndex = 13;
			OkCtl.Text = "&OK";
			OkCtl.UseVisualStyleBackColor = true;
			//
			// CancelCtl
			//
			CancelCtl.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			CancelCtl.Location = new Point(504, 418);
			CancelCtl.Name = "CancelCtl";
			CancelCtl.Size = new Size(75, 23);
			CancelCtl.TabIndex = 14;
			CancelCtl.Text = "Cancel";
			CancelCtl.UseVisualStyleBackColor = true;
			//
			// IntakeMedHistoryForm
			//
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			CancelButton = CancelCtl;
			ClientSize = new Size(592, 453);
			Controls.Add(CancelCtl);
			Controls.Add(OkCtl);
			Controls.Add(ResetCtl);
			Controls.Add(DeleteQuestionCtl);
			Controls.Add(EditQuestionCtl);
			Controls.Add(AddQuestionCtl);
			Controls.Add(QuestionsCtl);
			Controls.Add(label3);
			Controls.Add(DeleteSectionCtl);
			Controls.Add(EditSectionCtl);
			Controls.Add(AddSectionCtl);
			Controls.Add(SectionsCtl);
			Controls.Add(label2);
			Controls.Add(IntroTextCtl);
			Controls.Add(label1);
			MinimizeBox = false;
			MinimumSize = new Size(480, 400);
			Name = "IntakeMedHistoryForm";
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Medical History Template";
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
