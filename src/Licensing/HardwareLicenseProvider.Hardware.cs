/*
 * Turns hardware identifiers into a formatted machine key and a license name, and adds helpers for
 * files, WMI queries and RSA signature checks. BuildMachineKey picks an identifier from a fallback
 * chain, appends a decrypted suffix, optionally puts KeyString in front, encrypts the result with
 * EncryptToBase64 and reshapes a slice of it into a separated key. FormatLicenseKey builds a value
 * the same way from a different decrypted seed. The hardware getters share static cache fields
 * guarded by *Loaded flags, so each WMI lookup runs at most once per process, even when it fails.
 * MacAddressTable is filled by GetMacAddress and read by HasMacAddress, and BlockedKeys is read by
 * IsBlocked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Decryption;

namespace Licensing
{
	internal partial class HardwareLicenseProvider : LicenseProvider
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string EncryptToBase64(string value)
		{
			// Key and IV are fixed, so the same input always gives the same Base64 text, which the
			// key formatters depend on.
			byte[] key = Encoding.ASCII.GetBytes("YOUR_32_BYTE_ENCRYPTION_KEY_HERE");
			byte[] rgbIV = Encoding.ASCII.GetBytes("YOUR_16_BYTE_IV!");
			SymmetricAlgorithm symmetricAlgorithm = new RijndaelManaged();
			symmetricAlgorithm.Mode = CipherMode.CBC;
			// The default Rijndael block size is 128 bits with PKCS7 padding, so the ciphertext is
			// a whole number of 16-byte blocks, and an empty input still yields one block (24
			// Base64 characters).
			ICryptoTransform transform = symmetricAlgorithm.CreateEncryptor(key, rgbIV);
			MemoryStream memoryStream = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
			// The plaintext is UTF-16, so "AB" is 4 bytes, padded to one 16-byte block and encoded
			// as 24 Base64 characters.
			byte[] bytes = Encoding.Unicode.GetBytes(value);
			cryptoStream.Write(bytes, 0, bytes.Length);
			// FlushFinalBlock writes the last padded block, and it must run before ToArray or the
			// final block would be missing from the output.
			cryptoStream.FlushFinalBlock();
			byte[] array = memoryStream.ToArray();
			memoryStream.Close();
			cryptoStream.Close();
			return Convert.ToBase64String(array);
		}

		/// <summary>
		/// When store is true, this also rebuilds MachineKey as a side effect and saves the result
		/// in LicenseName, and KeyString is put in front of the seed. When store is false, the
		/// method returns the value computed from the seed alone.
		/// </summary>
		internal static string FormatLicenseKey(bool store)
		{
			if (store)
			{
				BuildMachineKey();
			}
			string text = ResourceDecryptor.DecryptString(724);
			if (store && KeyString.Length > 0)
			{
				text = KeyString + text;
			}
			text = EncryptToBase64(text);
			// Base64 characters are ASCII, so in UTF-16 every second byte is zero and the 16 bytes
			// read below cover only the first 8 Base64 characters.
			byte[] bytes = Encoding.Unicode.GetBytes(text);
			text = "";
			for (int i = 0; i < 16; i++)
			{
				text += bytes[i].ToString(ResourceDecryptor.DecryptString(708));
			}
			text = ResourceDecryptor.DecryptString(728) + text + ResourceDecryptor.DecryptString(732);
			// Each insert position is counted in the string already changed by the inserts before
			// it, so these four calls must keep their order.
			text = text.Insert(9, ResourceDecryptor.DecryptString(368));
			text = text.Insert(14, ResourceDecryptor.DecryptString(368));
			text = text.Insert(19, ResourceDecryptor.DecryptString(368));
			text = text.Insert(24, ResourceDecryptor.DecryptString(368));
			if (store)
			{
				LicenseName = text;
			}
			return text;
		}

		/// <summary>
		/// The source order is CachedMachineId if it has at least 29 characters, then
		/// GetHardwareId, GetProductId and GetSerialNumber. An empty string from one source is kept
		/// as is, and only an exception moves on to the next source.
		/// </summary>
		internal static string BuildMachineKey()
		{
			MachineKey = "";
			if (CachedMachineId != null && CachedMachineId.Length >= 29)
			{
				MachineKey = CachedMachineId;
			}
			else
			{
				try
				{
					MachineKey = GetHardwareId();
				}
				catch
				{
					try
					{
						MachineKey = GetProductId();
					}
					catch
					{
						try
						{
							MachineKey = GetSerialNumber();
						}
						catch
						{
							MachineKey = "";
						}
					}
				}
			}
			// The suffix is added before KeyString goes in front, so the encrypted text is
			// KeyString + identifier + suffix.
			MachineKey += ResourceDecryptor.DecryptString(736);
			if (KeyString.Length > 0)
			{
				MachineKey = KeyString + MachineKey;
			}
			// From here the steps match FormatLicenseKey, so both values share the same shape, and
			// a change to one should be made to the other.
			MachineKey = EncryptToBase64(MachineKey);
			byte[] bytes = Encoding.Unicode.GetBytes(MachineKey);
			MachineKey = "";
			for (int i = 0; i < 16; i++)
			{
				MachineKey += bytes[i].ToString(ResourceDecryptor.DecryptString(708));
			}
			MachineKey = ResourceDecryptor.DecryptString(728) + MachineKey + ResourceDecryptor.DecryptString(732);
			MachineKey = MachineKey.Insert(9, ResourceDecryptor.DecryptString(368));
			MachineKey = MachineKey.Insert(14, ResourceDecryptor.DecryptString(368));
			MachineKey = MachineKey.Insert(19, ResourceDecryptor.DecryptString(368));
			MachineKey = MachineKey.Insert(24, ResourceDecryptor.DecryptString(368));
			return MachineKey;
		}

		/// <summary>
		/// Any exception becomes 0, so a return of 0 does not tell a failed write apart from an
		/// empty one.
		/// </summary>
		internal static uint SafeWriteFile(string filePath, string streamName, string content)
		{
			try
			{
				return WriteSharedData(content, filePath, streamName);
			}
			catch
			{
				return 0u;
			}
		}

		/// <summary>
		/// ReadSharedText throws when the handle cannot be opened, and this wrapper turns that and
		/// any other error into an empty string.
		/// </summary>
		internal static string SafeReadFile(string filePath, string streamName)
		{
			try
			{
				return ReadSharedText(filePath, streamName);
			}
			catch
			{
				return "";
			}
		}

		internal static RsaSignatureVerifier CreateVerifier(string xml, int keySize)
		{
			RsaSignatureVerifier verifier = new RsaSignatureVerifier(keySize);
			verifier.FromXmlString(xml);
			return verifier;
		}

		internal static bool VerifySignature(RsaSignatureVerifier verifier, byte[] data, byte[] signature)
		{
			return verifier.VerifySha1Signature(data, signature);
		}

		internal static byte[] ReadAllBytes(string path)
		{
			byte[] array;
			// FileShare.Read lets other readers keep the file open while it is read here.
			using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				int num = 0;
				long length = fileStream.Length;
				int i = (int)length;
				array = new byte[i];
				// Read may return fewer bytes than asked for, so the loop moves the offset forward
				// until the whole length is filled.
				while (i > 0)
				{
					int num2 = fileStream.Read(array, num, i);
					num += num2;
					i -= num2;
				}
			}
			return array;
		}

		public static void WriteAllBytes(string path, byte[] data)
		{
			// FileMode.Create truncates an existing file or creates a new one.
			using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
			{
				fileStream.Write(data, 0, data.Length);
			}
		}

		private static string ReadSharedText(string filePath, string streamName)
		{
			// The path is the file path joined to the stream name by a decrypted separator. A
			// result of uint.MaxValue is treated as failure and reported by throwing the path.
			uint num = CreateFile(filePath + ResourceDecryptor.DecryptString(316) + streamName, 2147483648u, 1u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
			if (num != uint.MaxValue)
			{
				uint num2 = GetFileSize(num, IntPtr.Zero);
				byte[] array = new byte[num2];
				uint lpNumberOfBytesRead = 0u;
				ReadFile(num, array, num2, ref lpNumberOfBytesRead, IntPtr.Zero);
				CloseHandle(num);
				// The bytes are decoded as ASCII, so the text only round-trips if WriteSharedData
				// wrote ASCII.
				return Encoding.ASCII.GetString(array, 0, array.Length);
			}
			throw new Exception(filePath);
		}

		private static uint WriteSharedData(string content, string filePath, string streamName)
		{
			uint lpNumberOfBytesWritten = 0u;
			// Encoding.ASCII replaces characters outside ASCII with '?', so the stored text can
			// differ from content.
			byte[] bytes = Encoding.ASCII.GetBytes(content);
			uint hFile = CreateFile(filePath + ResourceDecryptor.DecryptString(316) + streamName, 1073741824u, 2u, IntPtr.Zero, 2u, 0u, IntPtr.Zero);
			bool flag = WriteFile(hFile, bytes, (uint)bytes.Length, ref lpNumberOfBytesWritten, IntPtr.Zero);
			CloseHandle(hFile);
			// A failed WriteFile returns 33, and any other outcome returns the byte count written.
			if (!flag)
			{
				return 33u;
			}
			return lpNumberOfBytesWritten;
		}

		private static string GetSerialNumber()
		{
			// The flag is set after the attempt even when WMI fails, so a failure is cached and
			// not retried.
			if (!SerialNumberLoaded)
			{
				try
				{
					string text = string.Empty;
					_ = string.Empty;
					ManagementClass managementClass = new ManagementClass(ResourceDecryptor.DecryptString(740));
					ManagementObjectCollection instances = managementClass.GetInstances();
					foreach (ManagementObject item in instances)
					{
						if (!(text == string.Empty))
						{
							continue;
						}
						try
						{
							// A property that is null or missing throws here, and the catch below
							// moves on to the next instance.
							text = item.Properties[ResourceDecryptor.DecryptString(744)].Value.ToString();
							if (text.Length == 0)
							{
								text = string.Empty;
							}
							else
							{
								break;
							}
						}
						catch
						{
						}
					}
					CachedSerialNumber = text;
				}
				catch
				{
				}
				SerialNumberLoaded = true;
			}
			if (CachedSerialNumber == string.Empty)
			{
				CachedSerialNumber = "";
			}
			return CachedSerialNumber;
		}

		private static string GetHardwareId()
		{
			// The flag is set before the query, so a second call returns the cached value even if
			// the first call threw.
			if (!HardwareIdLoaded)
			{
				HardwareIdLoaded = true;
				try
				{
					ManagementObjectCollection managementObjectCollection = GetWmiInstances(ResourceDecryptor.DecryptString(748));
					// The three values each come from the first instance that yields that
					// property, joined with no separator.
					CachedHardwareId = GetFirstPropertyValue(managementObjectCollection, ResourceDecryptor.DecryptString(752)) + GetFirstPropertyValue(managementObjectCollection, ResourceDecryptor.DecryptString(756)) + GetFirstPropertyValue(managementObjectCollection, ResourceDecryptor.DecryptString(760));
				}
				catch
				{
				}
				if (CachedHardwareId == string.Empty)
				{
					CachedHardwareId = "";
				}
			}
			return CachedHardwareId;
		}

		private static string GetDiskSerial()
		{
			if (!DiskSerialLoaded)
			{
				try
				{
					// WMI is queried only when GetSmbiosIdentifier returns an empty string.
					string text = GetSmbiosIdentifier();
					if (text.Length == 0)
					{
						text = string.Empty;
						ManagementClass managementClass = new ManagementClass(ResourceDecryptor.DecryptString(764));
						ManagementObjectCollection instances = managementClass.GetInstances();
						foreach (ManagementObject item in instances)
						{
							if (!(text == string.Empty))
							{
								break;
							}
							try
							{
								// The instance must have the boolean property set to true and a
								// non-empty second property. A cast error or null value is caught
								// and that instance is skipped.
								if (item[ResourceDecryptor.DecryptString(768)] != null && (bool)item[ResourceDecryptor.DecryptString(768)] && item[ResourceDecryptor.DecryptString(772)] != null && item[ResourceDecryptor.DecryptString(772)].ToString().Length > 0)
								{
									text = item[ResourceDecryptor.DecryptString(772)].ToString().ToUpper();
									// The value is upper-cased and the decrypted separator string
									// removed, so different spellings of the same serial give one
									// value.
									text = text.Replace(ResourceDecryptor.DecryptString(316), "");
								}
							}
							catch
							{
							}
						}
					}
					CachedDiskSerial = text;
				}
				catch
				{
				}
				DiskSerialLoaded = true;
			}
			if (CachedDiskSerial == string.Empty)
			{
				CachedDiskSerial = "";
			}
			return CachedDiskSerial;
		}

		/// <summary>
		/// Looks up a key built by GetMacAddress from the MD5 of a formatted adapter address, so it
		/// only finds entries after GetMacAddress has run.
		/// </summary>
		internal static bool HasMacAddress(string key)
		{
			if (MacAddressTable.Contains(key))
			{
				return true;
			}
			return false;
		}

		private static string GetMacAddress()
		{
			if (!MacAddressLoaded)
			{
				try
				{
					List<string> list = new List<string>();
					// Collects adapter addresses from WMI whose filter property contains a
					// decrypted marker, with the separator removed so they can be compared with
					// raw hardware addresses.
					ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(ResourceDecryptor.DecryptString(776));
					foreach (ManagementObject item in managementObjectSearcher.Get())
					{
						if (item[ResourceDecryptor.DecryptString(780)].ToString().Contains(ResourceDecryptor.DecryptString(784)))
						{
							string item2 = item[ResourceDecryptor.DecryptString(788)].ToString().Replace(ResourceDecryptor.DecryptString(316), "");
							list.Add(item2);
						}
					}
					string text = "";
					int num = int.MaxValue;
					string text2 = "";
					NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
					foreach (NetworkInterface networkInterface in allNetworkInterfaces)
					{
						if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet || networkInterface.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx || networkInterface.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT)
						{
							if (!networkInterface.Supports(NetworkInterfaceComponent.IPv4))
							{
								continue;
							}
							// PhysicalAddress.ToString gives uppercase hex digits with no
							// separators.
							string text3 = networkInterface.GetPhysicalAddress().ToString();
							try
							{
								if (text3 != null && text3.Length > 0)
								{
									text2 = "";
									if (text3.Length > 0)
									{
										// For "001A2B3C4D5E" the loop makes 6 pairs, with the
										// separator placed only between pairs, and an odd trailing
										// character is dropped.
										for (int j = 0; j < text3.Length / 2; j++)
										{
											if (j > 0)
											{
												text2 += ResourceDecryptor.DecryptString(368);
											}
											text2 += text3.Substring(j * 2, 2);
										}
										byte[] array = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text2));
										// The table key is two of the MD5 bytes (indexes 3 and
										// 11), each formatted with the decrypted format string. If
										// Add throws, for example on a repeated key, the catch
										// below skips that adapter.
										string text4 = array[3].ToString(ResourceDecryptor.DecryptString(708));
										text4 += array[11].ToString(ResourceDecryptor.DecryptString(708));
										MacAddressTable.Add(text4, text4);
									}
								}
							}
							catch
							{
							}
							if (list.Contains(text3))
							{
								IPv4InterfaceProperties iPv4Properties = networkInterface.GetIPProperties().GetIPv4Properties();
								// Of the adapters also listed by WMI, the one with the lowest IPv4
								// index wins, so indexes 7 and 3 give the adapter with index 3.
								if (iPv4Properties != null && iPv4Properties.Index < num)
								{
									num = iPv4Properties.Index;
									text = text3;
								}
							}
						}
					}
					text2 = "";
					if (text.Length > 0)
					{
						for (int k = 0; k < text.Length / 2; k++)
						{
							if (k > 0)
							{
								text2 += ResourceDecryptor.DecryptString(368);
							}
							text2 += text.Substring(k * 2, 2);
						}
						CachedMacAddress = text2;
					}
					else
					{
						// With no matching adapter, or on any error, the disk serial is used in
						// place of an address.
						CachedMacAddress = GetDiskSerial();
					}
				}
				catch
				{
					CachedMacAddress = GetDiskSerial();
				}
				MacAddressLoaded = true;
				if (CachedMacAddress == string.Empty)
				{
					CachedMacAddress = "";
				}
			}
			return CachedMacAddress;
		}

		/// <summary>
		/// Returns the first instance's property that converts to a string without throwing. A null
		/// value throws inside and moves on to the next instance, and any failure gives "".
		/// </summary>
		internal static string GetWmiProperty(string className, string propertyName)
		{
			string text = "";
			try
			{
				ManagementClass managementClass = new ManagementClass(className);
				ManagementObjectCollection instances = managementClass.GetInstances();
				foreach (ManagementObject item in instances)
				{
					if (!(text == ""))
					{
						continue;
					}
					try
					{
						text = item[propertyName].ToString();
						break;
					}
					catch
					{
						text = "";
					}
				}
			}
			catch
			{
				text = "";
			}
			return text;
		}

		/// <summary>
		/// Works like GetWmiProperty on an existing collection, so several properties can be read
		/// from one query.
		/// </summary>
		internal static string GetFirstPropertyValue(ManagementObjectCollection collection, string propertyName)
		{
			string text = "";
			try
			{
				foreach (ManagementObject item in collection)
				{
					if (!(text == ""))
					{
						continue;
					}
					try
					{
						text = item[propertyName].ToString();
						break;
					}
					catch
					{
						text = "";
					}
				}
			}
			catch
			{
				text = "";
			}
			return text;
		}

		/// <summary>
		/// There is no catch here, so callers must handle WMI errors themselves.
		/// </summary>
		internal static ManagementObjectCollection GetWmiInstances(string className)
		{
			ManagementClass managementClass = new ManagementClass(className);
			return managementClass.GetInstances();
		}

		private static string GetBoardId()
		{
			if (!BoardIdLoaded)
			{
				try
				{
					BoardIdLoaded = true;
					ManagementObjectCollection managementObjectCollection = GetWmiInstances(ResourceDecryptor.DecryptString(792));
					// Four properties of the first usable instances are joined with no separator,
					// and on any error the value is "".
					CachedBoardId = GetFirstPropertyValue(managementObjectCollection, ResourceDecryptor.DecryptString(756)) + GetFirstPropertyValue(managementObjectCollection, ResourceDecryptor.DecryptString(796)) + GetFirstPropertyValue(managementObjectCollection, ResourceDecryptor.DecryptString(800)) + GetFirstPropertyValue(managementObjectCollection, ResourceDecryptor.DecryptString(804));
				}
				catch
				{
					CachedBoardId = "";
				}
			}
			return CachedBoardId;
		}

		private static string GetUuid()
		{
			if (!UuidLoaded)
			{
				try
				{
					UuidLoaded = true;
					CachedUuid = GetWmiProperty(ResourceDecryptor.DecryptString(808), ResourceDecryptor.DecryptString(760));
				}
				catch
				{
					CachedUuid = "";
				}
			}
			return CachedUuid;
		}

		private static string GetProductId()
		{
			// Only the flag decides the early return, so an empty cached result is returned
			// without querying again.
			if (ProductIdLoaded)
			{
				return CachedProductId;
			}
			ProductIdLoaded = true;
			CachedProductId = "";
			try
			{
				ArrayList arrayList = new ArrayList();
				ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(ResourceDecryptor.DecryptString(812));
				foreach (ManagementObject item in managementObjectSearcher.Get())
				{
					// Keeps the identifier of each object whose status property is non-null and
					// not one of two excluded decrypted values.
					if (item[ResourceDecryptor.DecryptString(816)] != null && item[ResourceDecryptor.DecryptString(820)] != null && item[ResourceDecryptor.DecryptString(820)].ToString() != ResourceDecryptor.DecryptString(824) && item[ResourceDecryptor.DecryptString(820)].ToString() != ResourceDecryptor.DecryptString(828))
					{
						arrayList.Add(item[ResourceDecryptor.DecryptString(816)].ToString());
					}
				}
				managementObjectSearcher = new ManagementObjectSearcher(ResourceDecryptor.DecryptString(832));
				ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();
				// The second collection is enumerated again for each kept identifier, and the
				// first match with a usable value wins.
				foreach (string item2 in arrayList)
				{
					foreach (ManagementObject item3 in managementObjectCollection)
					{
						if (item3[ResourceDecryptor.DecryptString(836)] == null)
						{
							continue;
						}
						string text = item3[ResourceDecryptor.DecryptString(836)].ToString();
						if (!(text == item2) || item3[ResourceDecryptor.DecryptString(760)] == null)
						{
							continue;
						}
						object obj = item3[ResourceDecryptor.DecryptString(760)];
						// A matching value that is empty or starts with U+001F ends the inner
						// search, and the next kept identifier is tried.
						if (obj == null || obj.ToString() == string.Empty || obj.ToString()[0] == Convert.ToChar(31))
						{
							break;
						}
						CachedProductId = obj.ToString().Trim();
						return CachedProductId;
					}
				}
			}
			catch
			{
				CachedProductId = "";
			}
			// CachedProductId is "" on every path that reaches here, so this matches the cached
			// value.
			return "";
		}

		/// <summary>
		/// This is a plain membership test, and a key counts as blocked only if it is stored in
		/// BlockedKeys exactly.
		/// </summary>
		internal static bool IsBlocked(string key)
		{
			if (BlockedKeys.Contains(key))
			{
				return true;
			}
			return false;
		}
	}
}
