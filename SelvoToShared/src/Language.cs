/*
 * English texts for the sign-in tile, kept as compile-time constants and referred to by name, so
 * changing a value changes what the user sees without touching any logic.
 */
namespace SelvoToShared
{
	/// <summary>
	/// Every text the tile shows or returns.
	/// </summary>
	public static class Language
	{
		/// <summary>
		/// The MELNOBEX-prefixed names are used as they stand; renaming one means renaming every
		/// reference to it.
		/// </summary>
		public const string MELNOBEX = "CalvoLor";
		public const string MELNOBEXLogin = "Sign in";
		public const string MELNOBEXSignInWithCalvoLor = "Sign in with CalvoLor";
		public const string MELNOBEXClickHere = "Click here to sign in";
		public const string MELNOBEXPassword = "Password";
		public const string MELNOBEXPasswordConfirm = "Confirm password";
		public const string MELNOBEXCreatePIN = "Create PIN";
		public const string MELNOBEXConfirmPIN = "Confirm PIN";
		public const string MELNOBEXSubmit = "Submit";
		/// <summary>
		/// Status and instruction texts shown while a sign-in or an account or PIN setup is in
		/// progress.
		/// </summary>
		public const string MELNOBEXWaitBrowser = "Complete the sign-in in the browser window...";
		public const string MELNOBEXPinSetup = "Enter your Windows password and choose a PIN.";
		public const string MELNOBEXPinDescription = "You will use the PIN to sign in to this device.";
		public const string MELNOBEXPasswordSetup = "Choose a password for this device.";
		public const string MELNOBEXFederatedPinSetup = "Choose a PIN for this device.";
		public const string JCCPCreatingUserAccount = "Creating your user account...";

		/// <summary>
		/// Error texts handed back to callers through out parameters, as PinValidator does with the
		/// PIN texts below.
		/// </summary>
		public const string ErrorNoNetwork = "This device is offline. Connect to the internet and try again.";
		public const string ErrorNoOidcConfiguration = "Sign-in is not configured on this device.";
		public const string ErrorAuthFederationError = "Your identity provider could not sign you in.";
		public const string ErrorAuthAccessDenied = "Access was denied.";
		public const string ErrorAuthServerError = "The sign-in server had an error. Try again later.";
		public const string ErrorAuthOthers = "Sign-in failed. Try again.";
		public const string ErrorCreateUserFailure = "Your user account could not be created.";
		public const string ErrorCreateUserAccountExists = "A user account with this name already exists.";
		public const string ErrorCreateUserNotAllowed = "You are not allowed to create an account on this device.";
		public const string ErrorBadUser = "No user account with this name exists on this device.";
		public const string ErrorWrongUser = "You signed in as a different user than this tile's.";
		public const string ErrorWrongPassword = "The password is incorrect.";
		public const string ErrorFailedToResetPassword = "Your password could not be reset.";
		/// <summary>
		/// PinValidator returns exactly one of these five, picked by the first check that fails, in
		/// this order: empty, mismatch, too short, too long, digits only.
		/// </summary>
		public const string ErrorPinEmpty = "Enter a PIN.";
		public const string ErrorPinMismatch = "The PINs do not match.";
		public const string ErrorPinTooShort = "The PIN is too short.";
		public const string ErrorPinTooLong = "The PIN is too long.";
		public const string ErrorPinDigitsOnly = "The PIN may contain digits only.";
		public const string CPFailedPack = "Your credentials could not be prepared for sign-in.";
	}
}
