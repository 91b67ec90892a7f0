/*
 * Sign-in steps that report back through message and setStatus: authenticate, create the account,
 * then fill the logon serialization structs, with CreateWindowsSession taking a password and PIN
 * and StartWindowsSession taking a PIN alone.
 */
using SelvoTo.Interop;
using System;

namespace SelvoToShared.Security
{
	public interface IAuthenticationHandler
	{
		bool Authenticate(ref JwtUser user, out string message, Action<string> setStatus);

		bool CreateUserAccount(IJwtUser user, out string message, Action<string> setStatus);

		bool CreateWindowsSession(IJwtUser jwtUser, string password, string pin, string pinConfirm, ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
			ref _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out string message);

		bool StartWindowsSession(IJwtUser jwtUser, string pin, string pinConfirm, ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
			ref _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out string message);
	}
}
