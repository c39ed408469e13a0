/*
 * Provides a dialog for searching CPT codes through CPTLookupPresenter and shows the results as a
 * tree of groups and codes. OnShown sets up single-select or multi-select mode, wires the search,
 * date, filter and OK handlers, and starts an initial search. ICPTLookupForm.Refresh rebuilds the
 * tree from Presenter.RootGroups, bolding and expanding nodes in Presenter.Matches. In
 * multi-select mode a check cascades to all descendants; Checking guards against re-cascading, and
 * CheckedCt drives whether OK is enabled. OnOK collects the CptCode tags that are chosen, passes
 * them to Presenter.MakeResult, and closes the form with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json;
using static LorvoNo.Forms.CPTLookupPresenter;
using DallaLia;
using static DallaLia.Util;
using Newtonsoft.Json.Linq;

namespace LorvoNo.Forms
{
	internal class CPTLookupForm : FormBase, ICPTLookupForm
	{
		// Fields

		CPTLookupPresenter Presenter;
		/// <summary>
		/// Bold variant of the tree's font, used for matching nodes; the form owns it and disposes
		/// it in Dispose.
		/// </summary>
		Font BoldFont;

		/// <summary>
		/// Running count of checked nodes, adjusted on every AfterCheck, including cascaded ones;
		/// reset to 0 when Refresh clears the tree.
		/// </summary>
		int CheckedCt;
		/// <summary>
		/// True while code sets Checked on many nodes, so AfterCheck only updates the count and
		/// does not cascade again.
		/// </summary>
		bool Checking;
		/// <summary>
		/// Value the next Select All click applies; it flips after each click, so the first click
		/// checks every node and the second unchecks them.
		/// </summary>
		bool SelectAll = true;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TextBox SearchTextCtl;
		private System.Windows.Forms.DateTimePicker DateCtl;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button SearchCtl;
		private System.Windows.Forms.Button CancelCtl;
		private System.Windows.Forms.Button OkCtl;
		private System.Windows.Forms.Button SelectAllCtl;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.GroupBox MedisoftValuesContainer;
		private System.Windows.Forms.TreeView ResultsTreeCtl;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
		private System.Windows.Forms.TextBox PlaceOfSvcCtl;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox TypeOfSvcCtl;
		private System.Windows.Forms.ComboBox RevenueCodeCtl;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.TextBox Mod4Ctl;
		private System.Windows.Forms.TextBox Mod3Ctl;
		private System.Windows.Forms.TextBox Mod2Ctl;
		private System.Windows.Forms.TextBox Mod1Ctl;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.CheckBox TaxableCtl;
		private System.Windows.Forms.CheckBox MatchesOnlyCtl;

		// Constructors

		internal CPTLookupForm( LorvoNo.FormContext ctx )
			: base( ctx )
		{
			InitializeComponent();
			Presenter = new CPTLookupPresenter( this, ctx );
			// Created after InitializeComponent, because ResultsTreeCtl does not exist before that
			// call.
			BoldFont = new Font(ResultsTreeCtl.Font, FontStyle.Bold);
		}

		// Event Handlers

		protected override void OnShown( EventArgs e )
		{
			base.OnShown( e );

			if ( Presenter.IsMultiSelect )
			{
				ResultsTreeCtl.CheckBoxes = true;
				ResultsTreeCtl.AfterCheck += ResultsTreeCtl_AfterCheck;

				var sects = Presenter.CoreImpl.GetCPTLookupSections();
				if ( sects != null )
				{
					foreach ( var sectName in sects )
					{
						// Declared as null first so the lambda can call itself; it searches the
						// control tree depth-first for a control named sectName, shows it, and
						// stops at the first hit. A section "MedisoftValuesContainer" would reveal
						// the defaults group, which the designer hides.
						Func<Control, bool> makeSectNameVisible = null;
						makeSectNameVisible = (ctl) =>
						{
							if ( ctl.Name == sectName )
							{
								ctl.Visible = true;
								return true;
							}

							foreach ( var ctl2 in ctl.Controls )
							{
								if ( makeSectNameVisible( ( Control ) ctl2 ) )
								{
									return true;
								}
							}

							return false;
						};

						makeSectNameVisible( this );
					}
				}

				// Visible is false while any parent is hidden, so the combo is filled only when
				// its section was revealed above.
				if ( RevenueCodeCtl.Visible )
				{
					Presenter.CoreImpl.EnumRevenueCodes
						(
							( code, desc ) =>
							{
								RevenueCodeCtl.Items.Add( new RevenueCode { Code = code, Text = code + " - " + desc } );
							}
						);
				}
			}
			else
			{
				// The designer turns checkboxes on, so single-select mode turns them off; picking
				// a code is then done by double-click or OK.
				ResultsTreeCtl.CheckBoxes = false;
				SelectAllCtl.Visible = false;
				ResultsTreeCtl.NodeMouseDoubleClick += ResultsTreeCtl_NodeMouseDoubleClick;
			}

			MatchesOnlyCtl.CheckedChanged += MatchesOnlyCtl_CheckedChanged;

			DateCtl.ValueChanged += ( s, a ) =>
			{
				Presenter.OnSearch( SearchTextCtl.Text.Trim(), DateCtl.Value );
			};

			SearchCtl.Click += ( s, a ) =>
			{
				Presenter.OnSearch( SearchTextCtl.Text.Trim(), DateCtl.Value );
			};

			SelectAllCtl.Click += SelectAllCtl_Click;

			OkCtl.Click += OkCtl_Click;

			// Placeholder node shown until the first Refresh clears the tree.
			ResultsTreeCtl.Nodes.Add( "Downloading CPT codes..." );
			
			// The initial search uses the current time, not DateCtl.Value.
			Presenter.OnSearch( "", DateTime.Now );
		}

		void OkCtl_Click( object sender, EventArgs e )
		{
			OnOK();
		}

		void OnOK()
		{
			// Only nodes tagged with a CptCode are collected, so a checked group adds codes only
			// through its checked descendants.
			HashSet<CPTLookupPresenter.CptCode> selectedCptCodes = new HashSet<CPTLookupPresenter.CptCode>();

			if ( Presenter.IsMultiSelect )
			{
				RecurseNodes( ResultsTreeCtl.Nodes, node =>
					{
						if ( node.Checked )
						{
							var cptCode = node.Tag as CPTLookupPresenter.CptCode;
							if ( cptCode != null )
							{
								selectedCptCodes.Add( cptCode );
							}
						}
					}
				);
			}
			else if ( ResultsTreeCtl.SelectedNode != null )
			{
				var cptCode = ResultsTreeCtl.SelectedNode.Tag as CPTLookupPresenter.CptCode;
				if ( cptCode != null )
				{
					selectedCptCodes.Add( cptCode );
				}
			}

			// If nothing usable is chosen, the dialog simply stays open.
			if ( selectedCptCodes.Count == 0 )
			{
				return;
			}

			Result = Presenter.MakeResult( selectedCptCodes );
			

			DialogResult = DialogResult.OK;
			Close();
		}


		public override void EnableUI( bool enabled )
		{
			base.EnableUI( enabled );
			if ( enabled )
			{
				SearchTextCtl.Focus();
			}
		}

		// Event Handlers

		void ICPTLookupForm.Refresh( bool preserveSelection )
		{
			// Captured before Nodes.Clear, because the old TreeNodes are discarded; the new node
			// is later matched by reference to this CptNodeBase.
			CptNodeBase selectedNodeBase = preserveSelection ? ( CptNodeBase ) ResultsTreeCtl.SelectedNode.Tag : null;



			ResultsTreeCtl.Nodes.Clear();
			CheckedCt = 0;
			TreeNode treeNodeToSelect = null;
			// Repainting is suspended while the tree is rebuilt; because the catch is inside the
			// using, EndUpdate still runs after an error.
			using ( new ScopeExit( () => ResultsTreeCtl.BeginUpdate(), () => ResultsTreeCtl.EndUpdate() ) )
			{
				try
				{
					Func<TreeNode, CptNodeBase, bool> addNode = null;
					// Returns true if nodeBase or any descendant is a match. Children are attached
					// to treeNode before treeNode is attached to its parent. Example with the
					// filter on: group G holds A (match) and B (no match); A is kept, B is
					// dropped, and G returns true, so G is added.
					addNode = ( TreeNode parentTreeNode, CptNodeBase nodeBase ) =>
					{
						bool isMatch = Presenter.Matches.Contains( nodeBase );
						bool containsMatch = false;
						var parentNodes = parentTreeNode == null ? ResultsTreeCtl.Nodes : parentTreeNode.Nodes;
						var treeNode = new TreeNode( nodeBase.FullDesc ) { Tag = nodeBase };

						if ( isMatch )
						{
							treeNode.NodeFont = BoldFont;

							// The first match in traversal order becomes the default selection.
							if ( treeNodeToSelect == null )
							{
								treeNodeToSelect = treeNode;
							}
							containsMatch = true;


						}

						if ( nodeBase.IsGroup )
						{
							var childNodeBases = ( ( CptGroup ) nodeBase ).Children;
							if(childNodeBases == null)
							{
								// Returning here skips the add step, so a group with null Children
								// never appears, even when the filter is off.
								return containsMatch;
							}
							
							foreach ( var childNodeBase in childNodeBases )
							{
								containsMatch |= addNode( treeNode, childNodeBase);
								
							}
						}

						if(containsMatch || !MatchesOnlyCtl.Checked)
						{
							parentNodes.Add( treeNode );
							// A preserved selection overrides the first match, but only if its
							// node survived the filter.
							if ( preserveSelection && nodeBase == selectedNodeBase )
							{
								treeNodeToSelect = treeNode;
							}
						}

						return containsMatch;
					};

					foreach ( var cptGroup in Presenter.RootGroups )
					{
						addNode( null, cptGroup );
					}

					// Makes each match visible by expanding all of its ancestors; the match itself
					// is expanded only when it has more than one child.
					RecurseNodes( ResultsTreeCtl.Nodes, treeNode =>
					{
						if ( Presenter.Matches.Contains( ( CptNodeBase ) treeNode.Tag ) )
						{
							if ( treeNode.Nodes.Count > 1 )
							{
								treeNode.Expand();
							}
							for ( TreeNode parentTreeNode = treeNode.Parent; parentTreeNode != null;
								parentTreeNode = parentTreeNode.Parent )
							{
								parentTreeNode.Expand();
							}
						}
					} );
				}
				catch ( Exception ex )
				{
					ShowErrorDlg( ex.Message );
				}
			}
			if ( treeNodeToSelect != null )
			{
				ResultsTreeCtl.SelectedNode = treeNodeToSelect;

			}
		}

		TransactionCodeDefaults ICPTLookupForm.GetTransactionCodeDefaults()
		{
			// Returns defaults only when OnShown revealed the group; otherwise it returns null.
			// RevenueCode is "" when no item is selected.
			if ( MedisoftValuesContainer.Visible )
			{
				return new TransactionCodeDefaults
				{
					TypeOfService = TypeOfSvcCtl.Text.Trim(),
					PlaceOfService = PlaceOfSvcCtl.Text.Trim(),
					RevenueCode = RevenueCodeCtl.SelectedItem == null ? "" : ( ( RevenueCode ) RevenueCodeCtl.SelectedItem ).Code,
					Taxable = TaxableCtl.Checked,
					Mod1 = Mod1Ctl.Text.Trim(),
					Mod2 = Mod2Ctl.Text.Trim(),
					Mod3 = Mod3Ctl.Text.Trim(),
					Mod4 = Mod4Ctl.Text.Trim(),
				};
			}
			else
			{
				return null;
			}
		}

		void ResultsTreeCtl_NodeMouseDoubleClick( object sender, TreeNodeMouseClickEventArgs e )
		{
			// Only code nodes accept; double-clicking a group does nothing here.
			if ( ResultsTreeCtl.SelectedNode != null && ( ( CptNodeBase ) ResultsTreeCtl.SelectedNode.Tag ).IsCode )
			{
				OnOK();
			}

		}

		void ResultsTreeCtl_AfterCheck( object sender, TreeViewEventArgs e )
		{
			// Counting happens before the Checking test, so cascaded changes are counted too.
			if ( e.Node.Checked )
			{
				CheckedCt += 1;
			}
			else
			{
				CheckedCt -= 1;
			}

			if ( Checking )
			{
				return;
			}

			using ( new ScopeExit( () => Checking = true, () => Checking = false ) )
			{
				// RecurseNodes reaches every descendant, so the nested AfterCheck events, which
				// run with Checking set, need no cascading of their own.
				RecurseNodes( e.Node.Nodes, child =>
					{
						child.Checked = e.Node.Checked;
					}
				);
			}

			// OK stays enabled only while at least one node is checked. Select All cascades with
			// Checking set, so it sets OK itself.
			OkCtl.Enabled = ( CheckedCt > 0 );
		}

		void MatchesOnlyCtl_CheckedChanged( object sender, EventArgs e )
		{
			// With no matches, toggling the filter does not rebuild the tree.
			if ( Presenter.Matches.Count == 0 )
			{
				return;
			}

			( ( ICPTLookupForm ) this ).Refresh( true );
		}

		void SelectAllCtl_Click( object sender, EventArgs e )
		{
			using ( new ScopeExit( () => Checking = true, () => Checking = false ) )
			{
				RecurseNodes( ResultsTreeCtl.Nodes, node =>
					{
						node.Checked = SelectAll;
					}
				);

				SelectAll = !SelectAll;
			}

			OkCtl.Enabled = ( CheckedCt > 0 );
		}

		/// <summary>
		/// Visits nodes depth-first in pre-order, each parent before its children.
		/// </summary>
		void RecurseNodes( TreeNodeCollection nodes, Action<TreeNode> func )
		{
			foreach ( TreeNode node in nodes )
			{
				func( node );
				RecurseNodes( node.Nodes, func );
			}
		}

		// Designer

		class RevenueCode
		{
			public string Code;
			public string Text;

			public override string ToString()
			{
				// The combo box displays this "code - desc" text, while Code is what
				// GetTransactionCodeDefaults returns.
				return Text;
			}
		}

		protected override void Dispose( bool disposing )
		{
			if ( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			if ( disposing && ( BoldFont != null ) )
			{
				BoldFont.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CPTLookupForm));
			this.SearchTextCtl = new System.Windows.Forms.TextBox();
			this.DateCtl = new System.Windows.Forms.DateTimePicker();
			this.label1 = new System.Windows.Forms.Label();
			this.SearchCtl = new System.Windows.Forms.Button();
			this.CancelCtl = new System.Windows.Forms.Button();
			this.OkCtl = new System.Windows.Forms.Button();
			this.SelectAllCtl = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.MedisoftValuesContainer = new System.Windows.Forms.GroupBox();
			this.Mod4Ctl = new System.Windows.Forms.TextBox();
			this.Mod3Ctl = new System.Windows.Forms.TextBox();
			this.Mod2Ctl = new System.Windows.Forms.TextBox();
			this.Mod1Ctl = new System.Windows.Forms.TextBox();
			this.label6 = new System.Windows.Forms.Label();
			this.TaxableCtl = new System.Windows.Forms.CheckBox();
			this.RevenueCodeCtl = new System.Windows.Forms.ComboBox();
			this.label5 = new System.Windows.Forms.Label();
			this.PlaceOfSvcCtl = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.TypeOfSvcCtl = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.ResultsTreeCtl = new System.Windows.Forms.TreeView();
			this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			this.MatchesOnlyCtl = new System.Windows.Forms.CheckBox();
			this.MedisoftValuesContainer.SuspendLayout();
			this.tableLayoutPanel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// SearchTextCtl
			// 
			this.SearchTextCtl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.SearchTextCtl.Location = new System.Drawing.Point(77, 13);
			this.SearchTextCtl.Name = "SearchTextCtl";
			this.SearchTextCtl.Size = new System.Drawing.Size(173, 20);
			this.SearchTextCtl.TabIndex = 1;
			// 
			// DateCtl
			// 
			this.DateCtl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.DateCtl.Format = System.Windows.Forms.DateTimePickerFormat.Short;
			this.DateCtl.Location = new System.Drawing.Point(344, 12);
			this.DateCtl.Name = "DateCtl";
			this.DateCtl.Size = new System.Drawing.Size(91, 20);
			this.DateCtl.TabIndex = 3;
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(263, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(78, 13);
			this.label1.TabIndex = 2;
			this.label1.Text = "Effective Date:";
			// 
			// SearchCtl
			// 
			this.SearchCtl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.SearchCtl.Location = new System.Drawing.Point(575, 10);
			this.SearchCtl.Name = "SearchCtl";
			this.SearchCtl.Size = new System.Drawing.Size(75, 23);
			this.SearchCtl.TabIndex = 5;
			this.SearchCtl.Text = "Search";
			this.SearchCtl.UseVisualStyleBackColor = true;
			// 
			// CancelCtl
			// 
			this.CancelCtl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.CancelCtl.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelCtl.Location = new System.Drawing.Point(575, 475);
			this.CancelCtl.Name = "CancelCtl";
			this.CancelCtl.Size = new System.Drawing.Size(75, 23);
			this.CancelCtl.TabIndex = 9;
			this.CancelCtl.Text = "Cancel";
			this.CancelCtl.UseVisualStyleBackColor = true;
			// 
			// OkCtl
			// 
			this.OkCtl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.OkCtl.Location = new System.Drawing.Point(494, 475);
			this.OkCtl.Name = "OkCtl";
			this.OkCtl.Size = new System.Drawing.Size(75, 23);
			this.OkCtl.TabIndex = 8;
			this.OkCtl.Text = "&OK";
			this.OkCtl.UseVisualStyleBackColor = true;
			// 
			// SelectAllCtl
			// 
			this.SelectAllCtl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.SelectAllCtl.AutoSize = true;
			this.SelectAllCtl.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.SelectAllCtl.Location = new System.Drawing.Point(13, 475);
			this.SelectAllCtl.Name = "SelectAllCtl";
			this.SelectAllCtl.Size = new System.Drawing.Size(114, 23);
			this.SelectAllCtl.TabIndex = 7;
			this.SelectAllCtl.Text = "Select / Deselect &All";
			this.SelectAllCtl.UseVisualStyleBackColor = true;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 16);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(62, 13);
			this.label2.TabIndex = 0;
			this.label2.Text = "Search For:";
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList1.Images.SetKeyName(0, "folder.ico");
			// 
			// MedisoftValuesContainer
			// 
			this.MedisoftValuesContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.MedisoftValuesContainer.Controls.Add(this.Mod4Ctl);
			this.MedisoftValuesContainer.Controls.Add(this.Mod3Ctl);
			this.MedisoftValuesContainer.Controls.Add(this.Mod2Ctl);
			this.MedisoftValuesContainer.Controls.Add(this.Mod1Ctl);
			this.MedisoftValuesContainer.Controls.Add(this.label6);
			this.MedisoftValuesContainer.Controls.Add(this.TaxableCtl);
			this.MedisoftValuesContainer.Controls.Add(this.RevenueCodeCtl);
			this.MedisoftValuesContainer.Controls.Add(this.label5);
			this.MedisoftValuesContainer.Controls.Add(this.PlaceOfSvcCtl);
			this.MedisoftValuesContainer.Controls.Add(this.label4);
			this.MedisoftValuesContainer.Controls.Add(this.TypeOfSvcCtl);
			this.MedisoftValuesContainer.Controls.Add(this.label3);
			this.MedisoftValuesContainer.Location = new System.Drawing.Point(3, 337);
			this.MedisoftValuesContainer.Name = "MedisoftValuesContainer";
			this.MedisoftValuesContainer.Padding = new System.Windows.Forms.Padding(3, 5, 3, 3);
			this.MedisoftValuesContainer.Size = new System.Drawing.Size(629, 79);
			this.MedisoftValuesContainer.TabIndex = 1;
			this.MedisoftValuesContainer.TabStop = false;
			this.MedisoftValuesContainer.Text = "Default Values for Selected Codes";
			this.MedisoftValuesContainer.Visible = false;
			// 
			// Mod4Ctl
			// 
			this.Mod4Ctl.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
			this.Mod4Ctl.Location = new System.Drawing.Point(352, 50);
			this.Mod4Ctl.MaxLength = 2;
			this.Mod4Ctl.Name = "Mod4Ctl";
			this.Mod4Ctl.Size = new System.Drawing.Size(32, 20);
			this.Mod4Ctl.TabIndex = 11;
			// 
			// Mod3Ctl
			// 
			this.Mod3Ctl.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
			this.Mod3Ctl.Location = new System.Drawing.Point(314, 50);
			this.Mod3Ctl.MaxLength = 2;
			this.Mod3Ctl.Name = "Mod3Ctl";
			this.Mod3Ctl.Size = new System.Drawing.Size(32, 20);
			this.Mod3Ctl.TabIndex = 10;
			// 
			// Mod2Ctl
			// 
			this.Mod2Ctl.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
			this.Mod2Ctl.Location = new System.Drawing.Point(276, 50);
			this.Mod2Ctl.MaxLength = 2;
			this.Mod2Ctl.Name = "Mod2Ctl";
			this.Mod2Ctl.Size = new System.Drawing.Size(32, 20);
			this.Mod2Ctl.TabIndex = 9;
			// 
			// Mod1Ctl
			// 
			this.Mod1Ctl.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
			this.Mod1Ctl.Location = new System.Drawing.Point(238, 50);
			this.Mod1Ctl.MaxLength = 2;
			this.Mod1Ctl.Name = "Mod1Ctl";
			this.Mod1Ctl.Size = new System.Drawing.Size(32, 20);
			this.Mod1Ctl.TabIndex = 8;
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(183, 53);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(49, 13);
			this.label6.TabIndex = 7;
			this.label6.Text = "Modifiers";
			// 
			// TaxableCtl
			// 
			this.TaxableCtl.AutoSize = true;
			this.TaxableCtl.Location = new System.Drawing.Point(402, 21);
			this.TaxableCtl.Name = "TaxableCtl";
			this.TaxableCtl.Size = new System.Drawing.Size(64, 17);
			this.TaxableCtl.TabIndex = 4;
			this.TaxableCtl.Text = "Taxable";
			this.TaxableCtl.UseVisualStyleBackColor = true;
			// 
			// RevenueCodeCtl
			// 
			this.RevenueCodeCtl.DropDownHeight = 300;
			this.RevenueCodeCtl.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.RevenueCodeCtl.FormattingEnabled = true;
			this.RevenueCodeCtl.IntegralHeight = false;
			this.RevenueCodeCtl.Location = new System.Drawing.Point(238, 20);
			this.RevenueCodeCtl.Name = "RevenueCodeCtl";
			this.RevenueCodeCtl.Size = new System.Drawing.Size(146, 21);
			this.RevenueCodeCtl.TabIndex = 3;
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(152, 22);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(79, 13);
			this.label5.TabIndex = 2;
			this.label5.Text = "Revenue Code";
			// 
			// PlaceOfSvcCtl
			// 
			this.PlaceOfSvcCtl.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
			this.PlaceOfSvcCtl.Location = new System.Drawing.Point(95, 47);
			this.PlaceOfSvcCtl.MaxLength = 2;
			this.PlaceOfSvcCtl.Name = "PlaceOfSvcCtl";
			this.PlaceOfSvcCtl.Size = new System.Drawing.Size(32, 20);
			this.PlaceOfSvcCtl.TabIndex = 6;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(4, 50);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(85, 13);
			this.label4.TabIndex = 5;
			this.label4.Text = "Place of Service";
			// 
			// TypeOfSvcCtl
			// 
			this.TypeOfSvcCtl.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
			this.TypeOfSvcCtl.Location = new System.Drawing.Point(95, 19);
			this.TypeOfSvcCtl.MaxLength = 3;
			this.TypeOfSvcCtl.Name = "TypeOfSvcCtl";
			this.TypeOfSvcCtl.Size = new System.Drawing.Size(42, 20);
			this.TypeOfSvcCtl.TabIndex = 1;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(7, 22);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(82, 13);
			this.label3.TabIndex = 0;
			this.label3.Text = "Type of Service";
			// 
			// ResultsTreeCtl
			// 
			this.ResultsTreeCtl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.ResultsTreeCtl.CausesValidation = false;
			this.ResultsTreeCtl.CheckBoxes = true;
			this.ResultsTreeCtl.HideSelection = false;
			this.ResultsTreeCtl.Location = new System.Drawing.Point(3, 3);
			this.ResultsTreeCtl.Name = "ResultsTreeCtl";
			this.ResultsTreeCtl.Size = new System.Drawing.Size(629, 328);
			this.ResultsTreeCtl.TabIndex = 0;
			// 
			// tableLayoutPanel1
			// 
			this.tableLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.tableLayoutPanel1.ColumnCount = 1;
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel1.Controls.Add(this.ResultsTreeCtl, 0, 0);
			this.tableLayoutPanel1.Controls.Add(this.MedisoftValuesContainer, 0, 1);
			this.tableLayoutPanel1.Location = new System.Drawing.Point(15, 39);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			this.tableLayoutPanel1.RowCount = 2;
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel1.Size = new System.Drawing.Size(635, 419);
			this.tableLayoutPanel1.TabIndex = 6;
			// 
			// MatchesOnlyCtl
			// 
			this.MatchesOnlyCtl.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.MatchesOnlyCtl.AutoSize = true;
			this.MatchesOnlyCtl.Location = new System.Drawing.Point(451, 13);
			this.MatchesOnlyCtl.Name = "MatchesOnlyCtl";
			this.MatchesOnlyCtl.Size = new System.Drawing.Size(121, 17);
			this.MatchesOnlyCtl.TabIndex = 4;
			this.MatchesOnlyCtl.Text = "Show Matches Only";
			this.MatchesOnlyCtl.UseVisualStyleBackColor = true;
			// 
			// CPTLookupForm
			// 
			this.AcceptButton = this.SearchCtl;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.CancelCtl;
			this.ClientSize = new System.Drawing.Size(662, 510);
			this.Controls.Add(this.MatchesOnlyCtl);
			this.Controls.Add(this.tableLayoutPanel1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.SelectAllCtl);
			this.Controls.Add(this.OkCtl);
			this.Controls.Add(this.CancelCtl);
			this.Controls.Add(this.SearchCtl);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.DateCtl);
			this.Controls.Add(this.SearchTextCtl);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(538, 304);
			this.Name = "CPTLookupForm";
			this.ShowInTaskbar = false;
			this.Text = "CPT Code Search";
			this.MedisoftValuesContainer.ResumeLayout(false);
			this.MedisoftValuesContainer.PerformLayout();
			this.tableLayoutPanel1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
	}
}
