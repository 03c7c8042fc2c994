/*
 * Checks that the files beside the executable match a signed manifest before the app runs.
 * VerifyDirectory first checks the manifest's RSA signature against the embedded public key and
 * only then parses it. It requires exactly the listed core files and hands each entry to
 * VerifyFile for path, length and SHA-256 checks. Every failure comes back as an
 * IntegrityCheckResult whose message is meant for the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Jalnetia.Network.LegendPlatform;

/// <summary>
/// Success with an empty message means the check passed; Valid is one shared instance reused for
/// every pass.
/// </summary>
internal sealed record IntegrityCheckResult(bool Success, string Message)
{
    public static IntegrityCheckResult Valid { get; } = new(true, string.Empty);

    public static IntegrityCheckResult Failed(string message) => new(false, message);
}

internal static class ClientIntegrityVerifier
{
    private const string ManifestFileName = "integrity-manifest.json";
    private const string SignatureFileName = "integrity-manifest.sig";
    private const string ExpectedProduct = "Jalnetia.Network.LegendPlatform";
    /// <summary>
    /// The manifest must list exactly these paths, matched ignoring case, and nothing else.
    /// </summary>
    private static readonly string[] RequiredFiles =
    {
        "Jalnetia.Network.LegendPlatform.exe",
        "Jalnetia.Network.LegendPlatform.dll",
        "Jalnetia.Network.LegendPlatform.deps.json",
        "Jalnetia.Network.LegendPlatform.runtimeconfig.json"
    };
    private const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAtiD6MPPnBjv3BmO7lwl6
kfnGCLBRjKeTyVwaA4CJy4Jo8jyhJMevI3K10y+LnDBJl5fArYT7hrnEX3VjwATH
EjOKh560c+HLOoYwIEfNwd65pCyMXOzL2r+smGtn0mGbU87bPgevPnXoETPh1nMt
v9d12d0V3ale47A+NJxcQ78vxT8WM4qJGpI4va7obpYtWC3No/T3qkNj5f62OE0f
rVBYAJvJnrlsCAhInYDxnhquftcFHt24k13G6d4tM7CJA7BpwVZ6qjbK+ZSJu0FU
GV0lcbIBDuAU6gaAvViVYxmpRmJ/MjbCBu334uBVSGc06nwVq6zYyR243ldNiXxH
Q7KI4wk+iJNcJtsr3+cIJ1Q3VnDgJdL9Z6/0EukK624BNNcVkwwvbMkTXexxUn1k
wgFgdtrSclUtKaL+bVDIEJpf2xFe0YU004sKnKuJDFWnIvn7ocOvJQmDveRGE8Dz
xgXBbB//2DDhoRcksozloL11zSOnNerbX9zwONTj01RZAgMBAAE=
-----END PUBLIC KEY-----
""";

    /// <summary>
    /// Shape of the signed JSON, read with case-insensitive property names; missing properties keep
    /// their empty defaults.
    /// </summary>
    private sealed class IntegrityManifest
    {
        public int SchemaVersion { get; init; }
        public string Product { get; init; } = string.Empty;
        public List<IntegrityFile> Files { get; init; } = [];
    }

    private sealed class IntegrityFile
    {
        public string Path { get; init; } = string.Empty;
        public string Sha256 { get; init; } = string.Empty;
        public long Length { get; init; }
    }

    public static IntegrityCheckResult Verify()
    {
        return VerifyDirectory(AppContext.BaseDirectory);
    }

    internal static IntegrityCheckResult VerifyDirectory(string directory)
    {
        try
        {
            string baseDirectory = Path.GetFullPath(directory);
            string manifestPath = Path.Combine(baseDirectory, ManifestFileName);
            string signaturePath = Path.Combine(baseDirectory, SignatureFileName);
            if (!File.Exists(manifestPath) || !File.Exists(signaturePath))
            {
                return IntegrityCheckResult.Failed("安全校验文件缺失");
            }

            byte[] manifestBytes = File.ReadAllBytes(manifestPath);
            // The signature file holds base64 text; surrounding whitespace such as a final newline
            // is trimmed, and invalid base64 raises FormatException, which the catch below turns
            // into a failure.
            byte[] signature = Convert.FromBase64String(File.ReadAllText(signaturePath).Trim());
            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            // The signature covers the raw manifest bytes, so the JSON is parsed only after its
            // content is known to be signed.
            if (!rsa.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return IntegrityCheckResult.Failed("安全签名无效");
            }

            IntegrityManifest? manifest = JsonSerializer.Deserialize<IntegrityManifest>(
                manifestBytes,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A JSON null literal deserializes to null; schema version and product must both match
            // exactly.
            if (manifest is null
                || manifest.SchemaVersion != 1
                || !string.Equals(manifest.Product, ExpectedProduct, StringComparison.Ordinal))
            {
                return IntegrityCheckResult.Failed("安全清单格式无效");
            }

            if (manifest.Files.Count != RequiredFiles.Length)
            {
                return IntegrityCheckResult.Failed("安全清单内容不完整");
            }

            // Duplicate paths, even ones differing only by case, make ToDictionary throw
            // ArgumentException, which ends as the generic failure. With the count equal to
            // RequiredFiles and every required path present, no extra entry can remain.
            Dictionary<string, IntegrityFile> entries = manifest.Files.ToDictionary(
                file => file.Path,
                StringComparer.OrdinalIgnoreCase);
            if (RequiredFiles.Any(required => !entries.ContainsKey(required)))
            {
                return IntegrityCheckResult.Failed("核心程序清单不完整");
            }

            foreach (string requiredPath in RequiredFiles)
            {
                IntegrityCheckResult fileResult = VerifyFile(baseDirectory, entries[requiredPath]);
                if (!fileResult.Success)
                {
                    return fileResult;
                }
            }

            return IntegrityCheckResult.Valid;
        }
        catch (Exception ex) when (
            ex is IOException
            || ex is UnauthorizedAccessException
            || ex is CryptographicException
            || ex is JsonException
            || ex is FormatException
            || ex is ArgumentException)
        {
            // Only the listed exception types become a failure result; any other exception
            // propagates to the caller.
            return IntegrityCheckResult.Failed("无法完成客户端安全校验");
        }
    }

    private static IntegrityCheckResult VerifyFile(string baseDirectory, IntegrityFile file)
    {
        // Rooted paths are rejected so that every entry resolves under baseDirectory.
        if (string.IsNullOrWhiteSpace(file.Path) || Path.IsPathRooted(file.Path))
        {
            return IntegrityCheckResult.Failed("核心程序路径无效");
        }

        string relativePath = file.Path.Replace('/', Path.DirectorySeparatorChar);
        string fullPath = Path.GetFullPath(Path.Combine(baseDirectory, relativePath));
        // The trailing separator stops a sibling folder such as App2 from matching base App.
        // GetFullPath has already collapsed any .. segments, so ../x lands outside the base and
        // fails here.
        string basePrefix = baseDirectory.TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return IntegrityCheckResult.Failed("核心程序路径越界");
        }

        if (!File.Exists(fullPath))
        {
            return IntegrityCheckResult.Failed($"核心文件缺失：{file.Path}");
        }

        using FileStream stream = File.OpenRead(fullPath);
        // A length mismatch fails before any hashing is done.
        if (stream.Length != file.Length)
        {
            return IntegrityCheckResult.Failed($"核心文件已被修改：{file.Path}");
        }

        // Hex digits of either case parse; a 64-character value gives 32 bytes, the SHA-256 output
        // size, while malformed hex throws FormatException into the caller's catch.
        byte[] expected = Convert.FromHexString(file.Sha256);
        using SHA256 sha256 = SHA256.Create();
        byte[] actual = sha256.ComputeHash(stream);
        return expected.Length == actual.Length
            && CryptographicOperations.FixedTimeEquals(expected, actual)
                ? IntegrityCheckResult.Valid
                : IntegrityCheckResult.Failed($"核心文件已被修改：{file.Path}");
    }
}
