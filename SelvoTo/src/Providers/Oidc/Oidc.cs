namespace SelvoTo.Providers.Oidc
{
    /// <summary>
    /// Enumerates the various screens that can be shown on the CP tile tied to this provider instance.
    /// </summary>
    public enum ScreenView
    {
        /// <summary>
        /// First screen shown when interacting with a tile not yet associated with a GCIP user account.
        /// </summary>
        LoginWelcome,

        /// <summary>
        /// Shows a message prior to redirecting the user to their authentication page.
        /// </summary>
        BeforeWebLoginWait,

        /// <summary>
        /// Shows a message after redirecting the user to their authentication page.
        /// </summary>
        AfterWebLoginWait,

        /// <summary>
        /// Shows a message if user account is using local authentication but a user account with the same
        /// email but of a different authentication type already exists.
        /// </summary>
        NonFederatedLocalAccount,

        /// <summary>
        /// This screen is shown when user's password needs to be confirmed before associating a local user
        /// account with their GCIP user account.
        /// </summary>
        FederatedLocalAccountPassword,

        /// <summary>
        /// This screen is shown when user's PIN code needs to be confirmed before associating a local user
        /// account with their GCIP user account.
        /// </summary>
        FederatedLocalAccountPin,
    }

    /// <summary>
    /// Enumerates the different controls used in Oidc Provider.
    /// 
    /// ScreenViewHelper defines what controls are shown on every screen provided by the provider.
    /// </summary>
    public enum ControlType
    {
        /// <summary>
        /// Zero means no control at all, so masking any control set with it always yields an empty
        /// set.
        /// </summary>
        Default = 0,

        /// <summary>
        /// Command link button used on the initial provider screen.
        /// </summary>
        LoginCommandLink = 0x001,

        /// <summary>
        /// Label used for non-input specific status messages.
        /// </summary>
        Status1 = 0x002,

        /// <summary>
        /// Password text field.
        /// </summary>
        Password = 0x004,

        /// <summary>
        /// Password confirmation text field used when associating an account with an account
        /// type that uses a different password complexity from that supported by Windows.
        /// </summary>
        PasswordConfirm = 0x008,

        /// <summary>
        /// Label used for messages specific to text field input.
        /// </summary>
        Status2 = 0x010,

        /// <summary>
        /// PIN code text field.
        /// </summary>
        Pin = 0x020,

        /// <summary>
        /// PIN code confirmation text field used when associating an account with an account
        /// type that uses a different PIN code complexity from that supported by Windows.
        /// </summary>
        PinConfirm = 0x040,

        /// <summary>
        /// Used only when a password cannot be retrieved for an associated user account for whatever reason.
        /// In this case, this button can be used so that the user can sign in using the associated account but
        /// using their authentication method.
        /// </summary>
        Submit = 0x080,

        /// <summary>
        /// Error message control used only when auto redirect at logon is enabled and prior screens do not allow
        /// the user to recover.
        ///
        /// Ex. If a user was removed from a domain, the local password change and domain password change tiles do
        /// not know that there's an issue until the user actually submits the form and that the backend deletes
        /// the local account due to the user being disabled at the domain.
        /// </summary>
        Error = 0x100,
    };
}
