/*
 * Binds the public fields, properties and accessor-style methods of a data object to the WinForms
 * controls whose Name equals the member name, found anywhere under a parent control.
 * CreateBindings pairs each member with a control via reflection and wraps the pair in a
 * type-specific Binding. LoadCtls and SaveCtls then move values between the object and the
 * controls, applying optional per-control transforms and calling the caller's hook delegates
 * around each pass. Rebind swaps in a new object, and rebuilds the bindings only when the object's
 * type or the parent changes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace LibCLR  {
  //--------------------------------------------------------------------------

  internal class GuiBinder {

    /// <summary>
    /// Optional save gates: SaveCtls calls PreValidate before the per-control checks and
    /// PostValidate after them, and either returning false aborts the save before anything is
    /// written.
    /// </summary>
    public Func<object, bool> PreValidate = null, PostValidate = null;
    /// <summary>
    /// Optional notifications, each passed the data object actually being loaded or saved, which is
    /// the argument or Data when the argument is null.
    /// </summary>
    public Action<object> OnLoading = null, OnLoaded = null, OnSaving = null, OnSaved = null;

    #region public members

    //------------------------------------------------------------------------

    public GuiBinder(Control parent, object dataObj, string specs = null) {
      Parent = parent;
      Data = dataObj;
      // Bindings are built once here from the controls present now; controls added to the parent
      // later are only picked up when a Rebind rebuilds the bindings.
      CreateBindings();
    }

    //------------------------------------------------------------------------

    public object Rebind(object dataObj) {

      // Every path returns the object that was bound before the call.
      object ret = Data;

      if (dataObj == null) {
        // Unbinding drops all bindings together with any transforms and SkipReadOnly settings set
        // on them.
        Bindings.Clear();
        Data = null;
        return ret;
      }

      // Bindings hold MemberInfo for the type rather than the instance, so an object of the same
      // type can reuse them and keep their transforms and SkipReadOnly flags.
      if (Data != null && dataObj.GetType() == Data.GetType()) {
        Data = dataObj;
        return ret;
      }

      Data = dataObj;

      // A different type needs fresh bindings; the new Binding objects start with no transforms
      // and SkipReadOnly off.
      CreateBindings();

      return ret;

    }

    //------------------------------------------------------------------------

    public object Rebind(System.Windows.Forms.Control parent, object dataObj) {
      object ret = Data;
      if (parent != Parent) {
        // Clearing Data defeats the same-type shortcut in Rebind(object), so a new parent always
        // gets bindings built from its own control tree.
        Data = null;
        Parent = parent;
      }
      Rebind(dataObj);
      return ret;
    } 

    //------------------------------------------------------------------------

    public GuiBinder SetLoadTransform(Control ctl, Func<object, object> func) {
      // Transforms live on the binding, so they must be set after the bindings exist and are lost
      // whenever CreateBindings runs again.
      if (!Bindings.ContainsKey(ctl))
        throw new KeyNotFoundException(String.Format("GuiBinder:SetLoadTransform - binding for control '{0}' not found", ctl.Name));
      // Applied by the Load methods to the raw member value before it is shown in the control.
      Bindings[ctl].LoadTransform = func;
      return this;
    }

    //------------------------------------------------------------------------

    public GuiBinder SetSaveTransform(Control ctl, Func<object, object> func) {
      if (!Bindings.ContainsKey(ctl))
        throw new KeyNotFoundException(String.Format("GuiBinder:SetLoadTransform - binding for control '{0}' not found", ctl.Name));
      // Applied in SetVal to the control's value before it is written to the member.
      Bindings[ctl].SaveTransform = func;
      return this;
    }

    //------------------------------------------------------------------------

    /// <summary>
    /// Configure all Bindings to skip their Save methods if their Controls' ReadOnly property is true.
    /// If at least one control is given in ctls, instead target just those.
    /// </summary>
    /// <param name="skip"></param>
    /// <param name="ctls"></param>

    public GuiBinder SkipReadOnly(bool skip, params System.Windows.Forms.Control[] ctls) {

      // Only TextBoxBinding overrides Writeable to consult this flag, so for other control types
      // the setting has no effect.
      if (ctls.Length == 0) {
        foreach (var p in Bindings)
          p.Value.SkipReadOnly = skip;
      }
      else {
        foreach (var ctl in ctls) {
          // Throws at the first unknown control, so controls listed before it have already been
          // updated.
          if (!Bindings.ContainsKey(ctl))
            throw new KeyNotFoundException(String.Format("GuiBinder:SkipReadOnly - binding for control '{0}' not found", ctl.Name));
          Bindings[ctl].SkipReadOnly = skip;
        }
      }

      return this;
    }

    //------------------------------------------------------------------------

    /// <summary>
    /// For each readable bound control, call its Load method.
    /// </summary>
    /// <param name="data"></param>
    
    public void LoadCtls(object data = null) {

      // A non-null argument loads that object through bindings built for Data's type.
      if (data == null)
        data = Data;

      if (OnLoading != null)
        OnLoading(data);

      foreach (var p in Bindings) {
        // Bindings with no getter, such as a method name with no parameterless non-void overload,
        // are skipped.
        if (p.Value.Readable())
          p.Value.Load(data);
      }

      if (OnLoaded != null)
        OnLoaded(data);

    }
    
    //------------------------------------------------------------------------

    /// <summary>
    /// For each writeable bound control, call its Save method.
    /// </summary>
    /// <param name="data"></param>

    public bool SaveCtls(object data = null) {

      if (data == null)
        data = Data;

      // Everything is checked before anything is saved, so a failed check leaves the data object
      // untouched.
      if (PreValidate != null && !PreValidate(data))
        return false;

      foreach (var p in Bindings) {
        // Validate runs only on writeable bindings; the first failure stops checking and returns
        // false, and a TextBox failure has already shown a message box and focused its control.
        if (p.Value.Writeable() && !p.Value.Validate(data))
          return false;
      }
 
      if (PostValidate != null && !PostValidate(data))
        return false;

      if (OnSaving != null)
        OnSaving(data);

      // Writes happen only after every check has passed, in the dictionary's enumeration order.
      foreach (var p in Bindings) {
        if (p.Value.Writeable())
          p.Value.Save(data);
      }

      if (OnSaved != null)
        OnSaved(data);

      return true;
      
    }

    //------------------------------------------------------------------------

    public void LoadCtl(Control ctl) {
      if (!Bindings.ContainsKey(ctl))
        throw new KeyNotFoundException(String.Format("GuiBinder:Load - member '{0}' not found", ctl.Name));
      // Single-control variants always use Data and call no hooks.
      if (Bindings[ctl].Readable())
        Bindings[ctl].Load(Data);
    }

    //------------------------------------------------------------------------

    public bool SaveCtl(Control ctl) {
      if (!Bindings.ContainsKey(ctl))
        throw new KeyNotFoundException(String.Format("GuiBinder:Save - member '{0}' not found", ctl.Name));
      if (Bindings[ctl].Writeable()) {
        // Only this control is checked; PreValidate and PostValidate are not consulted.
        if (!Bindings[ctl].Validate(Data))
          return false;
        Bindings[ctl].Save(Data);
      }
      return true;
    }

    //------------------------------------------------------------------------

    public object GetValue(Control ctl) {
      if (!Bindings.ContainsKey(ctl))
        throw new KeyNotFoundException(String.Format("GuiBinder:GetValue - member '{0}' not found", ctl.Name));
      // Passing false bypasses LoadTransform and the control, returning the member's raw value.
      return Bindings[ctl].GetVal(Data, false);
    }

    //------------------------------------------------------------------------

    public void SetValue(Control ctl, object val) {
      if (!Bindings.ContainsKey(ctl))
        throw new KeyNotFoundException(String.Format("GuiBinder:SetValue - member '{0}' not found", ctl.Name));
      // Writes the raw value straight to the member, bypassing SaveTransform and leaving the
      // control's display unchanged.
      Bindings[ctl].SetVal(Data, val, false);
    }

    //------------------------------------------------------------------------

    #endregion public members

    #region private methods


    //------------------------------------------------------------------------
    
    /// <summary>
    /// Walk list of GUI controls, find a match within the data object, and create a Binding for every found pair.
    /// </summary>

    private void CreateBindings() {
      // Cleared first so a null Data leaves the binder with no bindings.
      Bindings.Clear();
      if (Data == null)
        return;
      // Instance and static members are both matched; non-public members are never bound.
      MemberInfo[] MiList = Data.GetType().GetMembers(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
      for (int i=0; i<MiList.Length; i++) {
        MemberInfo mi = MiList[i];
        MemberInfo getter = null, setter = null;

        if (mi.MemberType == MemberTypes.Method) {
          // Overloaded methods show up once per overload in GetMembers, and the first occurrence
          // already searched them all; the check compares against the bound control names, which
          // equal the member name.
          if (Bindings.Any(p => p.Key.Name == mi.Name))
            continue;
          foreach (MethodInfo method in Data.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)) {
            if (method.Name != mi.Name)
              continue;
            // Getter is the first same-named overload returning a value with no parameters; setter
            // is the first void overload with one parameter.
            if (getter == null && method.ReturnType != typeof(void)) {
              if (method.GetParameters().Length == 0)
                getter = method;
              if (getter != null && setter != null)
                break;
            }
            if (setter == null && method.ReturnType == typeof(void)) {
              if (method.GetParameters().Length == 1)
                setter = method;
              if (getter != null && setter != null)
                break;
            }

          }
        }
        else if (mi.MemberType == MemberTypes.Property) {
          if (((PropertyInfo)mi).CanRead)
            getter = mi;
          if (((PropertyInfo)mi).CanWrite)
            setter = mi;
        }
        else if (mi.MemberType == MemberTypes.Field) {
          // Readonly fields can be displayed but never written back.
          if (!((FieldInfo)mi).IsInitOnly)
            setter = mi;
          getter = mi;
        }
        else
          continue;
        
        // A member whose name matches no control gets no binding.
        Control ctl = FindControl(Parent, mi.Name);
        if (ctl != null) {
          Binding binding = null;
          // Types are matched exactly, so a subclass of TextBox or any other listed control gets
          // no binding.
          if (ctl.GetType() == typeof(TextBox))
            binding = new TextBoxBinding(ctl, getter, setter);
          else if (ctl.GetType() == typeof(Label))
            binding = new LabelBinding(ctl, getter, setter);
          else if (ctl.GetType() == typeof(DateTimePicker))
            binding = new DatePickerBinding(ctl, getter, setter);
          else if (ctl.GetType() == typeof(ComboBox))
            binding = new ComboBoxBinding(ctl, getter, setter);
          else if (ctl.GetType() == typeof(CheckBox))
            binding = new CheckBoxBinding(ctl, getter, setter);
          else if (ctl.GetType() == typeof(RadioButton))
            binding = new RadioButtonBinding(ctl, getter, setter);
          else if (ctl.GetType() == typeof(NumericUpDown))
            binding = new NumericUpDownBinding(ctl, getter, setter);
          if (binding != null)
            Bindings.Add(ctl, binding);
        }

      }
    }

    //------------------------------------------------------------------------

    /// <summary>
    /// Find a child control with the given name within a parent.
    /// </summary>
    /// <param name="parent"></param>
    /// <param name="name"></param>

    private static Control FindControl(Control parent, string name) {
      // Depth-first search: a direct child is tested before its descendants, and the first match
      // in that order is returned.
      foreach (Control ctl in parent.Controls) {
        if (ctl.Name == name)
          return ctl;
        Control match = FindControl(ctl, name);
        if (match != null)
          return match;
      }
      return null;
    }

    #endregion private methods

    #region private data

    //-------------------------------------------------------------------------

    private object Data;
    private Control Parent;
    /// <summary>
    /// Keyed by control, so each control has at most one binding.
    /// </summary>
    private Dictionary<Control, Binding> Bindings = new Dictionary<Control, Binding>();

    //-------------------------------------------------------------------------
    
    private abstract class Binding {

      public Control Ctl;
      /// <summary>
      /// Either may be null: Readable and Writeable report that, and callers check them before Load
      /// or Save.
      /// </summary>
      public MemberInfo Getter, Setter;
      public Func<object, object> LoadTransform, SaveTransform;
      public bool SkipReadOnly = false;

      public abstract void Load(object data);
      public abstract void Save(object data);
      public abstract bool Validate(object data);

      public Binding(Control ctl, MemberInfo getter, MemberInfo setter) {
        Ctl = ctl;
        Getter = getter;
        Setter = setter;
      }

      /// <summary>
      /// The member kind decides how the value is read; methods are invoked with no arguments,
      /// matching the getter chosen in CreateBindings.
      /// </summary>
      public object GetVal(object data, bool transform) {
        object ret = null;
        if (Getter.MemberType == MemberTypes.Field)
          ret = ((FieldInfo)Getter).GetValue(data);
        else if (Getter.MemberType == MemberTypes.Property)
          ret = ((PropertyInfo)Getter).GetValue(data, null);
        else if (Getter.MemberType == MemberTypes.Method)
          ret = ((MethodInfo)Getter).Invoke(data, null);
        else
          throw new NotImplementedException();
        // LoadTransform runs after the read, e.g. converting a stored code into the text to
        // display.
        if (transform && LoadTransform != null)
          ret = LoadTransform(ret);
        return ret;
      }

      public void SetVal(object data, object val, bool transform) {
        // SaveTransform runs before the write, so it receives the control-side value and returns
        // what the member should store.
        if (transform && SaveTransform != null)
          val = SaveTransform(val);
        if (Setter.MemberType == MemberTypes.Field)
          ((FieldInfo)Setter).SetValue(data, val);
        else if (Setter.MemberType == MemberTypes.Property)
          ((PropertyInfo)Setter).SetValue(data, val, null);
        else if (Setter.MemberType == MemberTypes.Method)
          ((MethodInfo)Setter).Invoke(data, new object[] { val });
        else
          throw new NotImplementedException();
      }

      public virtual bool Readable() {
        return Getter != null;
      }
      public virtual bool Writeable() {
        return Setter != null;
      }

      #region protected methods
      
       /// <summary>
       /// Always returns false so a Validate override can simply return its result after showing
       /// the message and moving focus to the control.
       /// </summary>
       public bool ValidationError(string errMsg) {
        MessageBox.Show(errMsg, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Ctl.Focus();
        return false;
      }

      #endregion protected methods

    }

    private class TextBoxBinding : Binding {

      public TextBoxBinding(Control ctl, MemberInfo getter, MemberInfo setter) : base(ctl, getter, setter) { }

      private TextBox Ctl { get { return (TextBox)base.Ctl; } }

      public override void Load(object data) {
        object val = GetVal(data, true);
        // A string list is shown comma-joined, e.g. ["a", "b"] becomes "a, b".
        if (val is List<string>) {
          string text = "";
          foreach (var s in (List<string>)val)
            text += (text == "" ? "" : ", ") + s;
          val = text;
        }
        else if (val is decimal) {
          // decimal.MinValue marks "no value" and is shown as an empty box; Save maps an empty box
          // back to it.
          val = (decimal)val == decimal.MinValue ? "" : val.ToString();
        }
        else
          val = (val ?? "").ToString();
        Ctl.Text = (string)val;
      }

      public override void Save(object data) {
        // The current member value, read without transform, tells which conversion the text needs.
        object val = GetVal(data, false);
        // The list is cleared and refilled in place, so neither the setter nor SaveTransform is
        // used; "a, ,b" yields ["a", "b"].
        if (val is List<string>) {
          ((List<string>)val).Clear();
          string[] arr = Ctl.Text.Split(',');
          foreach (var s in arr) {
            string s2 = s.Trim();
            if (s2 != "")
              ((List<string>)val).Add(s2);
          }
        }
        else if (val is decimal) {
          decimal d;
          if (Ctl.Text.Trim() == "")
            d = decimal.MinValue;
          else
            d = decimal.Parse(Ctl.Text.Trim());
          SetVal(data, d, true);
        }
        else
          SetVal(data, Ctl.Text, true);
      }

      public override bool Validate(object data) {
        object val = GetVal(data, false);
        if (val is decimal) {
          if (Ctl.Text.Trim() == "")
            return true;
          decimal test;
          // A decimal member with unparsable text fails validation with a message.
          if (!decimal.TryParse(Ctl.Text.Trim(), out test))
            return ValidationError(String.Format("'{0}' is not a number", Ctl.Text.Trim()));
        }
        return true;
      }

      public override bool Writeable()
      {
        // With SkipReadOnly set, a ReadOnly text box is neither validated nor saved.
        return base.Writeable() && (!SkipReadOnly || !Ctl.ReadOnly);
      }

    }

    private class LabelBinding : Binding {

      public LabelBinding(Control ctl, MemberInfo getter, MemberInfo setter) : base(ctl, getter, setter) { }

      private Label Ctl { get { return (Label)base.Ctl; } }

      public override void Load(object data) {
        string val = (GetVal(data, true) ?? "").ToString();
        Ctl.Text = val;
      }
      public override void Save(object data) {
        object val = GetVal(data, false);
        // A label may only write back to a member holding a string or null; anything else throws
        // instead of storing the label text.
        if (val != null && !(val is string))
          throw new Exception(String.Format("LabelBinding - '{0}' is not a string type", Ctl.Name));
        SetVal(data, Ctl.Text, true);
      }

      public override bool Validate(object data) {
        return true;
      }

    }
    
    private class DatePickerBinding : Binding {

      public DatePickerBinding(Control ctl, MemberInfo getter, MemberInfo setter) : base(ctl, getter, setter) { }

      private DateTimePicker Ctl { get { return (DateTimePicker)base.Ctl; } }

      public override void Load(object data) {
        // The member, after LoadTransform, must yield a DateTime or the cast throws.
        DateTime val = (DateTime)GetVal(data, true);
        // With a checkbox, DateTime.MinValue is shown as unchecked and the picker holds the
        // current time only as a placeholder.
        if (Ctl.ShowCheckBox && val == DateTime.MinValue) {
          Ctl.Value = DateTime.Now;
          Ctl.Checked = false;
        }
        else {
          // Without a checkbox, DateTime.MinValue (below the picker's range) shows the current time too.
          Ctl.Value = val == DateTime.MinValue ? DateTime.Now : val;
          Ctl.Checked = true;
        }
      }

      public override void Save(object data) {
        DateTime val;
        // An unchecked picker saves DateTime.MinValue, the value Load reads as "no date".
        if (Ctl.ShowCheckBox && !Ctl.Checked)
          val = DateTime.MinValue;
        else {
          val = Ctl.Value;
          // Short format shows only the date, so the time is dropped: 14:30 on a day is saved as
          // midnight of that day.
          if (Ctl.Format == DateTimePickerFormat.Short) {
            if (val.Hour != 0 || val.Minute != 0 || val.Second != 0)
              val = new DateTime(val.Year, val.Month, val.Day);
          }
        }
        SetVal(data, val, true);
      }

      public override bool Validate(object data) {
        return true;
      }

    }

    private class ComboBoxBinding : Binding {

      public ComboBoxBinding(Control ctl, MemberInfo getter, MemberInfo setter) : base(ctl, getter, setter) { }

      private ComboBox Ctl { get { return (ComboBox)base.Ctl; } }

      public override void Load(object data) {
        // The member holds the item index; with 3 items, a stored 5 becomes -1, meaning no
        // selection.
        int val = (int)GetVal(data, true);
        Ctl.SelectedIndex = (val < Ctl.Items.Count) ? val : -1;
      }
      public override void Save(object data) {
        // Saves -1 when nothing is selected.
        SetVal(data, Ctl.SelectedIndex, true);
      }

      public override bool Validate(object data) {
        return true;
      }

    }

    private class CheckBoxBinding : Binding {

      public CheckBoxBinding(Control ctl, MemberInfo getter, MemberInfo setter) : base(ctl, getter, setter) { }

      private CheckBox Ctl { get { return (CheckBox)base.Ctl; } }

      public override void Load(object data) {
        // The member, after LoadTransform, must yield a bool or the cast throws.
        bool val = (bool)GetVal(data, true);
        Ctl.Checked = val;
      }
      public override void Save(object data) {
        SetVal(data, Ctl.Checked, true);
      }

      public override bool Validate(object data) {
        return true;
      }

    }

    private class RadioButtonBinding : Binding {

      public RadioButtonBinding(Control ctl, MemberInfo getter, MemberInfo setter) : base(ctl, getter, setter) { }

      private RadioButton Ctl { get { return (RadioButton)base.Ctl; } }

      public override void Load(object data) {
        // Each radio button binds its own bool member; the WinForms group decides which are
        // checked at save time.
        bool val = (bool)GetVal(data, true);
        Ctl.Checked = val;
      }
      public override void Save(object data) {
        SetVal(data, Ctl.Checked, true);
      }

      public override bool Validate(object data) {
        return true;
      }

    }

    private class NumericUpDownBinding : Binding {

      public NumericUpDownBinding(Control ctl, MemberInfo getter, MemberInfo setter) : base(ctl, getter, setter) { }

      private NumericUpDown Ctl { get { return (NumericUpDown)base.Ctl; } }
      /// <summary>
      /// Cached on the first Save and kept for this binding's life; a rebuild after a type change
      /// creates a new binding with an empty cache.
      /// </summary>
      private Type ValType;

      public override void Load(object data) {
        object val = GetVal(data, true);
        // Exact runtime type after LoadTransform decides the conversion; only decimal and int are
        // handled.
        if (val.GetType() == typeof(decimal))
          Ctl.Value = (decimal)val;
        else if (val.GetType() == typeof(int))
          Ctl.Value = (int)val;
        else
          throw new NotImplementedException("GuiBinder:NumericUpDownBinding:Load - unhandled value type " + val.GetType().Name);
      }
      public override void Save(object data) {
        // The member type is looked up by control name, which CreateBindings made equal to the
        // member name.
        if (ValType == null)
          ValType = MemberAccess.GetMemberType(data, Ctl.Name);
        if (ValType == null)
          throw new Exception("GuiBinder:NumericUpDownBinding:Save - can't find member '" + Ctl.Name + "'");
        if (ValType == typeof(decimal))
          SetVal(data, Ctl.Value, true);
        else if (ValType == typeof(int))
          SetVal(data, (int)Ctl.Value, true);
        else
          throw new NotImplementedException("GuiBinder:NumericUpDownBinding:Save - unhandled value type " + data.GetType().Name);
      }

      public override bool Validate(object data) {
        return true;
      }

    }
    #endregion private data

  }

}
