using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ModForge.Windows.Services;

/// <summary>
/// One refresh token per installation id, encrypted with DPAPI for the signed-in Windows user in a
/// file under LocalApplicationData ModForge/Vault. The id comes from the server, so the file is
/// named by its SHA-256 hash.
/// </summary>
public static class CredentialVault
{
    private static string FileFor(string installationId)=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ModForge","Vault",Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(installationId))).ToLowerInvariant()+".bin");
    public static string? Read(string installationId){var file=FileFor(installationId);return File.Exists(file)?Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser)):null;}
    public static void Write(string installationId,string? token){var file=FileFor(installationId);Directory.CreateDirectory(Path.GetDirectoryName(file)!);File.WriteAllBytes(file,ProtectedData.Protect(Encoding.UTF8.GetBytes(token??""),null,DataProtectionScope.CurrentUser));}
    public static void Delete(string installationId)=>File.Delete(FileFor(installationId));
}
