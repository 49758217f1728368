using System.Security.Principal;

/// <summary>Whether this copy runs with administrator rights.</summary>
internal static class ElevationChecker
{
    public static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
