/*
 * A local account that Load finds by name; the password and PIN methods then act on that account
 * and report failures through their out strings.
 */
namespace SelvoToShared.Win32
{
	public interface IWindowsUser
	{
		string Password { get; set; }

		string PreferredUsername { get; }

		bool Load(string username, string fullName);

		void SetPassword(string password);

		bool ValidatePassword(string password, out string error);

		bool ValidatePin(string pin, string pinConfirm, out string error);

		bool SetPIN(string password, string pin, out string error);

		bool ResetPIN(string password, string pin, out string message);
	}
}
