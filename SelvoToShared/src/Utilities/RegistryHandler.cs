/*
 * Helpers over Microsoft.Win32 registry keys, each opening a subkey beneath a caller-supplied key.
 * Readers log and swallow exceptions, returning false, an empty list or null when the subkey or
 * value is missing. AddKey and AddItem open the subkey for writing and create it when absent; the
 * delete helpers do nothing for a missing subkey but don't catch exceptions.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelvoToShared.Utilities
{
	public class RegistryHandler : IRegistryHandler
	{
		/// <summary>
		/// Returns true only when the subkey opens and holds a value called name that isn't null.
		/// </summary>
		public bool SubKeyExists(RegistryKey key, string subkey, string name)
		{
			try
			{
				using (var reg = key.OpenSubKey(subkey))
				{
					if (reg == null)
					{
						return false;
					}

					return reg.GetValue(name, null) != null;
				}
			}
			catch (Exception e)
			{
				Logger.Write(e.ToString());
				return false;
			}
		}

		public List<string> GetKeyValuesName(RegistryKey key, string subkey)
		{
			RegistryKey reg = null;

			try
			{
				reg = key.OpenSubKey(subkey);
				if (reg == null)
				{
					return new List<string>();
				}

				return reg.GetValueNames().ToList();
			}
			catch (Exception e)
			{
				Logger.Write(e.ToString());
				return new List<string>();
			}
			finally
			{
				reg?.Close();
				reg?.Dispose();
			}
		}

		public string GetKeyValue(RegistryKey key, string subkey, string name)
		{
			RegistryKey reg = null;

			try
			{
				reg = key.OpenSubKey(subkey);
				if (reg == null)
				{
					return null;
				}

				var keys = reg.GetValueNames();
				// A null name reads the subkey's default value without a check; otherwise the name
				// must match a value name ignoring case. If the default value is absent, ToString
				// throws and the catch returns null.
				if (name == null || keys.Any(x => x.Equals(name, StringComparison.OrdinalIgnoreCase)))
				{
					return reg.GetValue(name).ToString();
				}

				Logger.Write($"key {name} does not exist");
				return null;
			}
			catch (Exception e)
			{
				Logger.Write(e.ToString());
				return null;
			}
			finally
			{
				reg?.Close();
				reg?.Dispose();
			}
		}

		public void AddKey(RegistryKey key, string subkey, string name, string value)
		{
			RegistryKey reg = null;
			try
			{
				reg = key.OpenSubKey(subkey, true);
				if (reg == null)
				{
					reg = key.CreateSubKey(subkey);
				}

				if (reg != null)
				{
					reg.SetValue(name, value);
					reg.Close();
				}
			}
			catch (Exception e)
			{
				Logger.Write(e.ToString());
			}
			finally
			{
				reg?.Close();
				reg?.Dispose();
			}
		}

		public void DeleteKey(RegistryKey key, string subkey)
		{
			using (var reg = key.OpenSubKey(subkey))
			{
				if (reg != null)
				{
					// The opened handle only tests existence and is released before
					// DeleteSubKeyTree; passing false means a missing subkey doesn't throw.
					reg.Dispose();
					key.DeleteSubKeyTree(subkey, false);
				}
			}
		}

		public void DeleteItem(RegistryKey key, string subkey, string item)
		{
			using (var reg = key.OpenSubKey(subkey, true))
			{
				if (reg != null && reg.GetValueNames().ToList().Contains(item))
				{
					reg.DeleteValue(item);
				}
			}
		}

		public void AddSubKey(RegistryKey key, string subkey)
		{
			if (key != null)
			{
				key.CreateSubKey(subkey)?.Dispose();
				// The caller's key is disposed here too, so it must not be used after this call.
				key?.Dispose();
			}
		}

		public void AddItem(RegistryKey key, string subkey, string name, string value)
		{
			RegistryKey reg = null;
			try
			{
				reg = key.OpenSubKey(subkey, true);
				if (reg == null)
				{
					reg = key.CreateSubKey(subkey);
				}

				if (reg != null)
				{
					// An existing value with the same name in any casing is deleted first, then
					// the value is written as a string.
					if (reg.GetValueNames().Any(x => x.Equals(name, StringComparison.OrdinalIgnoreCase)))
					{
						reg.DeleteValue(name);
					}

					reg.SetValue(name, value);
					reg.Close();
				}
			}
			catch (Exception e)
			{
				Logger.Write(e.ToString());
			}
			finally
			{
				reg?.Close();
				reg?.Dispose();
			}
		}
	}
}
