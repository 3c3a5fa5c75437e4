/*
 * Provides helper routines for a license provider: reading text from an assembly's metadata
 * attributes, showing a message through a handler type found by attribute or through a message
 * box, resolving the entry executable's path, and building machine-bound keys. The three key
 * builders share KeyBuildLock and follow one scheme of six groups in a fixed order. Each group is
 * either two bytes from ComputeMD5 of a hardware identifier or, when that source is excluded, two
 * bytes from ComputeMD5 of the key text built so far; an excluded board group is a fixed string
 * instead. The builders differ in which identifiers feed the disk and extra groups and in which
 * cached string they consult (FirstText, SecondText or ThirdText). BuildLicenseKey chooses between
 * the B and C builders by comparing GetKeyMode with a fixed value, and FormatKeyFromCache rebuilds
 * a key from a cached string of at least 29 characters without querying hardware.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Decryption;

namespace Licensing
{
	internal partial class HardwareLicenseProvider : LicenseProvider
	{
		/// <summary>
		/// Compares attributeType with a series of type handles. A matching branch casts the first
		/// attribute of that type found on the assembly and returns its text. Two branches read the
		/// assembly name instead: one returns the version text and the other the simple name. No
		/// match returns an empty string, and so does any failure. For example, an assembly that
		/// lacks the attribute yields an empty array, the [0] index throws, and the catch turns
		/// that into an empty string.
		/// </summary>
		private string GetAssemblyInfo(Assembly assembly, Type attributeType)
		{
			try
			{
				if (attributeType == Type.GetTypeFromHandle(TypeHandles.e53w34m968awCm9P85taUZe(16777231)))
				{
					AssemblyCompanyAttribute assemblyCompanyAttribute = (AssemblyCompanyAttribute)assembly.GetCustomAttributes(attributeType, inherit: false)[0];
					return assemblyCompanyAttribute.Company.ToString();
				}
				if (attributeType == Type.GetTypeFromHandle(TypeHandles.e53w34m968awCm9P85taUZe(16777233)))
				{
					AssemblyCopyrightAttribute assemblyCopyrightAttribute = (AssemblyCopyrightAttribute)assembly.GetCustomAttributes(attributeType, inherit: false)[0];
					return assemblyCopyrightAttribute.Copyright.ToString();
				}
				if (attributeType == Type.GetTypeFromHandle(TypeHandles.e53w34m968awCm9P85taUZe(16777229)))
				{
					AssemblyDescriptionAttribute assemblyDescriptionAttribute = (AssemblyDescriptionAttribute)assembly.GetCustomAttributes(attributeType, inherit: false)[0];
					return assemblyDescriptionAttribute.Description.ToString();
				}
				if (attributeType == Type.GetTypeFromHandle(TypeHandles.e53w34m968awCm9P85taUZe(16777232)))
				{
					AssemblyProductAttribute assemblyProductAttribute = (AssemblyProductAttribute)assembly.GetCustomAttributes(attributeType, inherit: false)[0];
					return assemblyProductAttribute.Product.ToString();
				}
				if (attributeType == Type.GetTypeFromHandle(TypeHandles.e53w34m968awCm9P85taUZe(16777227)))
				{
					AssemblyTitleAttribute assemblyTitleAttribute = (AssemblyTitleAttribute)assembly.GetCustomAttributes(attributeType, inherit: false)[0];
					return assemblyTitleAttribute.Title.ToString();
				}
				if (attributeType == Type.GetTypeFromHandle(TypeHandles.e53w34m968awCm9P85taUZe(16777234)))
				{
					AssemblyTrademarkAttribute assemblyTrademarkAttribute = (AssemblyTrademarkAttribute)assembly.GetCustomAttributes(attributeType, inherit: false)[0];
					return assemblyTrademarkAttribute.Trademark.ToString();
				}
				if (attributeType == Type.GetTypeFromHandle(TypeHandles.e53w34m968awCm9P85taUZe(16777454)))
				{
					Version version = assembly.GetName().Version;
					// Version.ToString() gives the dotted form, and the two Replace calls strip
					// fixed substrings from it. An assembly name with no version gives a null
					// here, which throws and ends in the empty-string catch.
					return version.ToString().Replace(ResourceDecryptor.DecryptString(684), "").Replace(ResourceDecryptor.DecryptString(688), "");
				}
				if (attributeType == Type.GetTypeFromHandle(TypeHandles.e53w34m968awCm9P85taUZe(16777410)))
				{
					return assembly.GetName().Name;
				}
			}
			catch
			{
				return "";
			}
			return "";
		}

		/// <summary>
		/// Tries a custom display route first and falls back to a message box. Every stage is
		/// wrapped in its own try, and the outer catch swallows whatever escapes, so a failure to
		/// show the message does not reach the caller.
		/// </summary>
		internal static void ShowMessage(string message)
		{
			try
			{
				try
				{
					// Scans every type in the assembly that holds the type behind this handle,
					// looking for one decorated with an attribute whose full type name is AD.E3.
					Type[] types = Type.GetTypeFromHandle(TypeHandles.e53w34m968awCm9P85taUZe(33554468)).Assembly.GetTypes();
					for (int i = 0; i < types.Length; i++)
					{
						foreach (object attribute in types[i].GetCustomAttributes(inherit: false))
						{
							if (attribute.GetType().FullName == "AD.E3")
							{
								// Invokes a member by name on the first matching type, with a null
								// target and the message as its single argument. The method then
								// returns, so the message box below is skipped.
								types[i].InvokeMember(ResourceDecryptor.DecryptString(692), BindingFlags.InvokeMethod, null, null, new object[1] { message });
								return;
							}
						}
					}
				}
				catch
				{
				}
				// Reached when no attributed type was found or when the scan or invoke threw. The
				// empty catch above swallows that exception, so this fallback still runs.
				try
				{
					MessageBox.Show(message);
				}
				catch
				{
					// If the message box itself throws, the message is wrapped in fixed text and
					// handed to ReportError.
					ReportError(ResourceDecryptor.DecryptString(696) + message + ResourceDecryptor.DecryptString(700));
				}
			}
			catch
			{
			}
		}

		internal static void ReportError(string message)
		{
		}

		/// <summary>
		/// The path is resolved once and kept in EntryLocation. A failure returns an empty string
		/// and leaves EntryLocation null, so the next call tries again.
		/// </summary>
		private static string GetEntryLocation()
		{
			try
			{
				if (EntryLocation == null)
				{
					// GetEntryAssembly returns null when the managed code was loaded from an
					// unmanaged process. In that case the native module lookup supplies the path.
					Assembly entryAssembly = Assembly.GetEntryAssembly();
					if (entryAssembly == null)
					{
						try
						{
							StringBuilder stringBuilder = new StringBuilder(260);
							// GetModuleFileName with a null module handle reports the file of the
							// process's executable. The 260-character capacity matches the classic
							// Windows path limit.
							GetModuleFileName(IntPtr.Zero, stringBuilder, stringBuilder.Capacity);
							EntryLocation = Path.GetFullPath(stringBuilder.ToString());
						}
						catch
						{
							string escapedCodeBase = entryAssembly.EscapedCodeBase;
							Uri uri = new Uri(escapedCodeBase);
							if (uri.Scheme == ResourceDecryptor.DecryptString(704))
							{
								EntryLocation = UriToLocalPath(escapedCodeBase);
							}
							else
							{
								EntryLocation = uri.ToString();
							}
						}
					}
					else
					{
						// EscapedCodeBase is URI text. When its scheme equals a fixed value,
						// UriToLocalPath turns it into a local path; any other scheme keeps the
						// full URI text as the stored location.
						string escapedCodeBase2 = entryAssembly.EscapedCodeBase;
						Uri uri2 = new Uri(escapedCodeBase2);
						if (uri2.Scheme == ResourceDecryptor.DecryptString(704))
						{
							EntryLocation = UriToLocalPath(escapedCodeBase2);
						}
						else
						{
							EntryLocation = uri2.ToString();
						}
					}
				}
				return EntryLocation;
			}
			catch
			{
				return "";
			}
		}

		internal static string UriToLocalPath(string uriText)
		{
			Uri uri = new Uri(uriText);
			return uri.LocalPath + uri.Fragment;
		}

		/// <summary>
		/// Builds a machine-bound key from six hardware sources in a fixed order: board, serial,
		/// disk, hardware, extra, UUID. Each included source adds two formatted bytes taken from ComputeMD5
		/// of its identifier. This variant uses GetDiskSerial2 for the extra group.
		/// </summary>
		internal static string BuildLicenseKeyFull(bool includeSerial, bool includeDisk, bool includeHardware, bool includeExtra, bool includeBoard, bool includeUuid, bool useCached)
		{
			bool lockTaken = false;
			object obj = null;
			try
			{
				// All three builders share KeyBuildLock, so only one key is built at a time and the
				// shared cache strings are never read halfway through another build. Passing
				// lockTaken by ref lets the finally block release the lock only if it was actually
				// taken.
				Monitor.Enter(obj = KeyBuildLock, ref lockTaken);
				// A cached key is used only when it has at least 29 characters. FormatKeyFromCache
				// reads six four-character groups at offsets 0, 5, 10, 15, 20 and 25, and the last
				// group runs through character 28.
				if (useCached && FirstText != null && FirstText.Length >= 29)
				{
					return FormatKeyFromCache(FirstText, includeSerial, includeDisk, includeHardware, includeExtra, includeBoard, includeUuid);
				}
				string text = "";
				if (includeBoard)
				{
					// Identifiers are hashed as UTF-16 bytes from Encoding.Unicode, so hashing the
					// same text in another encoding gives different groups. Bytes 3 and 11 of the
					// hash form each included group, and the separator follows every group except
					// the last.
					byte[] bytes = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetBoardId()));
					text = bytes[3].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes[11].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				else
				{
					// An excluded board group becomes a fixed string rather than a hash, so every
					// following filler group is derived from that same starting text.
					text = ResourceDecryptor.DecryptString(712);
				}
				if (includeSerial)
				{
					byte[] bytes2 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetSerialNumber()));
					text += bytes2[3].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes2[11].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				else
				{
					// An excluded source is replaced by two bytes of ComputeMD5 over the key text
					// built so far. The key keeps its six groups, and each filler depends on every
					// earlier group. FormatKeyFromCache uses the same byte positions, so a key
					// rebuilt from cache matches a fresh one whenever the copied groups do.
					byte[] bytes3 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
					text += bytes3[6].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes3[7].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				if (includeDisk)
				{
					byte[] bytes4 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetDiskSerial()));
					text += bytes4[3].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes4[11].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				else
				{
					byte[] bytes5 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
					// Index 15 needs the byte array from ComputeMD5 to hold at least 16 bytes. Nothing in
					// this method catches an index error, so a shorter array would throw to the
					// caller.
					text += bytes5[15].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes5[7].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				if (includeHardware)
				{
					byte[] bytes6 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetHardwareId()));
					text += bytes6[3].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes6[11].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				else
				{
					// Each excluded slot has its own byte pair: 6 and 7 for serial, 15 and 7 for
					// disk, 2 and 14 for hardware, 1 and 9 for extra, and 6 and 8 for UUID.
					// Changing any pair here without the same change in FormatKeyFromCache and the
					// other builders changes every key issued with that slot excluded.
					byte[] bytes7 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
					text += bytes7[2].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes7[14].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				if (includeExtra)
				{
					byte[] bytes8 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetDiskSerial2()));
					text += bytes8[3].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes8[11].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				else
				{
					byte[] bytes9 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
					text += bytes9[1].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes9[9].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				if (includeUuid)
				{
					byte[] bytes10 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetUuid()));
					text += bytes10[3].ToString(ResourceDecryptor.DecryptString(708));
					// The UUID group comes last and gets no trailing separator, which matches the
					// final four-character read at offset 25 in FormatKeyFromCache.
					return text + bytes10[11].ToString(ResourceDecryptor.DecryptString(708));
				}
				byte[] bytes11 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
				text += bytes11[6].ToString(ResourceDecryptor.DecryptString(708));
				return text + bytes11[8].ToString(ResourceDecryptor.DecryptString(708));
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(obj);
				}
			}
		}

		internal static string GetKeyVersionTag()
		{
			return ResourceDecryptor.DecryptString(620);
		}

		/// <summary>
		/// Returns a fixed decoded value that BuildLicenseKey compares with another fixed value to
		/// choose a builder.
		/// </summary>
		internal static string GetKeyMode()
		{
			return ResourceDecryptor.DecryptString(716);
		}

		/// <summary>
		/// Passes useCached as true on both routes. The B builder is used when the mode matches;
		/// any other mode goes to the C builder. BuildLicenseKeyFull is not reached from here.
		/// </summary>
		internal static string BuildLicenseKey(bool includeSerial, bool includeDisk, bool includeHardware, bool includeExtra, bool includeBoard, bool includeUuid)
		{
			if (GetKeyMode() == ResourceDecryptor.DecryptString(720))
			{
				return BuildLicenseKeyCachedB(includeSerial, includeDisk, includeHardware, includeExtra, includeBoard, includeUuid, useCached: true);
			}
			return BuildLicenseKeyCachedC(includeSerial, includeDisk, includeHardware, includeExtra, includeBoard, includeUuid, useCached: true);
		}

		/// <summary>
		/// Uses the same group order, lock and filler rules as BuildLicenseKeyFull. It consults
		/// SecondText for a cached key and fills the extra group from GetProductId instead of
		/// GetDiskSerial2.
		/// </summary>
		internal static string BuildLicenseKeyCachedB(bool includeSerial, bool includeDisk, bool includeHardware, bool includeExtra, bool includeBoard, bool includeUuid, bool useCached)
		{
			bool lockTaken = false;
			object obj = null;
			try
			{
				Monitor.Enter(obj = KeyBuildLock, ref lockTaken);
				// Same 29-character rule as in BuildLicenseKeyFull: a null or shorter SecondText
				// means the key is built from hardware queries.
				if (useCached && SecondText != null && SecondText.Length >= 29)
				{
					return FormatKeyFromCache(SecondText, includeSerial, includeDisk, includeHardware, includeExtra, includeBoard, includeUuid);
				}
				string text = "";
				if (includeBoard)
				{
					byte[] bytes = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetBoardId()));
					text = bytes[3].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes[11].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				else
				{
					text = ResourceDecryptor.DecryptString(712);
				}
				if (includeSerial)
				{
					byte[] bytes2 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetSerialNumber()));
					text += bytes2[3].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes2[11].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				else
				{
					byte[] bytes3 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
					text += bytes3[6].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes3[7].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				if (includeDisk)
				{
					byte[] bytes4 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetDiskSerial()));
					text += bytes4[3].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes4[11].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				else
				{
					byte[] bytes5 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
					text += bytes5[15].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes5[7].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				if (includeHardware)
				{
					byte[] bytes6 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetHardwareId()));
					text += bytes6[3].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes6[11].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				else
				{
					byte[] bytes7 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
					text += bytes7[2].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes7[14].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				if (includeExtra)
				{
					// The extra group is the only identifier that differs from
					// BuildLicenseKeyFull. On the same machine, keys from the two builders can
					// therefore differ only in this group and, when the UUID is excluded, in the
					// final filler group that hashes it.
					byte[] bytes8 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetProductId()));
					text += bytes8[3].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes8[11].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				else
				{
					byte[] bytes9 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
					text += bytes9[1].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes9[9].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				if (includeUuid)
				{
					byte[] bytes10 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetUuid()));
					text += bytes10[3].ToString(ResourceDecryptor.DecryptString(708));
					return text + bytes10[11].ToString(ResourceDecryptor.DecryptString(708));
				}
				byte[] bytes11 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
				text += bytes11[6].ToString(ResourceDecryptor.DecryptString(708));
				return text + bytes11[8].ToString(ResourceDecryptor.DecryptString(708));
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(obj);
				}
			}
		}

		/// <summary>
		/// Rebuilds a key from a cached full key without querying hardware. Included groups are
		/// copied as four-character slices, and excluded ones are recomputed from ComputeMD5 of the
		/// text assembled so far, using the same byte pairs as the builders. The cached string must
		/// hold at least 29 characters or Substring throws; each builder checks that length before
		/// calling.
		/// </summary>
		internal static string FormatKeyFromCache(string cachedKey, bool includeSerial, bool includeDisk, bool includeHardware, bool includeExtra, bool includeBoard, bool includeUuid)
		{
			string text = "";
			// For example, with board and serial included and the rest excluded, the result is
			// characters 0 to 3, a separator, and characters 5 to 8, followed by four filler
			// groups, each hashed from the text before it.
			text = (includeBoard ? (cachedKey.Substring(0, 4) + ResourceDecryptor.DecryptString(368)) : ResourceDecryptor.DecryptString(712));
			if (includeSerial)
			{
				text = text + cachedKey.Substring(5, 4) + ResourceDecryptor.DecryptString(368);
			}
			else
			{
				byte[] bytes = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
				text += bytes[6].ToString(ResourceDecryptor.DecryptString(708));
				text = text + bytes[7].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
			}
			if (includeDisk)
			{
				text = text + cachedKey.Substring(10, 4) + ResourceDecryptor.DecryptString(368);
			}
			else
			{
				byte[] bytes2 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
				text += bytes2[15].ToString(ResourceDecryptor.DecryptString(708));
				text = text + bytes2[7].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
			}
			if (includeHardware)
			{
				text = text + cachedKey.Substring(15, 4) + ResourceDecryptor.DecryptString(368);
			}
			else
			{
				byte[] bytes3 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
				text += bytes3[2].ToString(ResourceDecryptor.DecryptString(708));
				text = text + bytes3[14].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
			}
			if (includeExtra)
			{
				text = text + cachedKey.Substring(20, 4) + ResourceDecryptor.DecryptString(368);
			}
			else
			{
				byte[] bytes4 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
				text += bytes4[1].ToString(ResourceDecryptor.DecryptString(708));
				text = text + bytes4[9].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
			}
			if (includeUuid)
			{
				// Substring(25, 4) reads characters 25 to 28, which is why the builders require at
				// least 29 characters.
				return text + cachedKey.Substring(25, 4);
			}
			byte[] bytes5 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
			text += bytes5[6].ToString(ResourceDecryptor.DecryptString(708));
			return text + bytes5[8].ToString(ResourceDecryptor.DecryptString(708));
		}

		/// <summary>
		/// Follows the same group order, lock and filler rules as the other builders, with
		/// ThirdText as its cached string. It takes the disk group from GetMacAddress and the extra
		/// group from GetNetworkId.
		/// </summary>
		internal static string BuildLicenseKeyCachedC(bool includeSerial, bool includeDisk, bool includeHardware, bool includeExtra, bool includeBoard, bool includeUuid, bool useCached)
		{
			bool lockTaken = false;
			object obj = null;
			try
			{
				Monitor.Enter(obj = KeyBuildLock, ref lockTaken);
				if (useCached && ThirdText != null && ThirdText.Length >= 29)
				{
					FormatKeyFromCache(ThirdText, includeSerial, includeDisk, includeHardware, includeExtra, includeBoard, includeUuid);
				}
				string text = "";
				if (includeBoard)
				{
					byte[] bytes = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetBoardId()));
					text = bytes[3].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes[11].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				else
				{
					text = ResourceDecryptor.DecryptString(712);
				}
				if (includeSerial)
				{
					byte[] bytes2 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetSerialNumber()));
					text += bytes2[3].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes2[11].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				else
				{
					byte[] bytes3 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
					text += bytes3[6].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes3[7].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				if (includeDisk)
				{
					// The disk slot here is fed by a different identifier than in the other two
					// builders. On the same machine, a C key therefore differs from them in this
					// group and in any later filler group, since fillers hash the text that
					// includes it.
					byte[] bytes4 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetMacAddress()));
					text += bytes4[3].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes4[11].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				else
				{
					byte[] bytes5 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
					text += bytes5[15].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes5[7].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				if (includeHardware)
				{
					byte[] bytes6 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetHardwareId()));
					text += bytes6[3].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes6[11].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				else
				{
					byte[] bytes7 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
					text += bytes7[2].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes7[14].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				if (includeExtra)
				{
					// The extra slot is also fed from its own source here, so with both disk and
					// extra included only the board, serial, hardware and UUID groups can match
					// the other builders.
					byte[] bytes8 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetNetworkId()));
					text += bytes8[3].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes8[11].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				else
				{
					byte[] bytes9 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
					text += bytes9[1].ToString(ResourceDecryptor.DecryptString(708));
					text = text + bytes9[9].ToString(ResourceDecryptor.DecryptString(708)) + ResourceDecryptor.DecryptString(368);
				}
				if (includeUuid)
				{
					byte[] bytes10 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(GetUuid()));
					text += bytes10[3].ToString(ResourceDecryptor.DecryptString(708));
					return text + bytes10[11].ToString(ResourceDecryptor.DecryptString(708));
				}
				// The final filler hashes the whole text so far, so a change in any earlier group
				// changes these last two bytes as well.
				byte[] bytes11 = ResourceDecryptor.ComputeMD5(Encoding.Unicode.GetBytes(text));
				text += bytes11[6].ToString(ResourceDecryptor.DecryptString(708));
				return text + bytes11[8].ToString(ResourceDecryptor.DecryptString(708));
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(obj);
				}
			}
		}
	}
}
