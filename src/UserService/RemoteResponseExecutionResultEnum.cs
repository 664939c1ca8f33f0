using NordeBex.ClientLib.RPC;
using Calbedex.Shared.Xml;
using System.Reflection;

// Disable test and documentation related warnings for code generted compatibility
#pragma warning disable 1591

namespace NordeBex.ClientLib.UserService {
	/// <summary>
	/// Names are kept through renaming because the server reports these results by their text, e.g.
	/// "UnknownUser".
	/// </summary>
	[Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
	public enum RemoteResponseExecutionResultEnum { Success = 0, UnknownUser = 1, WrongPassword = 2, Collision = 3, NotValidated = 4, TokenFail = 5, Fail = 6, ServerError = 7, AliasCollision = 8, IllegalOperation = 9 }
}
