using System.Linq;
using System.Reflection;

/// <summary>
/// The pinned release-signing certificate thumbprint, compiled in from the ReleaseSigner build
/// property. Empty by default, which leaves verified updates off.
/// </summary>
internal static class UpdateTrust {
    internal static readonly string Thumbprint = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
        .Cast<AssemblyMetadataAttribute>().Where(a => a.Key == "ReleaseSigner").Select(a => a.Value).FirstOrDefault() ?? "";
}
