using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using NordeBex.ClientLib.Portable;
using NordeBex.ClientLib.RPC;
using NordeBex.ClientLib.UserService;
using UserServiceStub;
using Xunit;

namespace NordeBex.ClientLib.Tests {
	/// <summary>
	/// Jobs 1 to 10, through Login and BackendServiceClient as a caller uses them, against one stand-in user
	/// service seeded from stubs/UserServiceStub/data.xml (ServiceConnection and Login.Hash are static).
	/// </summary>
	public class UserServiceTests {
		/// <summary>
		/// Must equal AppToken and HashCount in data.xml: app-token commands are compared against
		/// the former, and hashes the tests build by hand use the latter as the round count.
		/// </summary>
		const string AppToken = "stub-app-token";
		const int HashCount = 3;
		/// <summary>
		/// A static initializer, so the listener starts once when the class is first used and is
		/// never stopped; every test instance reaches the same store.
		/// </summary>
		static readonly Server Stub = Start();

		static Server Start() {
			var stub = new Server("http://127.0.0.1:" + BaseClientTests.FreePort() + "/userid/service.aspx/", Path.Combine(AppContext.BaseDirectory, "data.xml"));
			stub.Start();
			return stub;
		}

		public UserServiceTests() {
			// Reset for each test because GetUserGivesTheUserOrItsOwnError points the address at a
			// dead port.
			ServiceConnection.UserServiceAddress = Stub.Address;
			Login.Hash = Server.Hash;
		}

		/// <summary>
		/// Login's error handlers take only the exception, so this passes null for the XElement
		/// that BaseClientTests.Call expects.
		/// </summary>
		static Task<T> Call<T>(Action<Action<Exception>, Action<T>> start) {
			return BaseClientTests.Call<T>((error, callback) => start(e => error(e, null), callback));
		}

		static Task<T> Service<T>(Action<BackendServiceClient, Action<Exception, XElement>, Action<T>> start) {
			// GetService is called when the call starts, so it uses the address set in the
			// constructor.
			return BaseClientTests.Call<T>((error, callback) => start(ServiceConnection.GetService(), error, callback));
		}

		/// <summary>
		/// Returns the ResultCode, such as "Collision", of a call that must fail with
		/// ServerException; any other outcome fails the test.
		/// </summary>
		static async Task<string> ServerError(Task call) {
			return (await Assert.ThrowsAsync<BaseClient.ServerException>(() => call)).ResultCode;
		}

		static Task<Login.User> GetUser(string login, string password) {
			return Call<Login.User>((error, callback) => Login.GetUser(login, password, error, callback));
		}

		/// <summary>
		/// A validated user made by app token, with the password "pw".
		/// </summary>
		static async Task<ViewUser> NewUser(string email, bool createinvalid = false) {
			// The stored hash is "pw" plus the salt "salt" hashed HashCount times, which lets
			// later tests sign in with "pw". The address doubles as the login, and the user is
			// active in realm 1, validated unless createinvalid is set.
			return (await Service<ResponseUser>((s, e, c) => s.BeginCreateValidated2(AppToken, email, email, true, 1, "salt", Server.Hash("pwsalt", HashCount), "New", "User", "", "", "en", false, createinvalid, e, c))).User;
		}

		[Fact]
		public async Task SignInGivesAuthAlsoForAReseller() {
			var auth = await Call<string>((e, c) => Login.GetAuth("alice@example.com", "alice-pw", e, c));
			Assert.StartsWith("alice@example.com:", auth);
			Assert.Equal("alice@example.com", (await Call<Login.User>((e, c) => Login.GetUser(auth, e, c))).EMail);
			// A colon and a space between the user and the reseller both give the three-part auth
			// "user:reseller:hash", and rita's own password signs in as alice.
			foreach (var login in new[] { "alice@example.com:rita@reseller.example", "alice@example.com rita@reseller.example" }) {
				auth = await Call<string>((e, c) => Login.GetAuth(login, "rita-pw", e, c));
				Assert.StartsWith("alice@example.com:rita@reseller.example:", auth);
				Assert.Equal("Alice", (await Call<Login.User>((e, c) => Login.GetUser(auth, e, c))).FirstName);
			}
			await Assert.ThrowsAsync<Login.LoginUserException>(() => GetUser("alice@example.com:bob@example.com", "bob-pw"));
			await Assert.ThrowsAsync<Login.LoginUserException>(() => Call<string>((e, c) => Login.GetAuth("", "x", e, c)));
		}

		[Fact]
		public async Task GetUserGivesTheUserOrItsOwnError() {
			var user = await GetUser("alice@example.com", "alice-pw");
			Assert.Equal(1, user.ID);
			Assert.Equal("Example Ltd", user.Company);
			await Assert.ThrowsAsync<Login.LoginPasswordException>(() => GetUser("alice@example.com", "wrong"));
			await Assert.ThrowsAsync<Login.LoginUserException>(() => GetUser("nobody@example.com", "x"));
			await Assert.ThrowsAsync<Login.LoginNotValidatedException>(() => GetUser("bob@example.com", "bob-pw"));
			// Nothing listens on a freshly probed port, so the call fails at the transport and
			// Login wraps the ProtocolException in a LoginNetworkException.
			ServiceConnection.UserServiceAddress = "http://127.0.0.1:" + BaseClientTests.FreePort() + "/userid/service.aspx";
			var e = await Assert.ThrowsAsync<Login.LoginNetworkException>(() => Call<Login.User>((error, c) => Login.GetUser(user.Auth, error, c)));
			Assert.IsType<BaseClient.ProtocolException>(e.InnerException);
		}

		[Fact]
		public async Task RequestResetPasswordOfKnownUsersOnly() {
			// The success handler takes no arguments, so it is adapted by completing with true.
			Assert.True(await Call<bool>((e, c) => Login.RequestResetPassword("alice@example.com", e, () => c(true))));
			// Unlike GetUser, an unknown address reaches the error handler here as the raw
			// ServerException and not as a Login exception.
			Assert.Equal("UnknownUser", await ServerError(Call<bool>((e, c) => Login.RequestResetPassword("nobody@example.com", e, () => c(true)))));
		}

		[Fact]
		public void GetEMailPartCutsAtTheFirstColon() {
			Assert.Equal("a@b.example", Login.GetEMailPart("a@b.example:r@s.example:hash"));
			Assert.Equal("a@b.example", Login.GetEMailPart("a@b.example"));
		}

		[Fact]
		public async Task RegisterMakesAnUnvalidatedUser() {
			const string email = "new@example.com";
			// An address that no user has still gets a salt, a fresh random one, with NotValidated
			// false.
			var salt = await Service<ResponseSalt>((s, e, c) => s.BeginGetSalt(email, e, c));
			Assert.False(salt.NotValidated);
			var hash = Server.Hash("new-pw" + salt.Salt, salt.HashCount);
			// An empty invitation means not invited: the user is stored unvalidated, and a
			// validation mail is printed on the console.
			var created = await Service<ResponseUser>((s, e, c) => s.BeginCreate("test", email, salt.Salt, hash, "Nina", "New", "Example Ltd", "", "en", true, "", e, c));
			Assert.False(created.User.IsValidated);
			Assert.Equal("Collision", await ServerError(Service<ResponseUser>((s, e, c) => s.BeginCreate("test", email, salt.Salt, hash, "", "", "", "", "", false, "", e, c))));
			Assert.True((await Service<ResponseSalt>((s, e, c) => s.BeginGetSalt(email, e, c))).NotValidated);
			var companies = (await Service<ResponseCompany>((s, e, c) => s.BeginGetCompanySuggestions("someone@example.com", e, c))).CompanyNames;
			// Only example.com users are counted; the new user's "Example Ltd" repeats alice's,
			// and Distinct keeps one copy.
			Assert.Single(companies, "Example Ltd");
			Assert.DoesNotContain("Reseller Inc", companies);
			await Service<RemoteResponse>((s, e, c) => s.BeginResendValidation("test", email, e, c));
			// An unvalidated user can still get an auth and read itself through
			// GetUserAllowInvalid; only Login.GetUser refuses it, with LoginNotValidatedException.
			var auth = await Call<string>((e, c) => Login.GetAuth(email, "new-pw", e, c));
			Assert.Equal("Nina", (await Service<ResponseUser>((s, e, c) => s.BeginGetUserAllowInvalid(auth, e, c))).User.FirstName);
			await Assert.ThrowsAsync<Login.LoginNotValidatedException>(() => GetUser(email, "new-pw"));
		}

		[Fact]
		public async Task UpdateChangesOnesOwnAccount() {
			await NewUser("edit@example.com");
			var auth = await Call<string>((e, c) => Login.GetAuth("edit@example.com", "pw", e, c));
			// The empty hash keeps the stored password, so "pw" still works under the new address.
			var user = (await Service<ResponseUser>((s, e, c) => s.BeginUpdate(auth, "edited@example.com", "", "Eddie", "Edit", "Edits", "555", "de", true, e, c))).User;
			Assert.Equal("Eddie", user.FirstName);
			Assert.True(user.Newsletter);
			Assert.Equal("edited@example.com", (await GetUser("edited@example.com", "pw")).EMail);
			// The hash part of an auth depends only on the stored hash and salt, so swapping the
			// address part gives a valid auth for the renamed user; taking alice's address then
			// fails with Collision.
			Assert.Equal("Collision", await ServerError(Service<ResponseUser>((s, e, c) => s.BeginUpdate(auth.Replace("edit@", "edited@"), "alice@example.com", "", "", "", "", "", "", false, e, c))));
		}

		[Fact]
		public async Task InvitationsOpenATokenThatCreateAndAcceptTake() {
			await Service<RemoteResponse>((s, e, c) => s.BeginSendNewUserInvitation(AppToken, "guest@example.com", "Join us", "Welcome", "https://app.example/accept", "https://app.example/", e, c));
			Assert.Equal("Collision", await ServerError(Service<RemoteResponse>((s, e, c) => s.BeginSendNewUserInvitation(AppToken, "alice@example.com", "", "", "https://app.example/accept", "", e, c))));
			var url = (await Service<ResponseInvite>((s, e, c) => s.BeginGetNewUserInviteURL(AppToken, "invited@example.com", "https://app.example/accept", "https://app.example/", e, c))).InviteURL;
			var query = HttpUtility.ParseQueryString(new Uri(url).Query);
			Assert.Equal("invited@example.com", query["email"]);
			Assert.Equal("https://app.example/", query["redirecturl"]);
			// A wrong token fails with TokenFail both when accepting and when creating.
			Assert.Equal("TokenFail", await ServerError(Service<RemoteResponse>((s, e, c) => s.BeginAcceptInvitation("invited@example.com", "wrong", e, c))));
			Assert.Equal("TokenFail", await ServerError(Service<ResponseUser>((s, e, c) => s.BeginCreate("", "invited@example.com", "salt", "hash", "", "", "", "", "", false, "wrong", e, c))));
			// Accepting validates a user with that address if one exists; none exists yet, and the
			// token stays open for Create.
			await Service<RemoteResponse>((s, e, c) => s.BeginAcceptInvitation("invited@example.com", query["token"], e, c));
			var user = (await Service<ResponseUser>((s, e, c) => s.BeginCreate("", "invited@example.com", "salt", Server.Hash("pwsalt", HashCount), "Ivy", "", "", "", "", false, query["token"], e, c))).User;
			// Create with the open token stores the user as validated and sends no validation
			// mail; the password is "pw" with the salt "salt".
			Assert.True(user.IsValidated);
			Assert.Equal("Ivy", (await GetUser("invited@example.com", "pw")).FirstName);
		}

		[Fact]
		public async Task SingleSignOnTurnsATokenIntoAnAuth() {
			var config = (await Service<ResponseRealmConfig>((s, e, c) => s.BeginGetRealmConfig(AppToken, 1, "https://app.example/sso", e, c))).SSOConfiguration;
			Assert.Equal("https://sso.example/login?callbackUrl=https%3A%2F%2Fapp.example%2Fsso", config.ExternalLoginUrl);
			Assert.Equal(new List<string> { "example.com" }, config.ValidatedDomains);
			Assert.Equal("Fail", await ServerError(Service<ResponseRealmConfig>((s, e, c) => s.BeginGetRealmConfig(AppToken, 99, "", e, c))));
			var auth = (await Service<ResponseAuth>((s, e, c) => s.BeginGetAuthFromSSOToken("sso-alice", 1, e, c))).Auth;
			Assert.Equal("alice@example.com", (await Call<Login.User>((e, c) => Login.GetUser(auth, e, c))).EMail);
			// The token belongs to alice, whose realm is 1, so asking in realm 2 gives TokenFail.
			Assert.Equal("TokenFail", await ServerError(Service<ResponseAuth>((s, e, c) => s.BeginGetAuthFromSSOToken("sso-alice", 2, e, c))));
		}

		[Fact]
		public async Task LookUpUsersByAppToken() {
			var alice = (await Service<ResponseUser>((s, e, c) => s.BeginGetUserID(AppToken, 1, e, c))).User;
			Assert.Equal("alice@example.com", alice.EMail);
			Assert.Equal(1, (await Service<ResponseUser>((s, e, c) => s.BeginGetUserMail(AppToken, "alice@example.com", e, c))).User.ID);
			Assert.Equal(1, (await Service<ResponseUser>((s, e, c) => s.BeginGetUserLogin(AppToken, "alice", e, c))).User.ID);
			Assert.Equal(1, (await Service<ResponseUser>((s, e, c) => s.BeginGetUserGuid(AppToken, alice.Guid, e, c))).User.ID);
			Assert.Equal("UnknownUser", await ServerError(Service<ResponseUser>((s, e, c) => s.BeginGetUserMail(AppToken, "nobody@example.com", e, c))));
			// Unknown keys such as 999 are skipped without error, and the results follow store
			// order.
			Assert.Equal(new[] { 1, 2 }, (await Service<ResponseUsers>((s, e, c) => s.BeginGetUsersIDs(AppToken, new List<int> { 1, 2, 999 }, e, c))).Users.Select(u => u.ID));
			Assert.Equal(new[] { 2 }, (await Service<ResponseUsers>((s, e, c) => s.BeginGetUsersMails(AppToken, new List<string> { "bob@example.com", "nobody@example.com" }, e, c))).Users.Select(u => u.ID));
			Assert.Equal(new[] { 1 }, (await Service<ResponseUsers>((s, e, c) => s.BeginGetUsersGuids(AppToken, new List<string> { alice.Guid }, e, c))).Users.Select(u => u.ID));
			Assert.Equal(new[] { 3 }, (await Service<ResponseUsers>((s, e, c) => s.BeginGetUsersLogins(AppToken, new List<string> { "rita" }, e, c))).Users.Select(u => u.ID));
			// A wrong app token fails any app-token command before the command runs.
			Assert.Equal("TokenFail", await ServerError(Service<ResponseUser>((s, e, c) => s.BeginGetUserID("wrong-token", 1, e, c))));
		}

		[Fact]
		public async Task AdministerUsersByAppToken() {
			var user = await NewUser("admin-made@example.com", createinvalid: true);
			Assert.False(user.IsValidated);
			// The address is free but the login "alice" is taken, so the login check answers
			// AliasCollision.
			Assert.Equal("AliasCollision", await ServerError(Service<ResponseUser>((s, e, c) => s.BeginCreateValidated2(AppToken, "other@example.com", "alice", true, 1, "", "", "", "", "", "", "", false, false, e, c))));
			await Service<RemoteResponse>((s, e, c) => s.BeginConfirmValidEmail(AppToken, "admin-made@example.com", e, c));
			// SetPassword replaces only the hash and the salt stays "salt", so the hash is built
			// from the new password plus that salt.
			await Service<RemoteResponse>((s, e, c) => s.BeginSetPassword(AppToken, user.ID, Server.Hash("new-pwsalt", HashCount), e, c));
			Assert.Equal(user.ID, (await GetUser("admin-made@example.com", "new-pw")).ID);
			// The empty hash keeps "new-pw", while the login, active flag, realm and names change.
			var updated = (await Service<ResponseUser>((s, e, c) => s.BeginAdminUpdate(AppToken, user.Guid, "admin-made@example.com", "admin", false, 2, "", "Ada", "Min", "", "", "en", false, e, c))).User;
			Assert.Equal(("admin", false, 2, "Ada"), (updated.Login, updated.IsActive, updated.RealmID, updated.FirstName));
			Assert.Equal("Collision", await ServerError(Service<ResponseUser>((s, e, c) => s.BeginAdminUpdate(AppToken, user.Guid, "alice@example.com", "admin", true, 1, "", "", "", "", "", "", false, e, c))));
			Assert.True((await Service<ResponseUser>((s, e, c) => s.BeginMarkUserAsDeleted(AppToken, user.Guid, e, c))).User.IsDeleted);
			// A deleted user is refused as unknown at sign-in.
			await Assert.ThrowsAsync<Login.LoginUserException>(() => GetUser("admin-made@example.com", "new-pw"));
		}
	}
}
