/*
 * Checks a new PIN against its confirmation, against a length range read from the local machine's
 * PIN-complexity policy, and against an optional digits-only rule. It returns the message of the
 * first check that fails.
 */
using Microsoft.Win32;
using SelvoToShared.Utilities;
using System.Linq;

namespace SelvoToShared.Win32
{
	/// <summary>
	/// Checks a new PIN against its confirmation and the Windows PIN-complexity policy.
	/// </summary>
	public class PinValidator
	{
		private const string PIN_COMPLEXITY_KEY = @"SOFTWARE\Policies\Microsoft\PassportForWork\PINComplexity";
		private const int DEFAULT_MINIMUM_LENGTH = 4;
		private const int DEFAULT_MAXIMUM_LENGTH = 127;

		private readonly IRegistryHandler registryHandler;
		private readonly bool digitsOnly;

		/// <param name="digitsOnly">Whether a PIN may hold digits only.</param>
		public PinValidator(IRegistryHandler registryHandler, bool digitsOnly)
		{
			this.registryHandler = registryHandler;
			this.digitsOnly = digitsOnly;
		}

		public bool Validate(string pin, string pinConfirm, out string error)
		{
			// The policy is read on every call, so a changed policy applies at once; a missing or
			// unparsable value falls back to 4 and 127.
			var minimumLength = ReadPolicy("MinimumPINLength", DEFAULT_MINIMUM_LENGTH);
			var maximumLength = ReadPolicy("MaximumPINLength", DEFAULT_MAXIMUM_LENGTH);

			// Null or empty is caught first, so the length checks below never read a null pin.
			if (string.IsNullOrEmpty(pin))
			{
				error = Language.ErrorPinEmpty;
			}
			else if (pin != pinConfirm)
			{
				error = Language.ErrorPinMismatch;
			}
			else if (pin.Length < minimumLength)
			{
				error = Language.ErrorPinTooShort;
			}
			else if (pin.Length > maximumLength)
			{
				error = Language.ErrorPinTooLong;
			}
			else if (digitsOnly && !pin.All(char.IsDigit))
			{
				error = Language.ErrorPinDigitsOnly;
			}
			else
			{
				error = "";
				return true;
			}

			return false;
		}

		private int ReadPolicy(string name, int defaultValue)
		{
			var value = registryHandler.GetKeyValue(Registry.LocalMachine, PIN_COMPLEXITY_KEY, name);
			// A stored "6" gives 6, while null or "six" gives the default.
			return int.TryParse(value, out var result) ? result : defaultValue;
		}
	}
}
