// Starts the stand-in user service: dotnet run --project stubs/UserServiceStub -- [address] [data file]
using System;
using System.IO;
using System.Threading;

namespace UserServiceStub {
	static class Program {
		static void Main(string[] args) {
			var service = new Server(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/userid/service.aspx/", args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.xml"));
			service.Start();
			Console.WriteLine("User service stand-in listening at " + service.Address + " (Ctrl+C stops it)");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
