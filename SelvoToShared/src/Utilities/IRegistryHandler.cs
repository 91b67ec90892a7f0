/*
 * Registry reads and writes under a given root key and subkey path. Callers such as PinValidator
 * and WindowsUser go through it instead of the registry directly. GetKeyValue returns a string
 * that callers parse themselves.
 */
using Microsoft.Win32;
using System.Collections.Generic;

namespace SelvoToShared.Utilities
{
	public interface IRegistryHandler
	{
		bool SubKeyExists(RegistryKey key, string subkey, string name);

		List<string> GetKeyValuesName(RegistryKey key, string subkey);

		string GetKeyValue(RegistryKey key, string subkey, string name);

		void AddKey(RegistryKey key, string subkey, string name, string value);

		void DeleteKey(RegistryKey key, string subkey);

		void DeleteItem(RegistryKey key, string subkey, string item);

		void AddSubKey(RegistryKey key, string subkey);

		void AddItem(RegistryKey key, string subkey, string name, string value);
	}
}
