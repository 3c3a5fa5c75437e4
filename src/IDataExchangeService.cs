/*
 * WCF contract with a single operation: bytes in, bytes out.
 */
using System.ServiceModel;

[ServiceContract(Name = "hKbV0NIkrxmjDtgaD7cJbeLP")]
[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
public interface IDataExchangeService
{
	/// <summary>
	/// Callers bind to the Name strings, not the C# identifiers.
	/// </summary>
	[OperationContract(Name = "EIGwTGOrLkVIf0FnPhJw9iR")]
	[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
	byte[] Exchange([MessageParameter(Name = "d2QSbxaR18gYVFU8I0")] byte[] data);
}
