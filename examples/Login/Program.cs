// Signs a user in through NordeBex.ClientLib and prints the user:
// dotnet run --project examples/Login -- <service address> <login> <password>
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using NordeBex.ClientLib.Portable;

namespace LoginExample {
	static class Program {
		static int Main(string[] args) {
			if (args.Length != 3) {
				Console.WriteLine("usage: Login <service address> <login> <password>");
				return 2;
			}
			ServiceConnection.UserServiceAddress = args[0];
			// The service's password hash: SHA-256 as lowercase hex, applied rounds times.
			Login.Hash = (text, rounds) => {
				for (int i = 0; i < rounds; i++)
					text = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
				return text;
			};
			var done = new ManualResetEventSlim();
			int code = 1;
			Login.GetUser(args[1], args[2],
				e => {
					Console.WriteLine(e.GetType().Name + ": " + e.Message);
					done.Set();
				},
				user => {
					Console.WriteLine("Signed in: " + user.FirstName + " " + user.LastName + " <" + user.EMail + ">, ID " + user.ID + ", company " + user.Company);
					Console.WriteLine("Auth: " + user.Auth);
					code = 0;
					done.Set();
				});
			done.Wait();
			return code;
		}
	}
}
