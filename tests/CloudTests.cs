using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Advantage.Data.Provider;
using DallaLia;
using DallaLia.PelraLix;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;
using FhMessage = global::PelraLix.FhMessage;

namespace Tests
{
   // The cloud connection end to end: FhConnection's event thread on a practice laid out in a temp folder (as
   // stubs/MedisoftInstall lays it out), against a small wss peer on 127.0.0.1 standing in for the cloud service,
   // reached through the web proxy of the practice's network.
   // The settings (FhCloudUrl) and PelraLix's core are statics, so these tests share the service statics' collection.
   [Collection("Service statics")]
   public class CloudTests : IDisposable
   {
      /// <summary>
      /// The settings and PelraLix's core live in static fields that other test classes share, so
      /// these fields are reached through their reflection handles.
      /// </summary>
      static readonly FieldInfo ConfigurationField = ConfigurationTests.ConfigurationField, ImplField = LocalDatabaseTests.ImplField;
      /// <summary>
      /// Both statics are captured before the constructor replaces them, and Dispose puts them
      /// back.
      /// </summary>
      readonly object savedConfiguration = ConfigurationField.GetValue(null), savedImpl = ImplField.GetValue(null);
      readonly string root = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
      readonly string practiceDb;
      readonly WebSocketServer server;
      readonly TunnelProxy proxy = new TunnelProxy();
      readonly FhConnection fhCon;

      public CloudTests()
      {
         // dbPath is the text stored in MWDBList and given to FhConfigRec. practiceDb is the file
         // the tests write to with SQLite.
         string dataDir = Path.Combine(root, "Data"), dbPath = dataDir + @"\PRACTICE1";
         practiceDb = Path.Combine(dataDir, "PRACTICE1", "MWDDF.ADD");
         Directory.CreateDirectory(Path.GetDirectoryName(practiceDb));
         MedisoftInstall.Program.Create(Path.Combine(dataDir, AdsConnection.FreeTablesFile), new[] { "create table MWDBList ([Data Path] char)" }, new[] { dbPath });
         MedisoftInstall.Program.Create(practiceDb, MedisoftInstall.Program.PracticeTables);
         Sql("insert into MWPRA ([Practice Name], [Phone], [Email]) values ('Lake Clinic', '5550100', 'a@b.org')",
            "insert into OHOPT values (15, '08:00:00', '17:00:00')",
            "insert into MWSEC values ('JDOE', 'Jane Doe', 'secret', 1, 0, '')",
            "insert into MWPHY ([Code], [Last Name], [First Name], [Inactive]) values ('DR1', 'Hale', 'Ann', 0)");
         var core = (FhCoreMedisoft)Activator.CreateInstance(typeof(FhCoreMedisoft), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { dataDir, Path.Combine(root, "Bin"), "24.0.0.0", "REMOTE" }, null);
         ImplField.SetValue(null, core);

         // The peer's certificate: FhConnection's websocket takes any server certificate, so it need not be trusted.
         Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout key.pem -out cert.pem");
         // The empty export password here matches the "" passed when the server loads cert.pfx.
         Run("openssl", "pkcs12 -export -legacy -passout pass: -out cert.pfx -inkey key.pem -in cert.pem");
         // Listening on port 0 gets a free loopback port from the system. That port is then handed
         // to the wss peer.
         var listener = new TcpListener(IPAddress.Loopback, 0);
         listener.Start();
         int port = ((IPEndPoint)listener.LocalEndpoint).Port;
         listener.Stop();
         server = new WebSocketServer(IPAddress.Loopback, port, true);
         server.SslConfiguration.ServerCertificate = new X509Certificate2(Path.Combine(root, "cert.pfx"), "");
         server.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12;
         server.AddWebSocketService<CloudPeer>("/calveza");
         // These statics are reset for each test, so nothing received by an earlier test's peer is
         // seen here.
         CloudPeer.Received = new BlockingCollection<FhMessage>();
         CloudPeer.Replies = new BlockingCollection<FhMessage>();
         CloudPeer.FailOnce = null;
         server.Start();

         string config = Path.Combine(root, "DallaLia.exe.config");
         // A retry interval of 1 second lets a failed API connect be retried well within the
         // 20-second waits. Every connection goes through the tunnel proxy.
         File.WriteAllText(config, "<configuration><appSettings><add key=\"FhCloudUrl\" value=\"wss://127.0.0.1:" + port + "/calveza\" /><add key=\"FhProxyUrl\" value=\"http://127.0.0.1:" + proxy.Port
            + "\" /><add key=\"FhConnectionRetrySecs\" value=\"1\" /></appSettings></configuration>");
         ConfigurationField.SetValue(null, ConfigurationTests.OpenSettings(config));

         // The GUID and both keys set here are the values the tests expect the practice to send. A
         // poll interval of 1 second brings a changed patient within the wait.
         fhCon = new FhConnection(core, new global::PelraLix.FhConfigRec(dbPath) { PracticeGuid = "G1", MobileApiKey = "MKEY", DralanoApiKey = "DKEY", HL7PollIntervalSecs = 1, HL7SendPatients = true });
         fhCon.Thd = new Thread(() => fhCon.EventThread(true));
         fhCon.Thd.Start();
      }

      public void Dispose()
      {
         // The connection is killed before the server and proxy stop. ClearAllPools releases the
         // pooled SQLite handles, so the temp folder can be deleted.
         fhCon.KillConnection(true);
         fhCon.Dispose();
         server.Stop();
         proxy.Dispose();
         ConfigurationField.SetValue(null, savedConfiguration);
         ImplField.SetValue(null, savedImpl);
         SQLiteConnection.ClearAllPools();
         Directory.Delete(root, true);
      }

      void Run(string program, string args)
      {
         var p = Process.Start(new ProcessStartInfo(program, args) { WorkingDirectory = root, UseShellExecute = false, RedirectStandardError = true });
         // Standard error is read to its end before waiting, so a full pipe cannot stall openssl.
         p.StandardError.ReadToEnd();
         p.WaitForExit();
         Assert.Equal(0, p.ExitCode);
      }

      void Sql(params string[] statements)
      {
         using (var con = new SQLiteConnection("Data Source=" + practiceDb))
         {
            con.Open();
            foreach (string sql in statements)
               using (var cmd = new SQLiteCommand(sql, con))
                  cmd.ExecuteNonQuery();
         }
      }

      // The next request the practice sent, skipping its pings
      static FhMessage NextRequest()
      {
         FhMessage msg;
         var waited = Stopwatch.StartNew();
         do
            Assert.True(CloudPeer.Received.TryTake(out msg, 20000) && waited.ElapsedMilliseconds < 20000, "no request from the practice");
         while (msg.Type == "PING");
         return msg;
      }

      // Waits until the practice has connected all its APIs
      static void Connected()
      {
         // Requests before the mobile connect, which is sent last, are dropped.
         while (NextRequest().Type != "CALVEZA.MOBILE.CONNECT") { }
      }

      static FhMessage Request(FhMessage req, string session = "S1")
      {
         // The session ID picks which mobile session the practice answers for. A reply is matched
         // to its request by Id.
         req.SessionId = session;
         CloudPeer.Session.Send(req.Serialize());
         FhMessage res;
         Assert.True(CloudPeer.Replies.TryTake(out res, 20000), "no reply from the practice");
         Assert.Equal(req.Id, res.Id);
         return res;
      }

      [Fact]
      public void PracticeConnectsWithItsGuidThenItsKeysThenPings()
      {
         var connect = NextRequest();
         Assert.Equal("CALVEZA.CONNECT", connect.Type);
         // The expected arguments are the GUID, this machine's name, the MWPRA practice name, "M",
         // and the version given to the core.
         Assert.Equal(new[] { "G1", Dns.GetHostName(), "Lake Clinic", "M", "24.0.0.0" }, connect.GetRawArgs().Take(5));
         var dralano = NextRequest();
         Assert.Equal("CALVEZA.DRALANO.CONNECT", dralano.Type);
         Assert.Equal("DKEY", dralano.GetArg<string>(0));
         var mobile = NextRequest();
         Assert.Equal(new[] { "CALVEZA.MOBILE.CONNECT", "MKEY" }, new[] { mobile.Type, mobile.GetArg<string>(0) });
         // TryTake is used directly here, because NextRequest would skip the ping.
         Assert.True(CloudPeer.Received.TryTake(out var ping, 20000) && ping.Type == "PING");
      }

      [Fact]
      public void MobileUserSignsInAndGetsThePracticeProviders()
      {
         Connected();
         Assert.Equal("ERR", Request(FhMessage.MakeRequest("MOBILE.GET.PROVIDERS")).Type);
         // The user code is given in lower case, while MWSEC holds 'JDOE'.
         var auth = Request(FhMessage.MakeRequest("MOBILE.CALVEZA.AUTH").PushArg("MKEY").PushArg("jdoe").PushArg("secret").PushArg("{\"DeviceId\":\"D1\"}"));
         Assert.Equal(new[] { "OK", "Jane Doe" }, new[] { auth.Type, auth.GetArg<string>(0) });
         var providers = Request(FhMessage.MakeRequest("MOBILE.GET.PROVIDERS"));
         Assert.Equal("OK", providers.Type);
         Assert.Equal("DR1", providers.GetArg<ELLERA.Common.Models.ProviderInfo[]>(0).Single().UserId);
         // Another session on the same connection has not signed in.
         Assert.Equal("ERR", Request(FhMessage.MakeRequest("MOBILE.GET.PROVIDERS"), "S2").Type);
         // Host info while the product's version is unknown (an OHP.EXE without a file version).
         typeof(FhCoreMedisoft).GetField("ProductVersion", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ImplField.GetValue(null), null);
         Assert.Equal("OK", Request(FhMessage.MakeRequest("MOBILE.GET.HOST.INFO")).Type);
      }

      static void SignIn(string session)
      {
         Assert.Equal("OK", Request(FhMessage.MakeRequest("MOBILE.CALVEZA.AUTH").PushArg("MKEY").PushArg("jdoe").PushArg("secret").PushArg("{\"DeviceId\":\"D1\"}"), session).Type);
      }

      static string LockAppointment(string session) => Request(FhMessage.MakeRequest("MOBILE.LOCK.APPOINTMENT").PushArg(5), session).Type;

      [Fact]
      public void HupReconnectsThroughTheProxyWithoutTheClosedSessionsLocksAndRetriesAFailedApi()
      {
         // Appointment ID 5 is the one LockAppointment asks to lock.
         Sql("insert into OHAPP ([ID], [Date], [Start Time], [Length], [Provider], [Chart Number], [Status]) values (5, '2025-03-04', '09:30:00', 30, 'DR1', 'X', '0')");
         Connected();
         // A mobile session's appointment lock ends with the session: when the app hangs up and when the socket closes.
         SignIn("S1");
         Assert.Equal("OK", LockAppointment("S1"));
         Assert.Equal("OK", Request(FhMessage.MakeRequest("MOBILE.HUP"), "S1").Type);
         SignIn("S2");
         Assert.Equal("OK", LockAppointment("S2"));

         // The first Dralano connect after the reconnect gets a temporary error. The expected
         // order shows it retried after the mobile connect.
         CloudPeer.FailOnce = "CALVEZA.DRALANO.CONNECT";
         CloudPeer.Session.Send(FhMessage.MakeRequest("HUP").PushArg("127.0.0.1").PushArg(1).Serialize());
         Assert.Equal(new[] { "CALVEZA.CONNECT", "CALVEZA.DRALANO.CONNECT", "CALVEZA.MOBILE.CONNECT", "CALVEZA.DRALANO.CONNECT" }, Enumerable.Range(0, 4).Select(i => NextRequest().Type));
         // There is one tunnel for the first connection and one for the reconnection.
         Assert.Equal(2, proxy.Tunnels);
         SignIn("S3");
         // S3 can lock appointment 5 only because both S1's lock (ended by MOBILE.HUP) and S2's
         // lock (ended with the socket) were released.
         Assert.Equal("OK", LockAppointment("S3"));
      }

      [Fact]
      public void ChangedPatientIsPushedAsAdt()
      {
         Connected();
         // The patient is added only after the connect, so its push is a change seen by polling.
         Sql("insert into MWPAT ([Chart Number], [Last Name], [First Name], [Inactive]) values ('SMIJO000', 'Smith', 'John', 0)");
         var push = NextRequest();
         Assert.Equal("CALVEZA.DRALANO.HL7.PUSH", push.Type);
         Assert.Equal("ADT", push.GetArg<string>(0));
         Assert.Contains("|SMIJO000|", push.GetArg<string>(1));
      }

      [Fact]
      public void ConnectionTestsInARowEachAnswer()
      {
         // TEST.1 asks the cloud's web side (msltest) about the connected practice; each answer must give its
         // connection back, as only two per host are open at a time.
         var connections = (List<FhConnection>)typeof(global::DallaLia.PelraLix.PelraLix).GetField("Connections", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
         var test1 = typeof(global::DallaLia.PelraLix.PelraLix).GetMethod("RpcTestPhase1", BindingFlags.NonPublic | BindingFlags.Static);
         // RpcTestPhase1 looks up the practice in this private list. The connection is removed in
         // finally, so no other test finds it there.
         connections.Add(fhCon);
         try
         {
            using (new FakeHttp("https://127.0.0.1", body => "OK"))
               for (int i = 0; i < 3; i++)
                  Assert.Equal("OK", ((FhMessage)test1.Invoke(null, new object[] { FhMessage.MakeRequest("TEST.1").PushArg(fhCon.Cfg.PracticeDbPath).PushArg("G1") })).Type);
         }
         finally
         {
            connections.Remove(fhCon);
         }
      }

      // The cloud service's side of the socket: answers the practice's requests, keeps them and the replies to its own.
      class CloudPeer : WebSocketBehavior
      {
         internal static BlockingCollection<FhMessage> Received, Replies;
         internal static CloudPeer Session;
         internal static string FailOnce;   // a request type answered once with a temporary error

         internal new void Send(string data) => base.Send(data);

         protected override void OnMessage(MessageEventArgs e)
         {
            var msg = FhMessage.Deserilize(e.Data);
            // Messages with Dir 'R' are the practice's replies to requests this peer sent.
            if (msg.Dir == 'R')
            {
               Replies.Add(msg);
               return;
            }
            // This is updated on every request, so after a reconnect Request sends on the new
            // socket.
            Session = this;
            var res = FhMessage.MakeResponse("OK", msg.Id);
            if (msg.Type == FailOnce)
            {
               // Clearing this first means only the first request of that type fails.
               FailOnce = null;
               res = FhMessage.MakeError(msg.Id, "T", "BUSY", "Try again later");
            }
            else if (msg.Type == "CALVEZA.CONNECT")
               res.PushArg(msg.GetArg<string>(0)).PushArg(1);
            else if (msg.Type.EndsWith(".CONNECT"))
               res.PushArg(msg.GetArg<string>(0));
            // The reply goes out before the request is recorded, so a test that sees a request
            // never races its answer.
            Send(res.Serialize());
            Received.Add(msg);
         }
      }

      // A web proxy on 127.0.0.1 that tunnels each CONNECT to its target, counting the tunnels.
      class TunnelProxy : IDisposable
      {
         readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
         internal int Tunnels;
         internal int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

         internal TunnelProxy()
         {
            listener.Start();
            new Thread(() =>
            {
               try
               {
                  while (true)
                  {
                     var client = listener.AcceptTcpClient();
                     new Thread(() => Tunnel(client)) { IsBackground = true }.Start();
                  }
               }
               catch (SocketException) { }   // stopped
            }) { IsBackground = true }.Start();
         }

         void Tunnel(TcpClient client)
         {
            var stream = client.GetStream();
            var header = new StringBuilder();
            // The header is read one byte at a time, so no byte after it is taken from the stream
            // before tunnelling.
            while (!header.ToString().EndsWith("\r\n\r\n"))
            {
               int b = stream.ReadByte();
               if (b < 0)
                  return;
               header.Append((char)b);
            }
            // The request line is "CONNECT host:port HTTP/1.1", so the second word gives the host
            // and the port.
            string[] target = header.ToString().Split(' ')[1].Split(':');
            var server = new TcpClient(target[0], int.Parse(target[1])).GetStream();
            // A tunnel is counted only once its target has accepted the connection.
            Interlocked.Increment(ref Tunnels);
            var established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
            stream.Write(established, 0, established.Length);
            // Both directions are copied at the same time and are not awaited, so this thread
            // returns while the tunnel runs.
            server.CopyToAsync(stream);
            stream.CopyToAsync(server);
         }

         /// <summary>
         /// Stopping the listener makes AcceptTcpClient throw a SocketException, which ends the
         /// accept thread.
         /// </summary>
         public void Dispose() => listener.Stop();
      }
   }
}
