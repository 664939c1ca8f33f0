/*
 * Wraps named remote user-service commands as callback-style methods on top of BaseClient. Each
 * public method calls NewCommand, which stamps the shared _version, chains one argument per
 * parameter in a fixed order, and passes the builder, the caller's error handler and the success
 * callback to the inherited BeginSendCommand. The type argument of BeginSendCommand names the
 * response class the reply is read into. Nothing is returned: results reach the caller only
 * through one of the two delegates, as BeginSendCommand decides. Apart from _version the class
 * keeps no state and enforces no call order, and every method in the AppToken region sends an
 * apptoken argument first.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using NordeBex.ClientLib.RPC;

namespace NordeBex.ClientLib.UserService
{
	/// <summary>
	/// Subclasses inherit NewCommand and _version, so a derived client can add its own commands and
	/// have them stamped the same way.
	/// </summary>
	public class BackendServiceClient : BaseClient
	{
		/// <summary>
		/// Version passed into every CommandBuilder this class creates. It is read each time
		/// NewCommand runs, so changing it in a subclass affects only commands built after the
		/// change.
		/// </summary>
		protected int _version = 1;

		/// <summary>
		/// The service URL goes to BaseClient as it is, and this class adds no setup of its own.
		/// </summary>
		public BackendServiceClient(string serviceurl)
			: base(serviceurl)
		{

		}

		/// <summary>
		/// Every command in this class is created here. With _version at 1, NewCommand("GetSalt")
		/// yields a builder for command GetSalt at version 1, and the caller chains its arguments
		/// onto that builder.
		/// </summary>
		protected CommandBuilder NewCommand(string name)
		{
			return new CommandBuilder(name, _version);
		}

		/// <summary>
		/// Needs only the email and no auth string. The reply type ResponseSalt carries Salt,
		/// HashCount, ProtocolVersion and a NotValidated flag alongside Message and Result.
		/// </summary>
		public void BeginGetSalt(string email, Action<Exception, XElement> errorhandler, Action<ResponseSalt> callback)
		{
			this.BeginSendCommand<ResponseSalt>(
				this.NewCommand("GetSalt")
					.AddArgumentSimple("email", email),
					errorhandler,
					callback);
		}
	
		/// <summary>
		/// Looks up a user by an auth string and delivers it in ResponseUser.User.
		/// BeginGetUserAllowInvalid sends the same single argument under a different command name.
		/// </summary>
		public void BeginGetUser(string auth, Action<Exception, XElement> errorhandler, Action<ResponseUser> callback)
		{
			this.BeginSendCommand<ResponseUser>(
				this.NewCommand("GetUser")
					.AddArgumentSimple("auth", auth),
					errorhandler,
					callback);
		}

		/// <summary>
		/// Same shape as BeginGetUser, with only the command name changed. Any difference in which
		/// users come back is decided by the service, not here.
		/// </summary>
		public void BeginGetUserAllowInvalid(string auth, Action<Exception, XElement> errorhandler, Action<ResponseUser> callback)
		{
			this.BeginSendCommand<ResponseUser>(
				this.NewCommand("GetUserAllowInvalid")
					.AddArgumentSimple("auth", auth),
					errorhandler,
					callback);
		}

		/// <summary>
		/// Sends the token first and the integer realm second, and the reply's Auth property holds
		/// the resulting string.
		/// </summary>
		public void BeginGetAuthFromSSOToken(string SSOToken, int realm, Action<Exception, XElement> errorhandler, Action<ResponseAuth> callback)
		{
			this.BeginSendCommand<ResponseAuth>(
				this.NewCommand("GetAuthFromSSOToken")
					.AddArgumentSimple("SSOToken", SSOToken)
					.AddArgumentSimple("realm", realm),
					errorhandler,
					callback);
		}

		/// <summary>
		/// Sends eleven values in parameter order, and the caller supplies both salt and hash.
		/// Newsletter is the only non-string argument, and null strings reach AddArgumentSimple
		/// unchecked.
		/// </summary>
		public void BeginCreate(string referer, string email, string salt, string hash, string firstname, string lastname, string company, string phone, string language, bool newsletter, string invitation, Action<Exception, XElement> errorhandler, Action<ResponseUser> callback)
		{
			this.BeginSendCommand<ResponseUser>(
				this.NewCommand("Create")
					.AddArgumentSimple("referer", referer)
					.AddArgumentSimple("email", email)
					.AddArgumentSimple("salt", salt)
					.AddArgumentSimple("hash", hash)
					.AddArgumentSimple("firstname", firstname)
					.AddArgumentSimple("lastname", lastname)
					.AddArgumentSimple("company", company)
					.AddArgumentSimple("phone", phone)
					.AddArgumentSimple("language", language)
					.AddArgumentSimple("newsletter", newsletter)
					.AddArgumentSimple("invitation", invitation),
					errorhandler,
					callback);
		}

		/// <summary>
		/// Only the email is sent, and the suggestions come back as the CompanyNames list of
		/// ResponseCompany.
		/// </summary>
		public void BeginGetCompanySuggestions(string email, Action<Exception, XElement> errorhandler, Action<ResponseCompany> callback)
		{
			this.BeginSendCommand<ResponseCompany>(
				this.NewCommand("GetCompanySuggestions")
					.AddArgumentSimple("email", email),
					errorhandler,
					callback);
		}

		/// <summary>
		/// Unlike BeginCreate, this sends no salt, referer or invitation. The auth string
		/// identifies the account, and the eight values after it keep the same relative order they
		/// have in BeginCreate.
		/// </summary>
		public void BeginUpdate(string auth, string email, string hash, string firstname, string lastname, string company, string phone, string language, bool newsletter, Action<Exception, XElement> errorhandler, Action<ResponseUser> callback)
		{
			this.BeginSendCommand<ResponseUser>(
				this.NewCommand("Update")
					.AddArgumentSimple("auth", auth)
					.AddArgumentSimple("email", email)
					.AddArgumentSimple("hash", hash)
					.AddArgumentSimple("firstname", firstname)
					.AddArgumentSimple("lastname", lastname)
					.AddArgumentSimple("company", company)
					.AddArgumentSimple("phone", phone)
					.AddArgumentSimple("language", language)
					.AddArgumentSimple("newsletter", newsletter),
					errorhandler,
					callback);
		}

		/// <summary>
		/// Needs only the email and replies with the bare RemoteResponse, so the caller gets
		/// nothing beyond Message and Result.
		/// </summary>
		public void BeginRequestResetPassword(string email, Action<Exception, XElement> errorhandler, Action<RemoteResponse> callback)
		{
			this.BeginSendCommand<RemoteResponse>(
				this.NewCommand("RequestResetPassword")
					.AddArgumentSimple("email", email),
					errorhandler,
					callback);
		}

		/// <summary>
		/// Referer is sent before email, the same order the two have in BeginCreate.
		/// </summary>
		public void BeginResendValidation(string referer, string email, Action<Exception, XElement> errorhandler, Action<RemoteResponse> callback)
		{
			this.BeginSendCommand<RemoteResponse>(
				this.NewCommand("ResendValidation")
					.AddArgumentSimple("referer", referer)
					.AddArgumentSimple("email", email),
					errorhandler,
					callback);
		}

		/// <summary>
		/// Email and token go out as two plain arguments, and the reply is the bare RemoteResponse.
		/// </summary>
		public void BeginAcceptInvitation(string email, string token, Action<Exception, XElement> errorhandler, Action<RemoteResponse> callback)
		{
			this.BeginSendCommand<RemoteResponse>(
				this.NewCommand("AcceptInvitation")
					.AddArgumentSimple("email", email)
					.AddArgumentSimple("token", token),
					errorhandler,
					callback);
		}

		#region AppToken API Methods
		/// <summary>
		/// Looks a user up by a numeric id sent as uint, while BeginSetPassword takes its user id
		/// as int.
		/// </summary>
		public void BeginGetUserID(string apptoken, uint id, Action<Exception, XElement> errorhandler, Action<ResponseUser> callback)
		{
			BeginSendCommand<ResponseUser>(
				NewCommand("GetUserID")
					.AddArgumentSimple("apptoken", apptoken)
					.AddArgumentSimple("id", id),
				errorhandler,
				callback);
		}

		/// <summary>
		/// Single-user lookup keyed by email, and the reply still holds one ViewUser in
		/// ResponseUser.User.
		/// </summary>
		public void BeginGetUserMail(string apptoken, string email, Action<Exception, XElement> errorhandler, Action<ResponseUser> callback)
		{
			BeginSendCommand<ResponseUser>(
				NewCommand("GetUserMail")
					.AddArgumentSimple("apptoken", apptoken)
					.AddArgumentSimple("email", email),
				errorhandler,
				callback);
		}

		/// <summary>
		/// Single-user lookup keyed by the login string.
		/// </summary>
		public void BeginGetUserLogin(string apptoken, string login, Action<Exception, XElement> errorhandler, Action<ResponseUser> callback)
		{
			BeginSendCommand<ResponseUser>(
				NewCommand("GetUserLogin")
					.AddArgumentSimple("apptoken", apptoken)
					.AddArgumentSimple("login", login),
				errorhandler,
				callback);
		}

		/// <summary>
		/// Single-user lookup keyed by a guid string.
		/// </summary>
		public void BeginGetUserGuid(string apptoken, string guid, Action<Exception, XElement> errorhandler, Action<ResponseUser> callback)
		{
			BeginSendCommand<ResponseUser>(
				NewCommand("GetUserGuid")
					.AddArgumentSimple("apptoken", apptoken)
					.AddArgumentSimple("guid", guid),
				errorhandler,
				callback);
		}

		/// <summary>
		/// Batch form of BeginGetUserID. The whole list goes through AddArgument as one argument
		/// instead of one argument per entry, and the ids here are int rather than uint. The reply
		/// is ResponseUsers with a Users list.
		/// </summary>
		public void BeginGetUsersIDs(string apptoken, List<int> ids, Action<Exception, XElement> errorhandler, Action<ResponseUsers> callback)
		{
			BeginSendCommand<ResponseUsers>(
				NewCommand("GetUsersIDs")
					.AddArgumentSimple("apptoken", apptoken)
					.AddArgument("ids", ids), 
				errorhandler,
				callback);
		}

		/// <summary>
		/// Batch lookup by emails, with the list passed as a single AddArgument value.
		/// </summary>
		public void BeginGetUsersMails(string apptoken, List<string> emails, Action<Exception, XElement> errorhandler, Action<ResponseUsers> callback)
		{
			BeginSendCommand<ResponseUsers>(
				NewCommand("GetUsersMails")
					.AddArgumentSimple("apptoken", apptoken)
					.AddArgument("emails", emails),
				errorhandler,
				callback);
		}

		/// <summary>
		/// Batch lookup by guids, passed the same way as the other list arguments.
		/// </summary>
		public void BeginGetUsersGuids(string apptoken, List<string> guids, Action<Exception, XElement> errorhandler, Action<ResponseUsers> callback)
		{
			BeginSendCommand<ResponseUsers>(
				NewCommand("GetUsersGuids")
					.AddArgumentSimple("apptoken", apptoken)
					.AddArgument("guids", guids),
				errorhandler,
				callback);
		}

		/// <summary>
		/// Batch lookup by logins, passed the same way as the other list arguments.
		/// </summary>
		public void BeginGetUsersLogins(string apptoken, List<string> logins, Action<Exception, XElement> errorhandler, Action<ResponseUsers> callback)
		{
			BeginSendCommand<ResponseUsers>(
				NewCommand("GetUsersLogins")
					.AddArgumentSimple("apptoken", apptoken)
					.AddArgument("logins", logins),
				errorhandler,
				callback);
		}

		/// <summary>
		/// Sends a subject and message along with the two URLs, and replies only with
		/// RemoteResponse. BeginGetNewUserInviteURL takes the same email and URLs without subject
		/// or message and returns the link itself.
		/// </summary>
		public void BeginSendNewUserInvitation(string apptoken, string email, string subject, string message, string acceptcallbackurl, string redirecturl, Action<Exception, XElement> errorhandler, Action<RemoteResponse> callback)
		{
			BeginSendCommand<RemoteResponse>(
				NewCommand("SendNewUserInvitation")
					.AddArgumentSimple("apptoken", apptoken)
					.AddArgumentSimple("email", email)
					.AddArgumentSimple("subject", subject)
					.AddArgumentSimple("message", message)
					.AddArgumentSimple("acceptcallbackurl", acceptcallbackurl)
					.AddArgumentSimple("redirecturl", redirecturl),
				errorhandler,
				callback);
		}

		/// <summary>
		/// Sends thirteen values after the token. Unlike BeginCreate, it also sets login, isActive,
		/// realmID and createinvalid, and it has no referer or invitation. The bools and the int
		/// realmID go through the same AddArgumentSimple as the strings.
		/// </summary>
		public void BeginCreateValidated2(string apptoken, string email, string login, bool isActive, int realmID, string salt, string hash, string firstname, string lastname, string company, string phone, string language, bool newsletter, bool createinvalid, Action<Exception, XElement> errorhandler, Action<ResponseUser> callback)
		{
			BeginSendCommand<ResponseUser>(
				NewCommand("CreateValidated2")
					.AddArgumentSimple("apptoken", apptoken)
					.AddArgumentSimple("email", email)
					.AddArgumentSimple("login", login)
					.AddArgumentSimple("isActive", isActive)
					.AddArgumentSimple("realmID", realmID)
					.AddArgumentSimple("salt", salt)
					.AddArgumentSimple("hash", hash)
					.AddArgumentSimple("firstname", firstname)
					.AddArgumentSimple("lastname", lastname)
					.AddArgumentSimple("company", company)
					.AddArgumentSimple("phone", phone)
					.AddArgumentSimple("language", language)
					.AddArgumentSimple("newsletter", newsletter)
					.AddArgumentSimple("createinvalid", createinvalid),
				errorhandler,
				callback);
		}

		/// <summary>
		/// Identifies the account by guid rather than auth and, like BeginUpdate, sends a hash with
		/// no salt. Login, isActive and realmID can be changed here but not through BeginUpdate.
		/// </summary>
		public void BeginAdminUpdate(string apptoken, string guid, string email, string login, bool isActive, int realmID, string hash, string firstname, string lastname, string company, string phone, string language, bool newsletter, Action<Exception, XElement> errorhandler, Action<ResponseUser> callback)
		{
			BeginSendCommand<ResponseUser>(
				NewCommand("AdminUpdate")
				.AddArgumentSimple("apptoken", apptoken)
				.AddArgumentSimple("guid", guid)
				.AddArgumentSimple("email", email)
				.AddArgumentSimple("login", login)
				.AddArgumentSimple("isActive", isActive)
				.AddArgumentSimple("realmID", realmID)
				.AddArgumentSimple("hash", hash)
				.AddArgumentSimple("firstname", firstname)
				.AddArgumentSimple("lastname", lastname)
				.AddArgumentSimple("company", company)
				.AddArgumentSimple("phone", phone)
				.AddArgumentSimple("language", language)
				.AddArgumentSimple("newsletter", newsletter),
				errorhandler,
				callback);
		}


		/// <summary>
		/// The reply type is ResponseUser rather than RemoteResponse, so it carries a ViewUser, and
		/// ViewUser has an IsDeleted property.
		/// </summary>
		public void BeginMarkUserAsDeleted(string apptoken, string userGuid, Action<Exception, XElement> errorhandler, Action<ResponseUser> callback)
		{
			BeginSendCommand<ResponseUser>(
				NewCommand("MarkUserAsDeleted")
					.AddArgumentSimple("apptoken", apptoken)
					.AddArgumentSimple("userGuid", userGuid),
				errorhandler,
				callback);
		}

		/// <summary>
		/// Identifies the account by its int user id and sends only a hash, with no salt.
		/// </summary>
		public void BeginSetPassword(string apptoken, int userid, string hash, Action<Exception, XElement> errorhandler, Action<RemoteResponse> callback)
		{
			BeginSendCommand<RemoteResponse>(
				NewCommand("SetPassword")
					.AddArgumentSimple("apptoken", apptoken)
					.AddArgumentSimple("userid", userid)
					.AddArgumentSimple("hash", hash),
				errorhandler,
				callback);
		}

		public void BeginGetNewUserInviteURL(string apptoken, string email, string acceptcallbackurl, string redirecturl, Action<Exception, XElement> errorhandler, Action<ResponseInvite> callback)
		{
			BeginSendCommand<ResponseInvite>(
				NewCommand("GetNewUserInviteURL")
					.AddArgumentSimple("apptoken", apptoken)
					.AddArgumentSimple("email", email)
					.AddArgumentSimple("acceptcallbackurl", acceptcallbackurl)
					.AddArgumentSimple("redirecturl", redirecturl),
				errorhandler,
				callback);
		}

		/// <summary>
		/// Takes the email and token only, and replies with the bare RemoteResponse.
		/// </summary>
		public void BeginConfirmValidEmail(string apptoken, string email, Action<Exception, XElement> errorhandler, Action<RemoteResponse> callback)
		{
			BeginSendCommand<RemoteResponse>(
				NewCommand("ConfirmValidEmail")
					.AddArgumentSimple("apptoken", apptoken)
					.AddArgumentSimple("email", email),
				errorhandler,
				callback);
		}

		/// <summary>
		/// Sends realmID and callbackUrl, and the reply's SSOConfiguration holds the realm's
		/// external-login texts, links and validated domains.
		/// </summary>
		public void BeginGetRealmConfig(string apptoken, int realmID, string callbackUrl, Action<Exception, XElement> errorhandler, Action<ResponseRealmConfig> callback)
		{
			BeginSendCommand<ResponseRealmConfig>(
				this.NewCommand("GetRealmConfig")
					.AddArgumentSimple("apptoken", apptoken)
					.AddArgumentSimple("realmID", realmID)
					.AddArgumentSimple("callbackUrl", callbackUrl),
					errorhandler,
					callback);
		}
		#endregion
	}
}
