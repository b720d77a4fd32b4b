/*
 * Builds random identifiers from a fixed 60-character pool using a cryptographic random source;
 * New gives 12 characters.
 */
using System;
using System.Security.Cryptography;

namespace Diorama
{
	public static class GUIDUtils
	{
		const string Bigs = "ABCDEFGHIJKLMNOPQRSTUVWXY";
		const string Smalls = "abcdefghjlkmnopqrstuvwxyz";
		const string Numbers = "0123456789";

		static RandomNumberGenerator _random = RandomNumberGenerator.Create();
		static string _pool = Smalls + Bigs + Numbers;

		public static string New()
		{
			return Generate(12);
		}

		public static string Generate(int length)
		{
			char[] chars = new char[length];
			byte[] bytes = new byte[4];
			for (int i = 0; i < length; i++)
			{
				_random.GetBytes(bytes);
				// Each character takes four random bytes as an unsigned int modulo 60, e.g. 123 %
				// 60 = 3 picks 'd'.
				chars[i] = _pool[(int)(BitConverter.ToUInt32(bytes, 0) % (uint)_pool.Length)];
			}
			return new string(chars);
		}
	}
}
