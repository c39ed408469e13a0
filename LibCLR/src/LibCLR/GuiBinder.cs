using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace LibCLR {
	/// <summary>
	/// Pairs each public member of a data object with the control of the same name under a parent
	/// control. It copies values in both directions and runs per-control validation.
	/// </summary>
	internal class GuiBinder {
		// ---------[ nested binding classes ]--------------------------------------------------------------------

		private abstract class Binding {
			public Control				Ctl;
			public MemberInfo			Getter;
			public MemberInfo			Setter;
			public Func<object,object>	LoadTransform;
			public Func<object,object>	SaveTransform;
			public bool					SkipReadOnly;

			public abstract void	Load (object data);
			public abstract void	Save (object data);
			public abstract bool	Validate (object data);

			public Binding (Control ctl, MemberInfo getter, MemberInfo setter) {
				Ctl = ctl;
				Getter = getter;
				Setter = setter;
			}

			/// <summary>
			/// When transform is true, LoadTransform runs on the raw value after it is read.
			/// Callers pass false when they need the member's own type, for example to test for
			/// decimal or List&lt;string&gt;.
			/// </summary>
			public object GetVal (object data, bool transform) {
				object val = null;

				if (Getter.MemberType == MemberTypes.Field)
					val = ((FieldInfo) Getter).GetValue(data);
				else if (Getter.MemberType == MemberTypes.Property)
					val = ((PropertyInfo) Getter).GetValue(data, null);
				else if (Getter.MemberType == MemberTypes.Method)
					val = ((MethodInfo) Getter).Invoke(data, null);
				else
					throw new NotImplementedException();

				if (transform && LoadTransform != null)
					val = LoadTransform(val);
				return val;
			}

			/// <summary>
			/// SaveTransform runs before the write, so the transformed value must already match the
			/// member's type.
			/// </summary>
			public void SetVal (object data, object val, bool transform) {
				if (transform && SaveTransform != null)
					val = SaveTransform(val);

				if (Setter.MemberType == MemberTypes.Field)
					((FieldInfo) Setter).SetValue(data, val);
				else if (Setter.MemberType == MemberTypes.Property)
					((PropertyInfo) Setter).SetValue(data, val, null);
				else if (Setter.MemberType == MemberTypes.Method)
					((MethodInfo) Setter).Invoke(data, new object[] { val });
				else
					throw new NotImplementedException();
			}

			public virtual bool Readable () {
				return Getter != null;
			}

			public virtual bool Writeable () {
				return Setter != null;
			}

			/// <summary>
			/// Always returns false, so a Validate override can end with "return
			/// ValidationError(...)".
			/// </summary>
			public bool ValidationError (string errMsg) {
				MessageBox.Show(errMsg, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
				Ctl.Focus();
				return false;
			}
		}

		private class TextBoxBinding : Binding {
			public TextBoxBinding (Control ctl, MemberInfo getter, MemberInfo setter) : base(ctl, getter, setter) { }

			private TextBox Ctl {
				get { return ((TextBox) base.Ctl); } }

			public override void Load (object data) {
				object val = GetVal(data, true);
				// A List<string> member is shown as one comma-separated line. For example,
				// ["a","b"] becomes "a, b".
				if (val is List<string>) {
					string sval = "";
					foreach (string s in (List<string>) val)
						sval += (sval == "" ? "" : ", ") + s;
					val = sval;
				}
				else if (val is decimal)
					val = ((decimal) val) == decimal.MinValue ? "" : val.ToString();
				else
					val = (val ?? "").ToString();

				Ctl.Text = (string) val;
			}

			/// <summary>
			/// The list is edited in place rather than reassigned, so blank and whitespace-only
			/// entries are dropped. For example, "a, ,b" saves as ["a","b"].
			/// </summary>
			public override void Save (object data) {
				object val = GetVal(data, false);
				if (val is List<string>) {
					((List<string>) val).Clear();
					foreach (string s in Ctl.Text.Split(',')) {
						string a = s.Trim();
						if (a != "")
							((List<string>) val).Add(a);
					}
				}
				else if (val is decimal)
					SetVal(data, Ctl.Text.Trim() == "" ? decimal.MinValue : decimal.Parse(Ctl.Text.Trim()), true);
				else
					SetVal(data, Ctl.Text, true);
			}

			/// <summary>
			/// Only decimal members are checked. Blank text passes because Save maps it to
			/// decimal.MinValue.
			/// </summary>
			public override bool Validate (object data) {
				if (GetVal(data, false) is decimal) {
					if (Ctl.Text.Trim() == "")
						return true;

					decimal num;
					if (decimal.TryParse(Ctl.Text.Trim(), out num))
						return true;
					return ValidationError(String.Format("'{0}' is not a number", Ctl.Text.Trim()));
				}
				return true;
			}

			public override bool Writeable () {
				// A read-only textbox blocks the save only when SkipReadOnly has been set for it.
				return base.Writeable() && (!SkipReadOnly || !Ctl.ReadOnly);
			}
		}

		private class LabelBinding : Binding {
			public LabelBinding (Control ctl, MemberInfo getter, MemberInfo setter) : base(ctl, getter, setter) { }

			private Label Ctl {
				get { return ((Label) base.Ctl); } }

			public override void Load (object data) {
				string val = (GetVal(data, true) ?? "").ToString();
				Ctl.Text = val;
			}

			public override void Save (object data) {
				object val = GetVal(data, false);
				if (val != null && !(val is string))
					throw new Exception(String.Format("LabelBinding - '{0}' is not a string type", Ctl.Name));
				SetVal(data, Ctl.Text, true);
			}

			public override bool Validate (object data) {
				return true;
			}
		}

		private class DatePickerBinding : Binding {
			public DatePickerBinding (Control ctl, MemberInfo getter, MemberInfo setter) : base(ctl, getter, setter) { }

			private DateTimePicker Ctl {
				get { return ((DateTimePicker) base.Ctl); } }

			public override void Load (object data) {
				DateTime time = (DateTime) GetVal(data, true);
				// DateTime.MinValue stands for "no date". With a checkbox shown it loads as
				// unchecked. Either way the picker gets the current time because it cannot display
				// MinValue.
				if (Ctl.ShowCheckBox && time == DateTime.MinValue) {
					Ctl.Value = DateTime.Now;
					Ctl.Checked = false;
				}
				else {
					Ctl.Value = time == DateTime.MinValue ? DateTime.Now : time;
					Ctl.Checked = true;
				}
			}

			public override void Save (object data) {
				DateTime time;

				if (Ctl.ShowCheckBox && !Ctl.Checked)
					time = DateTime.MinValue;
				else {
					time = Ctl.Value;
					// With the short format, the time part is stripped so that only the date is
					// stored.
					if (Ctl.Format == DateTimePickerFormat.Short)
						if (time.Hour != 0 || time.Minute != 0 || time.Second != 0)
							time = new DateTime(time.Year, time.Month, time.Day);

				}

				SetVal(data, time, true);
			}

			public override bool Validate (object data) {
				return true;
			}
		}

		private class ComboBoxBinding : Binding {
			public ComboBoxBinding (Control ctl, MemberInfo getter, MemberInfo setter) : base(ctl, getter, setter) { }

			private ComboBox Ctl {
				get { return ((ComboBox) base.Ctl); } }

			public override void Load (object data) {
				int val = (int) GetVal(data, true);
				// The stored index is used only when it is within the item count. Anything else
				// clears the selection. This method does not check for a negative index.
				Ctl.SelectedIndex = val < Ctl.Items.Count ? val : -1;
			}

			public override void Save (object data) {
				SetVal(data, Ctl.SelectedIndex, true);
			}

			public override bool Validate (object data) {
				return true;
			}
		}

		private class CheckBoxBinding : Binding {
			public CheckBoxBinding (Control ctl, MemberInfo getter, MemberInfo setter) : base(ctl, getter, setter) { }

			private CheckBox Ctl {
				get { return ((CheckBox) base.Ctl); } }

			public override void Load (object data) {
				Ctl.Checked = (bool) GetVal(data, true);
			}

			public override void Save (object data) {
				SetVal(data, Ctl.Checked, true);
			}

			public override bool Validate (object data) {
				return true;
			}
		}

		private class RadioButtonBinding : Binding {
			public RadioButtonBinding (Control ctl, MemberInfo getter, MemberInfo setter) : base(ctl, getter, setter) { }

			private RadioButton Ctl {
				get { return ((RadioButton) base.Ctl); } }

			public override void Load (object data) {
				Ctl.Checked = (bool) GetVal(data, true);
			}

			public override void Save (object data) {
				SetVal(data, Ctl.Checked, true);
			}

			public override bool Validate (object data) {
				return true;
			}
		}

		private class NumericUpDownBinding : Binding {
			private Type		ValType;

			public NumericUpDownBinding (Control ctl, MemberInfo getter, MemberInfo setter) : base(ctl, getter, setter) { }

			private NumericUpDown Ctl {
				get { return ((NumericUpDown) base.Ctl); } }

			public override void Load (object data) {
				object val = GetVal(data, true);
				if (val.GetType() == typeof(decimal))
					Ctl.Value = (decimal) val;
				else if (val.GetType() == typeof(int))
					Ctl.Value = (int) val;
				else
					throw new NotImplementedException("GuiBinder:NumericUpDownBinding:Load - unhandled value type " + val.GetType().Name);
			}

			public override void Save (object data) {
				// The member type is looked up on first save and then cached. This relies on the
				// control name matching the member name.
				if (ValType == null)
					ValType = MemberAccess.GetMemberType(data, Ctl.Name);
				if (ValType == null)
					throw new Exception("GuiBinder:NumericUpDownBinding:Save - can't find member '" + Ctl.Name + "'");

				if (ValType == typeof(decimal))
					SetVal(data, Ctl.Value, true);
				else if (ValType == typeof(int))
					SetVal(data, (int) Ctl.Value, true);
				else
					throw new NotImplementedException("GuiBinder:NumericUpDownBinding:Save - unhandled value type " + data.GetType().Name);
			}

			public override bool Validate (object data) {
				return true;
			}
		}

		// ---------[ GuiBinder ]--------------------------------------------------------------------

		// Binds each public member of the data object to the control of the same name

		private Control									Parent;
		private object									Data;
		private Dictionary<Control,Binding>				Bindings = new Dictionary<Control,Binding>();
		public Func<object,bool>	PreValidate;
		public Func<object,bool>	PostValidate;

		public Action<object>		OnLoading;
		public Action<object>		OnLoaded;
		public Action<object>		OnSaving;
		public Action<object>		OnSaved;

		/// <summary>
		/// The specs argument is never read.
		/// </summary>
		public GuiBinder (Control parent, object dataObj, string specs = null) {
			Parent = parent;
			Data = dataObj;
			CreateBindings();
		}

		public object Rebind (object dataObj) {
			object oldObj = Data;
			if (dataObj == null) {
				Bindings.Clear();
				Data = null;
				return oldObj;
			}
			// For the same type as the current object, the existing bindings are kept and only the
			// data object is swapped.
			if (Data != null && dataObj.GetType() == Data.GetType()) {
				Data = dataObj;
				return oldObj;
			}
			Data = dataObj;
			CreateBindings();
			return oldObj;
		}

		public object Rebind (Control parent, object dataObj) {
			object oldObj = Data;
			// Clearing Data forces a full rebuild of the bindings against the new parent.
			if (parent != Parent) {
				Data = null;
				Parent = parent;
			}
			Rebind(dataObj);
			return oldObj;
		}

		public GuiBinder SetLoadTransform (Control ctl, Func<object,object> func) {
			if (!Bindings.ContainsKey(ctl))
				throw new KeyNotFoundException(String.Format("GuiBinder:SetLoadTransform - binding for control '{0}' not found", ctl.Name));
			Bindings[ctl].LoadTransform = func;
			return this;
		}

		public GuiBinder SetSaveTransform (Control ctl, Func<object,object> func) {
			if (!Bindings.ContainsKey(ctl))
				throw new KeyNotFoundException(String.Format("GuiBinder:SetLoadTransform - binding for control '{0}' not found", ctl.Name));
			Bindings[ctl].SaveTransform = func;
			return this;
		}

		/// <summary>
		/// With no controls given, the flag applies to every existing binding. Bindings made later
		/// by a rebuild do not inherit it.
		/// </summary>
		public GuiBinder SkipReadOnly (bool skip, params Control[] ctls) {
			if (ctls.Length == 0) {
				foreach (Binding b in Bindings.Values)
					b.SkipReadOnly = skip;
			}
			else {
				foreach (Control ctl in ctls) {
					if (!Bindings.ContainsKey(ctl))
						throw new KeyNotFoundException(String.Format("GuiBinder:SkipReadOnly - binding for control '{0}' not found", ctl.Name));
					Bindings[ctl].SkipReadOnly = skip;
				}
			}
			return this;
		}

		public void LoadCtls (object data = null) {
			if (data == null)
				data = Data;

			if (OnLoading != null)
				OnLoading(data);

			foreach (Binding b in Bindings.Values)
				if (b.Readable())
					b.Load(data);

			if (OnLoaded != null)
				OnLoaded(data);
		}

		/// <summary>
		/// The order is PreValidate, then every writable binding's Validate, then PostValidate.
		/// Nothing is written until all of them pass, and the first failure stops the save.
		/// </summary>
		public bool SaveCtls (object data = null) {
			if (data == null)
				data = Data;

			if (PreValidate != null)
				if (!PreValidate(data))
					return false;

			// Validate additional rules/constraints
			foreach (Binding b in Bindings.Values)
				if (b.Writeable() && !b.Validate(data))
					return false;

			if (PostValidate != null)
				if (!PostValidate(data))
					return false;

			if (OnSaving != null)
				OnSaving(data);

			foreach (Binding b in Bindings.Values)
				if (b.Writeable())
					b.Save(data);

			if (OnSaved != null)
				OnSaved(data);
			return true;
		}

		public void LoadCtl (Control ctl) {
			if (!Bindings.ContainsKey(ctl))
				throw new KeyNotFoundException(String.Format("GuiBinder:Load - member '{0}' not found", ctl.Name));
			if (Bindings[ctl].Readable())
				Bindings[ctl].Load(Data);
		}

		/// <summary>
		/// Validates and saves a single control against the bound object. A control that is not
		/// writable counts as success.
		/// </summary>
		public bool SaveCtl (Control ctl) {
			if (!Bindings.ContainsKey(ctl))
				throw new KeyNotFoundException(String.Format("GuiBinder:Save - member '{0}' not found", ctl.Name));
			if (Bindings[ctl].Writeable()) {
				if (!Bindings[ctl].Validate(Data))
					return false;

				Bindings[ctl].Save(Data);
			}
			return true;
		}

		public object GetValue (Control ctl) {
			if (!Bindings.ContainsKey(ctl))
				throw new KeyNotFoundException(String.Format("GuiBinder:GetValue - member '{0}' not found", ctl.Name));

			return Bindings[ctl].GetVal(Data, false);
		}

		public void SetValue (Control ctl, object val) {
			if (!Bindings.ContainsKey(ctl))
				throw new KeyNotFoundException(String.Format("GuiBinder:SetValue - member '{0}' not found", ctl.Name));

			Bindings[ctl].SetVal(Data, val, false);
		}

		private void CreateBindings () {
			Bindings.Clear();
			if (Data == null)
				return;

			// Only members that have a control of the same name anywhere under Parent get a
			// binding. Controls of unlisted types are skipped.
			foreach (MemberInfo mi in Data.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)) {
				MemberInfo getter = null;
				MemberInfo setter = null;

				if (mi.MemberType == MemberTypes.Method) {
					// don't map the overloads of the same method
					if (Bindings.Any(p => p.Key.Name == mi.Name))
						continue;

					foreach (MethodInfo minf in Data.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)) {
						if (minf.Name != mi.Name)
							continue;
						if (getter == null && (minf.ReturnType != typeof(void)) && (minf.GetParameters().Length == 0))
							getter = minf;
						if (setter == null && (minf.ReturnType == typeof(void)) && (minf.GetParameters().Length == 1))
							setter = minf;
						if (getter != null && setter != null)
							break;
					}
				}
				else if (mi.MemberType == MemberTypes.Property) {
					if (((PropertyInfo) mi).CanRead)
						getter = mi;
					if (((PropertyInfo) mi).CanWrite)
						setter = mi;
				}
				else if (mi.MemberType == MemberTypes.Field) {
					// Readonly fields are bound for display only.
					if (!((FieldInfo) mi).IsInitOnly)
						setter = mi;
					getter = mi;
				}
				else
					continue;

				Control ctl = FindControl(Parent, mi.Name);
				if (ctl != null) {
					Binding b = null;
					// The type match is exact, so subclasses of these controls are not bound.
					if (ctl.GetType() == typeof(TextBox))
						b = new TextBoxBinding(ctl, getter, setter);
					else if (ctl.GetType() == typeof(Label))
						b = new LabelBinding(ctl, getter, setter);
					else if (ctl.GetType() == typeof(DateTimePicker))
						b = new DatePickerBinding(ctl, getter, setter);
					else if (ctl.GetType() == typeof(ComboBox))
						b = new ComboBoxBinding(ctl, getter, setter);
					else if (ctl.GetType() == typeof(CheckBox))
						b = new CheckBoxBinding(ctl, getter, setter);
					else if (ctl.GetType() == typeof(RadioButton))
						b = new RadioButtonBinding(ctl, getter, setter);
					else if (ctl.GetType() == typeof(NumericUpDown))
						b = new NumericUpDownBinding(ctl, getter, setter);
					if (b != null)
						Bindings.Add(ctl, b);
				}
			}
		}

		/// <summary>
		/// The search is depth-first in control order and returns the first match.
		/// </summary>
		private static Control FindControl (Control parent, string name) {
			foreach (Control c in parent.Controls) {
				if (c.Name == name)
					return c;
				Control child = FindControl(c, name);
				if (child != null)
					return child;
			}
			return null;
		}
	}
}
