/*
 * Static entry points that a host program calls to show dialogs and run requests against a
 * service, reached through the named pipe "DallaLia.RPC". `Init1` installs a shared dictionary of
 * globals. That dictionary caches the product name, the versions and the settings. Every server
 * exchange goes through `SendReceiveRPC_Internal`, which sends a version handshake and a
 * length-prefixed request, then reads a length-prefixed reply. It can optionally leave the pipe
 * open for a binary payload. One core object, chosen by the product name the server reports, is
 * created on first use and reused. The CefSharp runtime is fetched from the service into a
 * per-user folder, and unresolved assemblies are loaded from that folder.
 */
using PelraLix;
using LorvoNo.Forms;
using LorvoNo.GuiUtils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace LorvoNo
{
    public static class LorvoNo
    {
        /// <summary>
        /// Connect timeout in milliseconds, so a missing service fails after 5 seconds.
        /// </summary>
        private const int CONNECT_TIMEOUT_MS = 5000;

        /// <summary>
        /// Bundle of connection details, hooks and extra arguments handed to every dialog's
        /// constructor.
        /// </summary>
        internal class FormContext
        {
            internal string Server;
            internal string DbPath;
            internal Action<Form> CreatedHook;
            internal Action<Form> ClosingHook;
            internal string[] Args;
        }

        // -- public interface ---------------------------------------------
        private static Dictionary<string, object> _Globals;
        /// <summary>
        /// Created by the first `GetCoreImpl` call and kept for the process; later calls get this
        /// same instance whatever server or dbPath they pass.
        /// </summary>
        private static CoreBase _CoreImpl;

        /// <summary>
        /// Runs before any member is used, so the assembly resolver is in place before any form or
        /// CefSharp type needs loading.
        /// </summary>
        static LorvoNo()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        public static void Discard()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string asmName = args.Name;
            int commaPos = asmName.IndexOf(',');
            if (commaPos > 0) asmName = asmName.Substring(0, commaPos);
            if (!asmName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) asmName += ".dll";

            string fullPath = GetCefPath() + @"\" + asmName;
            if (!File.Exists(fullPath)) return null;
            return Assembly.LoadFrom(fullPath);
        }

        internal static CoreBase GetCoreImpl(string server, string dbPath)
        {
            if (_CoreImpl == null)
            {
                // An unreachable server yields "?" here, which lands in the throw below.
                var product = GetProductName(server).ToUpper();
                if (product == "LYTEC") _CoreImpl = new CoreLytec(server, dbPath);
                else if (product == "MEDISOFT") _CoreImpl = new CoreMedisoft(server, dbPath);
                else throw new NotImplementedException($"LorvoNo:GetCoreImpl - Unknown product '{product}'");
            }

            return _CoreImpl;
        }

        public static bool ShowUI(string server, string formName, string[] args, Action<Form> createdHook, Action<Form> closingHook)
        {
            // The first argument is the database path and the rest are passed on; for example
            // {"C:\db", "x"} gives dbPath "C:\db" and args {"x"}, while a single argument leaves
            // args empty.
            string dbPath = (args != null && args.Length > 0 ? args[0] : "");
            if (args == null || args.Length < 2) args = new string[0];
            else args = args.Skip(1).ToArray();
            // True only for an "OK" reply; cancel and error replies both give false.
            return (ShowUI2(server, dbPath, formName, args, createdHook, closingHook).Type == "OK");
        }

        public static object Init1(object globals)
        {
            // A host may pass its own dictionary so state is shared with it. It must be a
            // Dictionary<string, object> or the cast throws. Call this before anything calls
            // `SetGlobal`, since it replaces any dictionary created earlier.
            if (globals == null) globals = new Dictionary<string, object>();
            _Globals = (Dictionary<string, object>) globals;
            // The caller's assembly version is sent later as "*API_VER" in every pipe handshake.
            _Globals["ApiVersion"] = Assembly.GetCallingAssembly().GetName().Version.ToString();
            return _Globals;
        }

        public static FhMessage ShowUI2(string server, string dbPath, string formName, string[] args, Action<Form> createdHook, Action<Form> closingHook)
        {
            FormBase dlg = null;
            try
            {
                var cx = new FormContext()
                {
                    Server = server,
                    DbPath = dbPath,
                    Args = (args == null ? new string[0] : args),
                    CreatedHook = createdHook,
                    ClosingHook = closingHook
                };

                // Form names match case-insensitively; an unknown name throws into the catch below
                // and becomes an error reply.
                if (string.Compare(formName, "CPTLookup", true) == 0) dlg = new CPTLookupForm(cx);
                else if (string.Compare(formName, "SchedulerConfig", true) == 0) dlg = new SchedConfigForm(cx);
                else if (string.Compare(formName, "MobileConfig", true) == 0) dlg = new MobileConfigForm(cx);
                else if (string.Compare(formName, "DralerexPlusConfig", true) == 0) dlg = new DralerexPlusConfigForm(cx);
                else if (string.Compare(formName, "DralanoConfig", true) == 0) dlg = new DralanoConfigForm(cx);
                else if (string.Compare(formName, "EligibilityVerificationResults", true) == 0) dlg = new EligibilityVerificationResultsForm(cx);
                else if (string.Compare(formName, "ICD10Lookup", true) == 0) dlg = new ICD10LookupForm(cx);
                else if (string.Compare(formName, "IntakeMedHistory", true) == 0) dlg = new IntakeMedHistoryForm(cx);
                else throw new NotImplementedException($"LorvoNo:ShowUI2 - unhandled form '{formName}'");

                // The created hook sees the form before it is shown; the closing hook runs from
                // the FormClosing event.
                if (createdHook != null) createdHook(dlg);
                if (closingHook != null) dlg.FormClosing += (s, a) => { closingHook(dlg); };

                // OK returns the form's own Result, or a generic OK when it set none; every other
                // dialog result becomes a "CANCEL" error.
                return (dlg.ShowDialog() == DialogResult.OK ? dlg.Result ?? FhMessage.MakeResponse("OK", -1) : FhMessage.MakeError(-1, "P", "CANCEL", "Canceled"));
            }
            catch (Exception err1)
            {
                string msg = err1.Message + "\r\n" + err1.StackTrace;
                // The box shows the whole inner-exception chain, but since err1 ends at the
                // innermost exception, the returned error carries that one's type name and
                // message.
                while (err1.InnerException != null)
                {
                    err1 = err1.InnerException;
                    msg += "\r\n" + err1.Message + "\r\n" + err1.StackTrace;
                }
                MessageBox.Show(msg);
                return FhMessage.MakeError(-1, "P", err1.GetType().Name, err1.Message);
            }
            finally
            {
                // The form is disposed on every path, including after an exception.
                if (dlg != null) dlg.Dispose();
            }
        }

        /// <summary>
        /// Builds the list of configuration dialogs to offer. Each entry is pushed as a pair of a
        /// form name (as ShowUI2 accepts) and a caption.
        /// </summary>
        private static FhMessage CallGetConfigUis(string server, FhMessage req, Action waitAction)
        {
            string dbPath = req.GetArg<string>(0);

            // 2022-09-03 - Because GetConfigUis controls which UIs to show, we have access to
            //              more privileged functions (e.g. CheckEnterpriseRegistration) from
            //              here than in other calls (ShowUI2). If necessary, someday this can
            //              be refactored into a server side call such as CHECK.ENTERPRISE.REG.
            var clientVersion = new Version(GetClientProductVersion());
            // The enterprise check runs here only for that product with a client major version
            // below 24. Its exceptions are not suppressed here and reach the catch in `Call`.
            if (GetProductName(server).ToUpper() == "MEDISOFT" && clientVersion.Major < 24)
                CheckEnterpriseRegistration(server, waitAction, dbPath, "");

            FhMessage rsp = FhMessage.MakeResponse("OK", req.Id);

            var prod = GetProductName(server).ToUpper();
            if (prod == "LYTEC")
            {
                // 2020-08-26 - Starting in V15 Dralano, both Lytec and LytecPlus might share this client
                if (GetCoreImpl(server, dbPath) is CoreLytec)
                {
                    // 2022-09-01 draleRex Plus - Limited to Lytec Plus registration users
                    string regPrefix = (string)Assembly.Load("LytecLegacy")
                        .GetType("Lytec.Legacy.CallIntoLegacyLytec")
                        .GetMethod("GetRegistrationPrefix")
                        .Invoke(null, new object[0]);
                    // Only registrations with this prefix get the two extra entries; the Mobile
                    // entry below is added for every CoreLytec user.
                    if (regPrefix == "7600")
                    {
                        rsp.PushArg("DralerexPlusConfig").PushArg("Lytec Plus");
                        // 2020-08-26 draleRex Dralano - Added to Lytec Plus registration users
                        if (clientVersion.Major >= 2020)
                            rsp.PushArg("DralanoConfig").PushArg("Dralano");
                    }
                    // 2020-06-12 draleRex Mobile - Any Lytec Plus subscription user can use this
                    rsp.PushArg("MobileConfig").PushArg("Mobile");
                }
            }
            else if (prod == "MEDISOFT")
            {
                var core = GetCoreImpl(server, dbPath) as CoreMedisoft;
                // No entries are added unless the core reports a "REMOTE" server type, so a local
                // setup gets an OK reply with no arguments.
                if (core != null && core.GetServerType().ToUpper() == "REMOTE")
                {
                    rsp.PushArg("SchedulerConfig").PushArg($"Online Scheduling Configuration");
                    rsp.PushArg("DralerexPlusConfig").PushArg($"Medisoft Plus Interface Configuration");
                    if (clientVersion.Major >= 24) // Dralano beta for MA24; GA for MA25
                        rsp.PushArg("DralanoConfig").PushArg("Dralano Interface Configuration");
                    rsp.PushArg("MobileConfig").PushArg($"Mobile Interface Configuration");
                }
            }
            else throw new Exception($"PelraLix:RpcClientStartup - unhandled app name '{prod}'");

            return rsp;
        }

        public static FhMessage Call(string server, FhMessage req, Action waitAction)
        {
            try
            {
                // Only these two request types are handled; anything else gets a "NOTFOUND" error
                // carrying the request's id.
                if (req.Type == "REGISTER.DB.PATH")
                    return CallRegisterDbPath(server, req, waitAction);
                if (req.Type == "GET.CONFIG.UIS")
                    return CallGetConfigUis(server, req, waitAction);

                return FhMessage.MakeError(req.Id, "P", @"NOTFOUND", "LorvoNo:Call - Method '{0}' not found", req.Type);
            }
            catch (Exception err1)
            {
                // Same reporting as ShowUI2: the full chain goes to a message box and the
                // innermost exception becomes the error reply.
                string msg = err1.Message + "\r\n" + err1.StackTrace;
                while (err1.InnerException != null)
                {
                    err1 = err1.InnerException;
                    msg += "\r\n" + err1.Message + "\r\n" + err1.StackTrace;
                }
                MessageBox.Show(msg);
                return FhMessage.MakeError(-1, "P", err1.GetType().Name, err1.Message);
            }
        }

        internal static FhConfigRec LoadFhConfig(string server, string dbPath)
        {
            var req = FhMessage.MakeRequest("FHCONFIG.LOAD").PushArg(dbPath);
            FhMessage rsp = SendReceiveRPC(server, req, null);
            // Any non-OK reply, including a pipe failure, throws with the reply's message.
            if (rsp.Type == "OK")
            {
                return rsp.GetArg<FhConfigRec>(0);
            }
            else throw new Exception(rsp.ErrMessage);
        }

        internal static void SaveFhConfig(string server, string dbPath, FhConfigRec newData, FhConfigRec origData)
        {
            string newJson = JsonConvert.SerializeObject(newData);
            string origJson = JsonConvert.SerializeObject(origData);
            // Serialized JSON is compared so an unchanged record causes no round trip. Both the
            // new and original records are sent.
            if (origJson == newJson) return;

            var req = FhMessage.MakeRequest("FHCONFIG.SAVE").PushArg(dbPath).PushArg(newData).PushArg(origData);
            FhMessage rsp = SendReceiveRPC(server, req, null);
            if (rsp.Type != "OK") throw new Exception(rsp.ErrMessage);
        }

        internal static string LaunchSchedulerConfigWebSite(string server, string schedApiKey)
        {
            FhMessage rsp = SendReceiveRPC(server, FhMessage.MakeRequest("GET.SETTING").PushArg("OnlineSchedAdminUrl"), null);
            if (rsp.Type == "OK")
            {
                var scfg_url = rsp.GetArg<string>(0);
                if (string.IsNullOrEmpty(scfg_url)) return "OnlineSchedAdminUrl not defined in service configuration";
                // The configured URL template has "$(ID)" and "$(PRODUCT)" substituted; the method
                // returns "OK" or an error text instead of throwing.
                scfg_url = scfg_url.Replace("$(ID)", schedApiKey).Replace("$(PRODUCT)", GetProductName(server));
                Process.Start(Type.GetType("Mono.Runtime") == null ? new ProcessStartInfo(scfg_url) : new ProcessStartInfo("xdg-open", "\"" + scfg_url + "\""));  // Mono's shell execute hands no URL to xdg-open
                return "OK";
            }
            else return rsp.ErrMessage;
        }

        internal static string GetProductName(string server)
        {
            string prod_name = GetGlobal<string>("ProdName");
            if (prod_name == null)
            {
                // One GET.PROD.NAME reply fills both the name and the server version cache. A
                // failure is not cached, so each later call tries again.
                FhMessage rsp = SendReceiveRPC(server, FhMessage.MakeRequest("GET.PROD.NAME"), null);
                if (rsp.Type == "OK")
                {
                    SetGlobal("ProdName", rsp.GetArg<string>(0));
                    SetGlobal("ServerProdVersion", rsp.GetArg<string>(1));
                }
                else return "?";
            }
            return GetGlobal<string>("ProdName");
        }

        internal static string GetServerProductVersion(string server)
        {
            string prodVer = GetGlobal<string>("ServerProdVersion");
            if (prodVer == null)
            {
                // Mirrors GetProductName: either method fills both cached values.
                FhMessage rsp = SendReceiveRPC(server, FhMessage.MakeRequest("GET.PROD.NAME"), null);
                if (rsp.Type == "OK")
                {
                    SetGlobal("ProdName", rsp.GetArg<string>(0));
                    SetGlobal("ServerProdVersion", rsp.GetArg<string>(1));
                }
                else return "?";
            }
            return GetGlobal<string>("ServerProdVersion");
        }

        internal static bool ServerLogDebug(string server, string msg)
        {
            // "D" and "E" are the log levels sent to the server; the result only says whether the
            // server answered OK.
            FhMessage rsp = SendReceiveRPC(server, FhMessage.MakeRequest("LOG").PushArg("D").PushArg(msg), null);
            return (rsp.Type == "OK");
        }

        internal static bool ServerLogError(string server, string msg)
        {
            FhMessage rsp = SendReceiveRPC(server, FhMessage.MakeRequest("LOG").PushArg("E").PushArg(msg), null);
            return (rsp.Type == "OK");
        }
        internal static bool ServerLogException(string server, string msg, Exception ex)
        {
            // The exception object itself is pushed as an extra argument after the text.
            FhMessage rsp = SendReceiveRPC(server, FhMessage.MakeRequest("LOG").PushArg("E").PushArg(msg).PushArg(ex), null);
            return (rsp.Type == "OK");
        }

        internal static FhMessage SendReceiveRPC(string server, FhMessage request, Action waitAction = null)
        {
            // Plain request and reply; the pipe is closed before returning and errors come back as
            // messages, not exceptions.
            return SendReceiveRPC_Internal(server, request, waitAction, false).Msg;
        }

        /// <summary>
        /// In stream mode, Strm is the still-open pipe positioned just after the reply and StrmLen
        /// is the payload length the server announced; the caller must dispose Strm.
        /// </summary>
        internal class SendReceiveRPC_Result
        {
            internal FhMessage Msg;
            internal Stream Strm;
            internal long StrmLen;
        }

        // Hands a reader one byte per read, so that the reader takes in no byte of a stream that follows the reply.
        private class ByteByByteStream : Stream
        {
            private readonly Stream Inner;
            internal ByteByByteStream(Stream inner) { Inner = inner; }
            /// <summary>
            /// A StreamReader asks for a whole buffer at a time; capping each read at one byte
            /// keeps the binary payload unread in the pipe, at the cost of a slower reply read.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) { return Inner.Read(buffer, offset, Math.Min(count, 1)); }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }

        internal static SendReceiveRPC_Result SendReceiveRPCStream(string server, FhMessage request, Action waitAction)
        {
            return SendReceiveRPC_Internal(server, request, waitAction, true);
        }

        /// <summary>
        /// Protocol in order: three handshake lines, the request's character count on its own line,
        /// then the request text. Next comes a line with the reply's character count and exactly
        /// that many characters. In stream mode, one more line gives the payload length.
        /// </summary>
        private static SendReceiveRPC_Result SendReceiveRPC_Internal(string server, FhMessage request, Action waitAction, bool wantStream)
        {
            NamedPipeClientStream serverPipe = null;

            try
            {
                serverPipe = new NamedPipeClientStream(server, "DallaLia.RPC");

                FhMessage rsp = null;
                long strmLen = 0;
                
                // Both reader and writer leave the pipe open on dispose, so the pipe can outlive
                // this block and be handed back in stream mode.
                using (var reader = new StreamReader(wantStream ? new ByteByByteStream(serverPipe) : (Stream)serverPipe, Encoding.UTF8, false, 65535, true))
                using (var writer = new StreamWriter(serverPipe, Encoding.UTF8, 65535, true))
                {
                    serverPipe.Connect(CONNECT_TIMEOUT_MS);
                    if (serverPipe.IsConnected == false) throw new Exception("Timeout connecting to RPC pipe");

                    // 2022-09-01 - Communicate product name and version to the service
                    writer.WriteLine("*CLIENT_VER=" + GetClientProductVersion());
                    writer.WriteLine("*API_VER=" + GetGlobal<string>("ApiVersion", "0.0.0.0"));
                    writer.WriteLine("*HELPER_VER=" + Assembly.GetExecutingAssembly().GetName().Version.ToString());

                    var msg = request.Serialize();
                    writer.WriteLine(msg.Length);
                    writer.Write(msg);
                    writer.Flush();

                    // The wait action runs after the request is flushed and before the blocking
                    // read of the reply.
                    if (waitAction != null) waitAction();

                    // If the service closes the pipe without replying, ReadLine yields null, the
                    // parse throws, and the catch turns that into an error reply.
                    var replyLen = int.Parse(reader.ReadLine());
                    var buf = new char[replyLen];
                    reader.ReadBlock(buf, 0, replyLen);
                    rsp = FhMessage.Deserilize(new string(buf));

                    strmLen = (wantStream ? long.Parse(reader.ReadLine()) : 0);
                }

                // Only the non-stream path closes the pipe here; in stream mode ownership passes
                // to the caller through the result.
                if (!wantStream) { serverPipe.Dispose(); serverPipe = null; }

                return new SendReceiveRPC_Result() { Msg = rsp, Strm = serverPipe, StrmLen = strmLen };
            }
            catch (Exception err1)
            {
                // Failures never throw from here. They become a transport error of kind "T" that
                // keeps the request id and names the server and the cause.
                if (serverPipe != null) try { serverPipe.Dispose(); } catch { }
                return new SendReceiveRPC_Result()
                {
                    Msg = FhMessage.MakeError(request.Id, "T", err1.GetType().Name, "Unable to communicate with draleRex CALVEZA Connectivity Service on {0} ({1})", server, err1.Message),
                    Strm = null, StrmLen = 0
                };
            }
        }

        /// <summary>
        /// Returns 0 when the version file is missing or unparsable, which makes the next update
        /// check treat the local copy as having no version.
        /// </summary>
        internal static int GetCefVersion()
        {
            string verpath = GetCefPath() + @"\dallalia.cef.ver";
            if (!File.Exists(verpath)) return 0;
            int ver = 0;
            int.TryParse(File.ReadAllText(verpath).Trim(), out ver);
            return ver;
        }

        internal static void InitializeCef(string server)
        {
            // Runs once per process. If the update or initialization throws, the flag stays unset
            // and the next call tries again. The update check runs first so a new package is
            // extracted before CefSharp starts.
            if (GetGlobal<bool>("CefInitialized") == false)
            {
                CheckForCefUpdate(server);
                InitializeCefInternal();
                SetGlobal("CefInitialized", true);
            }
        }

        private static void CheckForCefUpdate(string server)
        {
            var cxResult = null as SendReceiveRPC_Result;
            string cefTemp = null;

            try
            {
                // Sends the client version and the installed CEF version; a reply with no
                // arguments means no update is needed.
                cxResult = SendReceiveRPCStream(server, FhMessage.MakeRequest("GET.CEF").PushArg(GetClientProductVersion()).PushArg(GetCefVersion()), null);
                var rsp = cxResult.Msg;
                if (rsp.Type != "OK") throw new Exception(rsp.ErrMessage);
                if (rsp.ArgCount == 0) return;

                int verno = rsp.GetArg<int>(0);

                // Download CEF update to a temp file
                cefTemp = Path.GetTempFileName();
                // The payload is copied from the open pipe into a temp file, then extracted as a
                // zip archive.
                using (var fs = File.Create(cefTemp)) cxResult.Strm.CopyTo(fs, 65535);
                var cefFolder = GetCefPath();
                // The whole CEF folder is deleted and recreated, so no files from the previous
                // package remain.
                if (Directory.Exists(cefFolder)) Directory.Delete(cefFolder, true);
                Directory.CreateDirectory(cefFolder);
                ZipFile.ExtractToDirectory(cefTemp, cefFolder);

                // The version file is written last, so an interrupted update leaves no version
                // file, and the next check reports 0 and fetches the package again.
                File.WriteAllText(cefFolder + @"\dallalia.cef.ver", verno.ToString());
            }
            finally
            {
                // Always closes the pipe and removes the temp file, whether the update succeeded,
                // was not needed, or failed.
                if (cxResult != null && cxResult.Strm != null) cxResult.Strm.Dispose();
                if (cefTemp != null) File.Delete(cefTemp);
            }
        }

        private static void InitializeCefInternal()
        {
            CefSharp.Cef.Initialize(new CefSharp.WinForms.CefSettings());
        }

        internal static T GetGlobal<T>(string name, T defaultValue = default(T))
        {
            // Returns the default when the key is absent or Init1 has not run. For example,
            // `GetGlobal<bool>("CefInitialized")` is false until set. A stored value of another
            // type makes the cast throw.
            if (_Globals == null || _Globals.ContainsKey(name) == false) return defaultValue;
            return (T)_Globals[name];
        }

        internal static void SetGlobal(string name, object value)
        {
            // Creates a private dictionary when Init1 has not run yet; a later Init1 call discards
            // it.
            if (_Globals == null) _Globals = new Dictionary<string, object>();
            _Globals[name] = value;
        }

        // GetSetting - this uses the service to query arbitrary settings from DallaLia.
        internal static string GetSetting(string server, string name)
        {
            // Values are cached under "config." plus the name. A null value is looked up again on
            // every call.
            string val = GetGlobal<string>("config." + name);
            if (val != null) return val;

            var req1 = FhMessage.MakeRequest("GET.SETTING").PushArg(name);
            var rsp1 = SendReceiveRPC(server, req1, null);
            // A reply with an error code throws instead of returning a value.
            if (rsp1.ErrCode != null) throw new Exception(rsp1.ErrMessage);
            val = rsp1.GetArg<string>(0);
            SetGlobal("config." + name, val);
            return val;
        }

        public static string Fry(string source, bool dir, bool base64 = false)
        {
            // With base64 on the reverse direction, the input is decoded from base64 and UTF-8
            // before shifting.
            if (base64 && !dir)
                source = Encoding.UTF8.GetString(Convert.FromBase64String(source));

            // A null source is treated as empty.
            char[] carray = (source ?? "").ToCharArray();

            for (int i = 0; i < carray.Length; i++)
            {
                // Each character is shifted by a fixed amount, up when dir is true and down when
                // false, with wraparound; the forward and reverse directions use opposite signs.
                int nv = carray[i] + (dir ? 886 : -886);
                if (nv > 65535) nv -= 65535;
                else if (nv < 0) nv += 65535;
                carray[i] = (char)nv;
            }

            string dest = new string(carray);
            // With base64 on the forward direction, the shifted text is encoded as UTF-8 and then
            // base64.
            if (base64 && dir)
                dest = Convert.ToBase64String(Encoding.UTF8.GetBytes(dest));
            return dest;
        }

        /// <summary>
        /// Arguments are the database path and a serial number. For a core reporting a "LOCAL"
        /// server type, SQL scripts are fetched first and run in the order received on one
        /// statement, before the enterprise registration check.
        /// </summary>
        private static FhMessage CallRegisterDbPath(string server, FhMessage req, Action waitAction)
        {
            string dbPath = req.GetArg<string>(0);
            string serialNo = req.GetArg<string>(1);

            var core = GetCoreImpl(server, dbPath);
            if ((core is CoreMedisoft) && ((CoreMedisoft)core).GetServerType().ToUpper() == "LOCAL")
            {
                // Assume we need to check the archive file for changes to Advantage scripts
                var scptsReq = FhMessage.MakeRequest("GET.LOCAL.ADVANTAGE.SCRIPTS").PushArg(dbPath);
                FhMessage scptsRsp = SendReceiveRPC(server, scptsReq, waitAction);
                if (scptsRsp.Type == "OK")
                {
                    // 2022-09-24 - Assume we received new scripts, so run once and do nothing with errors
                    using (var dbCon = core.NewPracticeCon())
                    using (var stmt = dbCon.NewStmt())
                    {
                        // An exception from any script aborts the rest and reaches the catch in
                        // `Call`.
                        for (int i = 0; i < scptsRsp.ArgCount; i++)
                        {
                            string sql = scptsRsp.GetArg<string>(i);
                            stmt.Exec(sql);
                        }
                    }
                }
            }

            try { CheckEnterpriseRegistration(server, waitAction, dbPath, serialNo); }
            catch (Exception err1) { if (!HandleEnterpriseException(server, err1)) throw; }

            return FhMessage.MakeResponse("OK", req.Id);
        }

        internal static bool HandleEnterpriseException(string server, Exception ex)
        {
            // Returns false when errors should be shown, telling the caller to rethrow; otherwise
            // it logs the exception to the server and returns true.
            if (GetShowEnterpriseRegistrationErrors(server)) return false;
            ServerLogException(server, "Enterprise registration error suppressed due to ShowEnterpriseRegistrationErrors = false", ex);
            return true;
        }

        internal static bool GetShowEnterpriseRegistrationErrors(string server)
        {
            bool boolSetting;
            string settingVal = GetSetting(server, "ShowEnterpriseRegistrationErrors");
            // A missing or unparsable setting counts as true, so errors are shown unless the
            // setting is explicitly "false". A server error while fetching the setting throws from
            // GetSetting.
            if (!bool.TryParse(settingVal, out boolSetting)) boolSetting = true;
            return boolSetting;
        }

        private static void CheckEnterpriseRegistration(string server, Action waitAction, string dbPath, string serialNo)
        {
            // Pull registration info from the GT using server Advantage client code
            var core = GetCoreImpl(server, dbPath);
            // The client version string must parse as a Version, or this constructor throws.
            var regInfo = core.GetRegistrationInfo(dbPath, new Version(GetClientProductVersion()), serialNo);
            var req = FhMessage.MakeRequest("CHECK.ENTERPRISE.REG")
                .PushArg(dbPath).PushArg(regInfo.SerialNo).PushArg(regInfo.OldSerialNo)
                .PushArg(regInfo.PracticeName).PushArg(regInfo.GtValue);

            // Call server to query Growth Tools service for new enterprise key
            var rsp = SendReceiveRPC(server, req, waitAction);
            // A non-OK reply is ignored rather than reported.
            if (rsp.Type != "OK") return;
            var newKey = rsp.GetArg<string>(0);
            // An empty key or "*OK" means nothing to change in the database.
            if ((newKey ?? "").Trim() == "" || newKey == @"*OK") return;

            // Check for any change to GT value and update if needed
            using (var dbCon = core.NewPracticeCon())
            using (var stmt = dbCon.NewStmt())
            {
                // "*DELETE" removes the stored enterprise key row and stops there.
                if (newKey == @"*DELETE")
                {
                    stmt.Exec(@"delete from MSLSVC_GT where [key] = 'dralerex.enterprise.key'");
                    return;
                }

                // Update first, and insert only when no row was updated, so the table keeps at
                // most one row for this key from this path.
                if (stmt.Update(@"MSLSVC_GT", @"*key", @"dralerex.enterprise.key", @"val", newKey) == 0)
                    stmt.Insert(@"MSLSVC_GT", @"key", @"dralerex.enterprise.key", @"val", newKey);
            }
        }
        private static string GetCefPath()
        {
            // The folder name depends only on whether the host executable is "lytec.exe", compared
            // in lowercase; any other host uses the other name. Under Mono the host is taken from
            // the first command-line argument.
            string prodname = ((Type.GetType("Mono.Runtime") == null ? System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName : Path.GetFileName(Environment.GetCommandLineArgs()[0])).ToLower() == "lytec.exe" ? "Lytec" : "Medisoft");
            var myVer = new Version(GetClientProductVersion());
            return System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" + prodname + @"\" + myVer.Major.ToString() + @"\CEF";
        }
        private static string GetClientProductVersion()
        {
            // Under Mono the main module is Mono itself: there the host program is the first command line argument.
            return Type.GetType("Mono.Runtime") == null ? Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion : FileVersionInfo.GetVersionInfo(Environment.GetCommandLineArgs()[0]).FileVersion;
        }
    }
}
