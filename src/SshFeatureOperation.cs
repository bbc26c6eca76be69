using Renci.SshNet;
using Renci.SshNet.Common;

namespace Id56Features.Desktop;

/// <summary>A failure of the SSH step, in words for the user.</summary>
internal sealed class SshException(string message, Exception innerException) : Exception(message, innerException);

/// <summary>Checks over SFTP that a feature's files are on the NBT Evo head unit.</summary>
internal static class SshFeatureOperation
{
    private static readonly Dictionary<string, string[]> Files = new()
    {
        ["android-auto"] = ["/opt/car/bin/androidauto", "/opt/car/lib/libandroidauto.so"]
    };

    public static bool Supports(string featureId) => Files.ContainsKey(featureId);

    /// <summary>True when every file of the feature is on the head unit. A SocketException passes as
    /// it is.</summary>
    public static async Task<bool> CheckAsync(string featureId, Gateway gateway, SshAccess access,
        CancellationToken cancellationToken)
    {
        using var client = new SftpClient(gateway.HeadUnitAddress!.ToString(), 22, access.UserName, access.Password);
        try
        {
            await client.ConnectAsync(cancellationToken);
            foreach (var file in Files[featureId])
                if (!await client.ExistsAsync(file, cancellationToken)) return false;
            return true;
        }
        catch (SshAuthenticationException exception)
        {
            throw new SshException("El NBT Evo ha rechazado el usuario o la contraseña SSH.", exception);
        }
        catch (Renci.SshNet.Common.SshException exception)
        {
            throw new SshException("Se ha perdido la conexión SSH con el NBT Evo. Vuelve a intentarlo.", exception);
        }
    }
}
