/*
 * Dispatches request messages from an FhConnection to handler methods tagged with FhMethod, runs
 * embedded SQL upgrade scripts against a practice database, and turns change-trigger rows into
 * outgoing HL7 ADT and SIU messages while importing incoming DFT charge messages. DispatchMessage
 * first sets the per-thread Authenticated flag from the request's mobile session, then
 * FhMethodAttribute.Call picks the public method whose tag equals the request type, caching that
 * lookup by type. Database access, patient and appointment queries and code mappings are left to
 * abstract members that a derived core supplies. Each outgoing appointment message is stored in
 * MSLSVC_GT under 'apptrec.<id>', so a later update reuses the same appointment key and a delete
 * is built by editing the cached text. Shared state includes the static per-device login lockout
 * table, per-instance test cookies, and a static lock that serializes template and form file
 * access.
 */
using System;
using System.Collections.Generic;
using ELLERA.Common.Models;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DallaLia.Model;
using System.IO;
using System.Reflection;
using PelraLix;

namespace DallaLia.PelraLix
{
   public abstract partial class FhCoreBase
   {
      #region Definitions

      /// <summary>
      /// Interface flavour for HL7 output. GetEhrType picks DralerexPlus when its API key is set,
      /// else Dralano when that key is set, else Generic. The value is passed into the phone,
      /// provider and relationship mapping helpers; Dralano also turns on the SCH-4 calendar owner
      /// in outgoing appointments and the PV1-3.4 facility on imported charges.
      /// </summary>
      public enum EhrType
      {
         Generic = 0,
         DralerexPlus = 1,
         Dralano = 2
      };

      /// <summary>
      /// Tags a handler with the request type string it serves. Call matches on the first
      /// constructor argument recorded in the method's attribute data, so the type must be given in
      /// the constructor; changing MessageName afterwards does not change which requests reach the
      /// method.
      /// </summary>
      [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
      private sealed class FhMethodAttribute : Attribute
      {
         /// <summary>
         /// Static, so one cache serves every FhCoreBase object, keyed only by the request type
         /// string; the method resolved for the first object's type is reused for every later call
         /// with that type. All reads and writes happen under a lock on this dictionary.
         /// </summary>
         private static Dictionary<string, MethodInfo> MessageHandlers = new Dictionary<string, MethodInfo>();

         public FhMethodAttribute(string messageName)
         {
            MessageName = messageName;
         }

         /// <summary>
         /// Call never reads this property; lookup goes through the attribute's constructor
         /// argument instead.
         /// </summary>
         public string MessageName { get; set; }

         /// <summary>
         /// Find the method tagged with the request's message type and call it
         /// </summary>
         public static FhMessage Call(object methodObj, FhConnection fhCon, FhMessage req)
         {
            // The handler is resolved under the lock but invoked after the lock is released, so a
            // slow handler does not hold up lookups for other requests.
            MethodInfo method = null;
            lock (MessageHandlers)
            {
               // A cached hit skips the reflection scan entirely.
               method = MessageHandlers.ContainsKey(req.Type) ? MessageHandlers[req.Type] : null;
               if (method == null)
               {
                  // Scans the object's public methods, inherited ones included, for an FhMethod
                  // tag whose argument equals the request type with an exact, case-sensitive
                  // comparison.
                  var methods = methodObj.GetType().GetMethods()
                     .Where(m => m.CustomAttributes.Any(atr => atr.AttributeType == typeof(FhMethodAttribute) && (string)atr.ConstructorArguments[0].Value == req.Type))
                     .ToArray();
                  // An unknown type gives an error response with code P/UNKNOWNMETHOD instead of
                  // throwing. Nothing is cached in that case, so the scan is repeated for every
                  // request of that type.
                  if (methods.Length == 0)
                     return FhMessage.MakeError(req.Id, "P", "UNKNOWNMETHOD", "FhMethodAttribute:Call - Method for message '{0}' not found", req.Type);
                  // Two methods carrying the same tag throw, because either could be meant.
                  if (methods.Length > 1)
                     throw new ArgumentException(String.Format("FhMethodAttribute:Call - multiple methods found for message '{0}'", req.Type));

                  method = methods[0];
                  // The handler must take exactly (FhConnection, FhMessage) and return FhMessage.
                  // A wrong signature throws before anything is cached, so it fails on every
                  // request of that type, not just the first.
                  var pars = method.GetParameters();
                  if (method.ReturnParameter.ParameterType != typeof(FhMessage) || pars.Length != 2 ||
                     pars[0].ParameterType != typeof(FhConnection) || pars[1].ParameterType != typeof(FhMessage))
                     throw new ArgumentException(String.Format("FhMethodAttribute:Call - method '{0}' for message '{1}' has incorrect signature", method.Name, req.Type));
                  // Only a method that passed the uniqueness and signature checks is cached.
                  MessageHandlers.Add(req.Type, method);
               }
            }
            // Runs through reflection, so an exception thrown inside a handler reaches the caller
            // wrapped in a TargetInvocationException. A null return, as from Hup, is passed back
            // unchanged.
            return (FhMessage)method.Invoke(methodObj, new object[] { fhCon, req });
         }
      }

      #endregion

      #region Public methods

      /// <summary>
      /// The character that prefixes named SQL parameters in this product's SQL dialect. SqlParam,
      /// EndSql and AddFld all build parameter references with it, so it must match what the
      /// derived connection's statements expect.
      /// </summary>
      public FhCoreBase(char sqlParamChar)
      {
         SqlParamChar = sqlParamChar;
      }

      /// <summary>
      /// Takes the log tag and the practice database path from the connection's configuration and
      /// defers to the abstract overload.
      /// </summary>
      public DbCon NewPracticeCon(FhConnection fhCon, bool enableDebugLogging = true)
      {
         return NewPracticeCon(fhCon.LogTag, fhCon.Cfg.PracticeDbPath, enableDebugLogging);
      }

      /// <summary>
      /// Parses only the leading run of digits and ignores whatever follows. Returns 0 for null or
      /// blank input, for text that does not start with a digit, and for a digit run too large for
      /// Int32. Examples: '12_AddTable.sql' gives 12, 'abc' gives 0, ' 5' gives 0 because the
      /// leading space stops the scan.
      /// </summary>
      public static int Atoi(string s)
      {
         if (String.IsNullOrWhiteSpace(s))
            return 0;

         // Find index of first non-digit char, or length of whole string
         int ix = 0;
         // The loop body is empty; the loop only moves ix to the first non-digit character or to
         // the end of the string.
         for (; ix < s.Length && char.IsDigit(s[ix]); ix++) ;

         int n;
         // TryParse fails both on the empty prefix and on overflow, e.g. '99999999999', and both
         // cases return 0.
         if (Int32.TryParse(s.Substring(0, ix), out n))
            return n;
         return 0;                           // error
      }

      /// <summary>
      /// Lists embedded resources whose names start with
      /// '&lt;assembly&gt;.Resources.PracticeDbScripts.&lt;product&gt;.' and yields (suffix, full
      /// resource name) pairs ordered by the number at the start of the suffix. The dbPath argument
      /// is not used. As an iterator, it does no work until the caller enumerates it.
      /// </summary>
      public IEnumerable<Tuple<String, String>> EnumPracticeDbScripts(string dbPath)
      {
         // The prefix ends with a dot, so a product name that is only the beginning of another
         // product's name does not pick up that product's scripts.
         string resNameHead = Assembly.GetExecutingAssembly().GetName().Name + ".Resources.PracticeDbScripts." + GetProductName() + ".";
         // Example: suffixes '10_x.sql', '2_y.sql' and 'z.sql' come out as z (0), then 2, then 10,
         // which is numeric order rather than text order. OrderBy is stable, so suffixes with
         // equal numbers keep their manifest order.
         var scripts = Assembly.GetExecutingAssembly().GetManifestResourceNames()
              .Where(name => name.StartsWith(resNameHead))
              .OrderBy(x => Atoi(x.Substring(resNameHead.Length)));
         foreach (string resName in scripts)
         {
            string scriptName = resName.Substring(resNameHead.Length);
            yield return Tuple.Create(scriptName, resName);
         }
      }
      
      /// <summary>
      /// Runs every embedded script in numeric order, skipping those whose recorded version is
      /// already current. A failing script is logged and the remaining scripts still run. The
      /// result is false if any script threw or could not lock one of its tables.
      /// </summary>
      public bool RunPracticeDbScripts(int logTag, string dbPath)
      {
         // Starts true and is only ever cleared, so one failure anywhere makes the whole run
         // report false.
         bool allScriptsOk = true;
         foreach (var scriptNameAndResName in EnumPracticeDbScripts(dbPath))
         {
            string scriptName = scriptNameAndResName.Item1;
            string resName = scriptNameAndResName.Item2;

            Log.Debug(logTag, "FhCoreBase:RunPracticeDbScripts - Checking script '{0}'", scriptName);
            // Each script gets its own connection and statement, disposed at the end of its
            // iteration, including when the loop continues after a lock failure.
            using (Stream scriptStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
            using (StreamReader scriptReader = new StreamReader(scriptStream))
            using (var con = NewPracticeCon(logTag, dbPath, enableDebugLogging: false))
            using (var ts = con.NewStmt())
            {
               // Reading, querying and executing are all inside this try, so any exception marks
               // the run as failed without stopping the loop over scripts.
               try
               {
                  // Read script contents
                  string scriptSql = scriptReader.ReadToEnd();

                  // Default script criteria
                  int scriptVersion = -1;
                  // With both versions at -1 the run test below is true, so a script with no
                  // usable tag always runs.
                  int dbVersion = -1;
                  string versionStorageKey = null;
                  // Empty by default, so no table locks are checked unless the tag lists tables.
                  string[] tablesBeingCreated = new string[] { };

                  // Find script version/table criteria
                  int ix = scriptSql.IndexOf("$MSLSVC_VERSION|");
                  // A script without the tag runs on every call, so it must tolerate being run
                  // repeatedly.
                  if (ix == -1)
                  {
                     Log.Info(logTag, "WARNING: $MSLSVC_VERSION not found in script '{0}'; running script unconditionally", scriptName);
                  }
                  else
                  {
                     // The tag is split into pipe-separated fields running from the tag to the end
                     // of the script: '$MSLSVC_VERSION|<app>|<table,table>|<version>|...'.
                     // Example: '$MSLSVC_VERSION|Sched|T1,T2|3|' gives app 'Sched', tables T1 and
                     // T2, and version 3. Atoi keeps only leading digits, so script text after the
                     // version with no closing pipe is ignored.
                     var tagParts = scriptSql.Substring(ix).Split(new char[] { '|' });
                     string appName = null;
                     if (tagParts.Length > 1)
                        appName = tagParts[1].Trim();
                     if (tagParts.Length > 2)
                        tablesBeingCreated = tagParts[2].Trim().Split(new char[] { ',' });
                     if (tagParts.Length > 3)
                        scriptVersion = Atoi(tagParts[3].Trim());
                     // A version of zero or less is accepted only when the version field literally
                     // starts with '0'. A missing or non-numeric version is logged as malformed,
                     // and the script then runs with no version bookkeeping. Example: '0' gives
                     // version 0, which runs and records 0; 'x' or '-5' both give malformed and
                     // record nothing.
                     if (scriptVersion <= 0 && (tagParts.Length <= 3 || !tagParts[3].Trim().StartsWith("0")))
                     {
                        Log.Error(logTag, "Malformed MSLSVC_VERSION in script '{0}'", scriptName);
                        scriptVersion = -1;          // run unconditionally
                     }
                     else
                     {
                        // The stored key is 'ver.' plus the app field, so all scripts that share
                        // an app name share one version counter in MSLSVC_GT.
                        versionStorageKey = "ver." + appName;

                        // Version 0 skips the lookup and leaves dbVersion at -1, so a version-0
                        // script runs on every call.
                        if (scriptVersion > 0)
                        {
                           ts.AddPar("dbKey", versionStorageKey);
                           // When no row exists for the key, dbVersion stays -1 and the script
                           // runs.
                           if (ts.Open("select [Val] from [MSLSVC_GT] where [Key] = " + SqlParam("dbKey")))
                              dbVersion = ts.I("Val", -1);
                        }
                     }
                  }

                  // Runs when the script has no positive version, when the database has no
                  // recorded version, or when the script is newer than the database. Example:
                  // script 4 against stored 3 runs; script 3 against stored 3 is skipped.
                  if (scriptVersion <= 0 || dbVersion < 0 || scriptVersion > dbVersion)
                  {
                     Log.Info(logTag, "Running script '{0}' for db '{1}', version {2}, existing version {3}", scriptName, dbPath, scriptVersion, dbVersion);

                     // Make sure we can get the needed locks
                     bool lockError = false;
                     // Each listed table must be lockable before any SQL runs. The first table
                     // that cannot be locked skips this script only and clears the overall result.
                     // Blank names, such as those left by a trailing comma, are ignored.
                     foreach (string tableName in tablesBeingCreated)
                     {
                        if (!String.IsNullOrWhiteSpace(tableName) && !CheckTableLock(con, tableName))
                        {
                           Log.Error(logTag, "FhCoreBase:RunPracticeDbScripts - Unable to get exclusive lock on table '{0}' for script '{1}'", tableName, scriptName);
                           allScriptsOk = false;
                           lockError = true;
                           break;
                        }
                     }
                     if (lockError)
                        continue;

                     // Run the script (split on "GO" delimiter that must exist alone on a line)
                     foreach (var sql in scriptSql.Replace("\r\nGO\r\n", "\nGO\n").Split(new string[] { "\nGO\n" }, StringSplitOptions.RemoveEmptyEntries))
                        ts.Exec(sql);

                     // Update version number in database
                     if (scriptVersion >= 0 && versionStorageKey != null)
                        if (ts.Update("MSLSVC_GT", "*Key", versionStorageKey, "Val", scriptVersion.ToString()) < 1)
                           ts.Insert("MSLSVC_GT", "Key", versionStorageKey, "Val", scriptVersion.ToString());
                  }
               }
               catch (Exception e)
               {
                  // The version is not written after a failure, so the same script is attempted
                  // again on the next run.
                  Log.Exception(logTag, e, "FhCoreBase:RunPracticeDbScripts - Exception while running script '{0}'", scriptName);
                  allScriptsOk = false;
               }
            }
         }
         return allScriptsOk;
      }

      /// <summary>
      /// Build a SQL query parameter
      /// </summary>
      /// <param name="name">Unprefixed name</param>
      /// <returns>The actual parameter substitution string</returns>
      public string SqlParam(string name)
      {
         // Example: with SqlParamChar ':', SqlParam("dbKey") returns ':dbKey'. The statement
         // parameter itself is added under the unprefixed name, as in ts.AddPar("dbKey", ...).
         return SqlParamChar.ToString() + name;
      }

      /// <summary>
      /// Opens a short-lived connection for the configured practice and lets the derived
      /// GetPracticeInfo read through its statement. Both are disposed before the caller uses the
      /// result.
      /// </summary>
      public global::DallaLia.Model.PracticeInfo GetPracticeInfoForCon(FhConnection fhCon)
      {
         using (var con = NewPracticeCon(fhCon))
         using (var ts = con.NewStmt())
         {
            return GetPracticeInfo(fhCon.LogTag, ts);
         }
      }

      /// <summary>
      /// Turns a flat list of description, id, description, id, ... into picker options. Example:
      /// ('Single','S','Married','M') gives two options with IDs S and M. An odd trailing value is
      /// dropped because the pair count rounds down.
      /// </summary>
      internal static PickerOption[] DropdownVals(params string[] nameValuePairs)
      {
         PickerOption[] vals = new PickerOption[nameValuePairs.Length / 2];
         for (int i = 0; i < nameValuePairs.Length / 2; i++)
         {
            vals[i] = new PickerOption { Description = nameValuePairs[i * 2], ID = nameValuePairs[i * 2 + 1] };
         }
         return vals;
      }

      /// <summary>
      /// Takes the first two letter-or-digit characters of a race field as separate one-character
      /// codes and skips separators. Examples: 'A,W' gives 'A' and 'W'; 'BIW' gives 'B' and 'I' and
      /// ignores the 'W'; null gives two empty strings.
      /// </summary>
      internal static void SplitRaceString(string raceStr, out string outRace1, out string outRace2)
      {
         // Null is treated as empty, so both outputs are always non-null.
         raceStr = raceStr ?? "";
         outRace1 = "";
         outRace2 = "";
         for (int i = 0; i < raceStr.Length; i++)
         {
            if (!char.IsLetterOrDigit(raceStr[i]))
               continue;
            if (outRace1 == "")
               outRace1 = raceStr[i].ToString();
            else if (outRace2 == "")
            {
               outRace2 = raceStr[i].ToString();
               // Stops after the second code; any further characters are ignored.
               break;
            }
         }
      }

      /// <summary>
      /// List form of the two-code split with empty codes left out, so the list holds 0, 1 or 2
      /// entries.
      /// </summary>
      internal static List<string> SplitRaceString(string raceStr)
      {
         List<string> outList = new List<string>();
         string race1;
         string race2;
         SplitRaceString(raceStr, out race1, out race2);
         if (race1 != "")
            outList.Add(race1);
         if (race2 != "")
            outList.Add(race2);
         return outList;
      }

      /// <summary>
      /// Builds a comma-separated list of race descriptions by looking up each letter-or-digit
      /// character of keys in DropdownLists.RaceList. Example: if the list maps A and W to
      /// descriptions 'Asian' and 'White', keys 'A,W' give 'Asian, White'. Codes not in the list
      /// are skipped. There is no two-code limit here, and keys must not be null.
      /// </summary>
      internal string MakeRaceString(string keys)
      {
         string outVal = "";
         var raceVals = DropdownLists.RaceList;
         for (int i = 0; i < keys.Length; i++)
         {
            if (!char.IsLetterOrDigit(keys[i]))
               continue;
            string race = LookupDropdownValue(raceVals, keys[i].ToString(), "");
            if (race != "")
               outVal += (outVal == "" ? "" : ", ") + race;
         }
         return outVal;
      }
      /// <summary>
      /// Keeps the code only if the relationship dropdown has a non-blank description for it;
      /// otherwise returns the literal 'G8'. An entry whose description is blank also counts as
      /// absent, because the check compares the looked-up description with an empty string.
      /// </summary>
      internal string InsuredRelationship(string code)
      {
         if (LookupDropdownValue(DropdownLists.RelationshipList, code, "") != "")
            return code;
         return "G8";
      }

      /// <summary>
      /// Maps a code to its description by comparing each trimmed ID with the trimmed key,
      /// case-sensitively. The first match wins and its description is returned untrimmed; a miss
      /// returns defaultValue. A null key is compared as ''.
      /// </summary>
      internal static string LookupDropdownValue(PickerOption[] values, string key, string defaultValue = "")
      {
         key = (key ?? "").Trim();             // no nulls
         var found = values.FirstOrDefault(v => v.ID.Trim() == key);
         return found == null ? defaultValue : found.Description;
      }
      /// <summary>
      /// Reverse of LookupDropdownValue: finds the first option whose trimmed description equals
      /// the trimmed value, case-sensitively, and returns its ID untrimmed, or defaultCode when
      /// none matches.
      /// </summary>
      public static string LookupDropdownCode(PickerOption[] values, string value, string defaultCode = "")
      {
         value = (value ?? "").Trim();             // no nulls
         var found = values.FirstOrDefault(v => v.Description.Trim() == value);
         return found == null ? defaultCode : found.ID;
      }

      /// <summary>
      /// Generate a concatenated string of form data for sending in an HL7 message, repeated field that
      ///  contains each form name and form text separated by a delimiter, in the same order passed in 'formNames'.
      /// </summary>
      internal string GetSignedFormData(FhConnection fhCon, string[] formNames, string sigFirstName, string sigLastName, string practiceName)
      {
         // The result lists the forms as 'name VT text VT name VT text', with a VT (U+000B)
         // between every item and none at either end.
         StringBuilder output = new StringBuilder();
         foreach (string formName in formNames)
         {
            // Both signer names are passed on: when both are non-null the signature placeholders
            // are filled in, otherwise the signature block is removed.
            string formText = GetIntakeFormInternal(fhCon.Cfg.PracticeDbPath, formName, practiceName, sigFirstName, sigLastName);
            // Any VT inside the form text is turned into a space so the receiver can split the
            // result back into name/text pairs. Form names are not filtered this way.
            formText = formText.Replace('\u000B', ' ');        // may not contain our delimiter
            // Format order is delimiter, name, VT, text. Example: forms 'A' (text 'ta') and 'B'
            // (text 'tb') give 'A VT ta VT B VT tb', with VT standing for U+000B.
            output.AppendFormat("{0}{1}{3}{2}", output.Length == 0 ? "" /* no leading delimiter for first entry */ : '\u000B'.ToString(), formName, formText, '\u000B');
         }
         return output.ToString();
      }

      // Get an intake form, replacing variables. formName is name without ".html" extension.
      // If sigLastName and sigFirstName is null, no signature is available; in that case, remove signature tags if they exist
      private string GetIntakeFormInternal(string dbPath, string formName, string practiceName, string sigFirstName, string sigLastName)
      {
         string fnam = formName + ".html";
         // Reads the practice's copy of the form from IntakeForms storage and passes a default
         // name built from the form name with spaces turned into underscores, e.g. 'New Patient'
         // gives 'DefaultForm-New_Patient.html'.
         string data = LocalStorage.ReadFile("IntakeForms", dbPath, fnam, "DefaultForm-" + formName.Replace(' ', '_') + ".html");
         // Null means no form text was found, and it is returned as null without any substitution.
         if (data == null)
            return null;
         // Placeholders are replaced literally and case-sensitively. The practice name is
         // substituted whether or not a signature is given.
         data = data.Replace("$(PracticeName)", practiceName);
         // Both names are needed to sign. The begin and end markers are removed but the block
         // between them is kept. The signature date is the server's local time in the current
         // culture's short date and time format ('g').
         if (sigFirstName != null && sigLastName != null)
            data = data.Replace("$(SignatureBegin)", "").Replace("$(SignatureEnd)", "")
             .Replace("$(SignatureFirstName)", sigFirstName)
                .Replace("$(SignatureLastName)", sigLastName)
                   .Replace("$(SignatureDate)", DateTime.Now.ToString("g"));
         else
         {
            // Remove signature section
            var idxBegin = data.IndexOf("$(SignatureBegin)");
            // Only the first signature block is cut, from the start of its begin marker through
            // the end of its end marker. If no end marker follows the begin marker, the text is
            // left untouched, markers included.
            if (idxBegin >= 0)
            {
               var idxEnd = data.IndexOf("$(SignatureEnd)", idxBegin + "$(SignatureBegin)".Length);
               if (idxEnd > 0)
                  data = data.Substring(0, idxBegin) + data.Substring(idxEnd + "$(SignatureEnd)".Length);
            }
         }
         return data;
      }

      #region Process methods

      #region Message methods

      /// <summary>
      /// Second step of a cookie check. The request carries an API key and a cookie issued earlier
      /// by GenerateTestCookie, and it succeeds only while that pair is still on file. Each cookie
      /// works once, because it is removed on success, and it expires TEST_COOKIE_EXPIRATION_MS
      /// after issue.
      /// </summary>
      [FhMethod("TEST.2")]
      public FhMessage TestPhase2(FhConnection fhCon, FhMessage req)
      {
         // Exactly two arguments are required; any other count throws instead of returning an
         // error message.
         if (req.ArgCount != 2)
            throw new ArgumentException("invalid arg count");
         string apiKey = req.GetArg<string>(0);
         string cookie = req.GetArg<string>(1);
         // A single lock covers expiry, lookup and removal, so two concurrent requests on this
         // object cannot both use the same cookie.
         lock (TestCookies)
         {
            // Remove expired cookies
            long testCookieExpirationTicks = TimeSpan.FromMilliseconds(TEST_COOKIE_EXPIRATION_MS).Ticks;

            // Expiry compares raw local-time ticks. With 10,000 ms, the window is 100,000,000
            // ticks, so a cookie stamped at tick T expires once the current tick count passes T +
            // 100,000,000. Expired entries are collected into an array first, so the dictionary is
            // not changed while the query is still reading it.
            var cookiesToExpire = TestCookies.Where(p => DateTime.Now.Ticks > p.Value + testCookieExpirationTicks).ToArray();
            foreach (var cookieToExpire in cookiesToExpire)
            {
               TestCookies.Remove(cookieToExpire.Key);
               Log.Debug(fhCon.LogTag, "Removed expired cookie");
            }

            // Check if cookie is valid
            string cookieKey = apiKey + cookie;
            // The lookup key is the API key and the cookie concatenated, the same way
            // GenerateTestCookie stores it.
            if (TestCookies.ContainsKey(cookieKey))
            {
               TestCookies.Remove(cookieKey);
               return FhMessage.MakeResponse("OK", req.Id);
            }
            Log.Error(fhCon.LogTag, "FhCoreBase:TestMessage - Cookie not found for apiKey");
         }
         // A missing, expired or already-used cookie all return P/BADAUTH.
         return FhMessage.MakeError(req.Id, "P", "BADAUTH", "{0}", "Not authorized");
      }

      /// <summary>
      /// Returns the text of the service log, one of its numbered backups, or the configuration
      /// file, chosen by the first argument after lower-casing. Example: 'LOG.2' reads the log path
      /// with '.2' appended; 'log' reads the current log.
      /// </summary>
      [FhMethod("GET")]
      public FhMessage Get(FhConnection fhCon, FhMessage req)
      {
         var item = req.GetArg<string>(0).ToLower();
         string result;
         if (item == "log" || (item.StartsWith("log.") && item.Substring(4).All(char.IsDigit)))    // the log or a numbered backup of it
         {
            // Substring(3) keeps the dot, so 'log.3' becomes the suffix '.3'.
            string fileSuffix = item.StartsWith("log.") ? item.Substring(3) : "";
            result = File.ReadAllText(Log.GetLogFnam() + fileSuffix);
         }
         else if (item == "config")
            result = File.ReadAllText(Configuration.ConfigPath);
         else
            throw new Exception(String.Format("FhCoreBase:Get - unhandled thing '{0}'", item));
         // The file contents go back as one string argument. A read failure throws out of the
         // handler.
         return FhMessage.MakeResponse("OK", req.Id).PushArg(result);
      }

      /// <summary>
      /// Tells the connection to close and reconnect to the host and port given in the request.
      /// Returning null means no reply is sent, since Call passes the null straight back.
      /// </summary>
      [FhMethod("HUP")]
      public FhMessage Hup(FhConnection fhCon, FhMessage req)
      {
         // Close our socket. Connect to new host on new port.
         // Don't send any response.
         string newHost = req.GetArg<string>(0);
         int newPort = req.GetArg<int>(1, 0);
         fhCon.CloseAndReconnectTo(newHost, newPort);
         return null;
      }

      /// <summary>
      /// Issues a one-time cookie for an API key and records when it was issued; TestPhase2 accepts
      /// it once within the expiry window. The cookie is a GUID in 'N' format (32 hex digits), and
      /// the loop retries on the unlikely event that the combined key already exists.
      /// </summary>
      internal string GenerateTestCookie(string apiKey)
      {
         lock (TestCookies)
         {
            string cookie;
            string key;
            do
            {
               cookie = Guid.NewGuid().ToString("N");
               key = apiKey + cookie;
            } while (TestCookies.ContainsKey(key));
            // The stored value is the issue time in local ticks, which TestPhase2 compares
            // against.
            TestCookies.Add(key, DateTime.Now.Ticks);
            Log.Debug(Log.NO_CON, "Generated test cookie");
            return cookie;
         }
      }
      #endregion

      #region Patient HL7 methods

      // From claim
      internal void ImportTransaction(FhConnection fhCon, ChargeInfo charge, int procedureOrder, bool useOfficeCodes)
      {
         // Loads every charge field into named parameters and runs the stored procedure
         // MSLSVC_sp_ImportTransaction with them. String fields are cut to the lengths in
         // ClaimFieldLengths, looked up by parameter name; names not in the map are not cut.
         using (var con = NewPracticeCon(fhCon))
         using (var ts = con.NewStmt())
         {
            AddPar(ts, "chartNumber", charge.ChartID);
            // This overload truncates only when the parameter name is a key in the map. Example: a
            // 'provider' limit of 5 turns 'ABCDEFG' into 'ABCDE'.
            AddPar(ts, "provider", charge.ProviderID ?? "", ClaimFieldLengths);
            AddPar(ts, "dateFrom", charge.DateFrom);
            AddPar(ts, "transactionCode", charge.ProcedureCode, ClaimFieldLengths);
            // Modifiers are always cut to two characters, and a null modifier becomes an empty
            // string.
            AddPar(ts, "modifier1", charge.Mod1 ?? "", 2);
            AddPar(ts, "modifier2", charge.Mod2 ?? "", 2);
            AddPar(ts, "modifier3", charge.Mod3 ?? "", 2);
            AddPar(ts, "modifier4", charge.Mod4 ?? "", 2);
            AddPar(ts, "units", charge.Units);
            AddPar(ts, "procedureOrder", procedureOrder);
            AddPar(ts, "lastName", charge.LastName, ClaimFieldLengths);
            AddPar(ts, "firstName", charge.FirstName, ClaimFieldLengths);
            // DateTime.MinValue means no birth date and is sent as a database null. The cast to
            // object lets both branches of the conditional share one type.
            AddPar(ts, "birthDate", charge.BirthDate == DateTime.MinValue ? null : charge.BirthDate as object);
            AddPar(ts, "ssn", charge.SSN);
            AddPar(ts, "exception", 0);
            AddPar(ts, "facility", charge.Facility, ClaimFieldLengths);
            AddPar(ts, "creatingApp", 0);
            AddPar(ts, "errorMsg", "");
            AddPar(ts, "detailNote", charge.BillingNote);
            AddPar(ts, "hl7MessageId", charge.MessageId);
            // The checksum parameter carries the marker '*OFFICECODES' when office codes are
            // requested and an empty string otherwise. Every caller shown here passes false.
            AddPar(ts, "checksum", (useOfficeCodes ? "*OFFICECODES" : ""));
            // These indexers throw KeyNotFoundException if the map lacks '*icdCode' or '*icdDesc',
            // so ClaimFieldLengths must define both keys.
            int icdLen = ClaimFieldLengths["*icdCode"];
            int icdDescLen = ClaimFieldLengths["*icdDesc"];
            // Parameters are numbered from 1: the first diagnosis fills icd9Code1, icd9Desc1,
            // icd10Code1 and icd10Desc1. Null codes and descriptions become empty strings before
            // truncation.
            for (int i = 0; i < charge.DiagnosisCodes.Count; i++)
            {
               AddPar(ts, "icd9Code" + (i + 1), charge.DiagnosisCodes[i].Icd9Code ?? "", icdLen);
               AddPar(ts, "icd9Desc" + (i + 1), charge.DiagnosisCodes[i].Icd9Desc ?? "", icdDescLen);
               AddPar(ts, "icd10Code" + (i + 1), charge.DiagnosisCodes[i].Icd10Code ?? "", icdLen);
               AddPar(ts, "icd10Desc" + (i + 1), charge.DiagnosisCodes[i].Icd10Desc ?? "", icdDescLen);
            }
            // Slots after the last diagnosis, up to 12, are sent as empty strings, so the
            // procedure always receives twelve sets. Example: with 3 diagnoses, slots 4 to 12 are
            // blank.
            for (int i = charge.DiagnosisCodes.Count; i < 12; i++)      // clear leftovers (rows from earlier versions of service could be up to 12)
            {
               ts.AddPar("icd9Code" + (i + 1), "");
               ts.AddPar("icd9Desc" + (i + 1), "");
               ts.AddPar("icd10Code" + (i + 1), "");
               ts.AddPar("icd10Desc" + (i + 1), "");
            }
            // An appointment ID of -1 means no appointment and is sent as null.
            ts.AddPar("appointmentId", charge.AppointmentId == -1 ? (int?)null : charge.AppointmentId);
            // A case number of 0 is sent as -1.
            ts.AddPar("caseNumber", charge.CaseNumber == 0 ? -1 : charge.CaseNumber);
            ts.ExecSp("MSLSVC_sp_ImportTransaction");
         }
      }

      /// <summary>
      /// Fills prov.NPI from the EDI ID table. It first looks for a row with this provider's code
      /// and no insurance, category or facility qualifiers, using ID type 2 for a provider or 4 for
      /// a referring provider. If that row's NPI is blank, it retries with ID type 1 and an empty
      /// code. NPI is left unchanged when prov is null, when the first query returns no row, or
      /// when both NPIs are blank. It uses the caller's statement.
      /// </summary>
      public void LoadProviderNPI(ContactInfo prov, DbStmt ts)
      {
         if (prov != null)
         {
            // Any ID type other than provider or referring provider fails this Require.
            Util.Require((prov.IdType == ContactInfo.IdTypeEnum.Provider) || (prov.IdType == ContactInfo.IdTypeEnum.RefProvider), "Unhandled idType in LoadProviderNPI");
            // 'top 1' with this ordering prefers a row whose NPI is non-blank and, among equal
            // rows, the one with the lowest ID.
            string sql = "select top 1 [NPI] from [" + GetEdiIdsTable() + "] where [ID Type] = " + SqlParam("idType") + " and [Code] = " + SqlParam("provCode") +
               " and isnull([Insurance Code],'') = '' and isnull([Ins Category],'') = '' and isnull([Facility Code],'') = '' order by case when isnull([NPI],'') <> '' then 1 else 2 end, [ID]";
            ts.AddPar("provCode", prov.Id);
            ts.AddPar("idType", prov.IdType == ContactInfo.IdTypeEnum.Provider ? 2 : 4);
            if (ts.Open(sql))
            {
               string npi = ts.S("NPI", "").Trim();
               if (npi != "")
               {
                  prov.NPI = npi;
               }
               else
               {
                  // Try ID type 1, code = '' (global provider record)
                  ts.AddPar("provCode", "");
                  ts.AddPar("idType", 1);
                  if (ts.Open(sql))
                  {
                     npi = ts.S("NPI", "").Trim();
                     if (npi != "")
                     {
                        prov.NPI = npi;
                     }
                  }
               }
            }
         }
      }



      #endregion

      #region Scheduler methods

      /// <summary>
      /// Parses with RoundtripKind, so a trailing 'Z' gives a UTC DateTime, an explicit offset is
      /// converted to local time, and a string with no zone stays Unspecified. The current culture
      /// applies. Null or unparsable input becomes DateTime.MinValue instead of throwing, and a
      /// plain date gives midnight of that day.
      /// </summary>
      private DateTime ISO8601ToDate(string dateStr)
      {
         DateTime outVal;
         if (!DateTime.TryParse(dateStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out outVal))
            outVal = DateTime.MinValue;
         return outVal;
      }

      /// <summary>
      /// Scheduler login. It checks the user with administrator rights required, requires the
      /// practice name, phone and e-mail to be set, then registers the token supplied by the caller
      /// with an expiry of now plus the given seconds and returns practice details as JSON.
      /// Failures still return an OK message; the JSON carries intResult 0 and a reason, while
      /// success carries intResult 1.
      /// </summary>
      [FhMethod("SCHED.SchedulerAuthenticateLogin")]
      public FhMessage SchedAuthenticateLogin(FhConnection fhCon, FhMessage req)
      {
         // Parse arguments
         var jobj = JObject.Parse(req.GetArg<string>(0));
         // Missing JSON properties read as null through the string cast.
         string guid = (string)jobj["strGUID"];
         string userName = (string)jobj["strLogin"];
         string password = (string)jobj["strPassword"];
         string clientId = (string)jobj["strClientId"];
         string token = req.GetArg<string>(1);
         double tokenExpirationSec = req.GetArg<double>(2, 0);
         // Example: 3600 seconds gives a token valid for one hour from the local time now.
         DateTime tokenExpiration = DateTime.Now.AddSeconds(tokenExpirationSec);

         JObject resultObj = new JObject();
         // Check user name and password
         if (AuthenticateUser(fhCon, userName, password, adminRequired: true) == null)
         {
            resultObj["intResult"] = 0;
            resultObj["strMessage"] = "Authentication failed";
         }
         else
         {
            // Retrieve practice info
            global::DallaLia.Model.PracticeInfo practInfo = GetPracticeInfoForCon(fhCon);
            // Any of the three fields being blank refuses the login, so the scheduler never
            // receives an unconfigured practice.
            if (practInfo == null ||
               (practInfo.Name ?? "").Trim() == "" ||
               (practInfo.Phone ?? "").Trim() == "" ||
               (practInfo.Email ?? "").Trim() == "")
            {
               resultObj["intResult"] = 0;
               resultObj["strMessage"] = "Practice is not configured. Please set practice name, phone and e-mail in practice settings";
            }
            else
            {
               // This is the only place the token is bound to a user; the other SCHED handlers
               // check it with ValidateSchedToken.
               fhCon.RegisterSchedToken(token, tokenExpiration, userName);

               resultObj["intResult"] = 1;
               resultObj["strMessage"] = "";
               resultObj["strToken"] = token;
               // Fixed API version string reported to the scheduler.
               resultObj["strApiVersion"] = "1.7";
               resultObj["strPractice"] = practInfo.Name;
               // strStreet is Street1 and Street2 joined with ', ', leaving out whichever part is
               // blank. Example: 'A' and 'B' give 'A, B'; blank and 'B' give 'B'.
               string addr = (practInfo.Address.Street1 ?? "").Trim();
               if (!String.IsNullOrWhiteSpace(practInfo.Address.Street2))
               {
                  if (addr != "")
                     addr += ", ";
                  addr += (practInfo.Address.Street2).Trim();
               }
               resultObj["strStreet"] = addr;
               resultObj["strCity"] = practInfo.Address.City;
               resultObj["strState"] = practInfo.Address.State;
               resultObj["strZip"] = practInfo.Address.Zip;
               resultObj["strPhone"] = practInfo.Phone;
               resultObj["strEmail"] = practInfo.Email;

               // Office hours go as a nested object holding StartTime and EndTime as stored.
               var hours = new JObject();
               hours["strHoursFrom"] = practInfo.StartTime;
               hours["strHoursTo"] = practInfo.EndTime;
               resultObj["strHours"] = hours;
            }
         }

         // The JSON is sent as compact text in the single response argument.
         return FhMessage.MakeResponse("OK", req.Id).PushArg(resultObj.ToString(Formatting.None));
      }

      /// <summary>
      /// Looks up a patient for the scheduler through the derived QueryPatientSched. Its result is
      /// a chart number, one of the markers '*NOAUTH' or '*TOOMANY', or null when nothing matches.
      /// </summary>
      [FhMethod("SCHED.SearchPatient")]
      public FhMessage SchedulerSearchPatient(FhConnection fhCon, FhMessage req)
      {
         // Parse arguments
         var jobj = JObject.Parse(req.GetArg<string>(0));
         string token = req.GetArg<string>(1);
         // Every SCHED call after login sends the GUID inside the JSON and the token as the second
         // argument. A null from ValidateSchedToken ends the call with P/BADTOKEN before any other
         // field is read.
         if (fhCon.ValidateSchedToken((string)jobj["strGUID"], token) == null)
            return FhMessage.MakeError(req.Id, "P", "BADTOKEN", "Invalid token");

         string firstName = (string)jobj["strFirstName"];
         string lastName = (string)jobj["strLastName"];
         // A missing or unparsable date becomes DateTime.MinValue and is passed on unchanged.
         DateTime birthDate = ISO8601ToDate((string)jobj["strDOB"]);
         string homePhone = (string)jobj["strHomePhone"];
         string cellPhone = (string)jobj["strCellPhone"];
         string zipCode = (string)jobj["strZipCode"];

         // Search by name, phone and birth
         string result = QueryPatientSched(fhCon, firstName, lastName, homePhone, cellPhone, birthDate, zipCode);
         JObject resultObj = new JObject();
         // intResult 2 separates 'no match' from refusals, which use 0.
         if (result == null)
         {
            resultObj["intResult"] = 2;
            resultObj["strMessage"] = "No matching patient found";
         }
         else if (result == "*NOAUTH")
         {
            resultObj["intResult"] = 0;
            resultObj["strMessage"] = "Patient is not authorized for online scheduling";
         }
         else if (result == "*TOOMANY")
         {
            resultObj["intResult"] = 0;
            resultObj["strMessage"] = "Patient has too many scheduled appointments";
         }
         else
         {
            resultObj["intResult"] = 1;
            resultObj["strMessage"] = "";
            resultObj["strChartNo"] = result;
         }

         return FhMessage.MakeResponse("OK", req.Id).PushArg(resultObj.ToString(Formatting.None));
      }
      
      /// <summary>
      /// Returns every insurance carrier as code and name pairs, in the order EnumInsuranceList
      /// delivers them.
      /// </summary>
      [FhMethod("SCHED.GetInsuranceCarrier")]
      public FhMessage SchedulerGetInsuranceCarrier(FhConnection fhCon, FhMessage req)
      {
         // Parse arguments
         var jobj = JObject.Parse(req.GetArg<string>(0));
         string token = req.GetArg<string>(1);
         if (fhCon.ValidateSchedToken((string)jobj["strGUID"], token) == null)
            return FhMessage.MakeError(req.Id, "P", "BADTOKEN", "Invalid token");

         var insListObj = new JArray();
         // The callback runs once per carrier and appends one object to the array.
         EnumInsuranceList(fhCon, (code, name) =>
         {
            var tmp = new JObject();
            tmp["strCarrierCode"] = code;
            tmp["strCarrierName"] = name;
            insListObj.Add(tmp);
         });

         JObject resultObj = new JObject();
         resultObj["intResult"] = 1;
         resultObj["strMessage"] = "";
         resultObj["strCarrierList"] = insListObj;
         return FhMessage.MakeResponse("OK", req.Id).PushArg(resultObj.ToString(Newtonsoft.Json.Formatting.None));
      }

      /// <summary>
      /// Provider list for the scheduler. The provider's UserId is sent as the provider code, and
      /// the middle name is cut to its first letter.
      /// </summary>
      [FhMethod("SCHED.GetProvider")]
      public FhMessage SchedulerGetProviders(FhConnection fhCon, FhMessage req)
      {
         // Parse arguments
         var jobj = JObject.Parse(req.GetArg<string>(0));
         string token = req.GetArg<string>(1);
         if (fhCon.ValidateSchedToken((string)jobj["strGUID"], token) == null)
            return FhMessage.MakeError(req.Id, "P", "BADTOKEN", "Invalid token");

         ProviderInfo[] provs = QueryProviders(fhCon);
         var provListObj = new JArray();
         foreach (var prov in provs)
         {
            JObject provObj = new Newtonsoft.Json.Linq.JObject();
            provObj["strProviderFirstName"] = prov.FirstName;
            provObj["strProviderLastName"] = prov.LastName;
            // Example: middle name 'James' gives 'J'; null or all spaces give ''.
            provObj["strProviderMiddleInitial"] = (prov.MiddleName ?? "").Trim() == "" ? "" : prov.MiddleName.Substring(0, 1);
            provObj["strProviderCode"] = prov.UserId;
            provListObj.Add(provObj);
         }

         JObject resultObj = new JObject();
         resultObj["intResult"] = 1;
         resultObj["strMessage"] = "";
         resultObj["strProviderList"] = provListObj;
         return FhMessage.MakeResponse("OK", req.Id).PushArg(resultObj.ToString(Newtonsoft.Json.Formatting.None));
      }

      /// <summary>
      /// Builds a PatientIntake from the scheduler JSON. Carrier codes are turned into carrier
      /// names from MWINS, phone fields go through a phone-formatting helper, and the birth date is
      /// rewritten as MM/dd/yyyy, whose slashes follow the current culture's date separator. An
      /// unparsable birth date becomes MinValue and is written as that date. Fields the scheduler
      /// does not send are set to empty strings.
      /// </summary>
      PatientIntake PatientIntakeFromSchedulerRequest(FhConnection fhCon, JObject reqObj)
      {
         // Look up insurance carrier names for codes
         string insName = "";
         string secondaryInsName = "";
         using (var pcon = NewPracticeCon(fhCon))
         using (var ts = pcon.NewStmt())
         {
            {
               // Null, empty and '_NEW_' (any case) are not looked up and leave the carrier name
               // empty.
               string pval = (string)reqObj["strPrimaryInsuranceCompany"];
               if (pval != null && pval != "" && String.Compare(pval, "_NEW_", ignoreCase: true) != 0)
               {
                  ts.AddPar("code", pval);
                  // A code with no MWINS row also leaves the name empty.
                  if (ts.Open("select [Name] from [MWINS] where [Code] = :code"))
                     insName = ts.S("Name", "");
               }
            }
            {
               string pval = (string)reqObj["strSecondaryInsuranceCompany"];
               if (pval != null && pval != "" && String.Compare(pval, "_NEW_", ignoreCase: true) != 0)
               {
                  ts.AddPar("code", pval);
                  // The same parameter name is added again on the same statement for the secondary
                  // carrier lookup.
                  if (ts.Open("select [Name] from [MWINS] where [Code] = :code"))
                     secondaryInsName = ts.S("Name", "");
               }
            }
         }

         // JSON properties without a ?? fallback below become null when missing; Flag is 0.
         PatientIntake intake = new PatientIntake()
         {
            AppointmentID = -1,     // No need to create an appointment - we're coming from appt scheduling
            AssignedProvider = (string)reqObj["strProvider"] ?? "",
            CellPhone = MedisoftUtil.FixPhone((string)reqObj["strCellPhone"]),
            ChartNumber = (string)reqObj["strChartNo"] ?? "",
            City = (string)reqObj["strCity"],
            ContactName = (string)reqObj["strEmergencyContact"],
            ContactPhone = "",
            Country = "",
            DateOfBirth = ISO8601ToDate((string)reqObj["strDateOfBirth"]).ToString("MM/dd/yyyy"),
            EMail = (string)reqObj["strEmail"],
            EmpCity = "",
            Employer = "",
            EmploymentStatus = (string)reqObj["strEmploymentStatus"],
            EmpState = "",
            EmpStreet1 = "",
            EmpStreet2 = "",
            EmpZipCode = "",
            Ethnicity = "",
            FirstName = (string)reqObj["strFirstName"],
            Flag = 0,
            GuarCellPhone = "",
            GuarCity = "",
            GuarCountry = "",
            GuarFirstName = (string)reqObj["strGuarantorFirstName"],
            GuarHomePhone = "",
            GuarLastName = (string)reqObj["strGuarantorLastName"],
            GuarMiddleName = "",
            GuarState = "",
            GuarStreet1 = "",
            GuarStreet2 = "",
            GuarWorkPhone = "",
            GuarZipCode = "",
            HomePhone = MedisoftUtil.FixPhone((string)reqObj["strHomePhone"]),
            Ins1City = "",
            Ins1Country = "",
            Ins1FirstName = (string)reqObj["strPrimaryInsuredFirstName"],
            Ins1LastName = (string)reqObj["strPrimaryInsuredLastName"],
            Ins1MiddleName = "",
            Ins1Name = insName,
            Ins1Relationship = "",
            Ins1State = "",
            Ins1Street1 = "",
            Ins1Street2 = "",
            Ins1ZipCode = "",
            Ins2City = "",
            Ins2Country = "",
            Ins2FirstName = (string)reqObj["strSecondaryInsuredFirstName"],
            Ins2LastName = (string)reqObj["strSecondaryInsuredLastName"],
            Ins2MiddleName = "",
            Ins2Name = secondaryInsName,
            Ins2Relationship = "",
            Ins2State = "",
            Ins2Street1 = "",
            Ins2Street2 = "",
            Ins2ZipCode = "",
            Ins3City = "",
            Ins3Country = "",
            Ins3FirstName = "",
            Ins3LastName = "",
            Ins3MiddleName = "",
            Ins3Name = "",
            Ins3Relationship = "",
            Ins3State = "",
            Ins3Street1 = "",
            Ins3Street2 = "",
            Ins3ZipCode = "",
            Language = "",
            LastName = (string)reqObj["strLastName"],
            MaritalStatus = (string)reqObj["strMaritalStatus"],
            MiddleName = "",
            Race1 = "",
            Race2 = "",
            ReferralSource = "",
            ReferringProvider = "",
            Self = "",
            Sex = (string)reqObj["strGender"],
            SocialSecurityNumber = (string)reqObj["strSocialSecurity"],
            State = (string)reqObj["strState"],
            Street1 = (string)reqObj["strStreet1"],
            Street2 = (string)reqObj["strStreet2"],
            UserCode = "",
            WorkPhone = "",
            ZipCode = (string)reqObj["strZipCode"]
         };
         return intake;
      }

      /// <summary>
      /// Checks the token, converts the JSON into an intake record and saves it as a scheduler
      /// intake along with the request's note. The reply is intResult 1 whenever the save returns
      /// without throwing.
      /// </summary>
      [FhMethod("SCHED.AddPatient")]
      public FhMessage SchedulerAddPatient(FhConnection fhCon, FhMessage req)
      {
         // Parse arguments
         var jobj = JObject.Parse(req.GetArg<string>(0));
         string token = req.GetArg<string>(1);
         if (fhCon.ValidateSchedToken((string)jobj["strGUID"], token) == null)
            return FhMessage.MakeError(req.Id, "P", "BADTOKEN", "Invalid token");

         PatientIntake intake = PatientIntakeFromSchedulerRequest(fhCon, jobj);

         string note = (string)jobj["strNote"] ?? "";

         // Save
         SavePatientIntake(fhCon, intake, fromScheduler: true, schedulerNotes: note);

         var result = new JObject();
         result["intResult"] = 1;
         result["strMessage"] = "";
         return FhMessage.MakeResponse("OK", req.Id).PushArg(result.ToString(Newtonsoft.Json.Formatting.None));
      }

      /// <summary>
      /// Update takes the same path as add, including the token check and the save call.
      /// </summary>
      [FhMethod("SCHED.UpdatePatient")]
      public FhMessage SchedulerUpdatePatient(FhConnection fhCon, FhMessage req)
      {
         return SchedulerAddPatient(fhCon, req);
      }

      /// <summary>
      /// Returns every appointment reason as code and description pairs, in the order
      /// EnumAppointmentReasonList delivers them.
      /// </summary>
      [FhMethod("SCHED.GetReasonCode")]
      public FhMessage SchedulerGetReasonCode(FhConnection fhCon, FhMessage req)
      {
         // Parse arguments
         var jobj = JObject.Parse(req.GetArg<string>(0));
         string token = req.GetArg<string>(1);
         if (fhCon.ValidateSchedToken((string)jobj["strGUID"], token) == null)
            return FhMessage.MakeError(req.Id, "P", "BADTOKEN", "Invalid token");

         var reasonListObj = new JArray();
         EnumAppointmentReasonList(fhCon, (code, name) =>
         {
            var tmp = new JObject();
            tmp["strReasonCode"] = code;
            tmp["strReasonDescription"] = name;
            reasonListObj.Add(tmp);
         });

         JObject resultObj = new JObject();
         resultObj["intResult"] = 1;
         resultObj["strMessage"] = "";
         resultObj["strReasonList"] = reasonListObj;
         return FhMessage.MakeResponse("OK", req.Id).PushArg(resultObj.ToString(Newtonsoft.Json.Formatting.None));
      }

      /// <summary>
      /// Computes free slots for one provider between two dates. Slot length is the reason's
      /// default interval, and the daily window comes from GetScheduleTimeRange. The walk starts at
      /// the first date plus the window start: a free slot is recorded and the walk moves on by one
      /// interval; a clash jumps to the end of the last overlapping appointment; a slot that would
      /// run past the day's end moves to the next day's start.
      /// </summary>
      [FhMethod("SCHED.GetAvailableAppointment")]
      public FhMessage SchedulerGetAvailableAppointment(FhConnection fhCon, FhMessage req)
      {
         // Parse arguments
         var jobj = JObject.Parse(req.GetArg<string>(0));
         string token = req.GetArg<string>(1);
         if (fhCon.ValidateSchedToken((string)jobj["strGUID"], token) == null)
            return FhMessage.MakeError(req.Id, "P", "BADTOKEN", "Invalid token");

         string firstDate = (string)jobj["strDate1"];
         string lastDate = (string)jobj["strDate2"];
         string provider = (string)jobj["strProvider"];
         string reason = (string)jobj["strReason"];

         var timeRange = GetScheduleTimeRange(fhCon);
         // Schedule times are HHMM integers. Example: 830 becomes 8*60+30 = 510 minutes, and 1730
         // becomes 17*60+30 = 1050.
         int startMinutes = (timeRange[0] / 100 * 60) + (timeRange[0] % 100);
         int endMinutes = (timeRange[1] / 100 * 60) + (timeRange[1] % 100);
         // Slot length in minutes for the requested reason.
         int intervalMinutes = GetDefaultAppointmentInterval(fhCon, reason);

         // ISO8601ToDate gives midnight for a plain date, so adding minutes sets the clock time.
         // Example: the first date plus 510 minutes starts the search at 08:30.
         DateTime startDate = ISO8601ToDate(firstDate).AddMinutes(startMinutes);
         DateTime endDate = ISO8601ToDate(lastDate).AddMinutes(endMinutes);
         
         // Query existing appointments in whole date range
         var existingAppointments = QueryAppointments(fhCon, new[] { provider }, null, startDate, endDate);

         // Loop over intervals - make available interval dictionary (key = date)
         var availabilityMap = new Dictionary<DateTime, List<TimeSpan>>();
         DateTime slotStartDt = startDate;
         while (true)
         {
            DateTime slotEndDt = slotStartDt.AddMinutes(intervalMinutes);
            // A slot must end by endDate, and the walk stops at the first slot that would not.
            // Example: window end 17:30 on the last day with 30-minute slots makes 17:00 the last
            // slot checked.
            if (slotEndDt > endDate)
               break;
            Log.Debug(fhCon.LogTag, "=> checking slot {0} - {1}", slotStartDt, slotEndDt);

            // Find existing appointments that overlap this slot
            var overlaps = existingAppointments.Where(appt => appt.StartDateTime < slotEndDt && appt.EndDateTime > slotStartDt).ToArray();
            // The overlap test is half-open: an appointment that ends exactly at the slot start,
            // or starts exactly at its end, does not block the slot. Example: an appointment
            // 9:00-9:30 leaves the slot 9:30-10:00 free.
            if (overlaps.Length == 0)
            {
               // Free slots are grouped by calendar date, with each day's list created on its
               // first free slot.
               if (!availabilityMap.ContainsKey(slotStartDt.Date))
                  availabilityMap[slotStartDt.Date] = new List<TimeSpan>();
               availabilityMap[slotStartDt.Date].Add(slotStartDt.TimeOfDay);

               // No overlap; continue at next interval
               slotStartDt = slotStartDt.AddMinutes(intervalMinutes);
               Log.Debug(fhCon.LogTag, "=> slot available - restart at {0}", slotStartDt);
            }
            else
            {
               // Overlap; continue after end of colliding appointment
               slotStartDt = overlaps.Last().EndDateTime;
               // Example: with 30-minute slots and an appointment 9:10-9:40, the 9:00 slot
               // collides and the next slot tried starts at 9:40, not 9:30.
               Log.Debug(fhCon.LogTag, "=> collision - restart at {0}", slotStartDt);
            }

            // If the slot would end after end of day in schedule, go to next day
            if (slotStartDt.TimeOfDay.TotalMinutes + intervalMinutes > endMinutes)
            {
               // Example: window end 1050 minutes (17:30) and 45-minute slots. A slot starting at
               // 16:50 (1010 minutes) would end at 1055, so the walk moves to the next day at the
               // window start.
               slotStartDt = slotStartDt.Date.AddDays(1).AddMinutes(startMinutes);
               Log.Debug(fhCon.LogTag, "=> Moved to next day: {0}", slotStartDt.ToString());
            }
         }

         // Construct results array
         JObject resultObj = new JObject();
         resultObj["intResult"] = 1;
         resultObj["strMessage"] = "";
         var apptList = new JArray();
         // Days with no free slot are left out of the result.
         foreach (var dayAvail in availabilityMap)
         {
            JObject dateObj = new JObject();
            // Each day becomes {strDate: yyyy-MM-dd, strTime: [hh:mm, ...]}. On a TimeSpan, 'hh'
            // is the hour component 00-23, so 14:30 stays '14:30'.
            dateObj["strDate"] = dayAvail.Key.ToString("yyyy-MM-dd");
            JArray timesObj = new JArray();
            foreach (var time in dayAvail.Value)
               timesObj.Add(time.ToString("hh\\:mm"));
            dateObj["strTime"] = timesObj;
            apptList.Add(dateObj);
         }
         resultObj["strAvailability"] = apptList;
         Log.Debug(fhCon.LogTag, "=> Result: {0}", resultObj.ToString(Formatting.None));
         return FhMessage.MakeResponse("OK", req.Id).PushArg(resultObj.ToString(Newtonsoft.Json.Formatting.None));
      }
      
      /// <summary>
      /// Creates an appointment from the scheduler JSON. Its length is the reason's default
      /// interval, the status code is '0' and the creating user is 'HL7User'.
      /// </summary>
      [FhMethod("SCHED.AddAppointment")]
      public FhMessage SchedulerAddAppointment(FhConnection fhCon, FhMessage req)
      {
         // Parse arguments
         var jobj = JObject.Parse(req.GetArg<string>(0));
         string token = req.GetArg<string>(1);
         if (fhCon.ValidateSchedToken((string)jobj["strGUID"], token) == null)
            return FhMessage.MakeError(req.Id, "P", "BADTOKEN", "Invalid token");

         string provider = (string)jobj["strProvider"];
         string chartNo = (string)jobj["strChartNo"];
         string name = (string)jobj["strName"];
         DateTime date = ISO8601ToDate((string)jobj["strDate"]);
         string time = (string)jobj["strTime"];
         string reason = (string)jobj["strReason"];
         string note = (string)jobj["strNote"];
         string cellphone = (string)jobj["strPhone"];

         // strTime is read by position: characters 0-1 are hours and 3-4 are minutes, and the
         // separator at index 2 is not checked. Example: '09:15' gives 9*60+15 = 555 minutes after
         // midnight of strDate. Shorter or non-numeric text throws.
         int startMinutes = (int.Parse(time.Substring(0, 2)) * 60) + int.Parse(time.Substring(3, 2));
         date = date.AddMinutes(startMinutes);

         var appt = new global::DallaLia.Model.AppointmentInfo()
         {
            ChartNo = chartNo,
            LengthMinutes = GetDefaultAppointmentInterval(fhCon, reason),
            Note = note,
            PatientName = name,
            Provider = new ContactInfo { Id = provider, IdType = ContactInfo.IdTypeEnum.Provider },
            ReasonCode = reason,
            StartDateTime = date,
            Phone = cellphone,
            UserId = "HL7User",
            StatusCode = "0"
         };
         // Any exception from the derived CreateAppointmentSched propagates, so reaching the reply
         // below means it returned normally.
         CreateAppointmentSched(fhCon, appt);

         JObject resultObj = new JObject();
         resultObj["intResult"] = 1;
         resultObj["strMessage"] = "";
         return FhMessage.MakeResponse("OK", req.Id).PushArg(resultObj.ToString(Newtonsoft.Json.Formatting.None));
      }
      #endregion

      #endregion

      #region Static methods

      /// <summary>
      /// Formats only when arguments are given, so a message containing literal braces with no args
      /// is thrown as is. Example: Throw("Missing {0}", "PID") throws 'Missing PID'.
      /// </summary>
      public static void Throw(string fmt, params object[] args)
      {
         if (args != null && args.Length > 0)
            fmt = String.Format(fmt, args);
         throw new Exception(fmt);
      }

      #endregion

      #region Dispatch and trigger methods

      /// <summary>
      /// Entry point for one request. It sets the thread-static Authenticated flag from whether the
      /// request's session ID has a registered mobile session, then routes through
      /// FhMethodAttribute.Call. The flag must be set before the handler runs because the MOBILE
      /// handlers require it, and as a ThreadStatic it applies only to the thread doing this
      /// dispatch.
      /// </summary>
      public FhMessage DispatchMessage(FhConnection fhCon, FhMessage req)
      {
         Log.Info(fhCon.LogTag, "DispatchMessage ({0})", req.Type);
         // Recomputed on every dispatch, so a value left by an earlier request on the same thread
         // is overwritten.
         Authenticated = fhCon.GetMobileSession(req.SessionId) != null;
         return FhMethodAttribute.Call(this, fhCon, req);
      }

      /// <summary>
      /// Chooses the patient or the appointment builder by the trigger's table type; any other type
      /// throws. Either builder may return null after setting the trigger's status, meaning there
      /// is nothing to send.
      /// </summary>
      public HL7Message CreateHL7ForTrigger(FhConnection fhCon, TriggerRec tr)
      {
         HL7Message msg;
         if (tr.TableType == TriggerRec.TableTypeEnum.Patient)
            msg = MakePatientHL7(fhCon, tr);
         else if (tr.TableType == TriggerRec.TableTypeEnum.Appointment)
            msg = MakeAppointmentHL7(fhCon, tr);
         else
            throw new NotImplementedException(String.Format("FhCoreBase:CreateHL7ForTrigger - Unhandled table '{0}'", tr.TableType));
         return msg;
      }

      /// <summary>
      /// Get the next trigger record waiting to be sent, marking records for disabled tables as ignored
      /// </summary>
      public TriggerRec GetNextTrigger(FhConnection fhCon)
      {
         // Takes the trigger row with the lowest Id whose status is R or T. Rows for a table whose
         // sending is turned off, or for any other table type, are marked Ignored and the query
         // runs again. The result is the first row that will be sent, or null when none remain.
         using (var con = NewPracticeCon(fhCon))
         using (var ts = con.NewStmt())
         {
            while (true)
            {
               // Each pass reopens the query, which relies on the Ignored status no longer
               // matching the R/T filter, so an ignored row is not picked up again.
               if (!ts.Open("select top 1 [Id], [Stamp], [TableType], [KeyValue], [Action], [Status], [Values] from [MSLSVC_Trigger] where [Status] in ('R', 'T') order by [Id]"))
                  return null;

               bool ignore = false;
               string tableType = ts.S("TableType");
               // Table type names are compared case-insensitively.
               if (String.Compare(tableType, "Patient", true) == 0)
               {
                  if (!fhCon.Cfg.HL7SendPatients)
                     ignore = true;
               }
               else if (String.Compare(tableType, "Appointment", true) == 0)
               {
                  if (!fhCon.Cfg.HL7SendAppointments)
                     ignore = true;
               }
               else
                  ignore = true;

               if (!ignore)
                  break;

               Log.Debug(fhCon.LogTag, "FhCoreBase:GetNextTrigger - Ignoring trigger record {0} for table type '{1}'", ts.I("Id"), tableType);
               // Marks the row through the same statement, which the next pass reopens; the error
               // message is set to null.
               SetTriggerStatus(ts, ts.I("Id"), TriggerRec.StatusEnum.Ignored);
            }

            var action = TriggerRec.DbToActionEnum(ts.S("Action"));
            // S_EmptyDict is shared by every trigger that has no values, so one addition would
            // show up in all of them; this check stops the run if it has been changed.
            Util.Require(S_EmptyDict.Count == 0, "S_EmptyDict modified");
            // Non-empty values get a new case-insensitive dictionary, so 'User' and 'user' name
            // the same entry.
            var values = String.IsNullOrWhiteSpace(ts.S("Values")) ? S_EmptyDict : new Dictionary<string, TriggerRec.ValuePair>(StringComparer.OrdinalIgnoreCase);
            if (!String.IsNullOrWhiteSpace(ts.S("Values")))
            {
               // Triples of name, old value, new value
               string[] parts = ts.S("Values").Split(new char[] { '\u000B' });
               // Values is a VT-separated run of name, old value, new value triples. Example:
               // 'User VT a VT b' gives values['User'] with old 'a' and new 'b'. Parsing stops at
               // an empty name, and a repeated name keeps its last triple.
               for (int n = 0; n < parts.Length && parts[n] != ""; n += 3)
                  values[parts[n]] = new TriggerRec.ValuePair { OldValue = parts[n + 1], NewValue = parts[n + 2] };
            }

            // Every field is read from the row still current on the statement after the loop.
            return new TriggerRec
            {
               Action = action,
               Id = ts.I("Id"),
               KeyValue = ts.S("KeyValue"),
               Stamp = ts.T("Stamp"),
               Status = TriggerRec.DbToStatusEnum(ts.S("Status")),
               TableType = TriggerRec.DbToTableTypeEnum(ts.S("TableType")),
               Values = values
            };
         }
      }

      /// <summary>
      /// Opens its own connection, for callers that do not already hold a statement.
      /// </summary>
      public void SetTriggerStatus(FhConnection fhCon, TriggerRec tr, TriggerRec.StatusEnum status, string errorMsg = null)
      {
         using (var con = NewPracticeCon(fhCon))
         using (var ts = con.NewStmt())
         {
            SetTriggerStatus(ts, tr.Id, status, errorMsg);
         }
      }

      /// <summary>
      /// Writes the status and ErrorMsg together, so a call without a message sets ErrorMsg from a
      /// null parameter and replaces any earlier error text.
      /// </summary>
      private void SetTriggerStatus(DbStmt s, int triggerId, TriggerRec.StatusEnum status, string errorMsg = null)
      {
         s.AddPar("id", triggerId);
         s.AddPar("status", TriggerRec.StatusEnumToDb(status));
         string sql = "update [MSLSVC_Trigger] set [Status]=" + SqlParam("status");
         s.AddPar("errMsg", errorMsg);
         sql += ", [ErrorMsg]=" + SqlParam("errMsg");
         sql += " where [Id]=" + SqlParam("id");
         s.Exec(sql);
      }

      #endregion

      #region SQL helpers

      /// <summary>
      /// Begins an insert or update. AddFld then appends fields and parameters and EndSql closes
      /// the statement; all three share one statement so parameter numbering stays in step.
      /// Example: an insert into T with fields A and B builds 'insert into [T]([A],[B])
      /// values(:p0,:p1)' when SqlParamChar is ':'.
      /// </summary>
      protected StringBuilder StartSql(bool isInsert, string tableName)
      {
         StringBuilder sql = new StringBuilder();
         if (isInsert)
            sql.AppendFormat("insert into [{0}](", tableName);
         else
            sql.AppendFormat("update [{0}] set ", tableName);
         return sql;
      }

      /// <summary>
      /// For an insert, writes one placeholder per parameter already on the statement, p0 to pN-1,
      /// so only AddFld may have added parameters before this call. For an update, adds a 'key'
      /// parameter and a where clause comparing keyField with it.
      /// </summary>
      protected void EndSql(bool isInsert, DbStmt s, StringBuilder sql, string keyField, object keyVal)
      {
         if (isInsert)
         {
            sql.Append(") values(");
            // The placeholder count comes from GetPars, matching AddFld's p0, p1, ... naming.
            for (int i = 0; i < s.GetPars().Count; i++)
               sql.AppendFormat("{0}{1}p{2}", i == 0 ? "" : ",", SqlParamChar, i);
            sql.Append(")");
            return;
         }
         s.AddPar("key", keyVal);
         // Example: keyField 'Id' with ':' gives ' where [Id] = :key'.
         sql.AppendFormat(" where [{0}] = {1}key", keyField, SqlParamChar);
      }

      /// <summary>
      /// A null value is skipped entirely, adding neither a column nor a parameter, so the column
      /// is left out of the insert or the update. The parameter is named p plus the current
      /// parameter count, so numbering follows the order of non-null fields. The leading comma also
      /// depends on that count, so the statement must start with no parameters.
      /// </summary>
      protected void AddFld(bool isInsert, DbStmt s, StringBuilder sql, string fieldName, object value)
      {
         if (value == null)
            return;
         if (isInsert)
            sql.AppendFormat("{0}[{1}]", s.GetPars().Count == 0 ? "" : ",", fieldName);
         else
            sql.AppendFormat("{0}[{1}]={2}p{3}", s.GetPars().Count == 0 ? "" : ",", fieldName, SqlParamChar, s.GetPars().Count);
         // Added after the SQL text is appended, so the count used in the text is this parameter's
         // own index.
         s.AddPar("p" + s.GetPars().Count.ToString(), value);
      }

      /// <summary>
      /// Cuts a non-null string longer than maxLen to its first maxLen characters; null passes
      /// through unchanged.
      /// </summary>
      protected void AddPar(DbStmt s, string parName, string value, int maxLen)
      {
         if (value != null && value.Length > maxLen)
            value = value.Substring(0, maxLen);
         AddPar(s, parName, value);
      }

      /// <summary>
      /// Looks up the limit by parameter name; a name not in the map gets int.MaxValue, which means
      /// no truncation. The map itself must not be null.
      /// </summary>
      protected void AddPar(DbStmt s, string parName, string value, Dictionary<string, int> maxLenMap)
      {
         int maxLen = maxLenMap.ContainsKey(parName) ? maxLenMap[parName] : int.MaxValue;
         AddPar(s, parName, value, maxLen);
      }

      /// <summary>
      /// Direct pass-through; the string overloads end here after truncation.
      /// </summary>
      protected static void AddPar(DbStmt s, string parName, object value)
      {
         s.AddPar(parName, value);
      }

      /// <summary>
      /// Returns the element at ix, or null when ix is not in 1 to Count-1, so index 0 also gives
      /// null. For sequences that are not lists, Count and ElementAt each walk the sequence.
      /// </summary>
      protected string Elem(IEnumerable<string> vals, int ix)
      {
         if (ix <= 0 || ix >= vals.Count())
            return null;
         return vals.ElementAt(ix);
      }

      /// <summary>
      /// Return the code if it's in the dropdown list, otherwise the dropdown's default code
      /// </summary>
      protected string FixupCode(PickerOption[] ddEnum, string code)
      {
         // Trims the code and keeps it if it is an exact, case-sensitive ID in the dropdown;
         // otherwise returns the default registered for that dropdown. DropdownDefaults is keyed
         // by array reference, so the same array object from DropdownLists must be passed. An
         // unregistered dropdown is logged and the trimmed code is returned unchanged. Example: '
         // M ' with an option 'M' gives 'M'.
         code = (code ?? "").Trim();
         if (ddEnum.Any(e => e.ID == code))
            return code;
         if (!DropdownDefaults.ContainsKey(ddEnum))
         {
            Log.Error(Log.NO_CON, "FhCoreBase:FixupCode - Unhandled dropdown!");
            return code;
         }
         return DropdownDefaults[ddEnum];
      }

      #endregion

      #endregion

      #region Membership

      /// <summary>
      /// The third failed mobile login from one device in a row starts a lockout.
      /// </summary>
      const int MaxAuthAttempts = 3;
      /// <summary>
      /// The lockout lasts 60 minutes from the failure that triggered it.
      /// </summary>
      const int LockoutMinutes = 60;

      /// <summary>
      /// Static, so it serializes template and form file access across all core objects in the
      /// process.
      /// </summary>
      static object FileXferLock = new object();        // lock on this during file read/write

      /// <summary>
      /// Static and per-thread, so every object on a thread sees the same value. DispatchMessage
      /// sets it before each handler, and MobileCalvezaAuth sets it again after a login attempt. It
      /// starts false on each thread.
      /// </summary>
      [ThreadStatic]
      internal static bool Authenticated;    // the request being dispatched on this thread comes from a signed-in mobile session

      /// <summary>
      /// Failed-attempt count and lockout end for one device, kept in LockoutRecs by device ID.
      /// Expires stays MinValue until the attempt limit is reached.
      /// </summary>
      internal class LockoutRec
      {
         internal int Attempts;
         internal DateTime Expires;
      }

      /// <summary>
      /// Static and shared by all connections; every access to the dictionary takes a lock on it. A
      /// device's entry is removed only on a successful login from that device.
      /// </summary>
      static Dictionary<string, LockoutRec> LockoutRecs = new Dictionary<string, LockoutRec>();

      /// <summary>
      /// Shared empty value map handed out for triggers with no values; it must stay empty, and
      /// GetNextTrigger checks that.
      /// </summary>
      static readonly Dictionary<string, TriggerRec.ValuePair> S_EmptyDict = new Dictionary<string, TriggerRec.ValuePair>();

      /// <summary>
      /// Cookie lifetime: ten seconds.
      /// </summary>
      const long TEST_COOKIE_EXPIRATION_MS = 10000;
      /// <summary>
      /// Per-object map from API key plus cookie to issue time in local ticks; every access locks
      /// on the map itself.
      /// </summary>
      private Dictionary<string, long> TestCookies = new Dictionary<string, long>();

      internal char SqlParamChar;

      /// <summary>
      /// Maximum string lengths by parameter name for ImportTransaction. It must contain '*icdCode'
      /// and '*icdDesc', and nothing here assigns it.
      /// </summary>
      public Dictionary<string, int> ClaimFieldLengths;

      /// <summary>
      /// Picker lists sent to mobile clients and used for race and relationship lookups; null until
      /// assigned.
      /// </summary>
      public PatientDropDownLists DropdownLists = null;

      /// <summary>
      /// Default code per dropdown array, matched by array reference in the code check before the
      /// membership section.
      /// </summary>
      public Dictionary<PickerOption[], string> DropdownDefaults = null;

      #region Accessor functions

      /// <summary>
      /// Get a connection (return value of NewPracticeCon) to the DB for the specified path. The database may
      /// not exist.
      /// </summary>
      public abstract DbCon NewPracticeCon(int logTag, string dbPath, bool enableDebugLogging = true);
      
      /// <summary>
      /// Canonicalize the text "cargo" and return a hashed value based on it. If shared==true, include database
      /// serial number in the key so that the same practice DB will always return the same key. If false, no
      /// serial number is used.
      /// </summary>
      public abstract string GetHashKey(bool shared, string cargo);

      /// <summary>
      /// Get product's version string or "?"
      /// </summary>
      public abstract string GetProductVersion();

      /// <summary>
      /// Returns parsed version of MSLSVC_V field in MSLSVC_GT or zero if there's a problem.
      /// </summary>
      public abstract decimal GetPracticeDbVersion(FhConnection fhCon);

      /// <summary>
      /// Read practice information from the practice database
      /// </summary>
      public abstract global::DallaLia.Model.PracticeInfo GetPracticeInfo(int logTag, DbStmt ts);

      /// <summary>
      /// Get product name (used as vendor ID for HL7)
      /// </summary>
      public abstract string GetProductName();

      /// <summary>
      /// Get the full path of the installation directory for this program
      /// </summary>
      public abstract string GetProductDirectory();

      /// <summary>
      /// Must return true when an exclusive lock on the table can be taken through con.
      /// RunPracticeDbScripts skips a script and reports failure when this returns false.
      /// </summary>
      public abstract bool CheckTableLock(DbCon con, string tableName);

      /// <summary>
      /// Call a function once for each database identifier path
      /// </summary>
      public abstract void EnumSharedDbPractices(Action<string> func);

      /// <summary>
      /// Find patient info
      /// </summary>
      public abstract global::DallaLia.Model.PatientInfo QueryPatientInfo(FhConnection fhCon, string chartNumber, bool includeInsurance);

      /// <summary>
      /// A null result makes MakeAppointmentHL7 mark the trigger as a permanent error.
      /// </summary>
      public abstract global::DallaLia.Model.AppointmentInfo QueryAppointmentInfo(FhConnection fhCon, int appointmentId);

      /// <summary>
      /// Core-specific version of identifying path, such as UNC pathname, database pathname, or CALVEZA connect string.
      /// Just for logging purposes.
      /// </summary>
      public abstract string GetDatabaseNameForDbPath(string dbPath);

      /// <summary>
      /// Iterate over each enum insurance entry in order; first parm is code, second is description
      /// </summary>
      public abstract void EnumInsuranceList(FhConnection fhCon, Action<string, string> func);
      
      /// <summary>
      /// Iterate over each appt reason entry in database; first parm is code, second is description
      /// </summary>
      public abstract void EnumAppointmentReasonList(FhConnection fhCon, Action<string, string> func);

      /// <summary>
      /// Client can be expecting certain database fields after MSLSVC initializes a particular database. Create the
      /// required data structures now if needed.
      /// </summary>
      public abstract void OnDbPathRegistered(int logTag, string dbPath);

      /// <summary>
      /// Called on pause/resume - might need to turn off network ports
      /// </summary>
      public abstract void OnPauseResume(bool state);

      /// <summary>
      /// Convert phone number from DB to mobile app/HL7 format (empty if invalid)
      /// </summary>
      public abstract string DbToPhone(string dbPhone);

      /// <summary>
      /// Convert phone number from other format to phone number that can be stored in practice DB. If DbToPhone(Phone2DB(x)) == "",
      /// the number is invalid.
      /// </summary>
      public abstract string PhoneToDb(string phone);

      /// <summary>
      /// Table that contains ID codes and NPI numbers, etc.
      /// </summary>
      public abstract string GetEdiIdsTable();

      /// <summary>
      /// Check whether appointment reason is active
      /// </summary>
      public abstract bool IsAppointmentReasonActive(FhConnection fhCon, string reasonCode);

      /// <summary>
      /// Return enum value for the running core type
      /// </summary>
      public abstract SystemEnum GetProductEnum();

      #endregion

      /// <summary>
      /// Check user credentials; returns user ID or null
      /// </summary>
      public abstract string AuthenticateUser(FhConnection fhCon, string identity1, string identity2, bool adminRequired);

      #region Appointments

      /// <summary>
      /// The mobile variant feeds MOBILE.GET.APPOINTMENTS.
      /// </summary>
      public abstract ELLERA.Common.Models.AppointmentInfo[] QueryAppointmentsMobile(FhConnection fhCon, string[] providers, string[] resources, DateTime startDate, DateTime endDate);
      /// <summary>
      /// Feeds the scheduler availability search, which reads only each appointment's start and end
      /// times.
      /// </summary>
      public abstract ELLERA.Common.Models.AppointmentInfo[] QueryAppointments(FhConnection fhCon, string[] providers, string[] resources, DateTime startDate, DateTime endDate);
      
      /// <summary>
      /// Get details about an appointment (orders, etc.)
      /// </summary>
      public abstract AppointmentDetail QueryAppointmentDetail(FhConnection fhCon, int appointmentId);
      
      /// <summary>
      /// Lock appointment record. Returns appointment info and null, or null and error code (e.g., "LOCKED").
      /// </summary>
      public abstract Tuple<ELLERA.Common.Models.AppointmentInfo, string> MobileLockAppointment(FhConnection fhCon, string mobileSessionId, int appointmentId);
      
      /// <summary>
      /// Unlock appointment record for currently authenticated user (as provided by authenticate method). Ignore if locked by other user. Ignore if appointment does not exist.
      /// </summary>
      public abstract void MobileUnlockAppointment(FhConnection fhCon, string mobileSessionId, int appointmentId);

      /// <summary>
      /// Create a new appointment using the next available ID
      /// </summary>
      public abstract int CreateAppointmentMobile(FhConnection fhCon, FhConnection.MobileSession ses, ELLERA.Common.Models.AppointmentInfo appt, string apptNote);
      /// <summary>
      /// Called when the incoming appointment ID is not 0; ID 0 goes to CreateAppointmentMobile
      /// instead.
      /// </summary>
      public abstract void UpdateAppointmentMobile(FhConnection fhCon, FhConnection.MobileSession ses, ELLERA.Common.Models.AppointmentInfo appt, string apptNote);

      /// <summary>
      /// Returns an error code, or null or empty on success; MOBILE.DELETE.APPOINTMENT sends a
      /// non-empty result as the error code.
      /// </summary>
      public abstract string DeleteAppointment(FhConnection fhCon, int apptId, string id1);

      #endregion

      /// <summary>
      /// Used by both the scheduler provider list and MOBILE.GET.PROVIDERS.
      /// </summary>
      public abstract ProviderInfo[] QueryProviders(FhConnection fhCon);
      public abstract FacilityInfo[] QueryFacilities(FhConnection fhCon);
      public abstract ResourceInfo[] QueryResources(FhConnection fhCon);
      public abstract List<AppointmentReason> QueryAppointmentReasons(FhConnection fhCon);
      public abstract PatientDetail QueryPatientDetail(FhConnection fhCon, string chartNo);
      public abstract ELLERA.Common.Models.PatientInfo[] QueryPatientsMobile(FhConnection fhCon, string searchCriteria);
      public abstract ELLERA.Common.Models.PatientInfo[] QueryDupPatientsMobile(FhConnection fhCon, ELLERA.Common.Models.PatientInfo searchCriteria);
      public abstract PatientIntake QueryPatientIntake(FhConnection fhCon, string chartNumber);
      /// <summary>
      /// The SCHED add path passes fromScheduler true with the request's note; the mobile path
      /// passes false.
      /// </summary>
      public abstract void SavePatientIntake(FhConnection fhCon, PatientIntake data, bool fromScheduler, string schedulerNotes = "");
      public abstract DiagnosisCode[] QueryDiagnosisCodes(FhConnection fhCon, string searchCriteria);
      public abstract ProcedureCode[] QueryProcedureCodes(FhConnection fhCon, string searchCriteria);
      public abstract ELLERA.Common.Models.PatientInfo CreatePatient(FhConnection fhCon, ELLERA.Common.Models.PatientInfo newPat);

      /// <summary>
      /// A null result means no PIN is set, which MOBILE.IS.PIN.SET reports as false.
      /// </summary>
      public abstract string GetMobilePin(FhConnection fhCon, string userId);
      public abstract void SetMobilePin(FhConnection fhCon, string userId, string pin);
      public abstract void CreateBilling(FhConnection fhCon, BillingPost billing);

      public abstract CaseInfo[] QueryCases(FhConnection fhCon, string chartId);
      public abstract DiagnosisCode[] QueryPatientDiagnosisCodes(FhConnection fhCon, string id);

      #region HL7 mapping

      /// <summary>
      /// PID-8 keeps only M or F from this mapping, while GT1-9 and IN1-43 take it unfiltered.
      /// </summary>
      public abstract string DbToHL7_Sex(string from);
      public abstract HL7Message.CE DbToHL7_MaritalStatus(string from);
      public abstract HL7Message.CE DbToHL7_InsRelationship(string from);
      /// <summary>
      /// Guarantor relationship mapping may differ by EhrType; insured relationship mapping does
      /// not take one.
      /// </summary>
      public abstract HL7Message.CE DbToHL7_RpRelationship(string from, EhrType ehr);
      public abstract HL7Message.CE DbToHL7_EmpStatus(string from);
      public abstract HL7Message.CE DbToHL7_ApptStatus(string from);

      /// <summary>
      /// HL7 event type for an appointment trigger, or null to ignore the trigger
      /// </summary>
      public abstract string AppointmentTriggerToHL7EventType(int logTag, TriggerRec tr);
      public abstract void EnumHL7ExportPatients(FhConnection fhCon, bool excludeDead, bool excludeInactive, DateTime lastSeenAfter, Action<string> func);
      public abstract void EnumHL7ExportAppointments(FhConnection fhCon, Action<int, string> func);

      /// <summary>
      /// Maps a one-character race code to a CE in the CDCREC system. Blank input and '7' give an
      /// empty CE, and any unlisted code gets the same value as 'E'. The match is case-sensitive,
      /// so 'a' counts as unlisted.
      /// </summary>
      public static HL7Message.CE DbToHL7_Race(string from)
      {
         if (String.IsNullOrWhiteSpace(from))
            return new HL7Message.CE();
         switch (from)
         {
            case "A": return new HL7Message.CE("2028-9", "Asian", "CDCREC");
            case "B": return new HL7Message.CE("2054-5", "Black or African American", "CDCREC");
            case "I": return new HL7Message.CE("1002-5", "American Indian or Alaska Native", "CDCREC");
            case "P": return new HL7Message.CE("2076-8", "Native Hawaiian or Other Pacific Islander", "CDCREC");
            case "W": return new HL7Message.CE("2106-3", "White", "CDCREC");
            case "E": return new HL7Message.CE("2131-1", "Other", "CDCREC");
            case "7": return new HL7Message.CE();         // patient declined to answer
            default: return new HL7Message.CE("2131-1", "Other", "CDCREC");        // use the catch-all
         }
      }
      /// <summary>
      /// Maps an ethnicity code to a CE in HL70189. Blank input and '7' give an empty CE; any other
      /// unlisted code, lower case included, becomes U/Unknown.
      /// </summary>
      public static HL7Message.CE DbToHL7_Ethnicity(string from)
      {
         if (String.IsNullOrWhiteSpace(from))
            return new HL7Message.CE();
         switch (from)
         {
            case "H": return new HL7Message.CE("H", "Hispanic or Latino", "HL70189");
            case "N": return new HL7Message.CE("N", "Not Hispanic or Latino", "HL70189");
            case "7": return new HL7Message.CE();         // patient declined to answer
            default: return new HL7Message.CE("U", "Unknown", "HL70189");
         }
      }

      /// <summary>
      /// Add, Update and Delete follow trigger actions. BulkLoad has no trigger action and sets
      /// MSH-11.2 to 'I' instead of 'T'.
      /// </summary>
      internal enum HL7Mode
      {
         Add, Update, Delete, BulkLoad
      }

      /// <summary>
      /// Maps the trigger action one-to-one to a mode; any other action throws.
      /// </summary>
      HL7Mode HL7ModeForTrigger(TriggerRec tr)
      {
         if (tr.Action == TriggerRec.ActionEnum.Insert)
            return HL7Mode.Add;
         else if (tr.Action == TriggerRec.ActionEnum.Update)
            return HL7Mode.Update;
         else if (tr.Action == TriggerRec.ActionEnum.Delete)
            return HL7Mode.Delete;
         else
            throw new NotImplementedException(String.Format("HL7ModeForTrigger - unhandled trigger action '{0}'", tr.Action.ToString()));
      }

      /// <summary>
      /// Convert contact language to ISO6392 format string
      /// </summary>
      HL7Message.CE DbToISO6392_Language(string from)
      {
         // Matches on the lower-cased, trimmed name, so ' Spanish ' gives 'spa'. Cantonese and
         // Mandarin both map to 'chi', and both spellings of Ukrainian are accepted. 'other',
         // blank input and any unlisted language give an empty CE.
         if (String.IsNullOrWhiteSpace(from))
            return new HL7Message.CE();
         from = from.ToLower().Trim();
         var codeSys = "ISO6392";
         switch (from)
         {
            case "arabic": return new HL7Message.CE("ara", "Arabic", codeSys);
            case "cantonese": return new HL7Message.CE("chi", "Chinese", codeSys);
            case "english": return new HL7Message.CE("eng", "English", codeSys);
            case "french": return new HL7Message.CE("fre", "French", codeSys);
            case "german": return new HL7Message.CE("ger", "German", codeSys);
            case "hindi": return new HL7Message.CE("hin", "Hindi", codeSys);
            case "italian": return new HL7Message.CE("ita", "Italian", codeSys);
            case "japanese": return new HL7Message.CE("jpn", "Japanese", codeSys);
            case "korean": return new HL7Message.CE("kor", "Korean", codeSys);
            case "mandarin": return new HL7Message.CE("chi", "Chinese", codeSys);
            case "persian": return new HL7Message.CE("per", "Persian", codeSys);
            case "polish": return new HL7Message.CE("pol", "Polish", codeSys);
            case "portuguese": return new HL7Message.CE("por", "Portuguese", codeSys);
            case "romanian": return new HL7Message.CE("rum", "Romanian", codeSys);
            case "russian": return new HL7Message.CE("rus", "Russian", codeSys);
            case "spanish": return new HL7Message.CE("spa", "Spanish", codeSys);
            case "tagalog": return new HL7Message.CE("tgl", "Tagalog", codeSys);
            case "ukrainian": return new HL7Message.CE("ukr", "Ukrainian", codeSys);
            case "ukranian": return new HL7Message.CE("ukr", "Ukrainian", codeSys);
            case "urdu": return new HL7Message.CE("urd", "Urdu", codeSys);
            case "vietnamese": return new HL7Message.CE("vie", "Vietnamese", codeSys);
            case "other": break;
         }
         return new HL7Message.CE();
      }

      /// <summary>
      /// Returns val only if it is one of allowedVals, with an exact, case-sensitive match.
      /// Example: ('U', 'M', 'F') gives ''.
      /// </summary>
      string TheseOrBlank(string val, params string[] allowedVals)
      {
         return allowedVals.Contains(val) ? val : "";
      }
   
      /// <summary>
      /// Appends a PID segment and then a PD1 segment, advancing seg by two. seg must hold the
      /// index of the last segment written, since each block pre-increments it. Both the ADT and
      /// the SIU builders call this.
      /// </summary>
      void Set_PID_PD1(HL7Message msg, ref int seg, global::DallaLia.Model.PatientInfo pat, string practiceName, EhrType ehr)
      {
         {
            int i = ++seg;
            // PID
            msg.Set(i, 0, "PID");
            msg.Set(i, 1, "1");        // sequence
            // PID-2 and PID-3.1 both carry the chart number, and PID-3.4 names this product as
            // assigning authority.
            msg.Set(i, 2, pat.ContactInfo.Id);
            msg.Set(i, 3, 1, pat.ContactInfo.Id);
            msg.Set(i, 3, 4, GetProductName());
            msg.Set(i, 3, 5, "MR");       // this is our normal "chart number"
            msg.SetXPN(i, 5, pat.ContactInfo);     // Name, AKA, MaidenName
            // PID-7 is the birth date, with 'D' in the second component.
            msg.Set(i, 7, 1, HL7Util.MakeHL7Date(pat.DOB));
            msg.Set(i, 7, 2, "D");
            // Any sex that does not map to M or F is sent blank.
            msg.Set(i, 8, TheseOrBlank(DbToHL7_Sex(pat.Sex), "M", "F"));
            // Each race is written as a repetition of PID-10, numbered from 1.
            for (int j = 0; j < pat.Races.Count; j++)
               msg.SetCE(i, 10, j + 1, DbToHL7_Race(pat.Races[j]));         // Race (1) may repeat
            msg.SetXAD(i, 11, pat.ContactInfo.Address);
            // Phone numbers go into PID-13 and PID-14; how they are split is decided by SetXTN and
            // the EhrType.
            msg.SetXTN(i, 13, 14, pat.ContactInfo, ehr);
            msg.SetCE(i, 15, DbToISO6392_Language(pat.Language));
            msg.SetCE(i, 16, DbToHL7_MaritalStatus(pat.MaritalStatus));
            msg.Set(i, 19, pat.SSN);
            msg.SetCE(i, 22, DbToHL7_Ethnicity(pat.Ethnicity));
            // A death time is written only when the patient is flagged dead and a real date
            // exists; PID-30 still says Y without a date.
            msg.Set(i, 29, pat.IsDead && pat.DeathDate != DateTime.MinValue ? HL7Util.MakeHL7TimeStamp(pat.DeathDate) : "");
            msg.Set(i, 30, pat.IsDead ? "Y" : "N");
         }
         {
            int i2 = ++seg;
            msg.Set(i2, 0, "PD1");
            // PD1-3.1 carries the practice name and PD1-4 the patient's provider.
            msg.Set(i2, 3, 1, practiceName);
            msg.SetXCN(i2, 4, pat.Provider, GetProductName(), ehr);
         }
      }

      /// <summary>
      /// Appends one PV1 segment: patient class 'U', provider in PV1-7, referring provider in
      /// PV1-8, and 'Active' or 'Inactive' in PV1-41.
      /// </summary>
      void Set_PV1(HL7Message msg, ref int seg, global::DallaLia.Model.PatientInfo pat, EhrType ehr)
      {
         int i = ++seg;
         msg.Set(i, 0, "PV1");
         msg.Set(i, 1, "1");        // sequence
         msg.Set(i, 2, "U");
         msg.SetXCN(i, 7, pat.Provider, GetProductName(), ehr);
         msg.SetXCN(i, 8, pat.RefProvider, GetProductName(), ehr);
         msg.Set(i, 41, pat.IsActive ? "Active" : "Inactive");
      }

      /// <summary>
      /// Builds the ADT message for a patient trigger, or returns null after setting the trigger's
      /// status. Deletes and patients that are not found both become permanent errors.
      /// </summary>
      HL7Message MakePatientHL7(FhConnection fhCon, TriggerRec tr)
      {
         if (tr.Action == TriggerRec.ActionEnum.Delete)
         {
            Log.Error(fhCon.LogTag, "MakePatientHL7 - Patient deletes are not implemented");
            SetTriggerStatus(fhCon, tr, TriggerRec.StatusEnum.PermanentError, "Patient deletes are not implemented");
            return null;
         }

         // Insurance is included because the ADT message carries IN1 and IN2 segments.
         global::DallaLia.Model.PatientInfo pat = QueryPatientInfo(fhCon, tr.KeyValue, includeInsurance: true);
         if (pat == null)
         {
            Log.Error(fhCon.LogTag, "MakePatientHL7 - Patient '{0}' not found", tr.KeyValue);
            SetTriggerStatus(fhCon, tr, TriggerRec.StatusEnum.PermanentError, "Patient record not found");
            return null;
         }
         // The trigger Id becomes the message control ID, and the trigger's stamp becomes the
         // message and event time.
         return MakePatientHL7(fhCon, pat, HL7ModeForTrigger(tr), tr.Stamp, tr.Id.ToString());
      }

      /// <summary>
      /// When both API keys are set, DralerexPlus wins. Keys that are only whitespace count as
      /// unset.
      /// </summary>
      internal EhrType GetEhrType(FhConfigRec cfg)
      {
         if (!String.IsNullOrWhiteSpace(cfg.DralerexPlusApiKey))
            return EhrType.DralerexPlus;
         if (!String.IsNullOrWhiteSpace(cfg.DralanoApiKey))
            return EhrType.Dralano;
         return EhrType.Generic;       // everyone else
      }

      /// <summary>
      /// Same precedence as GetEhrType. With neither key set it throws, so both HL7 builders throw
      /// for a Generic configuration.
      /// </summary>
      internal string GetInterfaceApiKey(FhConfigRec cfg)
      {
         if (!String.IsNullOrWhiteSpace(cfg.DralerexPlusApiKey))
            return cfg.DralerexPlusApiKey;
         if (!String.IsNullOrWhiteSpace(cfg.DralanoApiKey))
            return cfg.DralanoApiKey;
         throw new NotImplementedException("GetInterfaceApiKey - unhandled API key type");
      }

      /// <summary>
      /// Builds an ADT message in a fixed segment order: MSH, EVN, PID, PD1, PV1, an optional GT1,
      /// then IN1 and IN2 for each usable insurance. Update mode gives event A08; Add and BulkLoad
      /// give A04. seg holds the index of the last segment written, with MSH at 0.
      /// </summary>
      internal HL7Message MakePatientHL7(FhConnection fhCon, global::DallaLia.Model.PatientInfo pat, HL7Mode mode, DateTime timestamp, string messageId)
      {
         // Delete is refused here; the trigger path stops patient deletes before reaching this
         // method.
         Util.Require(mode == HL7Mode.Add || mode == HL7Mode.Update || mode == HL7Mode.BulkLoad);
         EhrType ehr = GetEhrType(fhCon.Cfg);

         // PID info
         string practiceName = GetPracticeInfoForCon(fhCon).Name;
         string chartNo = pat.ContactInfo.Id;

         // PV1 info
         string apiKey = GetInterfaceApiKey(fhCon.Cfg);

         var msg = new HL7Message();
         int seg = 0;

         // ---- start segments
         {
            // MSH is segment 0, and each later segment pre-increments seg.
            int i = seg;
            // MSH
            msg.Set(i, 0, "MSH");
            msg.Set(i, 3, GetProductName());
            msg.Set(i, 4, practiceName);
            msg.Set(i, 5, "draleRex");
            // MSH-6 carries the interface API key chosen by GetInterfaceApiKey.
            msg.Set(i, 6, apiKey);
            msg.Set(i, 7, 1, HL7Util.MakeHL7TimeStamp(timestamp));
            msg.Set(i, 7, 2, "S");
            msg.Set(i, 9, 1, "ADT");
            // A08 for updates and A04 otherwise; EVN-1 repeats the same choice.
            msg.Set(i, 9, 2, mode == HL7Mode.Update ? "A08" : "A04");
            msg.Set(i, 9, 3, "ADT_A01");
            msg.Set(i, 10, messageId);
            msg.Set(i, 11, 1, "P");        // 'P' = prod*, 'T' = test -- controls where message goes at destination (prod/test)
            msg.Set(i, 11, 2, mode == HL7Mode.BulkLoad ? "I" : "T");      // 'T' = real time, 'I' = bulk import
            // Version 2.5.1 is also the version the import handlers require on incoming messages.
            msg.Set(i, 12, "2.5.1");
            // MSH-15 and MSH-16 set the acknowledgment modes for the message.
            msg.Set(i, 15, "AL");
            msg.Set(i, 16, "NE");
         }
         {
            // EVN
            int i = ++seg;
            msg.Set(i, 0, "EVN");
            msg.Set(i, 1, mode == HL7Mode.Update ? "A08" : "A04");
            msg.Set(i, 2, 1, HL7Util.MakeHL7TimeStamp(timestamp));
            msg.Set(i, 2, 2, "S");
            msg.Set(i, 6, 1, HL7Util.MakeHL7TimeStamp(timestamp));
         }
         Set_PID_PD1(msg, ref seg, pat, practiceName, ehr);
         Set_PV1(msg, ref seg, pat, ehr);

         // GT1
         if (pat.Guarantor != null && pat.Guarantor.ContactInfo != null && pat.Guarantor.ContactInfo.Id != null)
         {
            // GT1 is written only when the guarantor, its contact and the contact ID all exist.
            // Like PID-3, GT1-2 carries the ID with the product name and an identifier type.
            int i = ++seg;
            msg.Set(i, 0, "GT1");
            msg.Set(i, 1, "1");     // GT1-1, sequence
            msg.Set(i, 2, 1, pat.Guarantor.ContactInfo.Id);
            msg.Set(i, 2, 4, GetProductName());
            msg.Set(i, 2, 5, pat.Guarantor.ContactInfo.IdType == ContactInfo.IdTypeEnum.Patient ? "MR" : "AN");       // patient ID is MR, anything else gets AN ("Account number; a unique number assigned by the patient management system to identify a unique patient ...")

            // PERSON: Fill in first/last name, etc., (Name field). NON-PERSON: just store last name, not even a GT1-4 entry.
            if (pat.Guarantor.ContactInfo.IsPerson)
               msg.SetXPN(i, 3, pat.Guarantor.ContactInfo);  // GT1-3

            msg.SetXAD(i, 5, pat.Guarantor.ContactInfo.Address);
            msg.SetXTN(i, 6, 7, pat.Guarantor.ContactInfo, ehr);
            msg.Set(i, 8, HL7Util.MakeHL7TimeStamp(pat.Guarantor.DOB));
            // Guarantor sex goes in unfiltered, unlike PID-8.
            msg.Set(i, 9, DbToHL7_Sex(pat.Guarantor.Sex));
            msg.SetCE(i, 11, 1, DbToHL7_RpRelationship(pat.Guarantor.Relationship, ehr));
            msg.Set(i, 12, pat.Guarantor.SSN);
            // Only the code part of the employment-status CE is written.
            msg.Set(i, 20, DbToHL7_EmpStatus(pat.Guarantor.EmploymentStatus).Code);
            // For a non-person guarantor, GT1-3 is left empty and the organization name, held in
            // LastName, goes to GT1-21.
            if (!pat.Guarantor.ContactInfo.IsPerson)
               msg.Set(i, 21, pat.Guarantor.ContactInfo.LastName);          // organization name
            msg.SetCE(i, 36, DbToISO6392_Language(pat.Guarantor.Language));
            msg.SetCE(i, 44, DbToHL7_Ethnicity(pat.Guarantor.Ethnicity));
            msg.Set(i, 51, pat.Guarantor.EmployerName);
            for (int j = 0; j < pat.Guarantor.Races.Count; j++)
               msg.SetCE(i, 55, j + 1, DbToHL7_Race(pat.Guarantor.Races[j]));
         }

         {

            // insCt numbers IN1-1 over the insurances actually written, so a skipped entry leaves
            // no gap. Example: if entries 1 and 3 are usable and 2 is not, IN1-1 reads 1 and then
            // 2.
            int insCt = 1;
            for (int ins = 0; ins < pat.Insurances.Count; ins++)
            {
               var i = pat.Insurances[ins];
               // An insurance with no insured contact is logged and skipped, together with its
               // IN2.
               if (i == null || i.Insured == null || i.Insured.ContactInfo == null)
               {
                  Log.Error(fhCon.LogTag, "Missing insured #{0} for patient {1}", ins + 1, chartNo);
                  continue;
               }

               // IN1
               {
                  // Takes the next index from the shared counter; the matching IN2 follows
                  // directly after this IN1.
                  int seg2 = ++seg;
                  msg.Set(seg2, 0, "IN1");
                  msg.Set(seg2, 1, (insCt++).ToString());
                  msg.Set(seg2, 3, 1, i.InsuranceId);
                  msg.Set(seg2, 3, 4, GetProductName());
                  msg.Set(seg2, 3, 5, "AN");          // "AN" = Account number; a unique number assigned by the patient management system to identify a unique insurance company.
                  msg.Set(seg2, 4, i.Name);
                  msg.SetXAD(seg2, 5, i.Address);
                  msg.SetXTN(seg2, 7, i.Phone);
                  msg.Set(seg2, 8, i.GroupNumber);
                  msg.Set(seg2, 9, i.GroupName);
                  // Effective and end dates go in IN1-12 and IN1-13 as HL7 dates.
                  msg.Set(seg2, 12, HL7Util.MakeHL7Date(i.EffDate));
                  msg.Set(seg2, 13, HL7Util.MakeHL7Date(i.EndDate));
                  msg.SetXPN(seg2, 16, i.Insured.ContactInfo);       // name, splits into fields [0]: last, [1]: first, [2]: middle, INSURED
                  msg.SetCE(seg2, 17, DbToHL7_InsRelationship(i.Insured.Relationship));
                  msg.Set(seg2, 18, HL7Util.MakeHL7TimeStamp(i.Insured.DOB));
                  msg.SetXAD(seg2, 19, i.Insured.ContactInfo.Address);
                  msg.Set(seg2, 36, i.InsuredPolicyNo);        // Policy number of insured
                  msg.SetCE(seg2, 42, DbToHL7_EmpStatus(i.Insured.EmploymentStatus));
                  msg.Set(seg2, 43, DbToHL7_Sex(i.Insured.Sex));      // Sex of insured
                  msg.SetXAD(seg2, 44, i.Insured.EmployerAddress);
                  // IN1-49 identifies the insured with the product name and the same MR-or-AN rule
                  // as GT1-2.
                  msg.Set(seg2, 49, 1, i.Insured.ContactInfo.Id);
                  msg.Set(seg2, 49, 4, GetProductName());
                  msg.Set(seg2, 49, 5, i.Insured.ContactInfo.IdType == ContactInfo.IdTypeEnum.Patient ? "MR" : "AN");             // patient ID is MR, anything else gets AN ("Account number; a unique number assigned by the patient management system to identify a unique patient ...")
               }

               // IN2
               {
                  int seg2 = ++seg;
                  msg.Set(seg2, 0, "IN2");
                  // IN2 carries the insured's SSN, language, ethnicity, phone numbers, employer
                  // and races.
                  msg.Set(seg2, 2, i.Insured.SSN);
                  msg.SetCE(seg2, 34, DbToISO6392_Language(i.Insured.Language));
                  msg.SetCE(seg2, 42, DbToHL7_Ethnicity(i.Insured.Ethnicity));
                  msg.SetXTN(seg2, 63, 64, i.Insured.ContactInfo, ehr);
                  msg.Set(seg2, 70, 1, i.Insured.EmployerName);
                  for (int j = 0; j < i.Insured.Races.Count; j++)
                     msg.SetCE(seg2, 71, j + 1, DbToHL7_Race(i.Insured.Races[j]));
               }
            }
         }

         return msg;
      }

      #endregion

      #region Appointment HL7 methods

      /// <summary>
      /// Builds the SIU message for an appointment trigger. The derived core picks the event type
      /// and may return null to have the trigger ignored. Deletes go to a cancel message built from
      /// the cached last message. Other actions need the appointment, a chart number and the
      /// patient, and each missing piece sets the trigger status and returns null.
      /// </summary>
      HL7Message MakeAppointmentHL7(FhConnection fhCon, TriggerRec tr)
      {
         string hl7EventType = AppointmentTriggerToHL7EventType(fhCon.LogTag, tr);
         if (hl7EventType == null)
         {
            SetTriggerStatus(fhCon, tr, TriggerRec.StatusEnum.Ignored);
            return null;
         }

         // KeyValue must be an integer appointment ID, or int.Parse throws.
         int appointmentId = int.Parse(tr.KeyValue);
         if (tr.Action == TriggerRec.ActionEnum.Delete)
            return MakeAppointmentDeleteMessage(fhCon, tr, appointmentId);

         var appt = QueryAppointmentInfo(fhCon, appointmentId);
         if (appt == null)
         {
            SetTriggerStatus(fhCon, tr, TriggerRec.StatusEnum.PermanentError, "Appointment record not found");
            return null;
         }
         // Appointments with a blank chart number are marked Ignored rather than failed.
         if (String.IsNullOrWhiteSpace(appt.ChartNo))
         {
            // filtered out test appointments (#7632)
            Log.Info(fhCon.LogTag, "MakeAppointmentHL7 - Not sending appointment {0} with missing chart number", appt.Id);
            SetTriggerStatus(fhCon, tr, TriggerRec.StatusEnum.Ignored, "No chart number");
            return null;
         }

         // Insurance is not loaded, since the SIU message has no insurance segments.
         global::DallaLia.Model.PatientInfo pat = QueryPatientInfo(fhCon, appt.ChartNo, false);
         if (pat == null)
         {
            SetTriggerStatus(fhCon, tr, TriggerRec.StatusEnum.PermanentError, "Patient record not found");
            return null;
         }

         // The appointment's own UserId is sent as the scheduling user. The trigger Id serves both
         // as message control ID and as part of a new appointment key.
         return MakeAppointmentHL7(fhCon, appt, pat, HL7ModeForTrigger(tr), tr.Stamp, hl7EventType, appointmentId, appt.UserId, tr.Id.ToString(), tr.Id);
      }

      /// <summary>
      /// Writes MSH, SCH, TQ1, an optional NTE, PID, PD1, RGS, PV1, AIL and AIP in that order, then
      /// stores the message under the appointment's cache key so later updates and a delete can
      /// refer back to it.
      /// </summary>
      internal HL7Message MakeAppointmentHL7(FhConnection fhCon, global::DallaLia.Model.AppointmentInfo appt, global::DallaLia.Model.PatientInfo pat, FhCoreBase.HL7Mode mode, DateTime timestamp, string hl7EventType, int appointmentId, string userId, string messageId, int triggerId)
      {
         // Deletes never come here; MakeAppointmentDeleteMessage handles them.
         Util.Require(mode != HL7Mode.Delete);
         string practiceName = GetPracticeInfoForCon(fhCon).Name;
         var ehr = GetEhrType(fhCon.Cfg);

         // The same status CE is written to SCH-25, AIL-12 and AIP-12.
         HL7Message.CE apptStatus = DbToHL7_ApptStatus(appt.StatusCode);

         string apiKey = GetInterfaceApiKey(fhCon.Cfg);

         // If we have a '.' in our HL7 Placer ID, then it includes a trigger ID and it's not an add
         //  Many messages with the same appointment ID may be sent, but the trigger ID must be
         //  different to avoid collisions. Appointment key value = "appointment-id.trigger-id"
         string cachedMsg = FindCachedHL7(fhCon, AppointmentMsgUtil.MakeCacheRecKey(appointmentId));
         // Example: appointment 42 first sent by trigger 100 gets the key '42.100'. A later update
         // from trigger 250 finds the cache and keeps '42.100', rebuilt from the stored trigger
         // ID. An Add, or any call with no cached message, makes a new key such as '42.250'.
         string apptKey = cachedMsg == null || mode == HL7Mode.Add ? AppointmentMsgUtil.MakeApptKey(appointmentId, triggerId) : AppointmentMsgUtil.GetApptKey(appointmentId, cachedMsg);
         var msg = new HL7Message();        // append segments to this
         int seg = 0;
            
         // ---- start segments
         {
            int i = seg;
            // MSH
            msg.Set(i, 0, "MSH");
            msg.Set(i, 3, GetProductName());
            msg.Set(i, 4, practiceName);
            msg.Set(i, 5, "draleRex");
            msg.Set(i, 6, apiKey);
            msg.Set(i, 7, 1, HL7Util.MakeHL7TimeStamp(timestamp));
            msg.Set(i, 7, 2, "S");
            msg.Set(i, 9, 1, "SIU");
            // The event type comes from AppointmentTriggerToHL7EventType, while the message
            // structure stays SIU_S12.
            msg.Set(i, 9, 2, hl7EventType);
            msg.Set(i, 9, 3, "SIU_S12");
            msg.Set(i, 10, messageId);
            msg.Set(i, 11, 1, "P");        // 'P' = prod*, 'T' = test -- controls where message goes at destination (prod/test)
            msg.Set(i, 11, 2, mode == HL7Mode.BulkLoad ? "I" : "T");      // 'T' = real time, 'I' = bulk import
            msg.Set(i, 12, "2.5.1");
            msg.Set(i, 15, "AL");
            msg.Set(i, 16, "NE");
         }
         {
            int i = ++seg;
            // SCH
            msg.Set(i, 0, "SCH");
            // SCH-1 and SCH-2 carry the same key, each with the product name as organization.
            msg.Set(i, 1, 1, apptKey);          // Placer's appointment ID - make unique
            msg.Set(i, 1, 2, GetProductName());          // Placer's organization
            msg.Set(i, 2, 1, apptKey);          // Filler's appointment ID - make unique
            msg.Set(i, 2, 2, GetProductName());
                        
            // Dralano only: SCH-4.1 is the provider ID, or provider and resource joined by '-'
            // when the configuration asks for it and a resource exists. Example: provider 'P1 '
            // and resource 'R2' give 'P1-R2'.
            if (ehr == EhrType.Dralano)
               msg.Set(i, 4, 1, fhCon.Cfg.HL7AppendResourceToCalendarID && !String.IsNullOrWhiteSpace(appt.ResourceCode) ? appt.Provider.Id.Trim() + "-" + appt.ResourceCode.Trim() : appt.Provider.Id);      // calendar owner - provider

            // Some reasons are "no show", etc. Append "99CALVEZA" code to unclear codes.
            msg.SetCE(i, 7, new HL7Message.CE(appt.ReasonCode, appt.ReasonDescription, String.IsNullOrWhiteSpace(appt.ReasonCode) ? "" : "99CALVEZA"));          // Reason for appt

            msg.SetCE(i, 8, new HL7Message.CE("Normal", "Normal", "HL70277"));      // Appt priority set to Normal
            // SCH-9 and SCH-10 give the length as a number of minutes followed by 'min'.
            msg.Set(i, 9, appt.LengthMinutes.ToString());      // minutes
            msg.Set(i, 10, "min");

            // SCH-11
            msg.Set(i, 11, 4, HL7Util.MakeHL7TimeStamp(appt.StartDateTime));        // start date/time
            // The end time is the start plus LengthMinutes; e.g. a 09:00 start with 45 minutes
            // gives 09:45, in both SCH-11.5 and TQ1-8.
            msg.Set(i, 11, 5, HL7Util.MakeHL7TimeStamp(appt.StartDateTime.AddMinutes(appt.LengthMinutes)));     // end date/time

            // SCH-16 and SCH-20
            msg.Set(i, 16, userId);        // name of user creating
            msg.Set(i, 20, 1, userId);     // placing contact person
            // SCH-20.13 marks the user ID as an 'AN' identifier.
            msg.Set(i, 20, 13, "AN");

            // SCH-25 appt status
            msg.SetCE(i, 25, apptStatus);
         }
         {
            int i = ++seg;
            // TQ1
            msg.Set(i, 0, "TQ1");
            msg.Set(i, 1, "1");        // set id
            msg.Set(i, 7, HL7Util.MakeHL7TimeStamp(appt.StartDateTime));        // start date/time
            msg.Set(i, 8, HL7Util.MakeHL7TimeStamp(appt.StartDateTime.AddMinutes(appt.LengthMinutes)));     // end date/time
         }

         // Appt notes
         if (!String.IsNullOrWhiteSpace(appt.Note))
         {
            int i = ++seg;
            msg.Set(i, 0, "NTE");

            // Massage note into HL7-speak
            StringBuilder sb = new StringBuilder();
            // The note is flattened to one line: it is split on CR and LF, blank lines are
            // dropped, and every line after the first is joined with two spaces.
            foreach (var line in appt.Note.Split(new char[] { '\r', '\n' }))
            {
               var trimmed = line.Trim();
               if (trimmed == "")
                  continue;
               if (sb.Length == 0)
                  sb.Append(trimmed);     // first line no 2 spaces in front
               else
               {
                  if (!Char.IsLetterOrDigit(trimmed[trimmed.Length - 1]))
                     sb.Append(".");             // if it doesn't end with alphanumeric, make sure it's a period
                  sb.Append("  " + trimmed);
               }
            }
            // The joined note goes into NTE-3.
            msg.Set(i, 3, sb.ToString());
         }
         // Here PID and PD1 follow SCH, TQ1 and NTE, unlike in the ADT order.
         Set_PID_PD1(msg, ref seg, pat, practiceName, ehr);

         {
            // RGS
            int i = ++seg;
            msg.Set(i, 0, "RGS");
            msg.Set(i, 1, "1");        // set id
         }

         Set_PV1(msg, ref seg, pat, ehr);

         {
            // AIL - location
            int i = ++seg;
            msg.Set(i, 0, "AIL");
            msg.Set(i, 1, "1");     // Set ID
            // AIL-3.4 uses the resource code when there is one and the practice name otherwise,
            // with location type 'C'.
            msg.Set(i, 3, 4, String.IsNullOrWhiteSpace(appt.ResourceCode) ? practiceName : appt.ResourceCode);          // Location code - resource or practice name
            msg.Set(i, 3, 6, "C");      // Location code system we're using is "C"
            // Store our PracticeName, not the value given to us (to prevent round trips where our responses are seen as changes)
            msg.Set(i, 3, 9, String.IsNullOrWhiteSpace(appt.ResourceCode) ? practiceName : appt.ResourceDescription);        // Location description
            msg.Set(i, 3, 11, GetProductName());          // Codes are from our system
            msg.SetCE(i, 12, apptStatus);       // Appointment status
         }

         // AIP Appointment info (providers are appt participants)
         {
            int i = ++seg;
            msg.Set(i, 0, "AIP");
            msg.Set(i, 1, "1");     // Set ID
            // AIP-3 identifies the provider; the start time and duration repeat the SCH values.
            msg.SetXCN(i, 3, appt.Provider, GetProductName(), ehr);      // SchedulerID - provider ID
            msg.Set(i, 6, HL7Util.MakeHL7TimeStamp(appt.StartDateTime));     // start time
            msg.Set(i, 9, appt.LengthMinutes.ToString());      // Duration
            msg.Set(i, 10, "min");      // minutes
            msg.SetCE(i, 12, apptStatus);       // appt status
         }

         // Cache data is the start date as yyyyMMdd, the trigger ID as 10 digits, then the
         // serialized message. The trigger ID comes from the key actually used, so an update keeps
         // the original trigger ID.
         StoreCachedHL7(fhCon, AppointmentMsgUtil.MakeCacheRecKey(appointmentId), AppointmentMsgUtil.MakeCacheRecData(appt.StartDateTime, AppointmentMsgUtil.GetTriggerIdFromApptKey(apptKey), msg));

         return msg;
      }

      /// <summary>
      /// Make cancel message.
      /// </summary>
      private HL7Message MakeAppointmentDeleteMessage(FhConnection fhCon, TriggerRec tr, int apptId)
      {
         // Builds an S15 cancel by editing the appointment's last cached message instead of
         // reading the appointment again. With no cached message, or when the cached text lacks
         // SCH, AIL or AIP in that order, the trigger gets a permanent error and null is returned.
         Util.Require(tr.Action == TriggerRec.ActionEnum.Delete);

         // Get cached message for stripped down delete message
         string cacheData = FindCachedHL7(fhCon, AppointmentMsgUtil.MakeCacheRecKey(apptId));
         if (cacheData == null)
         {
            Log.Info(fhCon.LogTag, "NOTE: MakeAppointmentDeleteMessage - Cached appointment message not found for id {0}", apptId);
            SetTriggerStatus(fhCon, tr, TriggerRec.StatusEnum.PermanentError, "Cached message not found");
            return null;
         }

         // Skips the 18-character date and trigger-ID header before parsing.
         var msg = HL7Message.Parse(AppointmentMsgUtil.GetMessageText(cacheData));

         // Cancel status written into SCH-25, AIL-12 and AIP-12.
         HL7Message.CE appCancelStatus = new HL7Message.CE("Cancelled", "Deleted", "HL70278");

         // These replace existing fields while leaving the rest undisturbed
         int seg = 0;
         msg.Set(seg, 7, 1, HL7Util.MakeHL7TimeStamp(tr.Stamp));        // MSH-7.1 - event's timestamp
         msg.Set(seg, 9, 2, "S15");                                    // MSH-9.2 - S15 appt cancel
         msg.Set(seg, 10, tr.Id.ToString());                           // MSH-10 - message “control ID,” which can be 'self-assigned by the sending system'
         msg.Set(seg, 11, 2, "T");                                     // MSH-11.2 - processing mode

         // The cancelling user is the old value of the trigger's 'User' entry, or '?' when there
         // is none.
         string user = tr.Values.ContainsKey("User") ? tr.Values["User"].OldValue : "?";
         // Each search starts from the previously found segment, so the cached message must hold
         // SCH, then AIL, then AIP.
         int segSch = msg.FindNextSeg("SCH", seg);
         if (segSch == -1)
         {
            Log.Error(fhCon.LogTag, "MakeAppointmentDeleteMessage - No SCH in cached message for id {0}", apptId);
            SetTriggerStatus(fhCon, tr, TriggerRec.StatusEnum.PermanentError, "No SCH in cached message");
            return null;
         }
         msg.Set(segSch, 16, user);                                 // SCH-16 - Name of the user "Canceling" the appointment
         msg.SetCE(segSch, 25, appCancelStatus);

         int segAil = msg.FindNextSeg("AIL", segSch);
         if (segAil == -1)
         {
            Log.Error(fhCon.LogTag, "MakeAppointmentDeleteMessage - No AIL in cached message for id {0}", apptId);
            SetTriggerStatus(fhCon, tr, TriggerRec.StatusEnum.PermanentError, "No AIL in cached message");
            return null;
         }
         msg.SetCE(segAil, 12, appCancelStatus);

         int segAip = msg.FindNextSeg("AIP", segAil);
         if (segAip == -1)
         {
            Log.Error(fhCon.LogTag, "MakeAppointmentDeleteMessage - No AIP in cached message for id {0}", apptId);
            SetTriggerStatus(fhCon, tr, TriggerRec.StatusEnum.PermanentError, "No AIP in cached message");
            return null;
         }
         msg.SetCE(segAip, 12, appCancelStatus);

         return msg;
      }
      #endregion

      #region HL7-related stuff

      #region Cache processed HL7

      /// <summary>
      /// Helpers for cache records named 'apptrec.&lt;appointment id&gt;' and for appointment keys
      /// of the form '&lt;appointment id&gt;.&lt;trigger id&gt;'. The cache data layout is:
      /// characters 0-7 the start date as yyyyMMdd, 8-17 the trigger ID zero-padded to 10 digits,
      /// then the message text.
      /// </summary>
      internal static class AppointmentMsgUtil
      {
         /// <summary>
         /// Offset of the date within the cache data; the cleanup SQL adds 1 because SQL substring
         /// counts from 1.
         /// </summary>
         internal const int DateStartPos = 0;

         internal static string MakeCacheRecKey(int appointmentId)
         {
            // Example: 42 gives 'apptrec.42'. The cleanup query selects rows by this prefix.
            return "apptrec." + appointmentId.ToString();
         }
                  
         internal static string MakeCacheRecData(DateTime apptDate, int triggerId, HL7Message msg)
         {
            // Example: trigger 250 is written as '0000000250' after the 8-character date. Any
            // non-negative int fits in 10 digits, so the header is 18 characters for such IDs.
            return apptDate.ToString("yyyyMMdd") + triggerId.ToString("D10") + msg.Serialize();
         }

         internal static string MakeApptKey(int appointmentId, int triggerId)
         {
            // Example: (42, 250) gives '42.250'.
            return appointmentId.ToString() + "." + triggerId.ToString();
         }

         /// <summary>
         /// Returns the number before the first dot. A key with no dot, or with the dot first,
         /// fails Require. logTag is not used.
         /// </summary>
         internal static int GetApptIdFromApptKey(int logTag, string apptKey)
         {
            int dotIdx = apptKey.IndexOf('.');
            Util.Require(dotIdx > 0, "No dot in appt key");
            return int.Parse(apptKey.Substring(0, dotIdx));
         }

         /// <summary>
         /// Returns the number after the first dot; e.g. '42.250' gives 250.
         /// </summary>
         internal static int GetTriggerIdFromApptKey(string apptKey)
         {
            int dotIdx = apptKey.IndexOf('.');
            Util.Require(dotIdx > 0, "No dot in appt key");
            return int.Parse(apptKey.Substring(dotIdx + 1));
         }

         // New appt key = appt.id + "." + record number
         internal static string GetApptKey(int appointmentId, string cacheData)
         {
            // Reads the 10-digit trigger ID at offset 8 and drops its leading zeros. Example:
            // '0000000250' with appointment 42 gives '42.250'.
            return appointmentId.ToString() + "." + int.Parse(cacheData.Substring(8, 10)).ToString();
         }

         internal static string GetMessageText(string cacheData)
         {
            // Everything after the 18-character header.
            return cacheData.Substring(8 + 10);
         }
      }

      /// <summary>
      /// Upserts a row in MSLSVC_GT, the same table that holds script versions: update by key
      /// first, and insert only when no row was updated.
      /// </summary>
      internal void StoreCachedHL7(FhConnection fhCon, string key, string data)
      {
         using (var con = NewPracticeCon(fhCon))
         using (var ts = con.NewStmt())
         {
            if (ts.Update("MSLSVC_GT", "*key", key, "val", data) == 0)
               ts.Insert("MSLSVC_GT", "key", key, "val", data);
         }
      }

      /// <summary>
      /// Returns the stored value for the key, or null when no row exists.
      /// </summary>
      internal string FindCachedHL7(FhConnection fhCon, string key)
      {
         using (var con = NewPracticeCon(fhCon))
         using (var ts = con.NewStmt())
         {
            ts.AddPar("key", key);
            if (ts.Open("select [val] from MSLSVC_GT where [key] = " + SqlParam("key")))
               return ts.S("val");
            return null;
         }
      }

      /// <summary>
      /// Returns the number of rows deleted, as Exec reports it.
      /// </summary>
      internal int DeleteCachedHL7(FhConnection fhCon, string key)
      {
         using (var con = NewPracticeCon(fhCon))
         using (var ts = con.NewStmt())
         {
            ts.AddPar("key", key);
            return ts.Exec("delete from MSLSVC_GT where [key] = " + SqlParam("key"));
         }
      }

      /// <summary>
      /// Deletes cached appointment messages by comparing the first 8 characters of each value, the
      /// yyyyMMdd start date, with yesterday's date in the same format. For this fixed-width
      /// format, text order matches date order.
      /// </summary>
      internal int CleanupCachedAppointmentHL7(FhConnection fhCon)
      {
         using (var con = NewPracticeCon(fhCon))
         using (var ts = con.NewStmt())
         {
            // Delete appointments in the past (yesterday's or older)
            var yesterday = DateTime.Now.Date.AddDays(-1).ToString("yyyyMMdd");
            ts.AddPar("valHead", yesterday);
            // Returns the number of rows deleted. DateStartPos + 1 turns the zero-based offset
            // into SQL's one-based substring start, and the 'apptrec.%' filter keeps other
            // MSLSVC_GT rows, such as script versions, out of the comparison.
            return ts.Exec(String.Format("delete from MSLSVC_GT where [key] like 'apptrec.%' and substring([Val], {0}, 8) < {1}",
               AppointmentMsgUtil.DateStartPos + 1, SqlParam("valHead")));
         }
      }
      #endregion

      #region Incoming messages

      // Import in-bound HL7 charges message
      private void ImportDFT(FhConnection fhCon, HL7Message msg)
      {
         // Accepts only DFT^P03 with structure DFT_P03; anything else throws through Throw, and
         // the import handlers let the exception propagate.
         if (msg.Get(0, 0, 1, 1) != "MSH")
            Throw("ImportDFT - Missing MSH");
         if (msg.Get(0, 9, 1, 1) != "DFT" || msg.Get(0, 9, 2, 1) != "P03" || msg.Get(0, 9, 3, 1) != "DFT_P03")
            Throw("ImportDFT - Invalid message type '{0}', '{1}', '{2}'", msg.Get(0, 9, 1, 1), msg.Get(0, 9, 2, 1), msg.Get(0, 9, 3, 1));
         EhrType ehr = GetEhrType(fhCon.Cfg);

         // Find patient
         int segPatient = msg.FindNextSeg("PID", 0);
         // PID must come after MSH; if none is found (-1), or it sits at index 0, the import
         // throws.
         if (segPatient < 1)
            Throw("Missing PID");
         // PD1 and PV1 are searched for after PID; PD1 is read only when found.
         int segPD1 = msg.FindNextSeg("PD1", segPatient);
         int segVisit = msg.FindNextSeg("PV1", segPatient);      // patient/provider pair
         // The time zone is taken from MSH-7 when that stamp has exactly one '+' or exactly one
         // '-'. It is then applied to both the birth date and the procedure date. Example: a stamp
         // ending in '-0500' gives the suffix '-0500'.
         string timestamp = msg.Get(0, 7, 1, 1);
         string timeZoneSuffix = "";
         if (timestamp.Count(c => c == '+') == 1)
            timeZoneSuffix = timestamp.Substring(timestamp.IndexOf('+'));
         else if (timestamp.Count(c => c == '-') == 1)
            timeZoneSuffix = timestamp.Substring(timestamp.IndexOf('-'));

         // One charge per FT1 after PID, each paired with the next PR1 found after that FT1.
         for (int segFT1 = msg.FindNextSeg("FT1", segPatient); segFT1 != -1; segFT1 = msg.FindNextSeg("FT1", segFT1))
         {
            int segProc = msg.FindNextSeg("PR1", segFT1);
            if (segProc == -1)
               Throw("Missing PR1");

            var charge = new ChargeInfo();
            // Dashes are removed from MSH-10 before it is stored as the message ID.
            charge.MessageId = msg.Get(0, 10, 1, 1).Replace("-", "");
            charge.ChartID = msg.Get(segPatient, 3, 1, 1);
            charge.BirthDate = HL7Util.ParseHL7TimeStamp(msg.Get(segPatient, 7, 1, 1), timeZoneSuffix);
            charge.DateFrom = HL7Util.ParseHL7TimeStamp(msg.Get(segProc, 5, 1, 1), timeZoneSuffix);
            // Facility comes from PV1-3.4 only for Dralano; other types send ''.
            charge.Facility = ehr == EhrType.Dralano ? msg.Get(segVisit, 3, 4, 1) : "";
            charge.FirstName = msg.Get(segPatient, 5, 2, 1);
            charge.LastName = msg.Get(segPatient, 5, 1, 1);
            charge.SSN = msg.Get(segPatient, 19, 1, 1);

            // Use the first AN ID.
            if (segPD1 > 0)
            {
               // The provider ID is taken from the first PD1-4 repetition whose component 13 is
               // 'AN'. With no such repetition it stays unset, and ImportTransaction sends ''.
               for (int ct = 1; ct <= msg.RepeatCt(segPD1, 4); ct++)
               {
                  if (msg.Get(segPD1, 4, 13, ct) == "AN")
                  {
                     charge.ProviderID = msg.Get(segPD1, 4, 1, ct);
                     break;
                  }
               }
            }

            // PR1-25 gives the procedure code, and PR1-26 repetitions 1 to 4 give the modifiers.
            charge.ProcedureCode = msg.Get(segProc, 25, 1, 1);
            charge.Mod1 = msg.Get(segProc, 26, 1, 1);
            charge.Mod2 = msg.Get(segProc, 26, 1, 2);
            charge.Mod3 = msg.Get(segProc, 26, 1, 3);
            charge.Mod4 = msg.Get(segProc, 26, 1, 4);
            charge.BillingNote = "";
            decimal units;
            // Units come from PR1-10; empty or unparsable text gives 1.
            charge.Units = decimal.TryParse(msg.Get(segProc, 10, 1, 1), out units) ? units : 1.0m;

            // Loop over the available diagnosis repeats
            for (int ct = 1; ct <= msg.RepeatCt(segProc, 19); ct++)
            {
               string code10 = "", desc10 = "", code9 = "", desc9 = "";
               // Checks the first triple (components 1-3) and the second triple (components 4-6)
               // of each PR1-19 repetition. A triple coded 'I10' fills the ICD-10 pair and one
               // coded 'I9' fills the ICD-9 pair. Example: 'X1^d1^I10^Y2^d2^I9' gives X1/d1 as
               // ICD-10 and Y2/d2 as ICD-9.
               for (int i = 1; i <= 4; i += 3)
               {
                  if (msg.Get(segProc, 19, i + 2, ct) == "I10")
                  {
                     code10 = msg.Get(segProc, 19, i, ct);
                     desc10 = msg.Get(segProc, 19, i + 1, ct);
                  }
                  else if (msg.Get(segProc, 19, i + 2, ct) == "I9")
                  {
                     code9 = msg.Get(segProc, 19, i, ct);
                     desc9 = msg.Get(segProc, 19, i + 1, ct);
                  }
               }
               // Each repetition adds one diagnosis, even when neither triple matched; all four
               // fields are then empty.
               charge.DiagnosisCodes.Add(new ChargeInfo.Diagnosis()
               {
                  Icd9Code = code9,
                  Icd9Desc = desc9,
                  Icd10Code = code10,
                  Icd10Desc = desc10
               });
            }

            string fillerVendor = msg.Get(segVisit, 19, 1, 1).Trim();
            // When PV1-19.4 names this product and PV1-19.1 is non-empty, PV1-19.1 is read as an
            // appointment key and the number before its dot becomes the appointment ID; e.g.
            // '42.250' gives 42. Otherwise the ID is -1.
            charge.AppointmentId = (msg.Get(segVisit, 19, 4, 1) == GetProductName() && fillerVendor != "") ? AppointmentMsgUtil.GetApptIdFromApptKey(fhCon.LogTag, fillerVendor) : -1;

            // PR1-1 must be an integer; it becomes the procedure order.
            int procedureOrder = int.Parse(msg.Get(segProc, 1, 1, 1));

            // Charges are imported one at a time, each on its own connection, so charges already
            // imported stay in place if a later FT1 throws.
            ImportTransaction(fhCon, charge, procedureOrder, false);
         }
      }

      // EMDSPLUS.HL7Import <HL7 text string>
      [FhMethod("EMDSPLUS.HL7Import")]
      public FhMessage DralerexPlusHL7Import(FhConnection fhCon, FhMessage req)
      {
         // Parsing comes first, so a message that fails to parse throws before it is logged or
         // saved.
         string hl7Text = req.GetArg<string>(0);
         var msg = HL7Message.Parse(hl7Text);
         
         Log.Debug(fhCon.LogTag, "EMDSPLUS.HL7Import - Received HL7 message:\n{0}", hl7Text);

         // When an inbound HL7 folder is configured, the raw text is written there, under a name
         // built from the message, before any validation.
         var hl7Dir = FhConnection.GetHL7Dir("In");
         if (hl7Dir != null)
         {
            var fileNam = FhConnection.MakeHL7FileName(fhCon.LogTag, msg);
            using (var sw = new System.IO.StreamWriter(hl7Dir + @"\" + fileNam))
            {
               sw.Write(hl7Text);
            }
         }

         if (msg.Get(0, 0, 1, 1) != "MSH")
            Throw("Missing MSH");

         // MSH-12 must be exactly '2.5.1'.
         if (msg.Get(0, 12, 1, 1) != "2.5.1")
            Throw("Version must be 2.5.1 ({0})", msg.Get(0, 12, 1, 1));

         string msgType = msg.Get(0, 9, 1, 1);
         // Only DFT is handled here; ImportDFT then checks the event and structure.
         if (msgType == "DFT")
            ImportDFT(fhCon, msg);
         else
            Throw("Unhandled message type '{0}'", msgType);

         // OK is returned only after all charges are imported; any exception from the checks or
         // the import goes back through Call instead.
         return FhMessage.MakeResponse("OK", req.Id);
      }

      // DRALANO.HL7Import <HL7 text string>
      [FhMethod("DRALANO.HL7Import")]
      public FhMessage DralanoHL7Import(FhConnection fhCon, FhMessage req)
      {
         // Same flow as the EMDSPLUS import; only the tag and the log text differ.
         string hl7Text = req.GetArg<string>(0);
         var msg = HL7Message.Parse(hl7Text);

         Log.Debug(fhCon.LogTag, "DRALANO.HL7Import - Received HL7 message:\n{0}", hl7Text);

         var hl7Dir = FhConnection.GetHL7Dir("In");
         if (hl7Dir != null)
         {
            var fileNam = FhConnection.MakeHL7FileName(fhCon.LogTag, msg);
            using (var sw = new System.IO.StreamWriter(hl7Dir + @"\" + fileNam))
            {
               sw.Write(hl7Text);
            }
         }

         if (msg.Get(0, 0, 1, 1) != "MSH")
            Throw("Missing MSH");

         if (msg.Get(0, 12, 1, 1) != "2.5.1")
            Throw("Version must be 2.5.1 ({0})", msg.Get(0, 12, 1, 1));

         string msgType = msg.Get(0, 9, 1, 1);
         if (msgType == "DFT")
            ImportDFT(fhCon, msg);
         else
            Throw("Unhandled message type '{0}'", msgType);

         return FhMessage.MakeResponse("OK", req.Id);
      }

      #endregion

      #region Mobile-CALVEZA Interface

      /// <summary>
      /// Reports the core product, its version parsed from GetProductVersion, and the entry
      /// assembly's version. It asks PelraLix.GetCoreImpl for the core rather than using this
      /// object.
      /// </summary>
      private HostInfo GetMobileHostInfo()
      {
         var core = PelraLix.GetCoreImpl(throwOnFailure: true);
         Version coreVersion;
         return new HostInfo()
         {
            CoreApplication = core.GetProductEnum(),
            CoreVersion = Version.TryParse(core.GetProductVersion(), out coreVersion) ? coreVersion : null,     // null while the version is unknown ("?")
            ServiceVersion = Assembly.GetEntryAssembly().GetName().Version,
         };
      }

      // MOBILE.GET.HOST.INFO
      [FhMethod("MOBILE.GET.HOST.INFO")]
      public FhMessage MobileGetHostInfo(FhConnection fhCon, FhMessage req)
      {
         // Host information goes back as one argument.
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(GetMobileHostInfo());
      }

      // MOBILE.CALVEZA.AUTH <user> <password> <mobileDeviceData>
      // Returns: session ID (and "OK"), or error (and "P/AUTH"), or error (and "P/LOCKOUT|1")
      [FhMethod("MOBILE.CALVEZA.AUTH")]
      public FhMessage MobileCalvezaAuth(FhConnection fhCon, FhMessage req)
      {
         // Arguments are read from index 1 onward; index 0 is not read here.
         string identity1 = req.GetArg<string>(1);
         string identity2 = req.GetArg<string>(2);
         var deviceData = req.GetArg<MobileDeviceData>(3);

         // Look up lockout record (if it exists)
         LockoutRec lockoutRecord = null;
         // The device's lockout record is fetched under the lock and then used after the lock is
         // released.
         lock (LockoutRecs)
         {
            if (LockoutRecs.ContainsKey(deviceData.DeviceId))
               lockoutRecord = LockoutRecs[deviceData.DeviceId];
         }

         // If locked out, cancel whole thing immediately
         if (lockoutRecord != null && DateTime.Now < lockoutRecord.Expires)
         {
            // A locked-out device gets the failure reply with flag '1' after a five-second delay,
            // and its credentials are never checked.
            Log.Error(fhCon.LogTag, "Device {0} Locked out until {1}", deviceData.DeviceId, lockoutRecord.Expires);
            Thread.Sleep(5000);        // self-throttle
            return FhMessage.MakeError(req.Id, "P", "AUTH", "Login failed")
               .PushArg("1");
         }

         // Perform authentication
         string userId = AuthenticateUser(fhCon, identity1, identity2, adminRequired: false);

         // If authenticated, register session and remove lockout record; otherwise update lockout record
         if (userId != null)
         {
            Log.Debug(fhCon.LogTag, "Mobile session {0} authenticated, app version {1}", req.SessionId, deviceData.AppVersion);
            // The session is registered under the request's session ID with the first identity as
            // its user; later MOBILE calls on this session then pass the check in DispatchMessage.
            fhCon.RegisterMobileSession(req.SessionId, new FhConnection.MobileSession(identity1, deviceData));
            // Set directly because this request was dispatched before the session existed.
            Authenticated = true;

            // Remove lockout record
            lock (LockoutRecs)
            {
               // A successful login removes the device's failure count.
               LockoutRecs.Remove(deviceData.DeviceId);
            }
            return FhMessage.MakeResponse("OK", req.Id)
               .PushArg(userId)
               .PushArg(GetMobileHostInfo());
         }
         else
         {
            Log.Info(fhCon.LogTag, "Login failed for user '{0}'", identity1);
            Authenticated = false;
            // A failed login also drops any session already registered under this session ID.
            fhCon.DeregisterMobileSession(req.SessionId);

            // Lockout record
            lock (LockoutRecs)
            {
               if (lockoutRecord == null)
               {
                  // The first failure creates the record with a count of 0, which is incremented
                  // just below.
                  LockoutRecs.Add(deviceData.DeviceId, lockoutRecord = new LockoutRec()
                  {
                     Attempts = 0,
                     Expires = DateTime.MinValue,
                  });
               }
               // Example: failures 1 and 2 only raise the count; the 3rd sets Expires to now plus
               // 60 minutes. Because the count is reset only by a successful login, one failure
               // after the lockout ends starts a new lockout at once.
               if (++lockoutRecord.Attempts >= MaxAuthAttempts)
                  lockoutRecord.Expires = DateTime.Now + TimeSpan.FromMinutes(LockoutMinutes);
            }
            Thread.Sleep(5000);        // self-throttle so they can't spam auth requests
            return FhMessage.MakeError(req.Id, "P", "AUTH", "Login failed")
               .PushArg(lockoutRecord.Attempts >= MaxAuthAttempts ? "1" : "0");
         }
      }

      // MOBILE.HUP
      // Optional arg = reason
      [FhMethod("MOBILE.HUP")]
      public FhMessage MobileHup(FhConnection fhCon, FhMessage req)
      {
         // The reason argument is optional; '?' is logged when none is given.
         string reason = req.ArgCount > 0 ? req.GetArg<string>(0) : "?"; 
         Log.Debug(fhCon.LogTag, "Mobile session {0} disconnected ({1})", req.SessionId, reason);
         fhCon.DeregisterMobileSession(req.SessionId);
         return FhMessage.MakeResponse("OK", req.Id);
      }

      // MOBILE.PUT.BILLING <session id> <authenticated billing object>
      [FhMethod("MOBILE.PUT.BILLING")]
      public FhMessage MobilePutBilling(FhConnection fhCon, FhMessage req)
      {
         // Each MOBILE data handler begins with this check of the flag that DispatchMessage set.
         Util.Require(Authenticated, "not authenticated");

         var billing = req.GetArg<BillingPost>(0);

         // The charge flag is set in the local database only after CreateBilling returns, and only
         // for a positive appointment ID.
         CreateBilling(fhCon, billing);

         // Set appt flag 
         if (billing.AppointmentId > 0)
            LocalDatabase.SetChargeFlag(fhCon.Cfg.MobileApiKey, billing.AppointmentId);

         return FhMessage.MakeResponse("OK", req.Id);
      }


      // MOBILE.GET.APPOINTMENTS <session id> <provider[]> <resource[]> <start date> <end date>
      [FhMethod("MOBILE.GET.APPOINTMENTS")]
      public FhMessage MobileGetAppointments(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");

         var providers = req.GetArg<string[]>(0); // provider names
         var resources = req.GetArg<string[]>(1);  // resource names
         var startDate = req.GetArg<DateTime>(2);
         var endDate = req.GetArg<DateTime>(3);
         // Patient flags kept in the local database under the mobile API key are merged into the
         // results.
         var appts = QueryAppointmentsMobile(fhCon, providers, resources, startDate, endDate);

         // Populate patient flags
         LocalDatabase.LoadAppointmentFlags(fhCon.Cfg.MobileApiKey, appts);

         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(appts);
      }

      // MOBILE.GET.APPOINTMENT.DETAIL <session id> <appointment id>
      [FhMethod("MOBILE.GET.APPOINTMENT.DETAIL")]
      public FhMessage MobileGetAppointmentDetail(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         int appointmentId = req.GetArg<int>(0);
         var appt = QueryAppointmentDetail(fhCon, appointmentId);
         
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(appt);
      }

      // MOBILE.LOCK.APPOINTMENT <session ID> <appointment ID>
      // Returns appointment object and null, or null and error (for example, "LOCKED")
      [FhMethod("MOBILE.LOCK.APPOINTMENT")]
      public FhMessage MobileLockAppointment(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         int appointmentId = req.GetArg<int>(0);
         // The derived method returns either the appointment and null or null and an error code;
         // the error code becomes the P error code in the reply.
         var appt = MobileLockAppointment(fhCon, req.SessionId, appointmentId);
         if (appt.Item1 == null)
         {
            return FhMessage.MakeError(req.Id, "P", appt.Item2, "Unable to lock appointment");
         }
         // On success the whole tuple is sent, not just the appointment.
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(appt);
      }

      // MOBILE.UNLOCK.APPOINTMENT <session ID> <appointment ID>
      [FhMethod("MOBILE.UNLOCK.APPOINTMENT")]
      public FhMessage MobileUnlockAppointment(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         int appointmentId = req.GetArg<int>(0);
         MobileUnlockAppointment(fhCon, req.SessionId, appointmentId);
         return FhMessage.MakeResponse("OK", req.Id);
      }

      // MOBILE.PUT.APPOINTMENT <session id> <appointment object> <appt note>
      [FhMethod("MOBILE.PUT.APPOINTMENT")]
      public FhMessage MobileAddAppointment(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         var appt = req.GetArg<ELLERA.Common.Models.AppointmentInfo>(0);
         var apptNote = req.GetArg<string>(1);
         int apptId = appt.Id;
         // ID 0 means a new appointment, and the reply then carries the new ID; otherwise the
         // given ID is returned.
         if (appt.Id == 0)
         {
            // New appointment
            apptId = CreateAppointmentMobile(fhCon, fhCon.GetMobileSession(req.SessionId), appt, apptNote);
         }
         else
         {
            UpdateAppointmentMobile(fhCon, fhCon.GetMobileSession(req.SessionId), appt, apptNote);
         }
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(apptId);
      }

      // MOBILE.DELETE.APPOINTMENT <session ID> <appt ID>
      [FhMethod("MOBILE.DELETE.APPOINTMENT")]
      public FhMessage MobileDeleteAppointment(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         int apptId = req.GetArg<int>(0);
         // The deleting user is the session's first identity, or '' when the session is gone; the
         // delete still goes ahead with ''.
         string user = fhCon.GetMobileSession(req.SessionId)?.Identity1 ?? "";
         if (user == "")
            Log.Error(fhCon.LogTag, "MobileDeleteAppointment - no user!");
         var err = DeleteAppointment(fhCon, apptId, user);
         // A null or empty result from DeleteAppointment means success.
         if (String.IsNullOrEmpty(err))
            return FhMessage.MakeResponse("OK", req.Id);

         return FhMessage.MakeError(req.Id, "P", err, "Unable to delete appointment");
      }

      // MOBILE.GET.PROVIDERS <session id>
      [FhMethod("MOBILE.GET.PROVIDERS")]
      public FhMessage MobileGetProviders(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         var providers = QueryProviders(fhCon);
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(providers);
      }

      // MOBILE.GET.FACILITIES <session id>
      [FhMethod("MOBILE.GET.FACILITIES")]
      public FhMessage MobileGetFacilities(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         var facils = QueryFacilities(fhCon);
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(facils);
      }

      // MOBILE.GET.RESOURCES <session id>
      [FhMethod("MOBILE.GET.RESOURCES")]
      public FhMessage MobileGetResources(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         var resources = QueryResources(fhCon);
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(resources);
      }

      // MOBILE.GET.PATIENT.DETAIL <session id> <chart number>
      [FhMethod("MOBILE.GET.PATIENT.DETAIL")]
      public FhMessage MobileGetPatientDetail(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         string chartNo = req.GetArg<string>(0);
         var pat = QueryPatientDetail(fhCon, chartNo);
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(pat);
      }

      // MOBILE.SEARCH.PATIENTS <session id> <search criteria>
      [FhMethod("MOBILE.SEARCH.PATIENTS")]
      public FhMessage MobileSearchPatients(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         string searchCriteria = req.GetArg<string>(0);
         var pats = QueryPatientsMobile(fhCon, searchCriteria);
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(pats);
      }
      
      // MOBILE.SEARCH.DUP.PATIENTS <session id> <search name/phone/dob/ssn>
      [FhMethod("MOBILE.SEARCH.DUP.PATIENTS")]
      public FhMessage MobileSearchDuplicatePatients(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         var searchCriteria = req.GetArg<ELLERA.Common.Models.PatientInfo>(0);
         var pats = QueryDupPatientsMobile(fhCon, searchCriteria);
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(pats);
      }

      // MOBILE.GET.PATIENT.DROPDOWNS <session id>
      [FhMethod("MOBILE.GET.PATIENT.DROPDOWNS")]
      public FhMessage MobileGetPatientDropdowns(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         // Sends the DropdownLists object held by this core.
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(DropdownLists);
      }

      // MOBILE.GET.PATIENT.INTAKE <session id> <chart number>
      [FhMethod("MOBILE.GET.PATIENT.INTAKE")]
      public FhMessage MobileGetPatientIntake(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         string chartNumber = req.GetArg<string>(0);
         var rec = QueryPatientIntake(fhCon, chartNumber);
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(rec);
      }

      // MOBILE.PUT.PATIENT.INTAKE <session id> <data>
      [FhMethod("MOBILE.PUT.PATIENT.INTAKE")]
      public FhMessage MobilePutPatientIntake(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         var data = req.GetArg<PatientIntake>(0);
         // The intake flag in the local database is set only after the save returns and only for a
         // positive appointment ID.
         SavePatientIntake(fhCon, data, fromScheduler:false);

         // Set intake flag 
         if (data.AppointmentID > 0)
            LocalDatabase.SetIntakeFlag(fhCon.Cfg.MobileApiKey, data.AppointmentID);

         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(true);
      }

      // MOBILE.GET.MED.HISTORY.TEMPLATE <session id>
      [FhMethod("MOBILE.GET.MED.HISTORY.TEMPLATE")]
      public FhMessage MobileGetMedHistoryTemplate(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         // Always reads the practice's template, never the built-in default.
         return GetMedHistoryTemplate(fhCon.LogTag, fhCon.Cfg.PracticeDbPath, req.Id, false);
      }

      /// <summary>
      /// With defaultTemplate true, reads the built-in default template. Otherwise it reads the
      /// practice's Default.xml under the file lock, first renaming a template still stored as
      /// DefaultMedicalHistoryTemplate.xml. A missing template gives NOTFOUND in the first case and
      /// FileNotFoundException in the second.
      /// </summary>
      internal FhMessage GetMedHistoryTemplate(int logTag, string dbPath, long reqMsgId, bool defaultTemplate)
      {
         if (defaultTemplate)
         {
            // Default from service resources
            string fnam = "DefaultMedicalHistoryTemplate-Default.xml";
            var data = LocalStorage.ReadDefaultTemplate(fnam);
            if (data == null)
               return FhMessage.MakeError(reqMsgId, "P", "NOTFOUND", "Default template resource '{0}' not found", fnam);
            return FhMessage.MakeResponse("OK", reqMsgId).PushArg(data);
         }
         else
         {
            lock (FileXferLock)
            {
               var templStorageDir = LocalStorage.GetPracticeSpecificStorageDirectory("MedicalHistoryTemplates", dbPath);
               string badPath = templStorageDir + @"\DefaultMedicalHistoryTemplate.xml";
               string goodPath = templStorageDir + @"\Default.xml";
               // The rename happens only when Default.xml does not exist yet, so an existing
               // Default.xml is never overwritten.
               if (System.IO.File.Exists(badPath) && !System.IO.File.Exists(goodPath))
               {
                  // Rename template stored under the old file name
                  Log.Info(logTag, "Renaming medical history template '{0}' to '{1}'", badPath, goodPath);
                  System.IO.File.Move(badPath, goodPath);
               }
               string fnam = "Default.xml";
               // The default name passed is 'DefaultMedicalHistoryTemplate-Default.xml'.
               var data = LocalStorage.ReadFile("MedicalHistoryTemplates", dbPath, fnam, "DefaultMedicalHistoryTemplate-" + fnam.Replace(' ', '_'));
               if (data != null)
                  return FhMessage.MakeResponse("OK", reqMsgId).PushArg(data);
               else
                  return FhMessage.MakeError(reqMsgId, "P", "FileNotFoundException", "Medical history template '{0}' was not found on the server.", fnam);
            }
         }
      }

      /// <summary>
      /// Null or blank xml deletes the practice's Default.xml; otherwise the file is replaced.
      /// File.Delete does not throw when the file is absent. The same file lock as the reads is
      /// held.
      /// </summary>
      internal FhMessage PutMedHistoryTemplate(int logTag, string dbPath, string xml, long reqMsgId)
      {
         lock (FileXferLock)
         {
            var storageDir = LocalStorage.GetPracticeSpecificStorageDirectory("MedicalHistoryTemplates", dbPath);
            if (string.IsNullOrWhiteSpace(xml))
               System.IO.File.Delete(storageDir + @"\Default.xml");
            else
               System.IO.File.WriteAllText(storageDir + @"\Default.xml", xml);
            return FhMessage.MakeResponse("OK", reqMsgId).PushArg(true);
         }
      }

      // MOBILE.GET.INTAKE.FORM.LIST <session id>
      [FhMethod("MOBILE.GET.INTAKE.FORM.LIST")]
      public FhMessage MobileGetIntakeFormList(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         lock (FileXferLock)
         {
            // Lists .html files in the IntakeForms storage, passing 'DefaultForm-' as the
            // default-name prefix.
            var fnames = LocalStorage.GetFileList("IntakeForms", fhCon.Cfg.PracticeDbPath, "html", "DefaultForm-").ToArray();
            return FhMessage.MakeResponse("OK", req.Id)
               .PushArg(fnames);
         }
      }

      // MOBILE.GET.SUPERBILL.TEMPLATE.LIST <session id>
      [FhMethod("MOBILE.GET.SUPERBILL.TEMPLATE.LIST")]
      public FhMessage MobileGetSuperbillTemplateList(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         lock (FileXferLock)
         {
            // Lists .msb files in the SuperBills storage, passing 'DefaultSuperbill-' as the
            // default-name prefix.
            var fnames = LocalStorage.GetFileList("SuperBills", fhCon.Cfg.PracticeDbPath, "msb", "DefaultSuperbill-").ToArray();
            return FhMessage.MakeResponse("OK", req.Id)
               .PushArg(fnames);
         }
      }

      // MOBILE.GET.SUPERBILL.TEMPLATE <session id> <template name> <appt reason code>
      // Older entry point, same as MOBILE.GET.SUPERBILL.TEMPLATE2
      [FhMethod("MOBILE.GET.SUPERBILL.TEMPLATE")]
      public FhMessage MobileGetSuperbillTemplate(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         // Forwards the same request, so the arguments are read at the same indexes.
         return MobileGetSuperbillTemplate2(fhCon, req);
      }

      // MOBILE.GET.SUPERBILL.TEMPLATE2 <session id> <fileName> <appt reason code>
      [FhMethod("MOBILE.GET.SUPERBILL.TEMPLATE2")]
      public FhMessage MobileGetSuperbillTemplate2(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         lock (FileXferLock)
         {
            string name = req.GetArg<string>(0);
            string reasonCode = req.ArgCount > 1 ? req.GetArg<string>(1) : "";
            // An inactive reason is treated as no reason at all.
            if (!String.IsNullOrWhiteSpace(reasonCode) && !PelraLix.GetCoreImpl(throwOnFailure: true).IsAppointmentReasonActive(fhCon, reasonCode))
               reasonCode = "";

            // If we have a reason, names need to match for ones that we look up
            if (!String.IsNullOrWhiteSpace(reasonCode))
            {
               // A reason mapped to a template in the local GT table overrides the requested name.
               // Keys are the prefix plus the upper-cased, trimmed reason.
               string gt = LocalDatabase.GetGT(LocalDatabase.MobileSbReasonKeyPrefix(fhCon) + reasonCode.ToUpper().Trim());
               if (!String.IsNullOrWhiteSpace(gt))
                  name = gt;     // use custom, overridden name
            }

            string fnam = name + ".msb";
            // Example: name 'Office Visit' reads 'Office Visit.msb', with
            // 'DefaultSuperbill-Office_Visit.msb' as the default name.
            string data = LocalStorage.ReadFile("SuperBills", fhCon.Cfg.PracticeDbPath, fnam, "DefaultSuperbill-" + fnam.Replace(' ', '_'));
            if (data != null)
            {
               // Get appt reasons (if any set) by enumerating db table for a value that specifies this template.
               LocalDatabase.EnumGT(LocalDatabase.MobileSbReasonKeyPrefix(fhCon) + "%", (key, val) =>
               {
                  // For each GT entry mapped to this template name, compared case-insensitively,
                  // the returned reason becomes that entry's reason if it is active, or '' if it
                  // is not. With several entries the last one enumerated wins; with none, the
                  // incoming reason is kept.
                  if (String.Compare(val, name, true) == 0)
                  {
                     // New reason code?
                     var keyReasonCode = key.Substring(LocalDatabase.MobileSbReasonKeyPrefix(fhCon).Length);
                     if (PelraLix.GetCoreImpl(throwOnFailure: true).IsAppointmentReasonActive(fhCon, keyReasonCode))
                        reasonCode = keyReasonCode;
                     else
                        reasonCode = "";
                  }
               });
               // Reply arguments: the template text, then the reason code.
               return FhMessage.MakeResponse("OK", req.Id)
                  .PushArg(data)
                  .PushArg(reasonCode);
            }
            else
               return FhMessage.MakeError(req.Id, "P", "FileNotFoundException", "Superbill template '{0}' was not found on the server.", fnam);
         }
      }

      // MOBILE.PUT.SUPERBILL.TEMPLATE <session id> <template name> <template data> <appt reason code>
      // Older entry point, same as MOBILE.PUT.SUPERBILL.TEMPLATE2
      [FhMethod("MOBILE.PUT.SUPERBILL.TEMPLATE")]
      public FhMessage MobilePutSuperbillTemplate(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         return MobilePutSuperbillTemplate2(fhCon, req);
      }
      
      // MOBILE.PUT.SUPERBILL.TEMPLATE2 <session id> <template name> <template data> <appt reason code> <replace> 
      [FhMethod("MOBILE.PUT.SUPERBILL.TEMPLATE2")]
      public FhMessage MobilePutSuperbillTemplate2(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         lock (FileXferLock)
         {
            string name = req.GetArg<string>(0);
            string data = req.GetArg<string>(1);
            string reasonCode = req.ArgCount > 2 ? req.GetArg<string>(2).ToUpper().Trim() : null;       // null = don't set reason code
            bool replace = req.ArgCount > 3 ? req.GetArg<bool>(3) : false;       // OK to replace same reason

            string storagePath = LocalStorage.GetPracticeSpecificStorageDirectory("SuperBills", fhCon.Cfg.PracticeDbPath);
            // The template name is joined into a path under the practice's SuperBills folder.
            string templatePath = storagePath + @"\" + name + ".msb";
            // A name that resolves outside that folder, e.g. '..\x', is refused with an
            // ArgumentException error message before anything is written.
            if (!IsPathInFolder(storagePath, templatePath))
               return FhMessage.MakeError(req.Id, "P", "ArgumentException", "Invalid superbill template name '{0}'", name);

            // An inactive reason becomes '', which still clears this template's old mapping below,
            // unlike a null reason, which leaves mappings untouched.
            if (!String.IsNullOrWhiteSpace(reasonCode) && !PelraLix.GetCoreImpl(throwOnFailure: true).IsAppointmentReasonActive(fhCon, reasonCode))
               reasonCode = "";

            // Reason can only be mapped to one template
            if (!String.IsNullOrWhiteSpace(reasonCode) && !replace)
            {
               // Without replace, a reason already mapped to a different template whose file still
               // exists stops the save: the reply is OK with false and the other template's name,
               // and nothing is written.
               string prevName = LocalDatabase.GetGT(LocalDatabase.MobileSbReasonKeyPrefix(fhCon) + reasonCode);
               if (prevName != null && prevName.ToUpper().Trim() != name.ToUpper().Trim() && System.IO.File.Exists(storagePath + @"\" + prevName.Trim() + ".msb"))
               {
                  // Another template has same reason
                  return FhMessage.MakeResponse("OK", req.Id).PushArg(false).PushArg(prevName);
               }
            }

            // Write sb template
            System.IO.File.WriteAllText(templatePath, data);

            // Table of reason code/template name pairs
            if (reasonCode != null)
            {
               // All prefix entries are collected first, then those pointing at this template name
               // (case-insensitive) are deleted, so the template keeps at most one reason before
               // the new pair is added.
               var kvps = new List<KeyValuePair<string, string>>();
               LocalDatabase.EnumGT(LocalDatabase.MobileSbReasonKeyPrefix(fhCon) + "%", (key, val) => kvps.Add(new KeyValuePair<string, string>(key, val)));

               // Remove old reason for this template
               foreach (var rmKvp in kvps.Where(p => p.Value.ToUpper() == name.ToUpper()))
                  LocalDatabase.DeleteGT(rmKvp.Key);

               // Add new one, if any
               if (reasonCode != "")
                  LocalDatabase.SetGT(LocalDatabase.MobileSbReasonKeyPrefix(fhCon) + reasonCode, name);
            }

            // true means the template was written.
            return FhMessage.MakeResponse("OK", req.Id).PushArg(true);
         }
      }

      /// <summary>
      /// Resolves both paths with GetFullPath, which collapses '..' segments, then checks
      /// case-insensitively that the full path starts with the folder plus a trailing backslash.
      /// Example: folder C:\S with name '..\T' resolves to C:\T.msb and fails; name 'a' gives
      /// C:\S\a.msb and passes.
      /// </summary>
      private static bool IsPathInFolder(string folder, string path)
      {
         string baseFull = Path.GetFullPath((folder ?? "") + @"\");
         string full = Path.GetFullPath(path);
         return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
      }

      // MOBILE.GET.PATIENT.INTAKE.FORM <session id> <form name>
      [FhMethod("MOBILE.GET.PATIENT.INTAKE.FORM")]
      public FhMessage MobileGetPatientIntakeForm(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         lock (FileXferLock)
         {
            string formName = req.GetArg<string>(0);
            // The practice name is read fresh for each request and substituted into the form.
            string practiceName = GetPracticeInfoForCon(fhCon).Name;
            // Passing null for both signer names removes the signature block from the form.
            string form = GetIntakeFormInternal(fhCon.Cfg.PracticeDbPath, formName, practiceName, null, null);
            if (form != null)
               return FhMessage.MakeResponse("OK", req.Id).PushArg(form);
            else
               return FhMessage.MakeError(req.Id, "P", "FileNotFoundException", "Patient intake form '{0}' was not found on the server.", formName);
         }
      }

      /// <summary>
      /// Static helper that returns the PIN derived for an API key by MobileApiKeyUtil. It has no
      /// FhMethod tag, so DispatchMessage never routes a request to it.
      /// </summary>
      internal static FhMessage RpcMobileGetCode(FhMessage req)
      {
         // Return 'code' for an API key
         var apiKey = req.GetArg<string>(0);
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(MobileApiKeyUtil.GetPinForApiKey(apiKey));
      }

      // MOBILE.GET.APPOINTMENT.REASONS <session id>
      [FhMethod("MOBILE.GET.APPOINTMENT.REASONS")]
      public FhMessage MobileGetAppointmentReasons(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         // Reasons come straight from the derived QueryAppointmentReasons.
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(QueryAppointmentReasons(fhCon));
      }

      // MOBILE.GET.CASES <session id> <chart #>
      [FhMethod("MOBILE.GET.CASES")]
      public FhMessage MobileGetCases(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         string chartId = req.GetArg<string>(0);
         // Cases for the given chart number, as returned by the derived core.
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(QueryCases(fhCon, chartId));
      }

      // MOBILE.GET.PATIENT.DIAGNOSIS.CODES <sessionId> <patientId>
      [FhMethod("MOBILE.GET.PATIENT.DIAGNOSIS.CODES")]
      public FhMessage MobileGetPatientDiagnosisCodes(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         var id = req.GetArg<string>(0);
         // Diagnosis codes for the given patient ID, as returned by the derived core.
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(QueryPatientDiagnosisCodes(fhCon, id));
      }

      // MOBILE.SEARCH.DIAGNOSIS.CODES <sessionId> <searchCriteria>
      [FhMethod("MOBILE.SEARCH.DIAGNOSIS.CODES")]
      public FhMessage MobileSearchDiagnosisCode(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         string searchCriteria = req.GetArg<string>(0);
         var recs = QueryDiagnosisCodes(fhCon, searchCriteria);
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(recs);
      }

      // MOBILE.SEARCH.PROCEDURE.CODES <session id> <search criteria>
      [FhMethod("MOBILE.SEARCH.PROCEDURE.CODES")]
      public FhMessage MobileSearchProcedureCode(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         string searchCriteria = req.GetArg<string>(0);
         var recs = QueryProcedureCodes(fhCon, searchCriteria);
         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(recs);
      }

      // MOBILE.PUT.PATIENT <session id> <patient> <intake>
      [FhMethod("MOBILE.PUT.PATIENT")]
      public FhMessage MobilePutPatient(FhConnection fhCon, FhMessage req)
      {
         // Create new patient
         Util.Require(Authenticated, "not authenticated");
         var patInfo = req.GetArg<ELLERA.Common.Models.PatientInfo>(0);
         // The object returned by CreatePatient replaces the one that was sent, and that returned
         // object is what the reply carries.
         patInfo = CreatePatient(fhCon, patInfo);

         return FhMessage.MakeResponse("OK", req.Id)
            .PushArg(patInfo);
      }

      // MOBILE.IS.PIN.SET <session id> <user>
      [FhMethod("MOBILE.IS.PIN.SET")]
      public FhMessage MobileIsPinSet(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         string userId = req.GetArg<string>(0);
         // Reports only whether a PIN exists; the PIN itself is not sent.
         string pin = GetMobilePin(fhCon, userId);
         return FhMessage.MakeResponse("OK", req.Id).PushArg(pin != null);
      }

      // MOBILE.VALIDATE.PIN <session id> <user> <pin>
      [FhMethod("MOBILE.VALIDATE.PIN")]
      public FhMessage MobileValidatePin(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         string userId = req.GetArg<string>(0);
         string pinIn = req.GetArg<string>(1);
         string pinDb = GetMobilePin(fhCon, userId);
         // Ordinal string comparison of the given PIN with the stored one; the result is sent as a
         // boolean.
         return FhMessage.MakeResponse("OK", req.Id).PushArg(pinIn == pinDb);
      }

      // MOBILE.SET.PIN <session id> <user> <pin>
      [FhMethod("MOBILE.SET.PIN")]
      public FhMessage MobileSetPin(FhConnection fhCon, FhMessage req)
      {
         Util.Require(Authenticated, "not authenticated");
         string userId = req.GetArg<string>(0);
         string pinIn = req.GetArg<string>(1);
         // The reply is true whenever SetMobilePin returns without throwing.
         SetMobilePin(fhCon, userId, pinIn);
         return FhMessage.MakeResponse("OK", req.Id).PushArg(true);
      }
      #endregion
      #endregion
      #endregion
   }
}
