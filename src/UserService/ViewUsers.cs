/*
 * Plain data shapes for replies: each Response class is the type argument of a
 * BackendServiceClient call and pairs its payload with a Message string and a Result of
 * RemoteResponseExecutionResultEnum. All members are public auto-properties with no initializers.
 * Anything not assigned keeps its default: null for strings and lists, 0 for ints, false for bools
 * and DateTime.MinValue for dates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace NordeBex.ClientLib.UserService
{
	/// <summary>
	/// Reply to BeginGetSalt. Besides the salt it holds two integers and a NotValidated flag, more
	/// than the single payload the other replies carry.
	/// </summary>
	[Obfuscation(Feature = "renaming", ApplyToMembers = true, Exclude = true)]
	public class ResponseSalt
	{
		public int ProtocolVersion { get; set; }
		public int HashCount { get; set; }
		public string Salt { get; set; }
		public bool NotValidated { get; set; }
		public string Message { get; set; }
		public RemoteResponseExecutionResultEnum Result { get; set; }
	}

	/// <summary>
	/// Shared by every single-user call, and User stays null unless something assigns it.
	/// </summary>
	[Obfuscation(Feature = "renaming", ApplyToMembers = true, Exclude = true)]
	public class ResponseUser
	{
		public ViewUser User { get; set; }
		public string Message { get; set; }
		public RemoteResponseExecutionResultEnum Result { get; set; }
	}

	[Obfuscation(Feature = "renaming", ApplyToMembers = true, Exclude = true)]
	public class ViewUser
	{
		/// <summary>
		/// ID is an int here, although BeginGetUserID sends its id as uint.
		/// </summary>
		public int ID { get; set; }
		public int RealmID { get; set; }

		public string Guid { get; set; }

		/// <summary>
		/// User email
		/// </summary>
		public string EMail { get; set; }

		/// <summary>
		/// Userlogin (default, email)
		/// </summary>
		public string Login { get; set; }

		/// <summary>
		/// Both dates are DateTime.MinValue when not assigned.
		/// </summary>
		public DateTime Created { get; set; }
		public DateTime Changed { get; set; }

		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string Phone { get; set; }
		public string Company { get; set; }
		public string Language { get; set; }
		/// <summary>
		/// The user has opted to receive newsletters.
		/// </summary>
		public bool Newsletter { get; set; }

		/// <summary>
		/// IsValidated, IsActive and IsDeleted are independent bools, and nothing in this class
		/// keeps them consistent with each other.
		/// </summary>
		public bool IsValidated { get; set; }
		public bool IsActive { get; set; }

		public bool IsDeleted { get; set;}
	}

	[Obfuscation(Feature = "renaming", ApplyToMembers = true, Exclude = true)]
	public class ResponseAuth
	{
		public string Auth { get; set; }
		public string Message { get; set; }
		public RemoteResponseExecutionResultEnum Result { get; set; }
	}

	/// <summary>
	/// CompanyNames is null, not empty, when nothing assigns it.
	/// </summary>
	[Obfuscation(Feature = "renaming", ApplyToMembers = true, Exclude = true)]
	public class ResponseCompany
	{
		public List<string> CompanyNames { get; set; }
		public string Message { get; set; }
		public RemoteResponseExecutionResultEnum Result { get; set; }
	}

	/// <summary>
	/// Bare reply used where a call returns no payload, such as BeginRequestResetPassword and
	/// BeginSetPassword.
	/// </summary>
	[Obfuscation(Feature = "renaming", ApplyToMembers = true, Exclude = true)]
	public class RemoteResponse
	{
		/// <summary>
		/// Message is expected to be read and rendered, if found.
		/// </summary>
		public string Message { get; set; }
		public RemoteResponseExecutionResultEnum Result { get; set; }
	}

	/// <summary>
	/// Reply to the batch lookups, and Users is null unless assigned.
	/// </summary>
	[Obfuscation(Feature = "renaming", ApplyToMembers = true, Exclude = true)]
	public class ResponseUsers
	{
		public List<ViewUser> Users {get;set;}
		public string Message { get; set; }
		public RemoteResponseExecutionResultEnum Result { get; set; }
	}

	[Obfuscation(Feature = "renaming", ApplyToMembers = true, Exclude = true)]
	public class ResponseInvite
	{
		public string InviteURL { get; set; }
		public string Message { get; set; }
		public RemoteResponseExecutionResultEnum Result { get; set; }
	}

	/// <summary>
	/// The configuration sits under SSOConfiguration, which is null unless assigned.
	/// </summary>
	[Obfuscation(Feature = "renaming", ApplyToMembers = true, Exclude = true)]
	public class ResponseRealmConfig
	{
		public ResponseRealmConfigRealmConfig SSOConfiguration { get; set; }
		public string Message { get; set; }
		public RemoteResponseExecutionResultEnum Result { get; set; }
	}

	[Obfuscation(Feature = "renaming", ApplyToMembers = true, Exclude = true)]
	public class ResponseRealmConfigRealmConfig
	{
		public int RealmID { get; set; }
		public string RealmDesription { get; set; }

		public string ExternalLoginUrl { get; set; }
		public string ExternalLoginButtonText { get; set; }
		public string ExternalLoginGreeting { get; set; }
		public string ExternalLoginHelperText { get; set; }
		public string ExternalLoginHelperLink { get; set; }
		/// <summary>
		/// ValidatedDomains has no initializer either, so it can be null rather than empty.
		/// </summary>
		public List<string> ValidatedDomains { get; set; } 
	}


}
