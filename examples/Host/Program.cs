// Example of the practice program's part (it can't run here): asks the service DallaLia for the plug-in over the
// RPC pipe, loads it and opens one of its forms, as the host does.
//   mono Host.exe <dbPath> <formName> [formArgs...]
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using PelraLix;

static class Program
{
	static int Main(string[] args)
	{
		string dbPath = args[0], formName = args[1];
		string[] formArgs = new string[args.Length - 2];
		Array.Copy(args, 2, formArgs, 0, formArgs.Length);

		// GET.CONFIG.UIS with the API version answers with the plug-in assembly in an ERR/CODE message.
		FhMessage rsp = Rpc(FhMessage.MakeRequest("GET.CONFIG.UIS").PushArg(dbPath));
		if (rsp.ErrCode != "CODE")
			throw new Exception("No plug-in from the service: " + rsp);
		Assembly asm = Assembly.Load(Convert.FromBase64String(rsp.ErrMessage));
		Type plugin = asm.GetType("LorvoNo.LorvoNo"), msgType = asm.GetType("PelraLix.FhMessage");
		Func<string, object[], object> call = (name, a) => plugin.GetMethod(name).Invoke(null, a);
		// The plug-in carries its own FhMessage: messages cross over in their wire form.
		Func<FhMessage, object> toPlugin = m => msgType.GetMethod("Deserilize").Invoke(null, new object[] { m.Serialize() });
		Action<string, object> print = (what, m) => Console.WriteLine("{0}: {1}", what, m);

		call("Init1", new object[] { null });
		print("REGISTER.DB.PATH", call("Call", new object[] { ".", toPlugin(FhMessage.MakeRequest("REGISTER.DB.PATH").PushArg(dbPath).PushArg("")), null }));
		print("GET.CONFIG.UIS", call("Call", new object[] { ".", toPlugin(FhMessage.MakeRequest("GET.CONFIG.UIS").PushArg(dbPath)), null }));
		print(formName, call("ShowUI2", new object[] { ".", dbPath, formName, formArgs, null, null }));
		return 0;
	}

	static FhMessage Rpc(FhMessage req)
	{
		using (var pipe = new NamedPipeClientStream(".", "DallaLia.RPC"))
		using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 65535, true))
		using (var writer = new StreamWriter(pipe, Encoding.UTF8, 65535, true))
		{
			pipe.Connect(5000);
			writer.WriteLine("*API_VER=" + typeof(Program).Assembly.GetName().Version);
			string msg = req.Serialize();
			writer.WriteLine(msg.Length);
			writer.Write(msg);
			writer.Flush();
			var buf = new char[int.Parse(reader.ReadLine())];
			reader.ReadBlock(buf, 0, buf.Length);
			return FhMessage.Deserilize(new string(buf));
		}
	}
}
