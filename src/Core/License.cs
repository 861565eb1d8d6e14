using System.Diagnostics.CodeAnalysis;
using Belroto.Audit.Usage.Properties;

namespace Belroto.Audit.Usage.Core
{
	/// <summary>
	/// The license for the usage audit application
	/// </summary>
	class License
	{
		/// <summary>
		/// Constructor
		/// </summary>
		internal License ()
		{
			Reload ();
		}

		/// <summary>
		/// Reload the settings
		/// </summary>
		[MemberNotNull (nameof (serialNumber), nameof (serialKey), nameof (InvalidMessage))]
		internal void Reload ()
		{
			serialNumber = Settings.Default.SerialNumber;
			serialKey = Settings.Default.SerialKey;
			UpdateStatus ();
		}

		/// <summary>
		/// True if valid
		/// </summary>
		internal bool IsValid { get; private set; }

		/// <summary>
		/// Our license serial number
		/// </summary>
		internal string SerialNumber
		{
			get => serialNumber;
			set
			{
				// Every setter re-runs validation, so IsValid, InvalidMessage and ExpirationDate
				// always match the current number and key.
				serialNumber = value;
				UpdateStatus ();
			}
		}

		/// <summary>
		/// Our license serial key
		/// </summary>
		internal string SerialKey
		{
			get => serialKey;
			set
			{
				serialKey = value;
				UpdateStatus ();
			}
		}

		/// <summary>
		/// The message with respect to the license
		/// </summary>
		internal string InvalidMessage { get; private set; }

		/// <summary>
		/// Potential expiration date
		/// </summary>
		internal DateTime? ExpirationDate { get; private set; }

		/// <summary>
		/// Save our settings
		/// </summary>
		internal void Save ()
		{
			// The current values are written as they are, whether or not they are valid.
			Settings.Default.SerialNumber = serialNumber;
			Settings.Default.SerialKey = serialKey;

			Settings.Default.Save ();
		}

		private string serialNumber, serialKey;

		/// <summary>
		/// Update our validity
		/// </summary>
		[MemberNotNull (nameof (InvalidMessage))]
		private void UpdateStatus ()
		{
			// State is reset first, so a failed check never keeps an earlier valid status or
			// expiry date.
			IsValid = false;
			ExpirationDate = null;
			InvalidMessage = "";

			if (string.IsNullOrWhiteSpace (serialNumber) || string.IsNullOrWhiteSpace (serialKey))
			{
				InvalidMessage = "Missing serial number/key";
				return;
			}

			// The result is INVALID unless the hash, product and minimum key version all match.
			var status = Serkey.VerifyKey (8116, 1, serialNumber, serialKey);
			switch (status.Status)
			{
				case Serkey.KeyStatus.EStatus.EXPIRED:
					InvalidMessage = "The serial key has expired";
					break;

				case Serkey.KeyStatus.EStatus.INVALID:
					InvalidMessage = "The serial key is not valid";
					break;

				case Serkey.KeyStatus.EStatus.VALID:
					IsValid = true;
					ExpirationDate = status.Expiry;
					break;
			}
		}

		/// <summary>
		/// Class Serkey - Contains helper functions / classes for key validation.
		/// </summary>
		class Serkey
		{
			private Serkey () { }

			/// <summary>
			/// Normalize an entered key to the format used
			/// </summary>
			private static string NormalizeKey (string key)
			{
				var sb = new System.Text.StringBuilder ();

				for (int i = 0; i < key.Length; i++)
				{
					// Dashes are dropped and letters are uppercased. Some digits are mapped to
					// letters, so for example '0' and 'O' give the same key.
					char c = char.ToUpper (key[i]);

					if (c == '-')
						continue;
					else if (c == '0') c = 'O';
					else if (c == '1') c = 'I';
					else if (c == '5') c = 'S';
					else if (c == '9') c = '5';

					sb.Append (c);
				}

				return sb.ToString ();
			}

			/// <summary>
			/// Convert a string to a binary key byte array.
			/// </summary>
			/// <param name="key"></param>
			/// <returns></returns>
			private static short[] TextToBin (string key)
			{
				// Each character adds 5 bits, filled low bit first into 8-bit entries. Decoding
				// stops once all 10 entries are full, so characters after the 16th are ignored. A
				// shorter key leaves the remaining entries at zero.
				short[] binKey = new short[BINKEYSIZE];

				for (int i = 0; i < BINKEYSIZE; i++)
				{
					binKey[i] = 0;
				}

				int byteMask = 0x01;
				int byteNumber = 0;
				short charValue = 0;
				int bitstring;

				for (int i = 0; i < key.Length; i++)
				{
					charValue = (byte)char.ToUpper (key[i]);

					if (charValue == '9')
						charValue = 53;

					if ('A' <= charValue && charValue <= 'Z')
					{
						charValue -= 65;
					}
					else
					{
						charValue -= 24;
					}

					bitstring = 0x01;
					for (int j = 0; j < 5; j++)
					{
						binKey[byteNumber] = (short)(binKey[byteNumber] | ((charValue & bitstring) == 0 ? 0 : byteMask));
						bitstring = (bitstring << 1);
						byteMask <<= 1;

						if (byteMask == 0x0100)
						{
							byteMask = 0x01;
							byteNumber++;

							if (byteNumber == BINKEYSIZE)
							{
								i = key.Length;
								break;
							}
						}
					}
				}

				return binKey;
			}

			/// <summary>
			/// Hash a serial string
			/// </summary>
			/// <returns></returns>
			static short HashText (string serial)
			{
				short hash = 0;

				for (int i = 0; i < serial.Length; i++)
				{
					// Each character's code mod 32 is multiplied by 33i+1 and XORed in. For
					// example, 'A' (65) at index 0 adds 1.
					hash ^= (short)((((serial[i] % 32) * ((33 * i) + 1))) & 0xFFFF);
				}

				return hash;
			}

			/// <summary>
			/// Verify a given serial number and key against product and information
			/// </summary>
			/// <param name="productNo"></param>
			/// <param name="keyVersion"></param>
			/// <param name="serial"></param>
			/// <param name="key"></param>
			/// <returns></returns>
			internal static KeyStatus VerifyKey (int productNo, int keyVersion, string serial, string key)
			{
				key = NormalizeKey (key);
				KeyData eslKeyData = new KeyData (TextToBin (key));
				KeyStatus eslKeyStatus = new KeyStatus ();

				if (HashText (serial) != eslKeyData.Hash)
				{
					return eslKeyStatus; //invalid serkey
				}

				if (eslKeyData.Version < keyVersion)
				{
					return eslKeyStatus; //invalid serkey
				}

				if (productNo != eslKeyData.Product)
				{
					return eslKeyStatus; //invalid serkey
				}

				eslKeyStatus.Functionality = eslKeyData.Functionality;
				var d = ExpiryToDate (eslKeyData.Expiry);
				eslKeyStatus.Expiry = d;
				// A key whose expiry date is today still counts as valid.
				if (d.HasValue && d.Value < DateTime.Today)
				{
					eslKeyStatus.Status = KeyStatus.EStatus.EXPIRED;
				}
				else
					eslKeyStatus.Status = KeyStatus.EStatus.VALID;

				return eslKeyStatus;
			}

			internal class KeyStatus
			{
				internal KeyStatus ()
				{
					Status = EStatus.INVALID;
				}

				public enum EStatus { VALID, EXPIRED, INVALID };

				public EStatus Status { get; set; }
				public DateTime? Expiry { get; set; }
				public int Functionality { get; set; }
			};

			const int SERMAXEXPIRY = 31488;
			const int BINKEYSIZE = 10;

			static DateTime? ExpiryToDate (int expiry)
			{
				if (SERMAXEXPIRY == expiry)
				{
					// Never expire
					return null;
				}

				// The day is expiry mod 32. The remainder gives the month (0 becomes 12) and a
				// year offset. For example, 100 gives day 4, month 3, offset 0, which is 4 March
				// 1994.
				int day = expiry % 32;
				expiry /= 32;
				int month = expiry % 12;
				if (0 == month)
				{
					month = 12;
				}
				expiry = (expiry - month) / 12;
				return new DateTime (1994 + expiry, month, day, 0, 0, 0, DateTimeKind.Local);
			}

			class KeyData
			{
				internal KeyData (short[] binKey)
				{
					// Decoding works in place and in order, because each step's mask depends on
					// the previous raw entry and its index.
					short randomizer = 73;
					for (int i = 0; i < binKey.Length; i++)
					{
						short c = binKey[i];
						binKey[i] = (short)((binKey[i] ^ randomizer) & 0xFF);
						randomizer = (short)((randomizer ^ ((c + 1) * i)) & 0xFF);
					}

					// Each field is a little-endian pair of entries. The hash uses entries 0 and
					// 9.
					Functionality = binKey[1] + 256 * binKey[2];
					Version = binKey[3] + 256 * binKey[4];
					Product = binKey[5] + 256 * binKey[6];
					Expiry = binKey[7] + 256 * binKey[8];
					Hash = binKey[0] + 256 * binKey[9];
				}

				internal int Product { get; set; }
				internal int Version { get; set; }
				internal int Expiry { get; set; }
				internal int Functionality { get; set; }
				internal int Hash { get; set; }
			}
		}
	}
}
