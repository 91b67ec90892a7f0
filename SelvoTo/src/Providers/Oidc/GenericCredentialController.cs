/*
 * Runs a Windows credential tile that signs a user in through a web login and then creates the
 * matching local account. CommandLinkClicked authenticates through AuthenticationHandler, stores
 * the resulting token user in currentJwtUser, creates the account and switches the view to a PIN
 * or password screen. GetSerialization depends on that earlier call: it reads the password and PIN
 * fields back from the view and passes them, with currentJwtUser, to CreateWindowsSession, which
 * fills the serialization handed to Windows. Every status and view change goes through the shared
 * CredentialView and its events.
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
    public class GenericCredentialController : CredentialControllerBase, Interop.ICredentialProviderCredential
    {
        protected bool includePIN = true;

        public GenericCredentialController(CredentialView view, Action refreshContext)
            : base("")
        {
            Logger.Write("");

            // Builds the authentication chain; one registry handler is shared by the PIN validator
            // and WindowsUser, and both end up inside AuthenticationHandler.
            MailslotServer mailslotServer = new MailslotServer();
            Network network = new Network();
            AgentHandler agentHandler = new AgentHandler();
            ProcessHandler processHandler = new ProcessHandler();
            RegistryHandler registryHandler = new RegistryHandler();
            PinValidator pinValidator = new PinValidator(registryHandler, true);
            WindowsUser windowsUser = new WindowsUser(pinValidator, registryHandler);
            AuthenticationHandler = new AuthenticationHandler(mailslotServer, network, agentHandler, processHandler, windowsUser);

            this.view = view;
        }

        /// <summary>
        /// Runs the whole sign-up flow on a link click: authenticate, create the account, then show
        /// the next screen. On any failure it shows the welcome view with a message and returns
        /// E_FAIL.
        /// </summary>
        public override int CommandLinkClicked(uint dwFieldID)
        {
            Logger.Write("Command linked clicked");
            Logger.Write($"dwFieldID: {dwFieldID}");

            string statusMessage = "";

            try
            {
                // The wait cursor covers the blocking browser login; the finally block restores it
                // on every exit path.
                PInvoke.SetWaitCursor();

                ShowView(ScreenView.BeforeWebLoginWait, Language.MELNOBEXWaitBrowser);

                // Cleared before each attempt so a user from an earlier attempt is not carried
                // into this one.
                currentJwtUser = null;

                Logger.Write("authenticate user");
                if (!AuthenticationHandler.Authenticate(ref currentJwtUser, out statusMessage, SetStatus))
                {
                    view.SetView(ScreenView.LoginWelcome, this, events, statusMessage);
                    // -2147467259 is the COM E_FAIL HRESULT (0x80004005); the welcome view already
                    // shows the reason.
                    return -2147467259;
                }
                Logger.Write("user authenticated");

                ShowView(ScreenView.AfterWebLoginWait, "");

                Logger.Write("create user account");
                if (!AuthenticationHandler.CreateUserAccount(currentJwtUser, out statusMessage, SetStatus))
                {
                    view.SetView(ScreenView.LoginWelcome, this, events, statusMessage);
                    return -2147467259;
                }
                Logger.Write("user account created");

                ShowView(ScreenView.AfterWebLoginWait, "");

                // Federated users get the PIN setup screen and all other users get the local
                // password screen; both screens hold the fields GetSerialization reads.
                if (currentJwtUser.IsFederated)
                {
                    Logger.Write("show pin for federated user");
                    ShowView(ScreenView.FederatedLocalAccountPin, "");
                }
                else
                {
                    Logger.Write("show password for non-federated user");
                    ShowView(ScreenView.NonFederatedLocalAccount, "");
                }

                return Constants.S_OK;
            }
            catch (Exception ex)
            {
                Logger.Write(ex.ToString());
                // Any exception ends here and then falls through to the E_FAIL return below.
                view.SetView(ScreenView.LoginWelcome, this, events, Language.ErrorAuthAccessDenied);
            }
            finally
            {
                PInvoke.SetNormalCursor();
            }

            return -2147467259;
        }

        /// <summary>
        /// Turns the entered secrets into the serialization Windows uses to log on, using
        /// currentJwtUser from a successful CommandLinkClicked.
        /// </summary>
        public override int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, IntPtr ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Logger.Write("");

            // These defaults mean no credential is produced unless CreateWindowsSession overwrites
            // them.
            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;

            string statusMessage = "";

            try
            {
                Logger.Write("get password");
                // Fields are found by control-type tag rather than by a fixed index, so the lookup
                // works with whichever view is shown.
                GetStringValue(view.GetFieldIndexWithTag(ControlType.Password), out string password);

                Logger.Write("get password confirm");
                GetStringValue(view.GetFieldIndexWithTag(ControlType.PasswordConfirm), out string passwordConfirm);

                Logger.Write("get pin");
                GetStringValue(view.GetFieldIndexWithTag(ControlType.Pin), out string pin);

                Logger.Write("get pin confirm");
                GetStringValue(view.GetFieldIndexWithTag(ControlType.PinConfirm), out string pinConfirm);

                _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage = view.Usage;
                Logger.Write($"usage: {usage}");

                // Only logon, unlock and CredUI build a session; in any other scenario the method
                // reports success while the not-finished defaults stay set.
                if (usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON ||
                    usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION ||
                    usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
                {
                    if (!AuthenticationHandler.CreateWindowsSession(currentJwtUser, password, pin, pinConfirm, ref pcpcs, ref pcpgsr, out statusMessage))
                    {
                        WriteStringAddrToPtr(ppszOptionalStatusText, statusMessage);
                        // The call still returns S_OK, and the failure reaches Windows only as
                        // status text; pcpgsr keeps whatever CreateWindowsSession set.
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
                // Errors are reported as text with S_OK, not as a failing HRESULT.
                return Constants.S_OK;
            }
            finally
            {
                PInvoke.SetNormalCursor();
            }
        }

        /// <summary>
        /// Status messages go to the view field tagged Error.
        /// </summary>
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
