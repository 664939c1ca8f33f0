/*
 * Offers static, callback-based login helpers for the user backend. The login-based entry points
 * split the login into an e-mail and an optional super e-mail, fetch salts with BeginGetSalt and
 * build an auth string with the Hash delegate. GetUser then sends that string to BeginGetUser and
 * turns the reply into a User. Each entry point creates its own service client, and results and
 * failures reach the caller only through the callback and error delegates.
 */
using System;
using System.Linq;
using NordeBex.ClientLib.RPC;

/// <summary>
/// These seemingly unused methods are silently placed here for legacy reasons 
/// (to match the signatures of other "old" clients e.g. Xamarin.Android and WPF)
/// </summary>
namespace NordeBex.ClientLib.Portable {
	public class ServiceConnection {
		/// <summary>
		/// Read on each GetService call, so a change affects only clients created afterwards.
		/// </summary>
		public static string UserServiceAddress = "https://service.example/userid/service.aspx";
		public static UserService.BackendServiceClient GetService() {
			return new UserService.BackendServiceClient(UserServiceAddress);
		}
	}
	public class Login {
		/// <summary>
		/// Takes a string and a round count; it must be assigned before any auth string is built,
		/// since invoking it while null throws.
		/// </summary>
		public static System.Func<string, int, string> Hash;

		public class User {
			public string Auth;
			public int ID;
			public string EMail;
			public DateTime Created;
			public DateTime Changed;
			public string FirstName;
			public string LastName;
			public string Phone;
			public string Company;
			public string Language;
			public bool Newsletter;
			/// <summary>
			/// Auth is not taken from the reply; it is the auth string that was sent to fetch this
			/// user.
			/// </summary>
			internal static User From(UserService.ViewUser u, string auth) {
				return new User() {
					Auth = auth,
					ID = u.ID,
					EMail = u.EMail,
					Created = u.Created,
					Changed = u.Changed,
					FirstName = u.FirstName,
					LastName = u.LastName,
					Company = u.Company,
					Phone = u.Phone,
					Language = u.Language,
					Newsletter = u.Newsletter,
				};
			}
		}

		/// <summary>
		/// Constructors are internal, so callers only receive these and tell failures apart by
		/// their type.
		/// </summary>
		public class LoginNetworkException : Exception {
			internal LoginNetworkException(string msg, Exception inner = null) : base(msg, inner) { }
		}
		public class LoginUserException : Exception {
			internal LoginUserException(string msg) : base(msg) { }
		}
		public class LoginPasswordException : Exception {
			internal LoginPasswordException(string msg) : base(msg) { }
		}
		public class LoginNotValidatedException : Exception {
			internal LoginNotValidatedException(string msg) : base(msg) { }
		}

		public static void GetAuth(string login, string password, Action<Exception> error, Action<string> callback) {
			GetAuth(ServiceConnection.GetService(), login, password, (e) => error(e), callback);
		}

		private static void GetUser(UserService.BackendServiceClient srv, string auth, Action<Exception> error, Action<User> callback) {
			srv.BeginGetUser(auth,
				(e, x) => {
					// Each known code reaches error as its own exception. Any other exception, or an
					// unknown code, reaches it as LoginNetworkException.
					if (e is BaseClient.ServerException) {
						switch ((e as BaseClient.ServerException).ResultCode) {
							case "UnknownUser":
								error(new LoginUserException("Unknown user"));
								return;
							case "WrongPassword":
								error(new LoginPasswordException("Wrong password"));
								return;
							case "NotValidated":
								error(new LoginNotValidatedException("E-mail is not validated"));
								return;
						}
					}
					error(new LoginNetworkException(e.Message, e));
				},
				(UserService.ResponseUser r) => {
					callback(User.From(r.User, auth));
				}
			);
		}

		/// <summary>
		/// One service client serves both the salt lookups and the user fetch, so error may fire
		/// from either stage.
		/// </summary>
		public static void GetUser(string login, string password, Action<Exception> error, Action<User> callback) {
			var srv = ServiceConnection.GetService();
			GetAuth(srv, login, password, error,
				auth => GetUser(srv, auth, error, callback)
			);
		}

		public static void GetUser(string auth, Action<Exception> error, Action<User> callback) {
			GetUser(ServiceConnection.GetService(), auth, error, callback);
		}

		/// <summary>
		/// Get the e-mail part from logon (logon may contain supermail for resellers again)
		/// </summary>
		/// <param name="auth"></param>
		/// <returns></returns>
		public static string GetEMailPart(string auth) {
			// Extract e-mail from auth string
			if (auth.Contains(":")) {
				// Keeps the text before the first colon, e.g. "a@x:b@y:h" gives "a@x"; a null auth
				// throws.
				return auth.Substring(0, auth.IndexOf(':'));
			}
			return auth;
		}

		private static void GetAuth(
			UserService.BackendServiceClient srv, string login, 
			string password, Action<Exception> error, Action<string> callback
		) {
			// Splits at the first colon, or else at the first space; a separator at position 0 is
			// ignored, e.g. "a@x b@y" gives email "a@x" and superemail "b@y".
			string email = login, superemail = null;
			{
				// Parse the login into email and superemail
				int i = login.IndexOf(':');
				if (i < 0) i = login.IndexOf(' ');
				if (i > 0) {
					email = login.Substring(0, i);
					superemail = login.Substring(i + 1);
				}
			}

			srv.BeginGetSalt(email, (e, x) => {
				// A Fail result means the server refused the login itself.
				if ((e as BaseClient.ServerException)?.ResultCode == "Fail") {
					error(new LoginUserException(e.Message));
					return;
				} else if (e.HResult != 0) {
					error(new LoginNetworkException(e.Message));
					return;
				}
			}, (UserService.ResponseSalt r) => {
				if (superemail == null) {
					// Gives "email:hash", where the password plus salt is hashed HashCount rounds,
					// then that result plus the salt again is hashed once.
					callback(email + ":" + Hash(Hash(password + r.Salt, r.HashCount) + r.Salt, 1));
				} else {
					// A super e-mail needs its own salt: the inner hash uses its salt and count,
					// the outer one the e-mail's salt, giving "email:superemail:hash".
					srv.BeginGetSalt(superemail, (se, sx) => {
						if (se.HResult != 0) {
							error(new LoginNetworkException(se.Message));
							return;
						}
					}, (UserService.ResponseSalt sr) => {
						callback(email + ":" + superemail + ":" + Hash(Hash(password + sr.Salt, sr.HashCount) + r.Salt, 1));
					});
				}
			});
		}

		public static void RequestResetPassword(string email, Action<Exception> error, Action callback) {
			var service = ServiceConnection.GetService();
			service.BeginRequestResetPassword(email,
				(e, x) => {
					// The exception is passed on unmapped, unlike in the login methods.
					error(e);
				},
				(UserService.RemoteResponse r) => {
					callback();
				}
			);
		}
	}
}
