using Org.BouncyCastle.Crypto.Digests;
using System.Text;

namespace SelvoToShared
{
	public static class Ext
	{
		/// <summary>
		/// The MD4 hash of the password's UTF-16LE bytes, the NT hash of the password.
		/// </summary>
		public static byte[] MD4(string password)
		{
			var data = Encoding.Unicode.GetBytes(password);
			var digest = new MD4Digest();
			digest.BlockUpdate(data, 0, data.Length);
			var hash = new byte[digest.GetDigestSize()];
			digest.DoFinal(hash, 0);
			return hash;
		}
	}
}
