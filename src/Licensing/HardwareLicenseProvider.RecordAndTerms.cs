using System;
using System.ComponentModel;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Decryption;

namespace Licensing
{
    internal partial class HardwareLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// The saved state of the trial limits. Every Serialize stamps LongValue with the time, so
        /// of several saved copies the newest wins.
        /// </summary>
        internal class LicenseRecord
        {
            internal long LongValue;
            internal string SecondText = "";
            internal string ThirdText = "";
            /// <summary>Starts counted.</summary>
            internal int IntegerValueTwo;
            /// <summary>Days counted.</summary>
            internal int IntegerValueThree;
            /// <summary>The latest time seen.</summary>
            internal DateTime IssueDate = DateTime.Now;
            /// <summary>The last day counted, at midnight.</summary>
            internal DateTime ExpiryDate = DateTime.Today;

            /// <summary>
            /// The fields, encrypted with AES-CBC, as Base64 text (ASCII, for every store).
            /// </summary>
            internal string Serialize(byte[] key, byte[] iv)
            {
                LongValue = DateTime.UtcNow.Ticks;
                MemoryStream stream = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(LongValue);
                writer.Write(SecondText);
                writer.Write(ThirdText);
                writer.Write(IntegerValueTwo);
                writer.Write(IntegerValueThree);
                writer.Write(IssueDate.ToBinary());
                writer.Write(ExpiryDate.ToBinary());
                writer.Flush();
                byte[] data = stream.ToArray();
                SymmetricAlgorithm algorithm = new RijndaelManaged();
                algorithm.Mode = CipherMode.CBC;
                return Convert.ToBase64String(algorithm.CreateEncryptor(key, iv).TransformFinalBlock(data, 0, data.Length));
            }

            /// <summary>
            /// Reads back what Serialize wrote; bad text, a wrong key or a short record throws.
            /// </summary>
            internal void Deserialize(string text, byte[] key, byte[] iv)
            {
                byte[] data = Convert.FromBase64String(text);
                SymmetricAlgorithm algorithm = new RijndaelManaged();
                algorithm.Mode = CipherMode.CBC;
                data = algorithm.CreateDecryptor(key, iv).TransformFinalBlock(data, 0, data.Length);
                BinaryReader reader = new BinaryReader(new MemoryStream(data));
                LongValue = reader.ReadInt64();
                SecondText = reader.ReadString();
                ThirdText = reader.ReadString();
                IntegerValueTwo = reader.ReadInt32();
                IntegerValueThree = reader.ReadInt32();
                IssueDate = DateTime.FromBinary(reader.ReadInt64());
                ExpiryDate = DateTime.FromBinary(reader.ReadInt64());
            }
        }

        /// <summary>
        /// The licence terms, handed in by the program through ActiveLicense. A lock, server or
        /// limit is on when it is set: non-zero, non-default or non-empty.
        /// </summary>
        internal class LicenseOptions
        {
            /// <summary>The licence's machine key, 29 characters; set, it binds the licence.</summary>
            internal string defaultProductCode;
            internal bool OptionOa;
            internal bool OptionOb;
            internal bool OptionOc;
            internal bool OptionOd;
            internal bool OptionOe;
            internal bool OptionOj;
            /// <summary>How many key segments may differ.</summary>
            internal int OptionOu;

            /// <summary>Web service URL of the network licence.</summary>
            internal string OptionNw;
            /// <summary>net.tcp address of the network licence.</summary>
            internal string OptionNx;
            /// <summary>RSA public key, as XML, that signs the servers' replies.</summary>
            internal string publicKey;

            /// <summary>Days of use allowed.</summary>
            internal int GraceDays;
            /// <summary>The date the licence expires.</summary>
            internal DateTime ExpiryDate;
            /// <summary>Starts allowed.</summary>
            internal int TimeoutSeconds;
            /// <summary>Run time allowed per start, in seconds.</summary>
            internal int RuntimeSeconds;

            /// <summary>Server error.</summary>
            internal bool OptionPy;
            internal string buttonText;
            /// <summary>Access refused.</summary>
            internal bool OptionQa;
            internal string successMessage;
            /// <summary>Server lost.</summary>
            internal bool OptionPz;
            internal string errorMessage;
            /// <summary>Run time reached.</summary>
            internal bool OptionPs;
            internal string messageTitle;
            /// <summary>Expiry date reached.</summary>
            internal bool OptionPq;
            internal string supportEmail;
            /// <summary>Days reached.</summary>
            internal bool OptionPp;
            internal string vendorName;
            /// <summary>Starts reached.</summary>
            internal bool OptionPw;
            internal string renewalUrl;

            /// <summary>End the process at a limit or refusal.</summary>
            internal bool OptionPn;
            /// <summary>Act only when every started limit is reached.</summary>
            internal bool OptionPk;
            /// <summary>A limit reached sets melreRiaMachCheck instead of melreRiaFileCheck.</summary>
            internal bool OptionOg;

            /// <summary>
            /// A reply is an Int32 length, that many signature bytes, then the body, signed with
            /// the key in publicKey.
            /// </summary>
            internal bool VerifySignature(byte[] reply)
            {
                BinaryReader reader = new BinaryReader(new MemoryStream(reply));
                byte[] signature = reader.ReadBytes(reader.ReadInt32());
                byte[] body = reader.ReadBytes(reply.Length - 4 - signature.Length);
                return HardwareLicenseProvider.VerifySignature(CreateVerifier(publicKey, 2048), body, signature);
            }

            internal static bool VerifyServiceResponse(byte[] reply)
            {
                return ActiveLicense != null && ActiveLicense.VerifySignature(reply);
            }
        }

        internal delegate void ActivateCompletedHandler(object sender, ActivateCompletedEventArgs e);

        /// <summary>
        /// SOAP proxy of the web activation service.
        /// </summary>
        [System.Web.Services.WebServiceBinding(Name = "ActivationSoap", Namespace = "http://tempuri.org/")]
        internal partial class ActivationClient
        {
            private ActivateCompletedHandler activateHandler;
            private SendOrPostCallback activateCompletedCallback;

            internal ActivationClient(string url)
            {
                this.Url = url;
            }
        }

        internal partial class RsaSignatureVerifier
        {
            /// <summary>
            /// When the element is the one expected, its Base64 text is read into value.
            /// </summary>
            private bool ReadKeyElement(XmlTextReader reader, string name, string expected, ref BigNumber value)
            {
                if (name != expected)
                    return false;
                value = new BigNumber(Convert.FromBase64String(reader.ReadString()));
                return true;
            }

            /// <summary>
            /// Left-pads data with zeros to size bytes.
            /// </summary>
            internal byte[] PadToSize(byte[] data, int size)
            {
                if (data.Length >= size)
                    return data;
                byte[] padded = new byte[size];
                Array.Copy(data, 0, padded, size - data.Length, data.Length);
                return padded;
            }

            /// <summary>
            /// PKCS#1 v1.5 check of the SHA-1 signature of data: the signature raised to the
            /// public exponent must be 00 01 FF..FF 00, SHA-1's DigestInfo, then the hash. Any
            /// error gives false.
            /// </summary>
            internal bool VerifySha1Signature(byte[] data, byte[] signature)
            {
                try
                {
                    byte[] digestInfo = { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A, 0x05, 0x00, 0x04, 0x14 };
                    byte[] expected = new byte[keySizeBytes];
                    expected[1] = 1;
                    for (int i = 2; i < keySizeBytes - 36; i++)
                        expected[i] = 0xFF;
                    Array.Copy(digestInfo, 0, expected, keySizeBytes - 35, digestInfo.Length);
                    using (SHA1 sha1 = SHA1.Create())
                        Array.Copy(sha1.ComputeHash(data), 0, expected, keySizeBytes - 20, 20);

                    byte[] decoded = RawEncrypt(PadToSize(signature, keySizeBytes));
                    for (int i = 0; i < keySizeBytes; i++)
                    {
                        if (decoded[i] != expected[i])
                            return false;
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// A non-negative whole number for the RSA arithmetic, read from and written to unsigned
        /// big-endian bytes.
        /// </summary>
        internal class BigNumber
        {
            private readonly BigInteger value;

            internal BigNumber(byte[] bigEndian)
            {
                // BigInteger reads little-endian two's complement; the extra zero keeps it positive.
                byte[] littleEndian = new byte[bigEndian.Length + 1];
                for (int i = 0; i < bigEndian.Length; i++)
                    littleEndian[i] = bigEndian[bigEndian.Length - 1 - i];
                value = new BigInteger(littleEndian);
            }

            private BigNumber(BigInteger value)
            {
                this.value = value;
            }

            internal byte[] ToByteArray()
            {
                byte[] littleEndian = value.ToByteArray();
                int length = littleEndian.Length;
                while (length > 1 && littleEndian[length - 1] == 0)
                    length--;
                byte[] bigEndian = new byte[length];
                for (int i = 0; i < length; i++)
                    bigEndian[i] = littleEndian[length - 1 - i];
                return bigEndian;
            }

            /// <summary>
            /// This number to the power exponent, modulo modulus.
            /// </summary>
            internal BigNumber ModPow(BigNumber exponent, BigNumber modulus)
            {
                return new BigNumber(BigInteger.ModPow(value, exponent.value, modulus.value));
            }

            public static bool operator >=(BigNumber a, BigNumber b)
            {
                return a.value >= b.value;
            }

            public static bool operator <=(BigNumber a, BigNumber b)
            {
                return a.value <= b.value;
            }
        }
    }
}
