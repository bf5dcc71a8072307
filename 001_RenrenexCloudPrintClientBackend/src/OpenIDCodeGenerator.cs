/*
 * Makes a verifier and challenge pair for a sign-in code exchange. The verifier is 128 random
 * characters, and the challenge is its SHA-256 digest in unpadded base64url, the S256 form of
 * PKCE. The constructor fills both public fields, and GenerateNonceAndChallenge replaces both
 * together, so the pair always matches.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Renrenex.CloudPrint.Client.Backend;

public class OpenIDCodeGenerator
{
    public string CodeVerifier;
	public string CodeChallenge;

    public OpenIDCodeGenerator()
    {
        CodeVerifier = GenerateNonce();
        CodeChallenge = GenerateCodeChallenge(CodeVerifier);
    }

    public void GenerateNonceAndChallenge()
    {
        CodeVerifier = GenerateNonce();
        CodeChallenge = GenerateCodeChallenge(CodeVerifier);
    }

    private string GenerateNonce()
    {
        // The 35 symbols are the lowercase letters and the digits 1 to 9, each drawn with the
        // cryptographic random generator.
        var characters = "abcdefghijklmnopqrstuvwxyz123456789";
        var token = new char[128];
        for (int i = 0; i < token.Length; i++)
        {
            token[i] = characters[RandomNumberGenerator.GetInt32(characters.Length)];
        }

        return new string(token);
    }

    private string GenerateCodeChallenge(string codeVerifier)
    {
        ArgumentNullException.ThrowIfNull(codeVerifier, nameof(codeVerifier));

        using (var sha = SHA256.Create())
        {
            // A 32-byte digest gives 44 base64 characters that end in one '='; after '+' and '/'
            // are swapped and the '=' is stripped, 43 remain.
            return Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        Convert.ToBase64String(
                            sha.ComputeHash(
                                Encoding.UTF8.GetBytes(codeVerifier)
                            )
                        ), "\\+", "-"
                    ), "\\/", "_"
                ), "=+$", ""
            );
        }
    }
}
