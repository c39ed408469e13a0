/*
 * Runs the service core as one static hub: it picks a core implementation, starts an FhConnection
 * thread for each stored practice configuration that has API keys and practice info, and serves
 * local RPC requests over the named pipe DallaLia.RPC. ThreadMain is the entry point. It waits
 * until GetCoreImpl succeeds, calls Reload to build the connection list, then reads one
 * length-prefixed request per pipe connection and hands it to ProcessRpcRequest, which dispatches
 * on the message Type. The connection list, the paused flag and the cached implementation are
 * shared under Lock, while the script, enterprise-registration and HL7 session sets have their own
 * guards. Many RPCs change the stored configuration and then call Reload, so connections are torn
 * down and rebuilt from storage rather than patched in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DallaLia.Model;
using PelraLix;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using DallaLia;

namespace DallaLia.PelraLix
{
	/// <summary>
	/// There is one instance of this class for the entire service.
	/// This is the main entry to the application.
	/// </summary>
	static class PelraLix
	{
		/// <summary>
		/// Pause after a failed RPC iteration, so a recurring pipe error is logged every 5 seconds
		/// rather than in a tight loop.
		/// </summary>
		private const int DEFAULT_POLL_SECS = 5;
		/// <summary>
		/// Wait between startup attempts to create the core implementation; ThreadMain multiplies
		/// it by 1000 for Thread.Sleep.
		/// </summary>
		private const int STARTUP_RETRY_SECS = 60;
		/// <summary>
		/// Seconds RpcUpdatePracticeName waits for the cloud reply through the connection.
		/// </summary>
		private const int CLOUD_MSG_TIMEOUT_SECS = 30;

		/// <summary>
		/// Live connections. AddConnection refuses a second entry for the same configuration and
		/// KillConnection removes entries, both under Lock.
		/// </summary>
		private static List<FhConnection> Connections = new List<FhConnection>();
		/// <summary>
		/// Guards Connections, IsPaused and the lazy creation of _Impl. Reload, Unload, RpcPause
		/// and RpcResume hold it across whole operations; C# locks are re-entrant, so their nested
		/// calls on the same thread do not deadlock.
		/// </summary>
		private static object Lock = new object();
		/// <summary>
		/// Set by RpcPause after a successful Unload and cleared by RpcResume; while it is true,
		/// Reload throws instead of starting connections.
		/// </summary>
		private static bool IsPaused = false;

		//
		// Get the core implementation (Medisoft or Lytec)
		//
		private static FhCoreBase _Impl;
		/// <summary>
		/// Creates the core implementation on first use and caches it in _Impl under Lock. A blank
		/// SystemType, or one matching FhCoreMedisoft's name after trimming in any case, tries
		/// FhCoreMedisoft first. Any other value, or a null from that Create, falls through to
		/// FhCoreLytec.Create. A null result is not cached, so the next call tries again;
		/// ThreadMain's startup retry relies on this. With throwOnFailure false, callers must check
		/// for null.
		/// </summary>
		internal static FhCoreBase GetCoreImpl(bool throwOnFailure)
		{
			lock (Lock)
			{
				if (_Impl == null)
				{
					// Create the core implementation
					var systemType = Configuration.RetrieveSetting("SystemType");
					if ((systemType.Trim().ToUpper() == "MEDISOFT") || (systemType.Trim() == ""))		// Default to Medisoft if no SystemType found
					{
						_Impl = FhCoreMedisoft.Create();
					}
					if (_Impl == null)
					{
						_Impl = FhCoreLytec.Create();
					}
				}
				if ((_Impl == null) & throwOnFailure) throw new System.Exception("GetCoreImpl - Failed to create core implementation");
				return _Impl;
			}
		}

		/// <summary>
		/// Tri-state cache: -1 means not yet computed, then 1 or 0 once the cloud URL has been
		/// checked.
		/// </summary>
		private static int _IsStagingEnvironment = -1;
		/// <summary>
		/// Reports whether Configuration.FhCloudUrl contains "STAGING" in any letter case. The URL
		/// is checked once and later answers come from the cached flag, so a later change to the
		/// URL is not seen.
		/// </summary>
		public static bool IsStagingEnvironment()
		{
			if (_IsStagingEnvironment == -1)
			{
				if (Configuration.FhCloudUrl.ToUpper().Contains("STAGING"))
				{
					_IsStagingEnvironment = 1;
				}
				else
				{
					_IsStagingEnvironment = 0;
				}
			}
			return (_IsStagingEnvironment == 1);
		}

		/// <summary>
		/// Terminate all connections and this object.
		///	Called by main thread when it's time to shutdown.
		///	(Not the same as dispose).
		/// </summary>
		public static void Shutdown()
		{
			Log.Info(Log.NO_CON, "PelraLix:Shutdown - stopping RPC");

			// Connecting to our own RPC pipe as a client wakes ThreadMain's loop from
			// WaitForConnection so it can see that the service is exiting. A failed or timed-out
			// connect (5000 ms) is ignored because the loop may already have ended.
			using (var pipe = new NamedPipeClientStream("DallaLia.RPC"))
			{
				try
				{
					pipe.Connect(5000);
					pipe.Close();
				}
				catch (Exception)
				{
				}
			}

			Log.Info(Log.NO_CON, "PelraLix:Shutdown - Closing connections");
			// Connections are stopped only after the RPC loop has been woken.
			Unload();
		}

		/// <summary>
		/// Trimmed, upper-cased database paths whose schema scripts have run or were handed to a
		/// connection thread to run, so "C:\Data\Prac" and "c:\data\prac " count as one path;
		/// RegisterDbPath locks on this set itself.
		/// </summary>
		private static HashSet<string> DbPathsWhereScriptsRan = new HashSet<string>();


		// Note, we don't need to implement a timeout in case the DLL call doesn't
		//   return. If it doesn't return, we clearly won't be able to update the
		//   database and will just continually log errors.

		//
		// Reload configuration from the local database
		//		
		private static volatile bool Loading = false;
		/// <summary>
		/// Rebuilds the connection list from the local database. It stops every connection, then
		/// for each stored configuration with at least one API key and findable practice info it
		/// registers the database path and starts a connection thread. The volatile Loading flag
		/// makes a call that arrives during another reload return at once, which matters because
		/// many RPC handlers call Reload after changing configuration. Exceptions for the paused
		/// state or a failed Unload propagate to the caller, and the finally block clears Loading
		/// on every exit.
		/// </summary>
		public static void Reload()
		{
			if (Loading) return;
			Loading = true;
			lock (Lock)
			{
				try
				{
					// Thrown rather than returned, so RPC callers such as RECONFIGURE get an error
					// reply while the service is paused.
					if (IsPaused) throw new Exception("PelraLix:Reload - Service is paused");

					// Starting new threads while old ones are still alive would leave two threads
					// serving one practice; AddConnection would also reject the duplicate
					// configuration.
					if (!Unload()) throw new Exception("PelraLix:Reload - Unable to unload all connections, can't continue.");
					var impl = GetCoreImpl(false);
					if (impl == null)
					{
						Log.Error(Log.NO_CON, "PelraLix:Reload - No core implementation");
						return;
					}

					Log.Info(Log.NO_CON, "PelraLix:Reload - loading connections");
					var conInfos = LocalDatabase.GetConnections(impl);
					foreach (var conInfo in conInfos)
					{
						//
						// If there are no API keys configured for this practice,
						//	   don't start a connection.
						//	


						if (!conInfo.HaveAnyApiKeys())
						{

							Log.Debug(Log.NO_CON, "No API keys configured for '{0}', not starting connection.", conInfo.PracticeDbPath);
							// NotifyConnection is called for this path even though no connection
							// starts. ClearApiKey and RpcSchedClearKey wait on a semaphore for the
							// same path after their Reload.
							FhConnection.NotifyConnection(Log.NO_CON, conInfo.PracticeDbPath);
						}
						else
						{
							FhConnection newCon = new FhConnection(impl, conInfo);
							try
							{
								// Init version info 
								var verInfo = impl.GetPracticeInfoForCon(newCon);
								// Without practice info the connection is dropped, and waiters for
								// the path are still notified.
								if (verInfo == null)
								{
									Log.Error(newCon.LogTag, "Unable to find practice info for '{0}'. Make sure that the practice name has been set.", newCon.Cfg.ConName);
									FhConnection.NotifyConnection(newCon.LogTag, conInfo.PracticeDbPath);
									newCon = null;
								}
								else
								{
									// If we've already run the scripts on this database, don't bother running them again
									bool haveSchema = RegisterDbPath(newCon.LogTag, conInfo.PracticeDbPath);
									// RegisterDbPath returned false, so the scripts were not
									// confirmed here. The path is marked as handled so later
									// RegisterDbPath calls skip it, and the new connection thread
									// is told to run the scripts itself.
									if (!haveSchema)
									{
										DbPathsWhereScriptsRan.Add(conInfo.PracticeDbPath.ToUpper().Trim());
									}
									// AddConnection starts the event thread immediately.
									AddConnection(newCon, !haveSchema);

									// Move local templates to the new layout if necesary
									if (String.IsNullOrEmpty(conInfo.TemplatePath))
									{
										// An empty TemplatePath marks a configuration that
										// predates per-database template folders. The templates
										// are moved and the default root is written back, so this
										// migration runs once per configuration.
										MovePracticeTemplates(conInfo);
										conInfo.TemplatePath = LocalDatabase.GetDefaultTemplateRoot(conInfo.PracticeDbPath);
										LocalDatabase.ReadWriteCfgRec(conInfo.PracticeDbPath,
																			rec =>
																			{
																				rec.TemplatePath = conInfo.TemplatePath;
																			});
									}
								}
							}
							catch (Exception ex)
							{
								Log.Exception(newCon.LogTag, ex, "Unable to connect to '{0}'", conInfo.PracticeDbPath);
							}
						}
					}
				}
				
				finally
				{
					Loading = false;
				}
			}
		}

		//
		// Kill all connection threads
		//
		private static bool Unload()
		{
			// Stops every connection and reports whether the list ended empty. KillConnection
			// removes the entry it handled, so ix stays at the same index while stops succeed, and
			// only a thrown exception moves ix past a stuck entry. Example: with three connections
			// where the second throws, ix ends at 1 with that connection still listed, and the
			// method returns false.
			lock (Lock)
			{
				int ix = 0;
				while (Connections.Count > ix)
				{
					Log.Info(Log.NO_CON, "Unload - Waiting for connection thread {0} to exit", Connections[ix].Cfg.ConName);
					try
					{
						KillConnection(Connections[ix]);
					}
					catch (Exception ex)
					{
						Log.Exception(Log.NO_CON, ex, "Unable to stop connection '{0}'", Connections[ix].Cfg.ConName);
						ix += 1;				// Skip to the next con (so we don't wait here forever)
					}
				}
				return ix == 0;
			}
		}

		//
		// Add a new connection to the list of connections
		//
		private static void AddConnection(FhConnection con, bool runDbScripts)
		{
			// Registers con and starts its event thread in one locked step. It throws if a
			// connection for the same configuration (per FhConfigRec.SameConnection) is already
			// listed, or if con already owns a thread; runDbScripts is passed unchanged to
			// EventThread.
			lock (Lock)
			{
				if (Connections.Any(c => c.Cfg.SameConnection(con.Cfg))) throw new Exception(string.Format("PelraLix:AddConnection - connection for '{0}', already exists", con.Cfg.PracticeDbPath));
				if (con.Thd != null) throw new Exception(string.Format("PelraLix:AddConnection - connection for '{0}' already has a thread", con.Cfg.PracticeDbPath));

				Connections.Add(con);
				con.Thd = new Thread(() => { con.EventThread(runDbScripts); });
				con.Thd.Start();
			}
		}

		//
		// Kill off a connection
		//
		private static void KillConnection(FhConnection con)
		{
			// Asks con to stop and disposes it only when that reports success. The entry is
			// removed from Connections either way, unless con.KillConnection throws; in that case
			// the exception reaches Unload with the entry still listed.
			Log.Debug(con.LogTag, "Killing connection for {0}", con.Cfg.ConName);

			if (con.KillConnection(true))
			{
				con.Dispose();
			}
			else
			{
				Log.Error(con.LogTag, "PelraLix:KillConnection - unable to close connection");
			}
			lock (Lock) { Connections.Remove(con); }
		}

		//
		// Find a connection from a Medisoft data path
		//
		private static FhConnection FindConnection(string dbPath)
		{
			FhConnection ret;
			lock (Lock)
			{
				// Paths compare case-insensitively, so "C:\DATA" finds a connection stored as
				// "c:\data"; the first match wins.
				ret = (from c in Connections where String.Compare(c.Cfg.PracticeDbPath, dbPath, true) == 0 select c).FirstOrDefault();
			}
			return ret;
		}

		//
		// Find a connection
		//
		private static FhConnection FindConnection(Func<FhConfigRec, bool> func)
		{
			FhConnection ret;
			lock (Lock)
			{
				// The predicate runs while Lock is held; the first matching connection, or null,
				// is returned.
				ret = (from c in Connections where func(c.Cfg) select c).FirstOrDefault();
			}
			return ret;
		}

		//
		// ************************************************************************
		// * RPC dispatcher
		internal static void ThreadMain()
		{
			// Service main thread. It logs the external IP, claims the pipe name, waits for a core
			// implementation, loads connections, then serves RPC requests one at a time until
			// DallaLia.Exiting is set. An exception escaping setup or the loop is logged, and the
			// service is stopped if it is not already exiting.
			try
			{
				Log.Info(Log.NO_CON, "PelraLix started");

				// Ask the cloud service for our external IP address
				try
				{
					var cloudHost = new Uri(Configuration.FhCloudUrl);
					// The host comes from FhCloudUrl but the scheme is forced to https; a failure
					// costs only this log line.
					var url = "https://" + cloudHost.Host + "/831F7B6429904EC695B794C71E1AD05E/getip";
					var web_resp = Util.HttpCall(url, null, null, null, null);
					if (web_resp.StatusCode == HttpStatusCode.OK)
					{
						string responseText;
						using (var responseStream = new StreamReader(web_resp.GetResponseStream()))
						{
							responseText = responseStream.ReadToEnd();
						}
						Log.Info(Log.NO_CON, "External IP address is {0}", responseText);
					}
				}
				catch (Exception ex)
				{
					Log.Info(Log.NO_CON, "Unable to determine IP address ({0})", ex.Message);
				}
	
				// Create the RPC pipe; we do this up front to prevent other processes from performing RPCs
				//   until the service is ready
				try
				{
					using (var _ = new NamedPipeServerStream("DallaLia.RPC"))
					{
					}
				}
				catch (Exception ex)
				{
					Log.Exception(Log.NO_CON, ex, "PelraLix:ThreadMain - unable to create RPC pipe, ending service.");
					Program.ServiceInstance.Stop();
					return;
				}

				// Load the configuration - Loop until we init the core implementation;
				// this is necessary because we don't want to start if Medisoft isn't installed, but
				//   this function is responsible for launching our RPC thread.

				for (;;)
				{
					// GetCoreImpl(false) returns null instead of throwing, so the loop sleeps
					// STARTUP_RETRY_SECS (60 s) and tries again until the core product is found.
					var impl = GetCoreImpl(false);
					if (impl != null)
					{
						Log.Info(Log.NO_CON, "Core product version {0} {1}", impl.GetProductName(), impl.GetProductVersion());
						Reload();
						break;
					}
					Log.Error(Log.NO_CON, "PelraLix:ThreadMain - No core implementation found, retrying in {0} seconds", STARTUP_RETRY_SECS);
					Thread.Sleep(STARTUP_RETRY_SECS * 1000);
					Log.Info(Log.NO_CON, "Retrying GetCoreImpl"); 
				}

				// Watcher thread: it polls DallaLia.Exiting every 2 seconds, then connects to the
				// pipe once so a WaitForConnection blocked below returns and the loop condition is
				// checked again.
				new Thread(new ThreadStart(() =>
				{
					while (!DallaLia.Exiting)
					{
						Thread.Sleep(2000);
					}
					using (var pipe = new NamedPipeClientStream("DallaLia.RPC"))
					{
						try
						{
							pipe.Connect(5000);
							pipe.Close();
						}
						catch (Exception)
						{
						}
					}
				})).Start();

				Log.Info(Log.NO_CON, "Entering RPC loop");
				// Under Mono the pipe's socket lives only while an instance is open: one more instance keeps it between
				// requests, so a client that connects while the last one is being closed is not dropped.
				var keepPipe = Type.GetType("Mono.Runtime") == null ? null : new NamedPipeServerStream("DallaLia.RPC", PipeDirection.InOut, -1);
				// One client per pass: each iteration creates a new server instance, serves one
				// request and disposes the instance.
				while (!DallaLia.Exiting)
				{
					Log.Debug(Log.NO_CON, "ThreadMain - waiting for RPC request");
					try
					{
						// The access rules let authenticated users read and write and give
						// LocalSystem full control; they are applied only outside Mono.
						var sec = new PipeSecurity();
						sec.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
						sec.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));

						// Mono has neither message mode nor pipe security: there the pipe is a plain byte pipe.
						using (var pipe = Type.GetType("Mono.Runtime") == null ? new NamedPipeServerStream("DallaLia.RPC", PipeDirection.InOut, -1, PipeTransmissionMode.Message, PipeOptions.None, 65535, 65535, sec) : new NamedPipeServerStream("DallaLia.RPC", PipeDirection.InOut, -1))
						using (var pipeRdr = new StreamReader(pipe, Encoding.UTF8, false, 65535))
						{
							// Wait for a request from another process.
							pipe.WaitForConnection();

							// Get the requested operation
							Log.Debug(Log.NO_CON, "RPC connection received");

							// Get the directives
							Version clientAppVersion = null;
							Version apiVersion = null;
							Version helperVersion = null;
							// Protocol 1 clients send no directives; any line starting with '*'
							// switches the reply format to protocol 2.
							var protoVersion = 1;
							string msg;
							// Reads directive lines until the first line without a leading '*';
							// that line, or null at end of stream, must be the request length.
							// Example: "*VER=2", "*API_VER=4.1", "512" gives protocol 2,
							// apiVersion 4.1 and recLen 512.
							for (;;)
							{
								msg = pipeRdr.ReadLine();
								if (!(msg ?? "").StartsWith("*"))
								{
									break;
								}
								if (msg != "*VER=2")
								{
									if (msg.StartsWith("*CLIENT_VER="))
									{
										// The substring offsets match the prefixes: "*CLIENT_VER="
										// and "*HELPER_VER=" are 12 characters and "*API_VER=" is
										// 9. A malformed version throws, and the outer catch logs
										// it.
										clientAppVersion = new Version(msg.Substring(12));
									}
									else if (msg.StartsWith("*API_VER="))
									{
										apiVersion = new Version(msg.Substring(9));
									}
									else if (msg.StartsWith("*HELPER_VER="))
									{
										helperVersion = new Version(msg.Substring(12));
									}
									else
									{
										Log.Error(Log.NO_CON, "Unhandled directive in RPC request: {0}", msg);
									}
								}
								protoVersion = 2;
							}
							if (clientAppVersion == null) clientAppVersion = new Version(0, 0, 0, 0);
							if (apiVersion == null) apiVersion = new Version(0, 0, 0, 0);
							if (helperVersion == null) helperVersion = new Version(0, 0, 0, 0);

							// Get the count
							int recLen;
							// recLen counts characters as decoded by the UTF-8 reader, not bytes.
							if ((msg == null) || (!Int32.TryParse(msg, out recLen)))
							{
								throw new Exception("Bad RPC request: " + (msg ?? "[null]"));
							}

							// Get the request
							var req = new char[recLen];
							pipeRdr.ReadBlock(req, 0, recLen);
							var reqMsg = FhMessage.Deserilize(new string(req));


							// Process the request and send the response
							// This function will return and log any exceptions.

							FhMessage resMsg;
							Stream resultStream = null;
							long? resultStreamLen = null;
							try
							{
								try
								{
									resMsg = ProcessRpcRequest(reqMsg, clientAppVersion, apiVersion, helperVersion, out resultStream, out resultStreamLen);
								}
								catch (Exception ex)
								{
									// An exception from ProcessRpcRequest itself becomes an error
									// reply carrying the exception type name, so the client still
									// receives a response.
									resMsg = FhMessage.MakeError(reqMsg.Id, "P", ex.GetType().Name, "{0}", ex.Message);
								}
								// ErrCode "CODE" is the special error that RpcRegisterDbPath and
								// RpcGetConfigUis use to deliver the code assembly, so it is not
								// logged as a failure.
								if ((resMsg.Type == "ERR") && (resMsg.ErrCode != "CODE"))
								{
									Log.Error(Log.NO_CON, "Returning error to client: {0}", resMsg.ErrMessage);
								}

								var resJson = resMsg.Serialize();
								// The protocol 1 writer closes the pipe when disposed. The
								// protocol 2 writer leaves it open so an optional binary stream
								// can follow the JSON.
								using (var resStrm = (protoVersion == 1)
															? new StreamWriter(pipe)
															: new StreamWriter(pipe, Encoding.UTF8, 65535, true))
								{
									// Reply framing: the JSON length on its own line, then the
									// JSON with no terminator, then for a stream reply its byte
									// length on its own line.
									resStrm.WriteLine(resJson.Length);
									resStrm.Write(resJson);
									if (resultStreamLen != null) resStrm.WriteLine(resultStreamLen);
									resStrm.Flush();
								}

								// Optional stream response
								if (resultStream != null)
								{
									// The raw bytes are copied after the writer has flushed, so
									// they land after the length line.
									resultStream.CopyTo(pipe, 65535);
								}
							}
							finally
							{
								if (resultStream != null)
								{
									// The handler hands ownership of resultStream to this loop; it
									// is disposed whether or not the copy succeeded.
									resultStream.Dispose();
								}
							}
						}
					}
					catch (Exception ex)
					{
						// During shutdown the wake-up connection sends nothing, so ReadLine
						// returns null and the "Bad RPC request" exception lands here. It is
						// expected then and is not logged.
						if (!DallaLia.Exiting)
						{
							Log.Exception(Log.NO_CON, ex, "ThreadMain(RPC)");
							Thread.Sleep(DEFAULT_POLL_SECS * 1000);
						}
					}
				}
				// keepPipe is null outside Mono.
				keepPipe?.Dispose();
			}
			catch(Exception ex)
			{
				Log.Exception(Log.NO_CON, ex, "Unhandled exception in PelraLix:ThreadMain");
			}

			// Getting here without Exiting set means setup or the loop failed, so the service
			// stops itself rather than run without RPC.
			if (!DallaLia.Exiting)
			{ 
				Log.Error(Log.NO_CON, "Unhandled exception in ThreadMain. Stopping the service.");
				Program.ServiceInstance.Stop();
			}
	
			Log.Info(Log.NO_CON, "ThreadMain exiting");
		}


		//
		// If we have a core implementation, use it to run the practice database scripts
		//	once per database path.
		//
		private static bool RegisterDbPath(int logTag, string dbPath)
		{
			// Runs the practice schema scripts once per trimmed, upper-cased path until they
			// succeed, and returns whether the schema can be taken as current. It returns true
			// when the scripts already ran, when they run and return true now, or for
			// FhCoreMedisoft with ServerType "LOCAL". It returns false when there is no
			// implementation or the scripts fail or throw. Failed paths stay out of
			// DbPathsWhereScriptsRan so the next call retries.
			var impl = GetCoreImpl(false);
			if (impl == null)
			{
				Log.Error(logTag, "RegisterDbPath - no core implementation!");
				return false;
			}
			if (impl is FhCoreMedisoft && ((FhCoreMedisoft)impl).ServerType.ToUpper() == "LOCAL")
			{
				// Can't connect to local Advantage
				Log.Info(logTag, "NOTE: Not running db scripts on local Advantage");
				return true;
			}

			// If we already ran the scripts for this database, assume that it's
			//	already been "registered" (schema updated)


			var ret = true;
			
			var key = dbPath.ToUpper().Trim();
			// The lock is held across RunPracticeDbScripts, so two RPCs for the same path cannot
			// run the scripts at once.
			lock (DbPathsWhereScriptsRan)
			{
				if (!DbPathsWhereScriptsRan.Contains(key))
				{
					try
					{
						ret = impl.RunPracticeDbScripts(logTag, dbPath);
						if (ret)
						{
							DbPathsWhereScriptsRan.Add(key);
						}
					}
					catch (Exception ex)
					{
						Log.Exception(logTag, ex, "RunPracticeDbScripts '{0}' failed", dbPath);
						ret = false;
					}
				}
			}
			// Called after the lock is released, whether or not the scripts ran or succeeded; only
			// the two early returns skip it.
			impl.OnDbPathRegistered(logTag,dbPath);
			return ret;
		}

		//
		// ENTERPRISE REGISTRATION
		//

		private static HashSet<string> EnterpriseRegistrations = new HashSet<string>();
		/// <summary>
		/// Either 0 or 1; it is set through Interlocked.Exchange and cleared by the ScopeExit in
		/// CheckEnterpriseRegistration.
		/// </summary>
		private static volatile int EnterpriseRegistrationRunning = 0;

		/// <summary>
		/// Decides whether a practice needs enterprise registration. It returns "*OK" when nothing
		/// changes, "*DELETE" to drop the local registration, or a new Maint_Gt value after a
		/// successful cloud registration. A repeat call with the same path, serial and name hits
		/// EnterpriseRegistrations and returns "*OK" without contacting the cloud. gtVal goes
		/// through LocalDatabase.Fry and is split on '\x0B' into the four parts that update writes:
		/// key, ID, serial number and practice name.
		/// </summary>
		private static string CheckEnterpriseRegistration(string dbPath, string serialNo, string oldSerialNo, string practiceName, string gtVal)
		{
			if (Interlocked.Exchange(ref EnterpriseRegistrationRunning,1) == 1)
			{
				Log.Info(Log.NO_CON, "CheckEnterpriseRegistration - already running");
				return "*OK";	// Try again next time
			}
			using (var scope = new Util.ScopeExit(() => { EnterpriseRegistrationRunning = 0; }))
			{
				// '\x0B' separates the parts, so values containing ordinary punctuation still give
				// distinct keys.
				var cacheKey = dbPath + "\x0B" + serialNo + "\x0B" + practiceName;

				var impl = GetCoreImpl(false);
				if (impl == null)
				{
					Log.Error(Log.NO_CON, "CheckEnterpriseRegistration({0}) - no core implementation!", dbPath);
					return "*OK";
				}

				// Without a serial number nothing can be registered, so the cache entry is cleared
				// and the caller is told to delete its registration.
				if (String.IsNullOrWhiteSpace(serialNo))
				{
					Log.Error(Log.NO_CON, "CheckEnterpriseRegistration({0}) - no serial number found, enterprise services will be disabled", dbPath);
					EnterpriseRegistrations.Remove(cacheKey);
					return "*DELETE";
				}

				if ((practiceName ?? "").Trim() == "")
				{
					Log.Error(Log.NO_CON, "CheckEnterpriseRegistration({0}) - no practice name found, using temp name", dbPath);
					// A unique temporary name lets registration go ahead; cacheKey above keeps the
					// name as it was passed.
					practiceName = "unnamed_" + Guid.NewGuid().ToString();
				}

				// Check cache
				if (EnterpriseRegistrations.Contains(cacheKey))
				{
					Log.Debug(Log.NO_CON, "CheckEnterpriseRegistration({0}) - practice found in cache", dbPath);
					return "*OK";
				}

				var authHdr = "dralerex-auth " + Convert.ToBase64String(Encoding.UTF8.GetBytes(LocalDatabase.Fry(Configuration.DralerexEnterpriseKey, false, true)));
				var headers = new string[] { "Authorization", authHdr, "Content-Type", "application/json" };

				var serialChanged = false;
				if (!String.IsNullOrWhiteSpace(gtVal))
				{
					var gtXlated = LocalDatabase.Fry(gtVal, false, true);
					// Example: a decoded value of "K\x0B17\x0BS1\x0BClinic" with serialNo "S2"
					// sets serialChanged, so a failed registration then returns "*DELETE".
					var gtBits = gtXlated.Split(new char[] { '\x0B' });

					// If we've got a deprecated (numeric) serial number, treat it as we've never had one
					serialChanged = gtBits.Length <= 2 || gtBits[2] != serialNo;

					// Only a four-part match on both serial and name counts as current; the cache
					// is filled so later calls skip the decode.
					if ((gtBits.Length == 4) &&
						(gtBits[2] == serialNo) &&
						(gtBits[3] == practiceName))
					{
						// We've already been registered, don't do it again
						EnterpriseRegistrations.Add(cacheKey);
						Log.Debug(Log.NO_CON, "CheckEnterpriseRegistration({0}) - enterprise registration was current", dbPath);
						return "*OK";
					}
				}

				// Any stored value, even one that did not split into four parts, counts as an
				// update; only the log message differs.
				var isUpdate = !String.IsNullOrWhiteSpace(gtVal);
				if (isUpdate)
				{
					Log.Debug(Log.NO_CON, "CheckEnterpriseRegistration({0}) - updating enterprise registration", dbPath);
				}
				else
				{
					Log.Debug(Log.NO_CON, "CheckEnterpriseRegistration({0}) - registering for enterprise services", dbPath);
				}

				// Register (or update) the practice in the cloud; on success the caller gets back the new
				// local Maint_Gt value.
				Func<bool, Tuple<bool,string>> update = allowUpgrade =>
				{
					// serialNo is sent as both ExternalID and LicenseKey. LegacyLicenseKey is
					// added only when an old serial exists and allowUpgrade is true.
					var JsonBody = "{";
					JsonBody += String.Format("\"CustomerName\":\"{0}\",\"ExternalID\":\"{1}\",\"LicenseKey\":\"{2}\",\"HostApplication\":\"{3}\"", practiceName, serialNo, serialNo, impl.GetProductName());
					if (!String.IsNullOrWhiteSpace(oldSerialNo) & allowUpgrade)
					{
						JsonBody += String.Format(",\"LegacyLicenseKey\":\"{0}\"", oldSerialNo.Trim());
					}
					JsonBody += "}";

					var apiUrl = String.Format("{0}/customers", LocalDatabase.Fry(Configuration.DralerexEnterpriseApiUrl, false, true));
					if (Configuration.DebugWebServices)
					{
						Log.Debug(Log.NO_CON, "CheckEnterpriseRegistration({0}) req: {1}", dbPath, apiUrl);
						Log.Debug(Log.NO_CON, "... {0}", JsonBody);
					}
					var apiRes = Util.HttpCall(apiUrl, JsonBody, headers, null, "POST");
					var apiResBody = Util.GetWebResponseBody(apiRes);
					if (Configuration.DebugWebServices)
					{
						Log.Debug(Log.NO_CON, "CheckEnterpriseRegistration({0}) res: {1} / {2}", dbPath, (int)apiRes.StatusCode, apiResBody);
					}
					if (apiRes.StatusCode == HttpStatusCode.OK)
					{
						// A 200 reply must carry an integer ID and a string Key. They are joined
						// with the serial and name by '\x0B', as the decode above expects, and
						// passed through Fry before being returned.
						var ret = JObject.Parse(apiResBody);
						var dralerexId = (int)ret["ID"];
						var key2 = (string)ret["Key"];

						// Save the dralerex and license key in Maint_Gt
						var gtNew = key2 + "\x0B" + dralerexId + "\x0B" + serialNo + "\x0B" + practiceName;
						var gtVal2 = LocalDatabase.Fry(gtNew, true, true);

						EnterpriseRegistrations.Add(cacheKey);
						Log.Info(Log.NO_CON, "CheckEnterpriseRegistration({0}) - enterprise registration updated", dbPath);
						if (!String.IsNullOrWhiteSpace(oldSerialNo) & allowUpgrade)
						{
							Log.Info(Log.NO_CON, "... Upgraded from {0} to {1}", oldSerialNo, serialNo);
						}
						// Item1 false means no retry; Item2 is the value for the caller.
						return Tuple.Create(false, gtVal2);
					}
					Log.Error(Log.NO_CON, "CheckEnterpriseRegistration({0}) - enterprise customer registration failed ({1}/{2}): {3}", dbPath, (int)apiRes.StatusCode, apiRes.StatusDescription, apiResBody);
					Log.Debug(Log.NO_CON, "...Request: {0}", JsonBody);
					EnterpriseRegistrations.Remove(cacheKey);
					// A retry is requested only when this attempt carried a legacy key and the
					// cloud answered 400 Bad Request; the second attempt leaves LegacyLicenseKey
					// out.
					var doRetry = !String.IsNullOrWhiteSpace(oldSerialNo) & allowUpgrade & (apiRes.StatusCode == HttpStatusCode.BadRequest);
					// On failure, "*DELETE" when the serial differs from the stored one, otherwise
					// "*OK" so the existing registration is kept.
					return Tuple.Create(doRetry, serialChanged ? "*DELETE" : "*OK");
				};
				var res = update(true);
				if (res.Item1)
				{
					Log.Info(Log.NO_CON, "CheckEnterpriseRegistration({0}) - Trying again without upgrade", dbPath);
					res = update(false);
				}
				return res.Item2;
			}
		}
		//
		// RPC functions
		// NOTE: Should be idempotent whenever possible
		//

		//
		// Note - POST.TRIGGER does not wait for the target connection to exit.
		// 
		private static FhMessage RpcPostTrigger(FhMessage req)
		{
			// Takes exactly one argument, the practice database path; FindConnection matches it
			// case-insensitively.
			if (req.ArgCount != 1) return FhMessage.MakeError(req.Id, "P", "0", "PelraLix:RpcPostTrigger - invalid arg count");

			var dbPath = req.GetArg<string>(0);
			if ((dbPath ?? "").Trim() == "") return FhMessage.MakeError(req.Id, "P", "0", "PelraLix:RpcPostTrigger - No dbPath provided");

			var con = FindConnection(dbPath);
			if (con == null) return FhMessage.MakeError(req.Id, "P", "0", "PelraLix:RpcPostTrigger - No active connection for database '{0}'", dbPath);

			// Signals the connection and returns without waiting.
			con.PostTrigger();
			return FhMessage.MakeResponse("OK", req.Id);
		}
		
		private static FhMessage RpcReconfigure(FhMessage req)
		{
			// If another reload is already running, Reload returns at once and this still replies
			// OK. While paused, Reload throws and ProcessRpcRequest turns that into an error
			// reply.
			Reload();
			return FhMessage.MakeResponse("OK", req.Id);
		}

		private static FhMessage RpcGetProdName(FhMessage req)
		{
			// GetCoreImpl(true) throws when there is no implementation; ProcessRpcRequest converts
			// that into an error reply.
			var impl = GetCoreImpl(true);
			return FhMessage.MakeResponse("OK", req.Id).PushArg(impl.GetProductName()).PushArg(impl.GetProductVersion());
		}

		private static FhMessage RpcGetProdDir(FhMessage req)
		{
			var impl = GetCoreImpl(true);
			return FhMessage.MakeResponse("OK", req.Id).PushArg(impl.GetProductDirectory());
		}

		private static FhMessage RpcRegisterDbPath(FhMessage req, Version apiVersion)
		{
			var dbPath = req.GetArg<string>(0);
			RegisterDbPath(Log.NO_CON, dbPath);	// Don't really care about the return value from this...
			// The code assembly travels as an error with ErrCode "CODE"; ThreadMain skips logging
			// that case.
			return FhMessage.MakeError(req.Id, "P", "CODE", GetCoreCodeDllBase64(apiVersion));			// Special error message
		}

		private static FhMessage RpcGetLocalAdvantageScripts(FhMessage req)
		{
			// Client wants a list of script files that it should execute.
			// Only scripts matching the *.MSLSVC_GT.sql pattern are sent.

			var practiceDbPath = req.GetArg<string>(0);			// To determine which server type it is
			var impl = GetCoreImpl(true);
			var ret = FhMessage.MakeResponse("OK", req.Id);
			// Returns one text argument per matching script, in the order the implementation lists
			// them; resourceName names an embedded resource in this assembly.
			foreach (var script in impl.EnumPracticeDbScripts(practiceDbPath))
			{
				var fName = script.Item1;
				var resourceName = script.Item2;
				if (fName.EndsWith(".MSLSVC_GT.sql", StringComparison.OrdinalIgnoreCase))
				{
					Log.Debug(Log.NO_CON, "Sending local advantage script '{0}'", fName);
					using (var strm = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
					using (var reader = new StreamReader(strm))
					{
						var contents = reader.ReadToEnd();
						ret.PushArg(contents);
					}
				}
			}
			return ret;
		}

		// Do logging on behalf of another process
		private static FhMessage RpcLog(FhMessage req)
		{
			var level = req.GetArg<string>(0);
			var msg = req.GetArg<string>(1);
			// The third argument is optional.
			var ex = (req.ArgCount < 3) ? null : req.GetArg<Exception>(2);
			// Levels "D" and "I" map to debug and info. Any other level is logged as an exception
			// when one was sent, otherwise as an error; for example, "W" with no exception reaches
			// Log.Error.
			if (level == "D")
			{
				Log.Debug(Log.NO_CON, "RpcLog: {0}", msg);
			}
			else if (level == "I")
			{
				Log.Info(Log.NO_CON, "RpcLog: {0}", msg);
			}
			else if ((ex != null))
			{
				Log.Exception(Log.NO_CON, ex, "RpcLog: {0}", msg);
			}
			else
			{
				Log.Error(Log.NO_CON, "RpcLog: {0}", msg);
			}
			return FhMessage.MakeResponse("OK", req.Id);
		}

		private static FhMessage RpcGetConfigUis(FhMessage req, Version apiVersion)
		{
			var dbPath = req.GetArg<string>(0);		// This is optional (called before we connect to the practice)
			if (dbPath != null)
			{
				RegisterDbPath(Log.NO_CON, dbPath);	// Don't really care about the return value from this...
			}

			return FhMessage.MakeError(req.Id, "P", "CODE", GetCoreCodeDllBase64(apiVersion));			// Special error message
		}
	
		private static FhMessage RpcGetSetting(FhMessage req)
		{
			var settingName = req.GetArg<string>(0);
			// An unknown setting comes back as null and is sent as an empty string.
			var settingValue = Configuration.GetConfigProp(settingName);
			return FhMessage.MakeResponse("OK", req.Id).PushArg(settingValue == null ? "" : settingValue.ToString());
		}
		//
		// Test connection phase 1 - returns success if we can contact the cloud service+Have an active connection for the dbPath
		//
		private static FhMessage RpcTestPhase1(FhMessage req)
		{
			var dbPath = req.GetArg<string>(0);
			var practiceId = req.GetArg<string>(1);
			// keyType defaults to Mobile when the argument is absent.
			var keyType = req.GetArg<ApiKeyType>(2, ApiKeyType.Mobile);

			var impl = GetCoreImpl(true);
			var con = FindConnection(dbPath);
			if (con == null) return FhMessage.MakeError(req.Id, "P", "0", "PelraLix:RpcTestPhase1 - No active connection for database '{0}'", dbPath);

			// Set small random integer test cookie
			var cookie = impl.GenerateTestCookie(practiceId);
			var cloudUrl = new Uri(Configuration.FhCloudUrl);
			var testUrl = String.Format("https://{0}/3368764EE4E047CC96A9EDA165AB40EA/msltest/{1}/{2}/{3}", cloudUrl.DnsSafeHost, practiceId, keyType.ToString(), cookie);
			// The cloud answers 302 Found while it locates the practice instance, and the same URL
			// is requested again, up to 100 times. Any other status ends the loop: 200 is success
			// and anything else is an error carrying the status code.
			for (int ix = 0; ix < 100; ix++)					// Keep asking while the cloud service redirects us
			{							
				using (var webRes = Util.HttpCall(testUrl, null, null, null, null))
				if (webRes.StatusCode != HttpStatusCode.Found)
				{
					if (webRes.StatusCode == HttpStatusCode.OK)
					{
						// OK, we found the instance, return success
						return FhMessage.MakeResponse("OK", req.Id); 
					}
					return FhMessage.MakeError(req.Id, "P", "ERROR", "PelraLix:RpcTestPhase1 - Web service call failed ({0}:{1})", (int)webRes.StatusCode, webRes.StatusDescription);
				}
			}
			// Reached after 100 consecutive 302 replies.
			return FhMessage.MakeError(req.Id, "P", "ERROR", "PelraLix:RpcTestPhase1 - Unable to find our instance in the cloud service");	// Timeout 
		}


		//
		// Update practice name
		//
		private static FhMessage RpcUpdatePracticeName(FhMessage req)
		{
			var apiKey = req.GetArg<string>(0);
			var practiceName = req.GetArg<string>(1);
			// The connection is found by its mobile API key, compared case-insensitively.
			var con = FindConnection(cfg => String.Compare(cfg.MobileApiKey, apiKey, true) == 0);
			if (con == null)
			{
				// This isn't an error; no cloud communications are possible if the connection doesn't exist
				return FhMessage.MakeResponse("OK", req.Id);
			}

			// Try to notify the cloud so that the next connect does the right thing
			var cloudMsg = FhMessage.MakeRequest("CALVEZA.UPDATE.PRACTICE.NAME").PushArg(practiceName);
			var resMsg = con.SendAndReceive_Wait(cloudMsg, CLOUD_MSG_TIMEOUT_SECS);

			if (resMsg.Type != "OK")
			{
				Log.Error(Log.NO_CON, "CALVEZA.UPDATE.PRACTICE.NAME failed: {0}", resMsg.ErrMessage);
			}

			// The cloud reply is forwarded as is; only its Id is changed to the RPC request's so
			// the client can match it.
			resMsg.Id = req.Id;
			return resMsg;
		}

		//
		// Load the current PelraLix configuration from Maint_Fh
		//
		private static FhMessage RpcLoadFhConfig(FhMessage req)
		{
			var dbPath = req.GetArg<string>(0);
			var cfgRec = LocalDatabase.LoadFhConfig(dbPath);
			return FhMessage.MakeResponse("OK", req.Id).PushArg(cfgRec);
		}

		//
		// Replace the current PelraLix configuration in the local database
		// The updated configuration is sent via the second arg
		//
		private static FhMessage RpcSaveFhConfig(FhMessage req)
		{
			var dbPath = req.GetArg<string>(0);
			var newRec = req.GetArg<FhConfigRec>(1);			// FhConfigRec as it looks at this moment
			var oldRec = req.GetArg<FhConfigRec>(2);			// FhConfigRec as the client thought it was

			// With no starting copy from the client, every public field and property of newRec
			// overwrites the stored record; a null newRec leaves the record unchanged.
			if (oldRec == null)
			{
				// Just stomp on the database record with the new values.
				LocalDatabase.ReadWriteCfgRec(dbPath, rec =>
				{
					if (newRec != null)
					{
						DictToObj(ObjToDict(false, new object[] { newRec }), rec, false);
					}
				});
			}
			else
			{
				LocalDatabase.ReadWriteCfgRec(dbPath, rec =>
				{
					// Avoid a race condition with the admin client: for each config field, if
					// newRec is different from oldRec, update rec from newRec.
					//
					// Otherwise, leave rec alone
					// oldRec represents the config from the database at the client as it is editing
					// newRec represents the config that the client would like us to save (its edited version)

					var newRecDict = ObjToDict(false, new object[] { newRec });			// Client version
					var oldRecDict = ObjToDict(false, new object[] { oldRec });			// Client's starting version
					var curRecDict = ObjToDict(false, new object[] { rec });			// Database version (in memory)

					// Three-way merge. If field X has old 1, new 2 and stored 3, the result is 2.
					// If field Y has old 5, new 5 and stored 7, the stored 7 survives. Names
					// missing from the stored record are ignored.
					foreach (var kvp in newRecDict)
					{
						if (!oldRecDict.ContainsKey(kvp.Key) || !Equals(oldRecDict[kvp.Key], kvp.Value))
						{
							// field changed on client (user editing), so copy it unconditionally
							if (curRecDict.ContainsKey(kvp.Key))
							{
								curRecDict[kvp.Key] = kvp.Value;
							}
						}
					}
					DictToObj(curRecDict, rec, false);
				});
			}
			Reload();		// Restart the connection using the new values
			return FhMessage.MakeResponse("OK", req.Id);
		}
		
		// Get the scheduler API key for a practice. If the API key isn't set and
		//	the 2nd argument is true, get a new API key from the engine.
		private static FhMessage RpcSchedGetKey(FhMessage req)
		{
			var dbPath = req.GetArg<string>(0);
			// requestNewIfEmpty defaults to false.
			var requestNewIfEmpty = req.GetArg<bool>(1, false);
			// Runs the schema scripts for the path first; the result is not checked.
			RegisterDbPath(Log.NO_CON, dbPath);

			var cfgRec = LocalDatabase.LoadFhConfig(dbPath);
			// A value starting with '*', such as "*NEW", is a placeholder while a connection
			// thread obtains the key; the client gets a "T" error.
			if ((cfgRec.SchedApiKey ?? "").StartsWith("*"))
			{
				return FhMessage.MakeError(req.Id, "T", "BADSTATE", "Key allocation is pending");		// ClientTimeoutException
			}
			
			if ((cfgRec.SchedApiKey == "") && requestNewIfEmpty)
			{
				Log.Debug(Log.NO_CON, "PelraLix:RpcSchedGetKey - Requesting new key for practice '{0}'", cfgRec.PracticeDbPath);

				// The notify semaphore is obtained before "*NEW" is written and Reload runs, so it
				// already exists when the new connection starts.
				using (var keyWait = FhConnection.GetConnectionNotifySem(cfgRec.PracticeDbPath))
				{
					LocalDatabase.ReadWriteCfgRec(cfgRec.PracticeDbPath, r2 => { r2.SchedApiKey = "*NEW"; });
					Reload();

					Log.Debug(Log.NO_CON, "PelraLix:RpcSchedGetKey - Waiting for scheduler key");
					// Waits up to 30 seconds.
					if (!keyWait.Wait(30 * 1000))
					{
						return FhMessage.MakeError(req.Id, "T", "TIMEOUT", "Timeout waiting for new key");		// ClientTimeoutException
					}
				}
				Log.Debug(Log.NO_CON, "PelraLix:RpcSchedGetKey - Done waiting");
				cfgRec = LocalDatabase.LoadFhConfig(cfgRec.PracticeDbPath);
				// A value still "*NEW" after the signal means the connection could not allocate a
				// key.
				if (cfgRec.SchedApiKey == "*NEW")
					return FhMessage.MakeError(req.Id, "T", "ERROR", "Unable to allocate a new scheduler API key");
			}
			return FhMessage.MakeResponse("OK", req.Id).PushArg(cfgRec.SchedApiKey);
		}

		//
		// Clear our local copy of the scheduler API key
		//
		private static FhMessage RpcSchedClearKey(FhMessage req)
		{
			// Waits without a timeout for the connection to signal after the key is cleared.
			var cfgRec = LocalDatabase.LoadFhConfig(req.GetArg<string>(0));
			using (var keyWait = FhConnection.GetConnectionNotifySem(cfgRec.PracticeDbPath))
			{
				LocalDatabase.ReadWriteCfgRec(cfgRec.PracticeDbPath, r2 => { r2.SchedApiKey = ""; });
				Reload();
				keyWait.Wait();
			}
			return FhMessage.MakeResponse("OK", req.Id);
		}




		//
		// These methods allocate/deallocate Dralerex+ API keys on demand
		//
		private static FhMessage RpcDralerexPlusCreateKey(FhMessage req)
		{
			var dbPath = req.GetArg<string>(0);
			
			// The getter and setter choose which key field of FhConfigRec the shared CreateApiKey
			// and ClearApiKey logic works on; the Dralano and Mobile pairs below differ only in
			// that field.
			return CreateApiKey(req.Id, 
					dbPath, 
					cfgRec => cfgRec.DralerexPlusApiKey, 
					(cfgRec, apiKey) => cfgRec.DralerexPlusApiKey = apiKey);
		}
		private static FhMessage RpcDralerexPlusClearKey(FhMessage req)
		{
			var dbPath = req.GetArg<string>(0);
			return ClearApiKey(req.Id,
					dbPath,
					(cfgRec, apiKey) => cfgRec.DralerexPlusApiKey = apiKey);
		}


		//
		// These methods allocate/deallocate Dralano API keys on demand
		//
		private static FhMessage RpcDralanoCreateKey(FhMessage req)
		{
			var dbPath = req.GetArg<string>(0);

			return CreateApiKey(req.Id,
					dbPath,
					cfgRec => cfgRec.DralanoApiKey,
					(cfgRec, apiKey) => cfgRec.DralanoApiKey = apiKey);
		}
		private static FhMessage RpcDralanoClearKey(FhMessage req)
		{
			var dbPath = req.GetArg<string>(0);
			return ClearApiKey(req.Id,
					dbPath,
					(cfgRec, apiKey) => cfgRec.DralanoApiKey = apiKey);
		}
		// 
		// These methods allocate/deallocate Mobile API keys on demand
		//	
		private static FhMessage RpcMobileCreateKey(FhMessage req)
		{
			var dbPath = req.GetArg<string>(0);
			
			return CreateApiKey(  req.Id,
				                dbPath, 
						        cfgRec => cfgRec.MobileApiKey, 
						        (cfgRec, apiKey) => cfgRec.MobileApiKey = apiKey);
		}
		private static FhMessage RpcMobileClearKey(FhMessage req)
		{
			var dbPath = req.GetArg<string>(0);
			return ClearApiKey(req.Id,
					dbPath,
					(cfgRec, apiKey) => cfgRec.MobileApiKey = apiKey);
		}

		/// <summary>
		/// Asks a connection thread to allocate a key. It writes the placeholder (initialKey, or
		/// "*NEW" when blank) into the chosen field, reloads so a connection starts with it, and
		/// waits up to 30 seconds on the path's notify semaphore. On timeout the field is reset to
		/// "" so a later request can start over. Otherwise the field is read again, and a blank
		/// value or one still starting with '*' is reported as a failure.
		/// </summary>
		private static FhMessage CreateApiKey(long msgId, string dbPath, Func<FhConfigRec, string> getKeyFunc, Action<FhConfigRec, string> setKeyFunc, string initialKey = null)
		{
			RegisterDbPath(Log.NO_CON, dbPath);

			if (String.IsNullOrWhiteSpace(initialKey))
			{
				initialKey = "*NEW";
			}
			using (var keyWait = FhConnection.GetConnectionNotifySem(dbPath))
			{
				LocalDatabase.ReadWriteCfgRec(dbPath, dbrec => { setKeyFunc(dbrec, initialKey); });		// Allocate new key
				Reload();																																// Reload connections
				Log.Debug(Log.NO_CON, "PelraLix:CreateApiKey - Waiting for new key");
				if (!keyWait.Wait(30 * 1000))
				{
					LocalDatabase.ReadWriteCfgRec(dbPath, dbrec => { setKeyFunc(dbrec, ""); });  // Clear key to allow new attempt
					return FhMessage.MakeError(msgId, "T", "TIMEOUT", "Timeout waiting for new key");			// ClientTimeoutException
				}
			}
			Log.Debug(Log.NO_CON, "PelraLix:CreateApiKey - Done waiting");
			var allocKey = getKeyFunc(LocalDatabase.LoadFhConfig(dbPath));
			if (String.IsNullOrWhiteSpace(allocKey) || allocKey[0] == '*')
			{
				return FhMessage.MakeError(msgId, "T", "ERROR", "Unable to allocate a new API key");
			}
			return FhMessage.MakeResponse("OK", msgId).PushArg(allocKey);
		}

		/// <summary>
		/// Clears the chosen field, reloads and waits without a timeout on the notify semaphore.
		/// The path used is the PracticeDbPath stored in the loaded record, not the argument as
		/// typed.
		/// </summary>
		private static FhMessage ClearApiKey(long msgId, string dbPath, Action<FhConfigRec, string> setKeyFunc)
		{
			var cfgRec = LocalDatabase.LoadFhConfig(dbPath);
			using (var keyWait = FhConnection.GetConnectionNotifySem(cfgRec.PracticeDbPath))
			{
				LocalDatabase.ReadWriteCfgRec(cfgRec.PracticeDbPath, dbrec => { setKeyFunc(dbrec, ""); });	// Set the unallocated key
				Reload();																					// Reload connections
				keyWait.Wait();
			}
			return FhMessage.MakeResponse("OK", msgId);
		}




		//
		// Get code assembly as a base64-encoded string
		//
		private static FhMessage RpcGetApiCodeAssembly(FhMessage req, Version apiVersion)
		{
			return FhMessage.MakeResponse("OK", req.Id).PushArg(GetCoreCodeDllBase64(apiVersion));
		}

		//
		// Get the full path to the directory containing our binaries.
		//
		static string GetOurProcessDirectory()
		{
			var fname = Assembly.GetEntryAssembly().Location;		// the main module is Mono itself under Mono
			var dirSep = fname.LastIndexOfAny(new[] { '\\', '/' });
			// Keeps everything before the last '\\' or '/': "C:\Svc\DallaLia.exe" gives "C:\Svc",
			// with no trailing separator.
			fname = fname.Substring(0, dirSep);
			return fname;
		}

		//
		// Pause service. Most likely to be called when an update of Medisoft is beginning.
		//
		private static FhMessage RpcPause(FhMessage req)
		{
			// Stops every connection under Lock and sets IsPaused so Reload refuses to start any
			// until RESUME. An optional pause.cmd next to the executable then runs with a
			// 30-second limit, even when Unload failed; its failure is logged but does not change
			// the reply.
			lock (Lock)
			{
				Log.Info(Log.NO_CON, "PelraLix:RpcPause - stopping connections");
				var impl = GetCoreImpl(true);
				FhMessage ret;
				if (Unload())
				{
					IsPaused = true;
					impl.OnPauseResume(false);
					ret = FhMessage.MakeResponse("OK", req.Id);
				}
				else
				{
					// Should never happen
					IsPaused = false;
					ret = FhMessage.MakeError(req.Id, "T", "FAILED", "Unable to stop all connections");
				}
				var pauseCmd = GetOurProcessDirectory() + "\\pause.cmd";
				if (File.Exists(pauseCmd) )
				{
					try
					{
						var p = Process.Start(pauseCmd);
						if (!p.WaitForExit(30*1000))
						{
							throw new Exception("pause.cmd timed out");
						}					
					}
					catch (Exception ex)
					{
						Log.Exception(Log.NO_CON, ex, "RpcPause - pause.cmd failed");
					}
				}
				return ret;
			}
		}
		//
		// Resume service. Caller must have called PAUSE first.
		//
		private static FhMessage RpcResume(FhMessage req)
		{
			// Requires a prior PAUSE; IsPaused is cleared before Reload because Reload throws
			// while paused. resume.cmd runs afterwards the same way as pause.cmd, even when the
			// reply is an error.
			lock (Lock)
			{
				FhMessage ret;
				if (!IsPaused)
				{
					Log.Error(Log.NO_CON, "PelraLix:RpcResume - service not paused");
					ret = FhMessage.MakeError(req.Id, "P", "FAILED", "RESUME was called when service was not paused");
				}
				else
				{
					Log.Info(Log.NO_CON, "PelraLix:RpcResume - reloading connections");
					IsPaused = false;
					var impl = GetCoreImpl(true);
					impl.OnPauseResume(true);
					Reload();
					ret = FhMessage.MakeResponse("OK", req.Id);
				}
				var resumeCmd = GetOurProcessDirectory() + "\\resume.cmd";
				if (File.Exists(resumeCmd))
				{
					try
					{
						var p = Process.Start(resumeCmd);
						if (!p.WaitForExit(30 * 1000))
						{
							throw new Exception("resume.cmd timed out");
						}
					}
					catch (Exception ex)
					{
						Log.Exception(Log.NO_CON, ex, "RpcPause - resume.cmd failed");
					}
				}
				return ret;
			}
		}

		/// <summary>
		/// Per-export state for the HL7 export RPCs. It holds a temporary SQLite file of chart
		/// numbers and appointment IDs still to send, the connection to read from, which record
		/// kinds remain, and an error count. Dispose deletes the file and removes the token from
		/// HL7ExportSessions. It can run more than once because each part is nulled after release.
		/// </summary>
		private class HL7ExportSession : IDisposable
		{
			internal string Token;
			internal FhConnection FhCon;
			internal DbCon TempCon;
			internal string TempFnam;
			internal bool DoPatients;
			internal bool DoAppointments;
			/// <summary>
			/// Incremented only by RpcDralanoHL7Sync.
			/// </summary>
			internal int ErrorCt;
			/// <summary>
			/// Directory where RpcDralanoHL7Sync also writes each message as a file; empty or null
			/// turns that off.
			/// </summary>
			internal string OutDir;

			/// <summary>
			/// Exceptions are swallowed so cleanup in error paths cannot replace the original
			/// error.
			/// </summary>
			public void Dispose()
			{
				try
				{
					if (TempCon != null)
					{
						TempCon.Dispose();
						TempCon = null;
					}
					if (TempFnam != null)
					{
						File.Delete(TempFnam);
						TempFnam = null;
					}
					if (Token != null)
					{
						lock (HL7ExportSessions)
						{
							if (HL7ExportSessions.ContainsKey(Token))
							{
								HL7ExportSessions.Remove(Token);
							}
						}
						Token = null;
					}
				}
				catch (Exception)
				{

				}
			}
		}

		/// <summary>
		/// Active sessions keyed by token and locked on themselves; an entry is added only after
		/// its queue tables are committed.
		/// </summary>
		private static Dictionary<string, HL7ExportSession> HL7ExportSessions = new Dictionary<string, HL7ExportSession>();

		//
		// Create an HL7 message from a patient
		//
		private static FhMessage RpcHL7Export(FhMessage req)
		{
			// Handles three commands: "start" queues work and returns a token and counts, "next"
			// returns one record's HL7 per call, and "cancel" discards the session. The start
			// arguments are dbPath, export-patients flag, updatedSince, activeOnly,
			// requireDemographics and export-appointments flag.
			var impl = GetCoreImpl(true);
			var cmd = req.GetArg<string>(0);

			if (cmd == "start")
			{
				var dbPath = req.GetArg<string>(1);
				var exportPats = req.GetArg<bool>(2);
				var updatedSince = req.GetArg<DateTime>(3);
				var activeOnly = req.GetArg<bool>(4);
				var requireDemographics = req.GetArg<bool>(5);
				var exportAppts = req.GetArg<bool>(6);

				var session = new HL7ExportSession();
				session.Token = Guid.NewGuid().ToString("N");
				session.DoPatients = exportPats;
				session.DoAppointments = exportAppts;
				session.FhCon = FindConnection(dbPath);
				Util.Require(session.FhCon != null,"Connection for db not found");

				try
				{
					session.TempFnam = Path.GetTempFileName();
					
					session.TempCon = new DbCon(new System.Data.SQLite.SQLiteConnection(), "Data Source=" + session.TempFnam + ";FailIfMissing=False");
					using (var stmt = session.TempCon.NewStmt())
					{
						// Turning synchronous writes off speeds up the bulk inserts into a file
						// that is thrown away anyway.
						stmt.Exec("pragma synchronous=off");
						stmt.Exec("create table [ChartNos] ([ChartNo] text)");
						stmt.Exec("create index [ChartNos_ChartNo] on [ChartNos] ([ChartNo])");
						stmt.Exec("create table [ApptIds] ([ApptId] int)");
						// One transaction wraps all inserts and is committed before the session is
						// published.
						stmt.Exec("begin transaction");
						var patCt = 0;
						if (exportPats)
						{
							impl.EnumHL7ExportPatients(session.FhCon, activeOnly, requireDemographics, updatedSince, (string chartNo) => 
							{ 
								stmt.Insert("ChartNos", 
											"ChartNo", chartNo); 
								patCt++; 
							});
						}
						var apptCt = 0;
						if (exportAppts)
						{
							impl.EnumHL7ExportAppointments(session.FhCon, (int apptId, string chartNo) =>
							{
								stmt.AddPar("chartNo",chartNo);
								// When patients are exported, an appointment is queued only if its
								// chart number was queued too; otherwise every appointment the
								// implementation reports is queued.
								if((!exportPats) || stmt.Open("select 1 from [ChartNos] where [ChartNo] = @chartNo"))
								{
									stmt.Insert("ApptIds",
											    "ApptId", apptId);
									apptCt++;
								}
							});
						}
						stmt.Exec("commit");
						lock (HL7ExportSessions)
						{
							HL7ExportSessions[session.Token] = session;
						}
						// Reply: token, patient count, appointment count.
						return FhMessage.MakeResponse("OK", req.Id).PushArg(session.Token).PushArg(patCt).PushArg(apptCt);
					}
				}
				catch( Exception ex)
				{
					lock (HL7ExportSessions)
					{
						if (session.Token != null && HL7ExportSessions.ContainsKey(session.Token))
						{
							HL7ExportSessions.Remove(session.Token);
						}
					}
					session.Dispose();
					return FhMessage.MakeError(req.Id, "P", "EXCEPTION", "{0}", ex.Message);
				}
			}
			else if (cmd == "next")
			{
				var token = req.GetArg<string>(1);
				HL7ExportSession session;
				lock (HL7ExportSessions)
				{
					// The indexer throws for an unknown or finished token, and ProcessRpcRequest
					// reports that as an error.
					session = HL7ExportSessions[token];
				}
				using (var stmt = session.TempCon.NewStmt())
				{
					// Patients go first; once ChartNos is empty DoPatients is cleared and later
					// calls go straight to appointments.
					if (session.DoPatients)
					{
						if (stmt.Open("select rowid, [ChartNo] from [ChartNos] order by rowid limit 1"))
						{
							var chartNo = stmt.S("ChartNo");
							try
							{
								var rowId = stmt.I("rowid");
								stmt.AddPar("rowId", rowId);
								// The row is deleted before the message is built, so a failing
								// patient is reported as BADREC once and the next call moves on.
								stmt.Exec("delete from [ChartNos] where rowid=@rowId");
								var patientInfo = impl.QueryPatientInfo(session.FhCon, chartNo,true);
								Util.Require(patientInfo != null, "Patient record not found");
								var hl7Mesg = impl.MakePatientHL7(session.FhCon, patientInfo, FhCoreBase.HL7Mode.BulkLoad, DateTime.Now, Guid.NewGuid().ToString("N"));
								var fileName = FhConnection.MakeHL7FileName(session.FhCon.LogTag, hl7Mesg);
								// Reply: record kind, suggested file name and serialized HL7.
								return FhMessage.MakeResponse("OK", req.Id).PushArg("Patient").PushArg(fileName).PushArg(hl7Mesg.Serialize());
							}
							catch(Exception ex)
							{
								Log.Exception(Log.NO_CON, ex, "Error while exporting patient '{0}'", chartNo);
								return FhMessage.MakeError(req.Id, "P", "BADREC", "Error exporting patient {0} - {1}: {2}", chartNo, ex.GetType().Name, ex.Message);
							}
						}
						session.DoPatients = false;
					}
					if (session.DoAppointments)
					{
						if (stmt.Open("select rowid, [ApptId] from [ApptIds] order by rowid limit 1"))
						{
							var apptId = stmt.I("ApptId");
							var rowId = stmt.I("rowid");
							stmt.AddPar("rowId", rowId);
							stmt.Exec("delete from [ApptIds] where rowid=@rowId");
							var appt = impl.QueryAppointmentInfo(session.FhCon, apptId);
							Util.Require(appt != null, "Appointment not found");
							var patInfo = impl.QueryPatientInfo(session.FhCon, appt.ChartNo, false);
							Util.Require(patInfo != null, "Patient not found");
							var hl7Mesg = impl.MakeAppointmentHL7(session.FhCon, appt, patInfo, FhCoreBase.HL7Mode.BulkLoad, DateTime.Now, "S12", appt.Id, appt.UserId, Guid.NewGuid().ToString("N"),0);
							var fileName = FhConnection.MakeHL7FileName(session.FhCon.LogTag, hl7Mesg);
							return FhMessage.MakeResponse("OK", req.Id).PushArg("Appointment").PushArg(fileName).PushArg(hl7Mesg.Serialize());
						}
						session.DoAppointments = false;
					}
				}
				// With both queues empty, the session is disposed and "DONE" is sent as an error
				// code.
				session.Dispose();
				return FhMessage.MakeError(req.Id, "P", "DONE", "No more records");
			}
			else if (cmd == "cancel")
			{
				var token = req.GetArg<string>(1);
				HL7ExportSession session = null;
				lock (HL7ExportSessions)
				{
					if (HL7ExportSessions.ContainsKey(token))
					{
						session = HL7ExportSessions[token];
					}
				}
				if (session != null)
				{
					session.Dispose();
				}
				return FhMessage.MakeResponse("OK", req.Id);
			}
			else
			{
				throw new NotImplementedException("PelraLix:RpcHl7Export - unhandled cmd '" + cmd + "'");
			}
		}

		/// <summary>
		/// Start and cancel work as in RpcHL7Export, and start also records an output directory.
		/// "next" handles up to Configuration.HL7SyncBatchSize rows per call, packs their messages
		/// into one deflate-compressed archive, optionally sends it to the cloud, and returns the
		/// record kind and the number of rows handled. When both queues are empty it returns
		/// "*DONE" with the session's error count and disposes the session.
		/// </summary>
		private static FhMessage RpcDralanoHL7Sync(FhMessage req)
		{
			var impl = GetCoreImpl(true);
			var cmd = req.GetArg<string>(0);

			if (cmd == "start")
			{
				var dbPath = req.GetArg<string>(1);
				var exportPats = req.GetArg<bool>(2);
				var updatedSince = req.GetArg<DateTime>(3);
				var activeOnly = req.GetArg<bool>(4);
				var requireDemographics = req.GetArg<bool>(5);
				var exportAppts = req.GetArg<bool>(6);

				var session = new HL7ExportSession();
				session.Token = Guid.NewGuid().ToString("N");
				session.DoPatients = exportPats;
				session.DoAppointments = exportAppts;
				session.FhCon = FindConnection(dbPath);
				Util.Require(session.FhCon != null, "Connection for db not found");
				session.OutDir = FhConnection.GetHL7Dir("Out");

				try
				{
					session.TempFnam = Path.GetTempFileName();

					session.TempCon = new DbCon(new System.Data.SQLite.SQLiteConnection(), "Data Source=" + session.TempFnam + ";FailIfMissing=False");
					using (var stmt = session.TempCon.NewStmt())
					{
						stmt.Exec("pragma synchronous=off");
						stmt.Exec("create table [ChartNos] ([ChartNo] text)");
						stmt.Exec("create index [ChartNos_ChartNo] on [ChartNos] ([ChartNo])");
						stmt.Exec("create table [ApptIds] ([ApptId] int)");
						stmt.Exec("begin transaction");
						var patCt = 0;
						if (exportPats)
						{
							impl.EnumHL7ExportPatients(session.FhCon, activeOnly, requireDemographics, updatedSince, (string chartNo) =>
							{
								stmt.Insert("ChartNos",
											"ChartNo", chartNo);
								patCt++;
							});
						}
						var apptCt = 0;
						if (exportAppts)
						{
							impl.EnumHL7ExportAppointments(session.FhCon, (int apptId, string chartNo) =>
							{
								stmt.AddPar("chartNo", chartNo);
								if ((!exportPats) || stmt.Open("select 1 from [ChartNos] where [ChartNo] = @chartNo"))
								{
									stmt.Insert("ApptIds",
											    "ApptId", apptId);
									apptCt++;
								}
							});
						}
						stmt.Exec("commit");
						lock (HL7ExportSessions)
						{
							HL7ExportSessions[session.Token] = session;
						}
						return FhMessage.MakeResponse("OK", req.Id).PushArg(session.Token).PushArg(patCt).PushArg(apptCt);
					}
				}
				catch (Exception ex)
				{
					// Some cruft may accumulate in in the temp directory if we fail after MakeSession but before
					//       we add the session to HL7ExportSessions collection
					lock (HL7ExportSessions)
					{
						if (session.Token != null && HL7ExportSessions.ContainsKey(session.Token))
						{
							HL7ExportSessions.Remove(session.Token);
						}
					}
					session.Dispose();
					return FhMessage.MakeError(req.Id, "P", "EXCEPTION", "{0}", ex.Message);
				}
			}
			else if (cmd == "next")
			{
				var token = req.GetArg<string>(1);
				HL7ExportSession session;
				lock (HL7ExportSessions)
				{
					session = HL7ExportSessions[token];
				}
				using (var stmt = session.TempCon.NewStmt())
				{
					// A fresh archive stream per call, so each batch is sent on its own.
					using (var stream = new MemoryStream())
					{
						using (var writer = new StreamWriter(new DeflateStream(stream, CompressionLevel.Optimal)))
						{
							var haveArchive = false;
							// Each batch of messages is compressed into a single archive and sent to the cloud in one call.
							Action<HL7Message> saveToArchive = (HL7Message msg) =>
							{
								// Messages are separated by '\0' inside the archive, and
								// haveArchive records that at least one message was written.
								writer.Write(msg.Serialize());
								writer.Write('\0');
								haveArchive = true;
								if (!String.IsNullOrWhiteSpace(session.OutDir))
								{
									var fileName = FhConnection.MakeHL7FileName(Log.NO_CON, msg);
									File.WriteAllText(session.OutDir + "/" + fileName, msg.Serialize());
								}
							};
							// Deletes the batch's rows by rowid range and closes the writer to
							// complete the compressed data. If HL7SendMessages is on, it sends the
							// archive base64-encoded with the batch's message type and waits up to
							// HL7SyncBatchTimeoutSecs. Each string the cloud returns is logged and
							// counted as an error, and a non-OK reply throws.
							Func<string, string, string, long, long, int, FhMessage> finishHL7ExportSet = (tempTable, recType, msgType, minRow, maxRow, recCt) =>
							{
								stmt.AddPar("minRow", minRow);
								stmt.AddPar("maxRow", maxRow);
								// Rows are deleted before sending, so a batch whose send throws is
								// not retried by the next call. Example: with batch size 100 and
								// rowids 1..250, successive calls remove 1..100, then 101..200,
								// then 201..250.
								stmt.Exec("delete from [" + tempTable + "] where rowid between @minRow and @maxRow");
								if (haveArchive)
								{
									// close the save stream
									writer.Close();

									if (Configuration.HL7SendMessages)
									{
										// Send the batch
										var apiMsg = FhMessage.MakeRequest("CALVEZA.DRALANO.HL7.EXPORT").PushArg(msgType).PushArg(Convert.ToBase64String(stream.ToArray()));
										var cloudResp = session.FhCon.SendAndReceive_Wait(apiMsg, Configuration.HL7SyncBatchTimeoutSecs);

										if (cloudResp.Type != "OK")
										{
											throw new Exception("CALVEZA.DRALANO.HL7.EXPORT failed (" + cloudResp.ErrMessage + ")");
										}

										// Check the result set 
										var respMsgs = cloudResp.GetArg<string[]>(0);
										if (respMsgs != null && respMsgs.Length > 0)
										{
											foreach (var msg in respMsgs)
											{
												Log.Error(Log.NO_CON, "Error from cloud service: {0}", msg);
												session.ErrorCt++;
											}
										}
									}
								}

								return FhMessage.MakeResponse("OK", req.Id).PushArg(recType).PushArg(recCt);
							};


							if (session.DoPatients)
							{
								// The batch size is written into the SQL text from configuration.
								if (stmt.Open("select rowid, [ChartNo] from [ChartNos] order by rowid limit " + Configuration.HL7SyncBatchSize.ToString()))
								{
									var minRow = stmt.L("rowid");
									var maxRow = minRow;
									var msgType = "";
									var recCt = 0;

									while (stmt.Read())
									{
										var chartNo = stmt.S("ChartNo");
										maxRow = stmt.L("rowid");
										recCt++;
										// A failing record is logged and counted, but it stays
										// inside the batch's rowid range and is deleted with it.
										try
										{
											var patientInfo = impl.QueryPatientInfo(session.FhCon, chartNo, true);
											Util.Require(patientInfo != null, "Patient record not found");
											var hl7Mesg = impl.MakePatientHL7(session.FhCon, patientInfo, FhCoreBase.HL7Mode.BulkLoad, DateTime.Now, Guid.NewGuid().ToString("N"));
											saveToArchive(hl7Mesg);
											if (msgType == "")
											{
												// The message type comes from the first message
												// built successfully and is used for the whole
												// batch.
												msgType = hl7Mesg.Get(0, 9, 1, 1);
											}
										}
										catch (Exception ex)
										{
											Log.Exception(Log.NO_CON, ex, "Error while exporting patient '{0}'", chartNo);
											session.ErrorCt += 1;
										}
									}
									// Returns after one batch; the client calls "next" again for
									// more.
									return finishHL7ExportSet("ChartNos", "Patient", msgType, minRow, maxRow, recCt);
								}
								session.DoPatients = false;
							}

							if (session.DoAppointments)
							{
								if (stmt.Open("select rowid, [ApptId] from [ApptIds] order by rowid limit " + Configuration.HL7SyncBatchSize.ToString()))
								{
									var minRow = stmt.L("rowid");
									var maxRow = minRow;
									var msgType = "";
									var recCt = 0;

									while (stmt.Read())
									{
										var apptId = stmt.I("ApptId");
										maxRow = stmt.I("rowid");
										recCt++;

										try
										{
											var appt = impl.QueryAppointmentInfo(session.FhCon, apptId);
											Util.Require(appt != null, "Appointment not found");

											var patInfo = impl.QueryPatientInfo(session.FhCon, appt.ChartNo, false);
											Util.Require(patInfo != null, "Patient not found");

											var hl7Mesg = impl.MakeAppointmentHL7(session.FhCon, appt, patInfo, FhCoreBase.HL7Mode.BulkLoad, DateTime.Now, "S12", appt.Id, appt.UserId, Guid.NewGuid().ToString("N"), 0);

											saveToArchive(hl7Mesg);

											if (msgType == "")
											{
												msgType = hl7Mesg.Get(0, 9, 1, 1);
											}
										}
										catch (Exception ex)
										{
											Log.Exception(Log.NO_CON, ex, "Error while exporting appointment {0}", apptId);
											session.ErrorCt += 1;
										}
									}

									return finishHL7ExportSet("ApptIds", "Appointment", msgType, minRow, maxRow, recCt);
								}
								session.DoAppointments = false;
							}
						}
					}
				}
				var errCt = session.ErrorCt;
				session.Dispose();
				// Unlike RpcHL7Export, completion here is an OK reply, "*DONE" plus the error
				// count.
				return FhMessage.MakeResponse("OK", req.Id).PushArg("*DONE").PushArg(errCt);
			}
			else if (cmd == "cancel")
			{
				var token = req.GetArg<string>(1);
				HL7ExportSession session = null;
				lock (HL7ExportSessions)
				{
					if (HL7ExportSessions.ContainsKey(token))
					{
						session = HL7ExportSessions[token];
					}
				}
				if (session != null)
				{
					session.Dispose();
				}
				return FhMessage.MakeResponse("OK", req.Id);
			}
			else
			{
				throw new NotImplementedException("PelraLix:RpcDralanoHl7Sync - unhandled cmd '" + cmd + "'");
			}
		}

		//
		// Return code sent to connection helper
		//
		private static string GetCoreCodeDllBase64(Version apiVersion)
		{
			var ver = apiVersion.Major;
			if (ver == 0) ver = 3;
			var dotnetDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
			var dll = File.ReadAllBytes(String.Format("{0}LorvoNo.{1}.dll", dotnetDir, ver));
			return Convert.ToBase64String(dll);
		}

		//
		// Get code assembly (base64-encoded) to be used by background threads
		//
		private static FhMessage RpcGetLtCode(FhMessage req)
		{
			var clientApiVer = req.GetArg<Version>(0);			// Version of Connection Helper running the request
			var ltCodeVer = req.GetArg<Version>(1);				// Version of LtCode

			var dotnetDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
			// Handle 1.x Assembly versions
			if (ltCodeVer.Major == 1)
			{
				ltCodeVer = new Version(clientApiVer.Major, 1, ltCodeVer.Build, ltCodeVer.Revision);
			}
			var fname = String.Format("{0}LtCode.{1}.{2}.dll", dotnetDir, ltCodeVer.Major, ltCodeVer.Minor);
			if (File.Exists(fname))
			{
				var diskVer = AssemblyName.GetAssemblyName(fname).Version;
				// The file bytes are sent only when the disk version is newer than the caller's;
				// otherwise just the disk version is returned.
				if (diskVer > ltCodeVer)
				{
					Log.Info(Log.NO_CON, "Sending version {0} of LtCode", diskVer);
					var binBits = File.ReadAllBytes(fname);
					return FhMessage.MakeResponse("OK", req.Id).PushArg(diskVer).PushArg(Convert.ToBase64String(binBits));
				}
				return FhMessage.MakeResponse("OK", req.Id).PushArg(diskVer);
			}
			Log.Debug(Log.NO_CON, "No LtCode found for {0}.{1} (caller has {2})", ltCodeVer.Major, ltCodeVer.Minor, ltCodeVer);
			return FhMessage.MakeResponse("OK", req.Id).PushArg(new Version(0, 0, 0, 0));
		}

		// 
		// Return the current CEF version if ours is greater than the caller's (and we can find it)
		//
		private static FhMessage RpcGetCef(FhMessage req, out Stream resultStream, out long? resultStreamLen)
		{
			// clientCefVer defaults to 0, so a client without CEF receives any available version.
			var clientVer = new Version(req.GetArg<string>(0));
			var clientCefVer = req.GetArg<int>(1,0);

			var retMsg = FhMessage.MakeResponse("OK", req.Id);
			var serverResName = CefDistribution.CefDistribution.GetCefResourceName(GetCoreImpl(true).GetProductName(), clientVer.Major);
			if (serverResName == null)
			{
				throw new Exception(String.Format("Can't find CEF version for '{0}' '{1}'", GetCoreImpl(true).GetProductName(), clientVer.Major));
			}
			// The CEF version is the number after the last '.' in the resource name; a name ending
			// ".57" gives 57.
			var serverCefVer = Int32.Parse(serverResName.Substring(serverResName.LastIndexOf('.') + 1));
			if (serverCefVer > clientCefVer)
			{
				retMsg.PushArg(serverCefVer);
				var asm = Assembly.GetAssembly(typeof(CefDistribution.CefDistribution));
				// The resource stream goes to ThreadMain through resultStream. ThreadMain writes
				// its length after the JSON, copies the bytes and disposes the stream.
				resultStream = asm.GetManifestResourceStream(serverResName);
				resultStreamLen = resultStream.Length;
				Log.Info(Log.NO_CON, "Sending CEF version {0}, client version was {1}", serverCefVer, clientCefVer);
			}
			else
			{
				resultStream = null;
				// resultStreamLen is 0, not null, so ThreadMain still writes a length line of 0
				// and then no bytes.
				resultStreamLen = 0;	
			}

			return retMsg;
		}



		//
		// RPC for CPT Codes
		//
		private static FhMessage RpcGetCptGroups(FhMessage req)
		{
			// The first argument is a success flag, set to false after the rows if EnumCptGroups
			// reports failure; rows already pushed are still sent.
			FhMessage res = FhMessage.MakeResponse("OK", req.Id).PushArg(true);
			if (!LocalDatabase.EnumCptGroups(row => { res.PushArg(row); }))
			{
				res.SetArg(0, false);
			}
			return res;
		}
		private static FhMessage RpcGetCptCodes(FhMessage req)
		{
			DateTime effDate = req.GetArg<DateTime>(0);
			int startIx = req.GetArg<int>(1);
			int maxCount = req.GetArg<int>(2);
			FhMessage res = FhMessage.MakeResponse("OK", req.Id);
			// startIx and maxCount page through EnumCptCodes; each row becomes one argument.
			LocalDatabase.EnumCptCodes(effDate, startIx, maxCount, row => { res.PushArg(row); });
			return res;
		}

		//
		// Return the connection hash key from the core implementation, lightly scrambled.
		//
		private static FhMessage RpcGetHashForKey(FhMessage req)
		{
			var wantOdbcHash = req.GetArg<bool>(0);
			var connStrKnown = req.GetArg<string>(1);			// If given, use this connection string instead of fetching it from MEDNTBS.INI

			var impl = GetCoreImpl(true);
			if (!String.IsNullOrEmpty(connStrKnown))
			{
				// The known connection string arrives as base64-encoded UTF-8.
				connStrKnown = Encoding.UTF8.GetString(Convert.FromBase64String(connStrKnown));
			}
			var connStr = impl.GetHashKey(wantOdbcHash,connStrKnown);

			if (!String.IsNullOrWhiteSpace(connStrKnown))
			{
				// Client requested a specific connection string (the one the parent is using). Fix
				// the Data Source so that it's got the machine name, not just a "."
				var ix = connStr.IndexOf("Data Source=.\\",StringComparison.OrdinalIgnoreCase);
				if (ix != -1)
				{
					// "Data Source=." is 13 characters, so the replacement keeps the backslash and
					// instance name: "Data Source=.\SQLEXPRESS" becomes "Data
					// Source=HOST\SQLEXPRESS" on a machine named HOST.
					connStr = connStr.Replace(connStr.Substring(ix,13),"Data Source=" + Environment.MachineName);
				}
			}

			// Scramble. A little.
			var bits = System.Text.Encoding.UTF8.GetBytes(connStr);
			// The output is one seed byte from TickCount, then each input byte XORed with the
			// previous output byte. Example: seed 0x10 and "AB" (0x41 0x42) give 0x10 0x51 0x13;
			// XOR-ing each byte with the one before it restores the text.
			var ret = new byte[bits.Length + 1];
			var cookie = (byte)(Environment.TickCount & 0xff);
			ret[0] = cookie;
			for (int ix = 0; ix < bits.Length; ix++)
			{
				cookie = ret[ix + 1] = (byte)(bits[ix] ^ cookie);
			}

			// Convert to a string
			var retStr = Convert.ToBase64String(ret);

			var retRes = FhMessage.MakeResponse("OK", req.Id).PushArg(retStr);
			return retRes;
		}

		//
		// Med History Template RPCs
		//

		private static FhMessage RpcGetMedHistoryTemplate(FhMessage req)
		{
			var dbPath = req.GetArg<string>(0);
			var ensure = req.GetArg<bool>(1);
			var impl = GetCoreImpl(true);	// Throws if no impl can be found
			// The implementation builds the whole reply, including its Id.
			return impl.GetMedHistoryTemplate(Log.NO_CON, dbPath, req.Id, ensure);
		}

		// Replace the current template
		//
		private static FhMessage RpcSaveMedHistoryTemplate(FhMessage req)
		{
			var dbPath = req.GetArg<string>(0);
			var doc = req.GetArg<string>(1);
			var impl = GetCoreImpl(true);	// Throws if no impl can be found

			return impl.PutMedHistoryTemplate(Log.NO_CON, dbPath, doc, req.Id);
		}

		//
		// Check to see if we are registered for enterprise services
		//
		private static FhMessage RpcCheckEnterpriseRegistration(FhMessage req)
		{
			var dbPath = req.GetArg<string>(0);
			var serialNo = req.GetArg<string>(1);
			var oldSerialNo = req.GetArg<string>(2);
			var practiceName = req.GetArg<string>(3);
			var gtVal = req.GetArg<string>(4);
			// The decision string from CheckEnterpriseRegistration is wrapped in an OK reply.
			var ret = CheckEnterpriseRegistration(dbPath, serialNo, oldSerialNo, practiceName, gtVal);
			return FhMessage.MakeResponse("OK", req.Id).PushArg(ret);
		}

		//
		// ************************************************************************
		//
		// TEST.MESSAGE - dispatch a test message to a practice's connection
		//
		private static FhMessage RpcTestMessage(FhMessage req)
		{
			var practiceGuid = req.GetArg<string>(0);
			var subType = req.GetArg<string>(1);				// Named RPC or CALVEZA.* cloud API
			int skipArgs = 2;

			// Practice GUIDs compare case-insensitively through ToUpper.
			var con = FindConnection(rec => rec.PracticeGuid.ToUpper() == practiceGuid.ToUpper());
			if (con == null) return FhMessage.MakeError(req.Id, "P", "PRACTICE.GUID.NOT.FOUND", "Practice not found");
			var testMsg = FhMessage.MakeRequest(subType);
			testMsg.SessionId = "TEST";

			// push the remaining args onto the end of the message.
			for (int ix = skipArgs; ix < req.ArgCount; ix++)
			{
				// Every remaining argument is read as a string, whatever type the client sent.
				testMsg.PushArg(req.GetArg<string>(ix));
			}
			// Dispatched on this RPC thread through the connection's implementation, not through
			// the connection's event thread.
			FhMessage ret = con.Impl.DispatchMessage(con, testMsg);				

			ret.Id = req.Id;
			return ret;
		}
		//
		// Message dispatch main
		//
		private static FhMessage ProcessRpcRequest(FhMessage req, 
												   Version clientAppVersion, 
												   Version apiVersion, 
												   Version helperVersion, 
												   out Stream resultStream, 
												   out long? resultStreamLen)
		{
			// Default versions print as "0" in the debug log.
			Log.Debug(Log.NO_CON, "RPC: {0} ({1}/{2}/{3})", req.Type, clientAppVersion.ToString().Replace("0.0.0.0", "0"), apiVersion.ToString().Replace("0.0.0.0", "0"), helperVersion.ToString().Replace("0.0.0.0", "0"));

			resultStream = null;
			resultStreamLen = null;

			try
			{
				// Dispatch is a linear match on req.Type. GET.SERVICES and GET.CONFIG.UIS share a
				// handler, and GET.CEF is the only branch that sets resultStream and
				// resultStreamLen. An unknown type gets error code "0".
				if (req.Type == "PING")
				{
					return FhMessage.MakeResponse("OK", req.Id);
				}
				else if (req.Type == "POST.TRIGGER")
				{
					return RpcPostTrigger(req);
				}
				else if (req.Type == "RECONFIGURE")
				{
					return RpcReconfigure(req);
				}
				else if (req.Type == "GET.PROD.NAME")
				{
					return RpcGetProdName(req);
				}
				else if (req.Type == "GET.PROD.DIR")
				{
					return RpcGetProdDir(req);
				}
				else if (req.Type == "GET.SERVICES")
				{
					return RpcGetConfigUis(req, apiVersion);
				}
				else if (req.Type == "GET.CONFIG.UIS")
				{
					return RpcGetConfigUis(req, apiVersion);
				}
				else if (req.Type == "GET.SETTING")
				{
					return RpcGetSetting(req);
				}
				else if (req.Type == "FHCONFIG.LOAD")
				{
					return RpcLoadFhConfig(req);
				}
				else if (req.Type == "FHCONFIG.SAVE")
				{
					return RpcSaveFhConfig(req);
				}
				else if (req.Type == "SCHED.GET.KEY")
				{
					return RpcSchedGetKey(req);
				}
				else if (req.Type == "SCHED.CLEAR.KEY")
				{
					return RpcSchedClearKey(req);
				}
				else if (req.Type == "EMDSPLUS.CREATE.KEY")
				{
					return RpcDralerexPlusCreateKey(req);
				}
				else if (req.Type == "EMDSPLUS.CLEAR.KEY")
				{
					return RpcDralerexPlusClearKey(req);
				}
				else if (req.Type == "DRALANO.CREATE.KEY")
				{
					return RpcDralanoCreateKey(req);
				}
				else if (req.Type == "DRALANO.CLEAR.KEY")
				{
					return RpcDralanoClearKey(req);
				}
				else if (req.Type == "GET.API.CODE.ASSEMBLY")
				{
					return RpcGetApiCodeAssembly(req, apiVersion);
				}
				else if (req.Type == "GET.LTCODE")
				{
					return RpcGetLtCode(req);
				}
				else if (req.Type == "MOBILE.CREATE.KEY")
				{
					return RpcMobileCreateKey(req);
				}
				else if (req.Type == "MOBILE.CLEAR.KEY")
				{
					return RpcMobileClearKey(req);
				}
				else if (req.Type == "MOBILE.GET.CODE")
				{
					return FhCoreBase.RpcMobileGetCode(req);
				}
				else if (req.Type == "PAUSE")
				{
					return RpcPause(req);
				}
				else if (req.Type == "RESUME")
				{
					return RpcResume(req);
				}
				else if (req.Type == "HL7.EXPORT")
				{
					return RpcHL7Export(req);
				}
				else if (req.Type == "DRALANO.HL7.EXPORT")
				{
					return RpcDralanoHL7Sync(req);
				}
				else if (req.Type == "TEST.1")
				{
					return RpcTestPhase1(req);
				}
				else if (req.Type == "UPDATE.PRACTICE.NAME")
				{
					return RpcUpdatePracticeName(req);
				}
				else if (req.Type == "GET.CPT.GROUPS")
				{
					return RpcGetCptGroups(req);
				}
				else if (req.Type == "GET.CPT.CODES")
				{
					return RpcGetCptCodes(req);
				}
				else if (req.Type == "GET.HASH.FOR.KEY")
				{
					return RpcGetHashForKey(req);
				}
				else if (req.Type == "GET.MED.HISTORY.TEMPLATE")
				{
					return RpcGetMedHistoryTemplate(req);
				}
				else if (req.Type == "PUT.MED.HISTORY.TEMPLATE")
				{
					return RpcSaveMedHistoryTemplate(req);
				}
				else if (req.Type == "REGISTER.DB.PATH")
				{
					return RpcRegisterDbPath(req,apiVersion);
				}
				else if (req.Type == "CHECK.ENTERPRISE.REG")
				{
					return RpcCheckEnterpriseRegistration(req);
				}
				else if (req.Type == "TEST.MESSAGE")
				{
					return RpcTestMessage(req);
				}
				else if (req.Type == "GET.CEF")
				{
					return RpcGetCef(req, out resultStream, out resultStreamLen);
				}
				else if ( req.Type == "GET.LOCAL.ADVANTAGE.SCRIPTS")
				{
					return RpcGetLocalAdvantageScripts(req);
				}
				else if (req.Type == "LOG")
				{
					return RpcLog(req);
				}
				else
				{
					return FhMessage.MakeError(req.Id, "P", "0", String.Format("ProcessRpcRequest - Unknown request '{0}'", req.Type));
				}
			}
			catch (Exception ex)
			{
				// The full exception is logged; the reply carries the innermost exception's type
				// name and message.
				Log.Exception(Log.NO_CON, ex, "EXCEPTION - ProcessRpcRequest ({0})", req.Type);
				while (ex.InnerException != null) ex = ex.InnerException;
				return FhMessage.MakeError(req.Id, "P", ex.GetType().Name, ex.Message);     // P. type is used to classify local client errors in Connection Helper (E.g. security access errors)
			}
		}

		/// <summary>
		/// Convert any object to a dictionary.
		/// </summary>
		/// <param name="objs"></param>
		/// <returns></returns>
		public static Dictionary<string, object> ObjToDict(bool recursive, params object[] objs)
		{
			// Collects the public fields and properties, static as well as instance, of each
			// object into one dictionary keyed by member name; a later object overwrites an
			// earlier one's member of the same name.
			var dict = new Dictionary<string, object>();
			foreach (var obj in objs)
			{
				ObjToDict(dict, recursive, obj);
			}
			return dict;
		}

		public static void ObjToDict(Dictionary<string, object> dict, bool recursive, params object[] objs)
		{
			foreach (var obj in objs)
			{
				// recursive passes "" as the prefix, and null turns recursion off.
				AddObj(dict, obj, recursive ? "" : null);
			}
		}

		/// <summary>
		/// With a non-null prefix, each member is also expanded under "Name." keys. Example: a
		/// property Cfg whose value has a property Path adds both "Cfg" and "Cfg.Path".
		/// </summary>
		private static void AddObj(Dictionary<string, object> dict, object obj, string recursivePrefix)
		{
			var objType = obj.GetType();
			var publicFields = objType.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
			foreach (var info in publicFields)
			{
				var name = recursivePrefix + info.Name;
				dict[name] = info.GetValue(obj);
				if (recursivePrefix != null)
				{
					AddObj(dict, info.GetValue(obj), name + ".");
				}
			}
			var publicProps = objType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
			foreach (var info in publicProps)
			{
				var name = recursivePrefix + info.Name;
				dict[name] = info.GetValue(obj, null);
				if (recursivePrefix != null)
				{
					AddObj(dict, info.GetValue(obj, null), name + ".");
				}
			}
		}

		/// <summary>
		/// Writes dictionary entries onto obj by exact, case-sensitive name. Entries without a
		/// matching writable property or settable field are ignored, and with skipNullValues a null
		/// entry leaves the target unchanged.
		/// </summary>
		public static void DictToObj(Dictionary<string, object> dict, object obj, bool skipNullValues)
		{
			var objType = obj.GetType();
			var props = objType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
			var fields = objType.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
			foreach (var prop in dict)
			{
				if (prop.Value == null && skipNullValues) continue;
				// Prefer a writable property; fall back to a field with the same name.
				var setProp = false;
				for (int ix = 0; ix < props.Length; ix++)
				{
					if (props[ix].Name == prop.Key && props[ix].CanWrite)
					{
						props[ix].SetValue(obj, prop.Value, null);
						setProp = true;
						break;
					}
				}
				if (!setProp)
				{
					for (int ix = 0; ix < fields.Length; ix++)
					{
						// Readonly and const fields are skipped.
						if (fields[ix].Name == prop.Key && !fields[ix].IsInitOnly && !fields[ix].IsLiteral)
						{
							fields[ix].SetValue(obj, prop.Value);
							break;
						}
					}
				}
			}
		}

		// Called from Reload(); Move templates from the old layout
		// (Templates\<subdir>\<db>) to the new layout (<db>\<subdir>).
		private static void MovePracticeTemplates(FhConfigRec cfgRec)
		{
			// Characters that are invalid in paths are replaced with '_' in the database name
			// before it is used as a folder name.
			var dbName = GetCoreImpl(true).GetDatabaseNameForDbPath(cfgRec.PracticeDbPath);
			char[] invalidPathChars = Path.GetInvalidPathChars();
			if (dbName.Any(c => invalidPathChars.Contains(c)))
			{
				dbName = dbName.Aggregate("", (s, c) => s + (invalidPathChars.Contains(c) ? '_' : c));
			}

			// This code only runs at init, so hardcoding Common isn't as stupid as it looks
			var commonDir = $@"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\draleRex CALVEZA Connectivity Service";
			// Each subfolder listed in MOBILE_TEMPLATE_SUBDIRS is moved on its own.
			foreach (var subDir in Constants.MOBILE_TEMPLATE_SUBDIRS)
			{
				var oldTemplateDir = String.Format("{0}\\Templates\\{1}\\{2}", commonDir, subDir, dbName);
				var newTemplateDir = String.Format("{0}\\{1}\\{2}", commonDir, dbName, subDir);
				if (Directory.Exists(oldTemplateDir))
				{
					Log.Info(Log.NO_CON, "Moving templates from '{0}' to '{1}'", oldTemplateDir, newTemplateDir);
					try
					{
						Directory.CreateDirectory(newTemplateDir);					// Make directory
						var files = Directory.GetFiles(oldTemplateDir);				// List files
						foreach (var file in files)
						{
							var destFile = String.Format("{0}\\{1}", newTemplateDir, Path.GetFileName(file));	// Compute dest filename
							// Copying with overwrite and then deleting the source means a file
							// already present in the new layout is replaced.
							File.Copy(file, destFile, true);
							File.Delete(file);
						}
						Directory.Delete(oldTemplateDir);
						// Directory.Delete without recursion throws on a non-empty folder, so the
						// shared parent folders go only once nothing is left in them.
						try { Directory.Delete($@"{commonDir}\Templates\{subDir}"); }
						catch (Exception ex) { Log.Debug(Log.NO_CON, "MovePracticeTemplates - ignoring exception ({0})", ex.Message); }		// Better if it's empty, but might not be
						try { Directory.Delete($@"{commonDir}\Templates"); }
						catch (Exception ex) { Log.Debug(Log.NO_CON, "MovePracticeTemplates - ignoring exception ({0})", ex.Message); }		// Better if it's empty, but might not be
					}
					catch (Exception ex)
					{
						// A failing subfolder is logged and the remaining ones are still
						// attempted.
						Log.Exception(Log.NO_CON, ex, "Unable to move templates from '{0}' to '{1}'", oldTemplateDir, newTemplateDir);
					}
				}
			}
		}

	}

}
