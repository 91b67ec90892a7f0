/*
 * Drives a login for a Windows credential provider. Authenticate opens a randomly named mailslot,
 * asks the agent for OIDC endpoints, launches a viewer process with the mailslot name and those
 * endpoints as arguments, then reads a WebLoginResultMessage from the mailslot and deserializes
 * its JwtUser. CreateUserAccount asks the agent to create that user's account and maps its status
 * to a message. CreateWindowsSession and StartWindowsSession load the matching Windows user, check
 * the PIN, set password and PIN, and pack username and password into the credential serialization.
 * The injected windowsUser carries the generated password from ResetUserPasswordAndPIN to the
 * packing step.
 */
using SelvoTo.Interop;
using SelvoToShared.Messaging;
using SelvoToShared.Utilities;
using SelvoToShared.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;

namespace SelvoToShared.Security
{
	public class AuthenticationHandler : IAuthenticationHandler
	{
		const string
			CALLBACK_URL = "com.calvolor.login://oauth-redirect",
			SCOPES = "openid+email+organization+profile";

		private readonly IMailslotServer mailslotServer;
		private readonly INetwork network;
		private readonly IAgentHandler agentHandler;
		private readonly IProcessHandler processHandler;
		private readonly IWindowsUser windowsUser;

		public AuthenticationHandler(IMailslotServer mailslotServer, INetwork network, IAgentHandler agentHandler, IProcessHandler processHandler, IWindowsUser windowsUser)
		{
			this.mailslotServer = mailslotServer;
			this.network = network;
			this.agentHandler = agentHandler;
			this.processHandler = processHandler;
			this.windowsUser = windowsUser;
		}
		public bool Authenticate(ref JwtUser user, out string message, Action<string> setStatus)
		{
			Logger.Write("");
			user = new JwtUser();

			try
			{
				if (network.IsOffline("https://google.com"))
				{
					message = Language.ErrorNoNetwork;
					return false;
				}

				// The random suffix gives each login its own mailslot name; the same name is
				// passed as the viewer's first argument, and the result is later read from that
				// mailslot.
				var listenTo = $"jc-oidc-login-{CreateMailslotSuffix()}";
				mailslotServer.Listen(listenTo);

				var connected = false;
				var oidcConfig = agentHandler.GetOIDCConfiguration(ref connected);
				if (oidcConfig == null || !oidcConfig.IsValid())
				{
					message = Language.ErrorNoOidcConfiguration;
					return false;
				}

				var parameters = new List<string>
				{
					listenTo,
					oidcConfig.ClientId,
					CALLBACK_URL,
					oidcConfig.AuthenticationUrl,
					SCOPES,
					oidcConfig.TokenUrl,
				};
				Logger.Write("parameters: " + string.Join(" ", parameters));

				var exitCode = processHandler.Launch(Path.Combine(Common.GetCredentialProviderLocation(), Constants.VIEWER_NAME), parameters, false);
				PInvoke.SetWaitCursor();
				// GetNextMessage does not wait: if nothing is queued yet it returns null and
				// reading result below throws. In the exit-code-zero branch the inner catch logs
				// that and the method ends with ErrorAuthOthers; in the other branch the outer
				// catch returns the exception text.
				var result = mailslotServer.GetNextMessage<WebLoginResultMessage>();

				if (exitCode == 0)
				{
					try
					{
						if (result.Success)
						{
							user = JsonConvert.DeserializeObject<JwtUser>(result.JwtUser);
							Logger.Write($"jwt user: {user}");

							message = "";
							return true;
						}
						else
						{
							message = GetErrorMessage(result.ErrorCode);
							return false;
						}
					}
					catch (Exception e)
					{
						Logger.Write($"failed to decode json result from browser process: {e}");
					}
				}
				else
				{
					message = GetErrorMessage(result.ErrorCode);
					return false;
				}
			}
			catch (Exception ex)
			{
				Logger.Write(ex.ToString());
				message = ex.Message;
				return false;
			}
			finally
			{
				PInvoke.SetNormalCursor();
			}


			// Reached only when the exit code was zero and the inner try threw, for example when
			// JwtUser is not valid JSON.
			message = Language.ErrorAuthOthers;
			return false;
		}

		private static string CreateMailslotSuffix()
		{
			// 16 random bytes become 32 lowercase hex characters: BitConverter yields "0A-FF-…",
			// and removing the dashes and lowercasing gives "0aff…".
			var bytes = new byte[16];
			using (var rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(bytes);
			}

			return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
		}

		private string GetErrorMessage(string errorCode)
		{
			Logger.Write("auth error code: " + errorCode);

			switch (errorCode)
			{
				case "federation_error":
					return Language.ErrorAuthFederationError;
				case "access_denied":
					return Language.ErrorAuthAccessDenied;
				case "server_error":
					return Language.ErrorAuthServerError;
				case "closed":
					// A "closed" code maps to an empty message, so the caller gets false with no
					// error text; a null or unknown code falls to the generic message.
					return "";
				default:
					return Language.ErrorAuthOthers;
			}
		}

		/// <summary>
		/// Creates a user account and syncs it with the locally installed agent, if it is running.
		/// </summary>
		public bool CreateUserAccount(IJwtUser user, out string message, Action<string> setStatus)
		{
			Logger.Write("");
			setStatus(Language.JCCPCreatingUserAccount);

			Logger.Write("agent creating user");
			// A null response means the native call failed outright; any status other than
			// CREATE_USER_SUCCESS is mapped below, with unlisted codes treated as a generic
			// failure.
			var response = agentHandler.CreateUser(user.PreferredUserName, user.IdToken);
			if (response == null)
			{
				Logger.Write("failed to create user account");
				message = Language.ErrorCreateUserFailure;
				return false;
			}
			else if (response.Status != AgentHandler.CREATE_USER_SUCCESS)
			{
				Logger.Write($"failed to create user with error code: {response.Status}");

				switch (response.Status)
				{
					case AgentHandler.CREATE_USER_CREATION_FAILED:
						message = Language.ErrorCreateUserFailure;
						break;
					case AgentHandler.CREATE_USER_ACCOUNT_EXISTS:
						message = Language.ErrorCreateUserAccountExists;
						break;
					case AgentHandler.CREATE_USER_NOT_ALLOWED:
						message = Language.ErrorCreateUserNotAllowed;
						break;
					case AgentHandler.CREATE_USER_ERR_UNKNOWN:
					default:
						message = Language.ErrorCreateUserFailure;
						break;
				}

				return false;
			}

			Logger.Write("agent created user");
			message = "";
			return true;
		}

		private bool ResetUserPasswordAndPIN(IJwtUser user, string pin, out string message)
		{
			Logger.Write("");
			try
			{
				// A fresh random password is stored on windowsUser before it is applied, so
				// callers can read the same value afterwards for hashing and credential packing.
				// The PIN is then reset with that new password; any exception maps to
				// ErrorFailedToResetPassword.
				windowsUser.Password = WindowsUser.GenerateRandomPassword();
				windowsUser.SetPassword(windowsUser.Password);
				if (!windowsUser.ResetPIN(windowsUser.Password, pin, out message))
				{
					return false;
				}

				message = "";
				return true;
			}
			catch (Exception ex)
			{
				Logger.Write(ex.ToString());
				message = Language.ErrorFailedToResetPassword;
				return false;
			}
		}

		public bool CreateWindowsSession(IJwtUser jwtUser, string password, string pin, string pinConfirm, ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
			ref _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out string message)
		{
			Logger.Write("");
			Logger.Write("logging in " + jwtUser.PreferredUserName + "|" + jwtUser.FullName);
			if (!windowsUser.Load(jwtUser.PreferredUserName, jwtUser.FullName))
			{
				message = Language.ErrorBadUser;
				return false;
			}

			if (!windowsUser.ValidatePin(pin, pinConfirm, out var error))
			{
				message = error;
				return false;
			}

			// Federated users type no Windows password: a random one is set, its MD4 hash goes to
			// the agent with hash type 2, and the password parameter is replaced so the new one is
			// packed. Other users must supply a password that validates, and it is used to set the
			// PIN.
			if (jwtUser.IsFederated)
			{
				if (!ResetUserPasswordAndPIN(jwtUser, pin, out message))
				{
					return false;
				}
				else
				{
					Logger.Write("password: " + Ext.MD4(windowsUser.Password).Length);
					agentHandler.SetUserPassword(jwtUser.PreferredUserName, jwtUser.IdToken, Ext.MD4(windowsUser.Password), 2 /* MD4 */);
					password = windowsUser.Password;
				}
			}
			else
			{
				if (!windowsUser.ValidatePassword(password, out error))
				{
					message = error;
					return false;
				}
				else
				{
					if (!windowsUser.SetPIN(password, pin, out error))
					{
						message = error;
						return false;
					}
				}
			}

			return SerializeWindowsSession(windowsUser.PreferredUsername, password, ref pcpcs, ref pcpgsr, out message);
		}

		public bool StartWindowsSession(IJwtUser jwtUser, string pin, string pinConfirm, ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
			ref _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out string message)
		{
			Logger.Write("");
			// Unlike CreateWindowsSession, no password is taken: after the PIN checks the password
			// is regenerated, and the value stored on windowsUser is what gets packed.
			if (!windowsUser.Load(jwtUser.PreferredUserName, jwtUser.FullName))
			{
				message = Language.ErrorBadUser;
				return false;
			}
			Logger.Write("logging in " + jwtUser.PreferredUserName);
			if (!windowsUser.ValidatePin(pin, pinConfirm, out var error))
			{
				message = error;
				return false;
			}
			else
			{
				if (!ResetUserPasswordAndPIN(jwtUser, pin, out message))
				{
					return false;
				}
			}

			return SerializeWindowsSession(windowsUser.PreferredUsername, windowsUser.Password, ref pcpcs, ref pcpgsr, out message);
		}

		private delegate bool UserAccountAction(IJwtUser user, out string message, Action<string> setStatus);

		private bool SerializeWindowsSession(string username, string password, ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
			ref _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out string message)
		{
			// create credentials
			Common.RetrieveNegotiateAuthPackage(out var authPackage);
			Logger.Write($"Got authentication package: {authPackage}. Only local authentication package (msv1_0) is supported.");
			pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;

			Logger.Write($"Preparing to serialize credential with password...");
			int size = 0;
			IntPtr outputCredBuffer = IntPtr.Zero;
			Logger.Write($"CredPackAuthenticationBuffer");
			// Two-pass packing: the first call gets a zero buffer and size 0, and on failure
			// reports the needed byte count in size; that many bytes of COM task memory are
			// allocated and the call repeated.
			if (!PInvoke.CredPackAuthenticationBuffer(0, username, password, outputCredBuffer, ref size))
			{
				Logger.Write($"CredPackAuthenticationBuffer failed return size: {size} trying again...");
				outputCredBuffer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(size);

				Logger.Write($"CredPackAuthenticationBuffer again");
				if (PInvoke.CredPackAuthenticationBuffer(0, username, password, outputCredBuffer,
					ref size))
				{
					Logger.Write($"CredPackAuthenticationBuffer success");
					pcpcs.clsidCredentialProvider = new Guid(Constants.COMPONENT_GUID);
					// On success the allocated buffer is handed to pcpcs and not freed here, since
					// the serialization points at it; on failure it is freed below.
					pcpcs.rgbSerialization = outputCredBuffer;
					pcpcs.cbSerialization = (uint)size;
					pcpcs.ulAuthenticationPackage = authPackage;

					message = "";
					return true;
				}
				else
				{
					System.Runtime.InteropServices.Marshal.FreeCoTaskMem(outputCredBuffer);
					message = Language.CPFailedPack;
					return false;
				}
			}

			message = "";
			return true;
		}
	}
}
