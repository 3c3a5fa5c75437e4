/*
 * Three storage locations with implicit values Inbuilt 0, ExternalAssembly 1, HDD 2, so reordering
 * members changes their numeric values.
 */
using System.Reflection;
using System.ServiceModel;

namespace Storage
{
	internal enum StorageLocation
	{
		[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		Inbuilt,
		[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		ExternalAssembly,
		[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		HDD
	}
}
