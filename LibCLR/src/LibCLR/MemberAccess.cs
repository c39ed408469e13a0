using System;
using System.Collections.Generic;
using System.Reflection;

namespace LibCLR {
	/// <summary>
	/// Reads and writes members by name at runtime, covering public fields, properties and
	/// accessor-style methods. Lookups are case-sensitive, and the first matching member wins.
	/// </summary>
	internal static class MemberAccess {
		public static object Get (object obj, string memberName) {

			// A getter method qualifies when it returns a value and takes no arguments.
			foreach (MemberInfo mi in obj.GetType().GetMember(memberName, MemberTypes.Field | MemberTypes.Property | MemberTypes.Method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)) {
				if (mi.MemberType == MemberTypes.Field)
					return ((FieldInfo) mi).GetValue(obj);
				else if (mi.MemberType == MemberTypes.Property && ((PropertyInfo) mi).CanRead)
					return ((PropertyInfo) mi).GetValue(obj, null);
				else if (mi.MemberType == MemberTypes.Method && ((MethodInfo) mi).GetParameters().Length == 0 && (((MethodInfo) mi).ReturnType != typeof(void)))
					return ((MethodInfo) mi).Invoke(obj, null);
			}
			// Reaching this point means no field, readable property or qualifying method of that
			// name exists.
			throw new KeyNotFoundException(String.Format("MemberAccess:Get - '{0}' not found in type '{1}'", memberName, obj.GetType().Name));
		}

		/// <summary>
		/// Set takes the first member that fits. A property qualifies only when it is writable, so
		/// a read-only property never matches. A setter method must return void and take one
		/// argument.
		/// </summary>
		public static void Set (object obj, string memberName, object val) {
			foreach (MemberInfo mi in obj.GetType().GetMember(memberName, MemberTypes.Field | MemberTypes.Property | MemberTypes.Method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)) {
				if (mi.MemberType == MemberTypes.Field) {
					((FieldInfo) mi).SetValue(obj, val);
					return;
				}
				else if (mi.MemberType == MemberTypes.Property && ((PropertyInfo) mi).CanWrite) {
					((PropertyInfo) mi).SetValue(obj, val, null);
					return;
				}
				else if (mi.MemberType == MemberTypes.Method && ((MethodInfo) mi).GetParameters().Length == 1 && (((MethodInfo) mi).ReturnType == typeof(void))) {
					((MethodInfo) mi).Invoke(obj, new object[] { val });
					return;
				}
			}
			throw new KeyNotFoundException(String.Format("MemberAccess:Set - '{0}' not found in type '{1}'", memberName, obj.GetType().Name));
		}

		/// <summary>
		/// Uses the same matching as Get and reports the declared type of whichever member Get
		/// would read.
		/// </summary>
		public static Type GetMemberType (object obj, string memberName) {
			foreach (MemberInfo mi in obj.GetType().GetMember(memberName, MemberTypes.Field | MemberTypes.Property | MemberTypes.Method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)) {
				if (mi.MemberType == MemberTypes.Field)
					return ((FieldInfo) mi).FieldType;
				else if (mi.MemberType == MemberTypes.Property && ((PropertyInfo) mi).CanRead)
					return ((PropertyInfo) mi).PropertyType;
				else if (mi.MemberType == MemberTypes.Method && ((MethodInfo) mi).GetParameters().Length == 0 && (((MethodInfo) mi).ReturnType != typeof(void)))
					return ((MethodInfo) mi).ReturnType;
			}
			throw new KeyNotFoundException(String.Format("MemberAccess:GetMemberType - '{0}' not found in type '{1}'", memberName, obj.GetType().Name));
		}
	}
}
