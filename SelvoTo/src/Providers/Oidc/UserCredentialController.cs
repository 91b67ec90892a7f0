/*
 * Runs a Windows credential tile tied to an existing account's SID, letting that account sign in
 * through a web login plus a PIN. CommandLinkClicked authenticates, then checks that the token's
 * preferred user name matches the account name looked up from the SID before it shows the PIN
 * screen. GetSerialization reads only the PIN fields and, with the currentJwtUser stored by that
 * earlier call, asks StartWindowsSession to fill the serialization. GetUserSid returns the same
 * SID to Windows.
 */
using SelvoTo.Interop;
using SelvoToShared;
using SelvoToShared.Messaging;
using SelvoToShared.Security;
using SelvoToShared.Utilities;
using SelvoToShared.Win32;
using System;

namespace SelvoTo.Providers.Oidc
{
    public class UserCredentialController : CredentialControllerBase, Interop.ICredentialProviderCredential2
    {
        protected bool IsFederated = true;

        private readonly Action refreshContext;

        /// <summary>
        /// The SID goes to the base class and is also stored here, because GetUserSid and the
        /// user-name check both read it.
        /// </summary>
        public UserCredentialController(CredentialView view, Action refreshContext, string sid)
            : base(sid)
        {
            Logger.Write("");

            MailslotServer mailslotServer = new MailslotServer();
            Network network = new Network();
            AgentHandler agentHandler = new AgentHandler();
            ProcessHandler processHandler = new ProcessHandler();
            RegistryHandler registryHandler = new RegistryHandler();
            PinValidator pinValidator = new PinValidator(registryHandler, true);
            WindowsUser windowsUser = new WindowsUser(pinValidator, registryHandler);
            AuthenticationHandler = new AuthenticationHandler(mailslotServer, network, agentHandler, processHandler, windowsUser);

            this.view = view;
            this.refreshContext = refreshContext;
            this.sid = sid;
        }

        /// <summary>
        /// Authenticates and confirms that the web identity is the account this tile stands for.
        /// Mismatches and failures show the welcome view and return E_FAIL (-2147467259).
        /// </summary>
        public override int CommandLinkClicked(uint dwFieldID)
        {
            Logger.Write("Command linked clicked");
            Logger.Write($"dwFieldID: {dwFieldID}");

            string statusMessage = "";

            try
            {
                PInvoke.SetWaitCursor();

                ShowView(ScreenView.BeforeWebLoginWait, Language.MELNOBEXWaitBrowser);

                currentJwtUser = null;
                // A failed login leaves currentJwtUser reset, so GetSerialization has no stale
                // user to sign in.
                if (!AuthenticationHandler.Authenticate(ref currentJwtUser, out statusMessage, SetStatus))
                {
                    view.SetView(ScreenView.LoginWelcome, this, events, statusMessage);
                    return -2147467259;
                }

                string username = currentJwtUser.PreferredUserName;
                NTUser ntUser = WindowsUser.GetNameFromSid(sid);

                // Comparison ignores case: a token name "JDoe" matches the local account "jdoe",
                // but any other spelling is rejected as the wrong user.
                if (!username.Equals(ntUser.Username, StringComparison.OrdinalIgnoreCase))
                {
                    view.SetView(ScreenView.LoginWelcome, this, events, Language.ErrorWrongUser);
                    return -2147467259;
                }

                // Only federated users move on to the PIN screen.
                if (currentJwtUser.IsFederated)
                {
                    Logger.Write("setting up PIN change view");
                    ShowView(ScreenView.FederatedLocalAccountPin, "");
                    return Constants.S_OK;
                }
                else
                {
                    // Non-federated users get S_OK without a view change, so the wait screen stays
                    // shown.
                    return Constants.S_OK;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex.ToString());
                view.SetView(ScreenView.LoginWelcome, this, events, Language.ErrorAuthAccessDenied);
            }
            finally
            {
                PInvoke.SetNormalCursor();
            }

            return -2147467259;
        }

        /// <summary>
        /// Unlike the generic tile, this reads no password: the PIN pair alone, with the
        /// authenticated user, builds the session.
        /// </summary>
        public override int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, IntPtr ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Logger.Write("");

            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;

            string statusMessage = "";

            try
            {
                Logger.Write("get pin");
                GetStringValue(view.GetFieldIndexWithTag(ControlType.Pin), out string pin);

                Logger.Write("get pin confirm");
                GetStringValue(view.GetFieldIndexWithTag(ControlType.PinConfirm), out string pinConfirm);

                _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage = view.Usage;
                Logger.Write($"usage: {usage}");

                // Outside logon, unlock and CredUI no session is started and the not-finished
                // defaults are returned with a success icon.
                if (usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON ||
                    usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION ||
                    usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
                {
                    if (!AuthenticationHandler.StartWindowsSession(currentJwtUser, pin, pinConfirm, ref pcpcs, ref pcpgsr, out statusMessage))
                    {
                        WriteStringAddrToPtr(ppszOptionalStatusText, statusMessage);
                        // S_OK is returned even on failure; the reason travels only as status
                        // text.
                        return Constants.S_OK;
                    }
                }

                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;
                WriteStringAddrToPtr(ppszOptionalStatusText, "");

                Logger.Write("Returning S_OK");

                return Constants.S_OK;
            }
            catch (Exception ex)
            {
                Logger.Write(ex.ToString());
                WriteStringAddrToPtr(ppszOptionalStatusText, Language.ErrorAuthOthers);
                // Exceptions also end as S_OK with a generic error text.
                return Constants.S_OK;
            }
            finally
            {
                PInvoke.SetNormalCursor();
            }
        }
        /// <summary>
        /// Returns the SID given at construction, which ties this tile to that account.
        /// </summary>
        public int GetUserSid(out string sid)
        {
            Logger.Write("");

            sid = this.sid;
            Console.WriteLine("Returning sid: " + sid);
            return Constants.S_OK;
        }

        protected override void SetStatus(string status)
        {
            view.SetStatus(this, events, status, ControlType.Error);
        }

        protected override void ShowView(ScreenView displayView, string status)
        {
            Logger.Write("");
            view.SetView(displayView, this, events, status);
        }

        protected override void ClearStatus()
        {
            view.ClearStatus(this, events);
        }
    }
}
