internal static partial class LogoResources
{
    /// <summary>
    /// Lazy runs LoadLogoPng once, on first read of Value, and keeps its result, null included, for
    /// every later read.
    /// </summary>
    private static readonly Lazy<byte[]?> CachedLogoPng = new(LoadLogoPng);

    private static byte[]? LoadLogoPng()
    {
        try
        {
            using Stream? stream = typeof(LogoResources).Assembly.GetManifestResourceStream("CyneTix.ClientUi.TortalixLogoWhite.png");
            // A missing resource yields null instead of an exception, as does an IOException while
            // copying.
            if (stream is null)
            {
                return null;
            }

            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
        catch (IOException)
        {
            return null;
        }
    }
}
