using System;
using System.Collections.Generic;
using System.Reflection;

namespace LibCLR {
  /// <summary>
  /// Reflection helpers that reach public instance or static members by name. Each lookup covers
  /// fields, properties and methods, and throws KeyNotFoundException when nothing fits.
  /// </summary>
  internal static class MemberAccess {

    //------------------------------------------------------------------------

    /// <summary>
    /// Get the value of the field, parameterless method, or read-property named "memberName" within obj using reflection.
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="memberName"></param>
    /// <returns></returns>

    public static object Get(object obj, string memberName) {

      // Overloads and same-named members come back together. The first one that fits the rule for
      // its kind decides the result, so the order GetMember returns them in matters.
      foreach (MemberInfo mi in obj.GetType().GetMember(memberName, MemberTypes.Field | MemberTypes.Property | MemberTypes.Method, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)) {

        if (mi.MemberType == MemberTypes.Field)
          return ((FieldInfo)mi).GetValue(obj);
        
        if (mi.MemberType == MemberTypes.Property && ((PropertyInfo)mi).CanRead)
          return ((PropertyInfo)mi).GetValue(obj, null);

        if (mi.MemberType == MemberTypes.Method) {
          MethodInfo method = (MethodInfo)mi;
          // A method counts as a getter only when it takes no parameters and returns a value.
          // Void methods are passed over so a same-named setter is not picked.
          if (method.GetParameters().Length == 0 && method.ReturnType != typeof(void))
            return method.Invoke(obj, null);
        }

      }

      // Reached when the name is absent, or every match failed its kind's check.
      throw new KeyNotFoundException(String.Format("MemberAccess:Get - '{0}' not found in type '{1}'", memberName, obj.GetType().Name));

    }

    //------------------------------------------------------------------------

    /// <summary>
    /// Set the memeber named "memberName" within obj to the given value.  The member may be a field, read/write property, or one-parameter method.
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="memberName"></param>
    /// <param name="val"></param>

    public static void Set(object obj, string memberName, object val) {

      // The first member that fits is written, and the loop stops there. Later overloads are never
      // tried.
      foreach (MemberInfo mi in obj.GetType().GetMember(memberName, MemberTypes.Field | MemberTypes.Method | MemberTypes.Property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)) {

        if (mi.MemberType == MemberTypes.Field) {
          ((FieldInfo)mi).SetValue(obj, val);
          return;
        }
        
        if (mi.MemberType == MemberTypes.Property && ((PropertyInfo)mi).CanWrite) {
          ((PropertyInfo)mi).SetValue(obj, val, null);
          return;
        }

        if (mi.MemberType == MemberTypes.Method) {
          MethodInfo method = (MethodInfo)mi;
          // A method counts as a setter only when it returns void and takes one parameter. It is
          // invoked with the single value.
          if (method.GetParameters().Length == 1 && method.ReturnType == typeof(void)) {
            method.Invoke(obj, new object[] { val });
            return;
          }
        }

      }

      throw new KeyNotFoundException(String.Format("MemberAccess:Set - '{0}' not found in type '{1}'", memberName, obj.GetType().Name));

    }

    //------------------------------------------------------------------------

    /// <summary>
    /// Return the type of the member named "memberName" within obj, or throw an exception if unfound.
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="memberName"></param>
    /// <returns></returns>

    public static Type GetMemberType(object obj, string memberName) {

      // Uses the same selection rules as Get, so the reported type belongs to the member Get would
      // read.
      foreach (MemberInfo mi in obj.GetType().GetMember(memberName, MemberTypes.Field | MemberTypes.Property | MemberTypes.Method, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)) {

        if (mi.MemberType == MemberTypes.Field)
          return ((FieldInfo)mi).FieldType;
        
        if (mi.MemberType == MemberTypes.Property && ((PropertyInfo)mi).CanRead)
          return ((PropertyInfo)mi).PropertyType;

        if (mi.MemberType == MemberTypes.Method) {
          MethodInfo method = (MethodInfo)mi;
          if (method.GetParameters().Length == 0 && method.ReturnType != typeof(void))
            return method.ReturnType;
        }

      }

      throw new KeyNotFoundException(String.Format("MemberAccess:GetMemberType - '{0}' not found in type '{1}'", memberName, obj.GetType().Name));

    }

  }

}
