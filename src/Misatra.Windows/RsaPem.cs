namespace Misatra.Windows;

using System.Formats.Asn1;
using System.Security.Cryptography;

/// <summary>
/// .NET Framework's RSA has no ImportFromPem. This reads the one form the update key uses: an RSA
/// public key as a "PUBLIC KEY" PEM (SubjectPublicKeyInfo).
/// </summary>
internal static class RsaPem {
	private const string Header = "-----BEGIN PUBLIC KEY-----", Footer = "-----END PUBLIC KEY-----";

	public static void ImportFromPem(this RSA rsa, string pem) {
		int start = pem.IndexOf(Header, StringComparison.Ordinal) + Header.Length, end = pem.IndexOf(Footer, StringComparison.Ordinal);
		if (start < Header.Length || end < start) throw new CryptographicException("No RSA public key in PEM.");
		AsnReader info = new AsnReader(Convert.FromBase64String(pem.Substring(start, end - start)), AsnEncodingRules.DER).ReadSequence();
		if (info.ReadSequence().ReadObjectIdentifier() != "1.2.840.113549.1.1.1") throw new CryptographicException("The PEM key is not an RSA key.");
		AsnReader key = new AsnReader(info.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
		// DER integers carry a leading zero byte when the top bit is set; RSAParameters wants none.
		rsa.ImportParameters(new RSAParameters { Modulus = Unsigned(key.ReadIntegerBytes()), Exponent = Unsigned(key.ReadIntegerBytes()) });
	}

	private static byte[] Unsigned(ReadOnlyMemory<byte> value) => value.ToArray().SkipWhile(b => b == 0).ToArray();
}
