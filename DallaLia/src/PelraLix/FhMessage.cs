/*
 * Builds, serializes and parses request, response and error messages, each sent as one string of
 * NUL-separated fields. A message carries a format version, a direction char ('S' for requests,
 * 'R' for responses and errors), an id, a type, a session id and a list of string arguments.
 * Requests draw ids from one static counter, while responses and errors reuse the id they answer,
 * so each can be matched to its request. PushArg and SetArg store arguments and GetArg reads them
 * back in the same way: strings and ints as plain text, everything else as JSON.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Threading;

namespace PelraLix
{
	public class FhMessage
	{
		/// <summary>
		/// Written as the first field of each serialized message.
		/// </summary>
		public static int		Version = 1;

		const string				FieldSeparator = "\0";
		/// <summary>
		/// Shared by MakeRequest and AllocNewId; it is incremented before use, so the first id
		/// handed out is 1.
		/// </summary>
		private static long		LastMsgId = 0;

		public char						Dir = ' ';
		public long						Id = 0;
		public string					SessionId = "";
		public string					Type;

		/// <summary>
		/// Holds each argument as text, in order; RefArgs can make two messages share this one
		/// list.
		/// </summary>
		List<String>					Args = new List<string> ();


		private FhMessage (string type, long msgId, char dir)
		{
			Type		= type;
			Id			= msgId;
			Dir			= dir;
		}

		// Error properties
		public string ErrType
		{
			// For an ERR message, arguments 0 to 2 hold the type, code and message text pushed by
			// MakeError, and any further arguments are extra data; reading these with fewer than
			// three arguments throws.
			get { return Type == "ERR" ? Args[0] : null; }
		}
		public string ErrCode
		{
			get { return Type == "ERR" ? Args[1] : null; }
		}
		public string ErrMessage
		{
			get { return Type == "ERR" ? Args[2] : null; }
		}
		public int ErrDataCt
		{
			get { return Type == "ERR" ? Args.Count - 3 : 0; }
		}
		public string ErrData (int ix)
		{
			// Returns null outside the extra-data range; for example, an ERR with 5 arguments has
			// ErrDataCt 2, so ix 0 and 1 map to Args[3] and Args[4].
			return ix >= 0 && ix < ErrDataCt ? Args[3 + ix] : null;
		}

		public override string ToString ()
		{
			// Shows the wire form in readable text, with each NUL separator replaced by " | ".
			return Serialize ().Replace (FieldSeparator, " | ");
		}

		public static FhMessage MakeRequest (string type)
		{
			lock (typeof (FhMessage)) {
				// Interlocked.Increment alone already gives each request a distinct id.
				return new FhMessage (type, Interlocked.Increment (ref LastMsgId), 'S');
			}
		}

		public static FhMessage MakeError (long msgId, string errType, string errCode, string errMessageFmt, params object[] fmtArgs)
		{
			// The message is formatted only when arguments are given, so text containing braces
			// but no arguments passes through unchanged.
			return MakeResponse ("ERR", msgId)
										.PushArg (errType)
										.PushArg (errCode)
										.PushArg (fmtArgs.Length > 0 ? string.Format (errMessageFmt, fmtArgs) : errMessageFmt);
		}

		public static FhMessage MakeResponse (string type, long msgId)
		{
			// Takes the id of the message being answered rather than drawing a new one.
			return new FhMessage (type, msgId, 'R');
		}

		public void AllocNewId ()
		{
			lock (typeof (FhMessage)) {
				// Replaces this message's id with a fresh one from the shared counter.
				Id = Interlocked.Increment (ref LastMsgId);
			}
		}

		public string Serialize ()
		{
			StringBuilder		sb = new StringBuilder ();
			int							argCt = Args.Count;

			// Header order is version, direction, id, type and session id; Deserilize reads the
			// fields back by these positions.
			sb.AppendFormat ("{1}{0}{2}{0}{3}{0}{4}{0}{5}", FieldSeparator, Version, Dir, Id, Type, SessionId);
			for (int i = 0; i < argCt; i++)	{
				// An argument containing NUL would split into two fields on parsing, so it is
				// rejected; header fields are not checked.
				if (Args[i].Contains (FieldSeparator))
					throw new Exception ("FhMessage:Serialize - Argument cannot contain field separator");
				sb.AppendFormat ("{0}{1}", FieldSeparator, Args[i]);
			}
			return sb.ToString ();
		}

		public static FhMessage Deserilize (string data)
		{
			// For example, the fields 1, S, 7, PING, abc and x joined by NUL give version 1,
			// direction 'S', id 7, type PING, session abc and one argument x.
			string[]	f = data.Split (FieldSeparator[0]);

			if (f.Length < 1)
				return null;

			// A non-numeric first field throws a FormatException before the length check is
			// reached.
			int					version = int.Parse (f[0]);

			// With fewer than five fields the header is incomplete, so the method returns null
			// instead of throwing.
			if (f.Length < 5)
				return null;

			// Takes the direction from the first char of field 1, so an empty direction field
			// throws.
			FhMessage		msg = new FhMessage (f[3], long.Parse (f[2]), f[1][0]);

			msg.SessionId = f[4];

			for (int i = 5; i < f.Length; i++)
				msg.Args.Add (f[i]);
			return msg;
		}

		/// <summary>
		/// Gets an argument that has been JsonConvert'ed.
		/// </summary>
		/// <returns>The argument.</returns>
		/// <param name="argNo">Argument number.</param>
		/// <param name="defaultValue">Default value.</param>
		/// <typeparam name="T">The type of entity to deserialize to.</typeparam>
		public T GetArg<T>(int argNo, T defaultValue = default(T))
		{
			// An index past the end returns defaultValue. Strings come back raw and ints go
			// through int.Parse, matching SetArg; any other type is read as JSON, so a bool stored
			// as "true" comes back as true.
			if (argNo >= Args.Count)
				return defaultValue;
			if (typeof (T) == typeof (string))
				return (T)(object)Args[argNo];
			if (typeof (T) == typeof (int))
				return (T)(object)int.Parse (Args[argNo]);

			return (T)(JsonConvert.DeserializeObject (Args[argNo], typeof (T)));
		}

		public FhMessage PushArg (object obj)
		{
			// Appends a placeholder so that SetArg's bounds check passes for the new last index.
			Args.Add (null);
			return SetArg (Args.Count - 1, obj);
		}

		public FhMessage SetArg (int argNo, object val)
		{
			// Only replaces an existing argument; PushArg is the way to add one.
			if (argNo >= Args.Count)
				throw new ArgumentOutOfRangeException ("FhMessage:SetArg(argNo)");

			string		str;

			// The type checks are exact: strings and ints are stored as plain text, while null
			// becomes "null" and every other value, including other numeric types, becomes JSON.
			if (val != null && val.GetType () == typeof (string))
				str = (string)val;
			else if (val != null && val.GetType () == typeof (int))
				str = ((int)val).ToString ();
			else
				str = JsonConvert.SerializeObject (val);
			Args[argNo] = (str);
			return this;
		}

		public int ArgCount
		{
			get { return Args.Count; }
		}

		public void RefArgs (FhMessage source)
		{
			// Shares the source's list instead of copying it, so a later PushArg or SetArg on
			// either message shows up in both.
			Args = source.Args;
		}

		public string[] GetRawArgs ()
		{
			// Returns a copy, so changing the array leaves the message's arguments as they were.
			return Args.ToArray ();
		}
	}
}
