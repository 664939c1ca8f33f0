// Stand-in for the remote user service, a sign-in server that can't be had here: an HttpListener on loopback
// that answers every command of NordeBex.ClientLib's BackendServiceClient from an in-memory store seeded by
// data.xml, with the rules of shared/design.md. Mails are printed on the console, not sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Calbedex.Shared.Xml;
using NordeBex.ClientLib.UserService;
using static NordeBex.ClientLib.UserService.RemoteResponseExecutionResultEnum;

namespace UserServiceStub {
	/// <summary>
	/// A user as the stand-in keeps it: Password comes from data.xml, Salt and Hash are made on load.
	/// </summary>
	public class StoredUser : ViewUser {
		public string Password { get; set; }
		public bool Reseller { get; set; }
		public string Salt { get; set; }
		public string Hash { get; set; }
	}

	public class SSOToken {
		public string Token { get; set; }
		public string EMail { get; set; }
	}

	/// <summary>
	/// The content of data.xml.
	/// </summary>
	public class Data {
		public string AppToken { get; set; }
		public int HashCount { get; set; }
		public List<ResponseRealmConfigRealmConfig> Realms { get; set; } = new();
		public List<StoredUser> Users { get; set; } = new();
		public List<SSOToken> SSOTokens { get; set; } = new();
	}

	class Fault : Exception {
		public RemoteResponseExecutionResultEnum Result;
		public Fault(RemoteResponseExecutionResultEnum result, string message) : base(message) {
			Result = result;
		}
	}

	public class Server {
		readonly Serializer serializer = new FlexCompatibleSerializer();
		readonly HttpListener listener = new HttpListener();
		readonly Data data;
		/// <summary>
		/// The open invitation token of each invited e-mail.
		/// </summary>
		readonly Dictionary<string, string> invitations = new();
		/// <summary>
		/// The address to hand to ServiceConnection.UserServiceAddress.
		/// </summary>
		public string Address { get; }

		public Server(string address, string dataFile) {
			Address = address.TrimEnd('/');
			data = serializer.Deserialize<Data>(XElement.Load(dataFile));
			foreach (var user in data.Users) {
				user.Salt = NewSalt();
				user.Hash = Hash(user.Password + user.Salt, data.HashCount);
				user.Guid ??= System.Guid.NewGuid().ToString();
				user.Created = user.Changed = DateTime.UtcNow;
			}
			listener.Prefixes.Add(Address + "/");
		}

		/// <summary>
		/// SHA-256 of the UTF-8 text as lowercase hex, applied rounds times: the rule callers assign to Login.Hash.
		/// </summary>
		public static string Hash(string text, int rounds) {
			for (int i = 0; i < rounds; i++)
				text = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
			return text;
		}

		static string NewSalt() {
			return Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
		}

		public void Start() {
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Stop() {
			listener.Close();
		}

		void Serve() {
			while (true) {
				HttpListenerContext context;
				try {
					context = listener.GetContext();
				} catch (Exception) {
					return;
				}
				object response;
				RemoteResponseExecutionResultEnum result = Success;
				string message = "";
				try {
					response = Execute(XElement.Load(context.Request.InputStream).Elements().First());
				} catch (Exception e) {
					response = new RemoteResponse();
					result = e is Fault ? ((Fault)e).Result : ServerError;
					message = e.Message;
				}
				var holder = new XElement("Reply");
				serializer.SerializeProperty(response.GetType(), "Response", response, holder);
				var reply = holder.Elements().First();
				reply.SetAttributeValue("Result", result);
				reply.SetAttributeValue("Message", message);
				var bytes = Encoding.UTF8.GetBytes(reply.ToString(SaveOptions.DisableFormatting));
				context.Response.ContentType = "text/xml; charset=utf-8";
				context.Response.OutputStream.Write(bytes);
				context.Response.Close();
			}
		}

		object Execute(XElement command) {
			string Arg(string name) => Value(command, name);
			switch (command.Name.LocalName) {
				case "GetSalt": {
					CheckMail(Arg("email"));
					var user = ByMail(Arg("email"));
					return new ResponseSalt { ProtocolVersion = 1, HashCount = data.HashCount, Salt = user?.Salt ?? NewSalt(), NotValidated = user != null && !user.IsValidated };
				}
				case "GetUser":
					return new ResponseUser { User = Authenticate(Arg("auth"), false) };
				case "GetUserAllowInvalid":
					return new ResponseUser { User = Authenticate(Arg("auth"), true) };
				case "GetAuthFromSSOToken": {
					var token = data.SSOTokens.FirstOrDefault(t => t.Token == Arg("SSOToken"));
					var user = token == null ? null : ByMail(token.EMail);
					if (user == null || user.RealmID != int.Parse(Arg("realm")))
						throw new Fault(TokenFail, "Unknown SSO token for this realm");
					return new ResponseAuth { Auth = user.EMail + ":" + Hash(user.Hash + user.Salt, 1) };
				}
				case "Create": {
					CheckFree(Arg("email"), null, null);
					CheckMail(Arg("email"));
					bool invited = invitations.GetValueOrDefault(Arg("email")) == Arg("invitation");
					if (Arg("invitation") != "" && !invited)
						throw new Fault(TokenFail, "The invitation is not open for " + Arg("email"));
					var user = AddUser(Arg("email"), Arg("email"), Arg("salt"), Arg("hash"), invited, command);
					if (!invited)
						Mail(user.EMail, "Validate your e-mail", "Referer: " + Arg("referer"));
					return new ResponseUser { User = user };
				}
				case "GetCompanySuggestions": {
					var domain = Arg("email").Substring(Arg("email").IndexOf('@') + 1);
					return new ResponseCompany { CompanyNames = data.Users.Where(u => u.EMail.EndsWith("@" + domain) && !string.IsNullOrEmpty(u.Company)).Select(u => u.Company).Distinct().ToList() };
				}
				case "Update": {
					var user = Authenticate(Arg("auth"), false);
					CheckFree(Arg("email"), null, user);
					user.EMail = Arg("email");
					SetDetails(user, command);
					return new ResponseUser { User = user };
				}
				case "RequestResetPassword":
					Mail(Found(ByMail(Arg("email"))).EMail, "Reset your password", "Follow the link to choose a new password.");
					return new RemoteResponse();
				case "ResendValidation": {
					var user = Found(ByMail(Arg("email")));
					if (user.IsValidated)
						throw new Fault(IllegalOperation, user.EMail + " is validated already");
					Mail(user.EMail, "Validate your e-mail", "Referer: " + Arg("referer"));
					return new RemoteResponse();
				}
				case "AcceptInvitation":
					if (invitations.GetValueOrDefault(Arg("email")) != Arg("token"))
						throw new Fault(TokenFail, "The invitation is not open for " + Arg("email"));
					ByMail(Arg("email"))?.IsValidated = true;
					return new RemoteResponse();
			}
			if (Arg("apptoken") != data.AppToken)
				throw new Fault(TokenFail, "Wrong app token");
			switch (command.Name.LocalName) {
				case "GetUserID":
					return new ResponseUser { User = Found(ById(Arg("id"))) };
				case "GetUserMail":
					return new ResponseUser { User = Found(ByMail(Arg("email"))) };
				case "GetUserLogin":
					return new ResponseUser { User = Found(data.Users.FirstOrDefault(u => u.Login == Arg("login"))) };
				case "GetUserGuid":
					return new ResponseUser { User = Found(ByGuid(Arg("guid"))) };
				case "GetUsersIDs":
					return Batch(command, "ids", u => u.ID);
				case "GetUsersMails":
					return Batch(command, "emails", u => u.EMail);
				case "GetUsersGuids":
					return Batch(command, "guids", u => u.Guid);
				case "GetUsersLogins":
					return Batch(command, "logins", u => u.Login);
				case "SendNewUserInvitation":
					Mail(Arg("email"), Arg("subject"), Arg("message") + "\n" + Invite(command));
					return new RemoteResponse();
				case "GetNewUserInviteURL":
					return new ResponseInvite { InviteURL = Invite(command) };
				case "CreateValidated2": {
					CheckFree(Arg("email"), Arg("login"), null);
					var user = AddUser(Arg("email"), Arg("login"), Arg("salt"), Arg("hash"), !bool.Parse(Arg("createinvalid")), command);
					user.IsActive = bool.Parse(Arg("isActive"));
					user.RealmID = int.Parse(Arg("realmID"));
					return new ResponseUser { User = user };
				}
				case "AdminUpdate": {
					var user = Found(ByGuid(Arg("guid")));
					CheckFree(Arg("email"), Arg("login"), user);
					user.EMail = Arg("email");
					user.Login = Arg("login");
					user.IsActive = bool.Parse(Arg("isActive"));
					user.RealmID = int.Parse(Arg("realmID"));
					SetDetails(user, command);
					return new ResponseUser { User = user };
				}
				case "MarkUserAsDeleted": {
					var user = Found(ByGuid(Arg("userGuid")));
					user.IsDeleted = true;
					return new ResponseUser { User = user };
				}
				case "SetPassword":
					Found(ById(Arg("userid"))).Hash = Arg("hash");
					return new RemoteResponse();
				case "ConfirmValidEmail":
					Found(ByMail(Arg("email"))).IsValidated = true;
					return new RemoteResponse();
				case "GetRealmConfig": {
					var realm = data.Realms.FirstOrDefault(r => r.RealmID == int.Parse(Arg("realmID"))) ?? throw new Fault(Fail, "Unknown realm " + Arg("realmID"));
					// A copy through the serializer, so the stored realm keeps its own ExternalLoginUrl.
					var holder = new XElement("Copy");
					serializer.SerializeProperty(realm.GetType(), "Realm", realm, holder);
					var config = serializer.Deserialize<ResponseRealmConfigRealmConfig>(holder.Element("Realm"));
					config.ExternalLoginUrl = WithQuery(config.ExternalLoginUrl, "callbackUrl=" + Uri.EscapeDataString(Arg("callbackUrl")));
					return new ResponseRealmConfig { SSOConfiguration = config };
				}
			}
			throw new Fault(Fail, "Unknown command " + command.Name.LocalName);
		}

		StoredUser ByMail(string email) {
			return data.Users.FirstOrDefault(u => u.EMail == email);
		}

		StoredUser ById(string id) {
			int number = int.Parse(id);
			return data.Users.FirstOrDefault(u => u.ID == number);
		}

		StoredUser ByGuid(string guid) {
			return data.Users.FirstOrDefault(u => u.Guid == guid);
		}

		static void CheckMail(string email) {
			if (!email.Contains('@'))
				throw new Fault(Fail, "Not an e-mail address: " + email);
		}

		static StoredUser Found(StoredUser user) {
			return user ?? throw new Fault(UnknownUser, "Unknown user");
		}

		/// <summary>
		/// Checks an auth string "email:hash", or "email:super:hash" for a reseller signing in for a user.
		/// </summary>
		StoredUser Authenticate(string auth, bool allowInvalid) {
			var parts = auth.Split(':');
			var user = ByMail(parts[0]);
			var signer = parts.Length == 3 ? ByMail(parts[1]) : user;
			if (user == null || user.IsDeleted || signer == null || signer != user && !signer.Reseller)
				throw new Fault(UnknownUser, "Unknown user");
			if (parts[^1] != Hash(signer.Hash + user.Salt, 1))
				throw new Fault(WrongPassword, "Wrong password");
			if (!allowInvalid && !user.IsValidated)
				throw new Fault(NotValidated, user.EMail + " is not validated");
			return user;
		}

		/// <summary>
		/// Refuses an e-mail or login that a user other than self has.
		/// </summary>
		void CheckFree(string email, string login, StoredUser self) {
			if (data.Users.Any(u => u != self && u.EMail == email))
				throw new Fault(Collision, email + " is taken");
			if (login != null && data.Users.Any(u => u != self && u.Login == login))
				throw new Fault(AliasCollision, login + " is taken");
		}

		StoredUser AddUser(string email, string login, string salt, string hash, bool validated, XElement command) {
			var user = new StoredUser { ID = data.Users.Max(u => u.ID) + 1, Guid = System.Guid.NewGuid().ToString(), EMail = email, Login = login, Salt = salt, IsValidated = validated, IsActive = true, Created = DateTime.UtcNow };
			data.Users.Add(user);
			SetDetails(user, command);
			return user;
		}

		/// <summary>
		/// Sets what Create, Update, CreateValidated2 and AdminUpdate share; an empty hash keeps the password.
		/// </summary>
		static void SetDetails(StoredUser user, XElement command) {
			string Arg(string name) => Value(command, name);
			if (Arg("hash") != "")
				user.Hash = Arg("hash");
			user.FirstName = Arg("firstname");
			user.LastName = Arg("lastname");
			user.Company = Arg("company");
			user.Phone = Arg("phone");
			user.Language = Arg("language");
			user.Newsletter = bool.Parse(Arg("newsletter"));
			user.Changed = DateTime.UtcNow;
		}

		ResponseUsers Batch<T>(XElement command, string name, Func<StoredUser, T> key) {
			var keys = (List<T>)serializer.GetValue(typeof(List<T>), name, new List<T>(), command, command.Name.LocalName);
			return new ResponseUsers { Users = data.Users.Where(u => keys.Contains(key(u))).ToList<ViewUser>() };
		}

		/// <summary>
		/// Opens an invitation token for a free e-mail and gives the URL that accepts it.
		/// </summary>
		string Invite(XElement command) {
			string email = Value(command, "email");
			CheckFree(email, null, null);
			var token = invitations[email] = NewSalt();
			return WithQuery(Value(command, "acceptcallbackurl"), "email=" + Uri.EscapeDataString(email) + "&token=" + token + "&redirecturl=" + Uri.EscapeDataString(Value(command, "redirecturl")));
		}

		/// <summary>
		/// A command's argument; one that is absent reads as empty, as BaseClient sends a null string.
		/// </summary>
		static string Value(XElement command, string name) {
			return command.Attribute(name)?.Value ?? "";
		}

		static string WithQuery(string url, string query) {
			return url + (url.Contains('?') ? "&" : "?") + query;
		}

		static void Mail(string to, string subject, string body) {
			Console.WriteLine("Mail to " + to + ": " + subject + "\n" + body + "\n");
		}
	}
}
