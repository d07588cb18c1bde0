namespace PowerEncrypterPro;

/// <summary>The icon of the running executable, for the program's windows.</summary>
internal static class ApplicationIconProvider
{
    public static Icon? TryLoad()
    {
        try
        {
            return Environment.ProcessPath is { } path ? Icon.ExtractAssociatedIcon(path) : null;
        }
        catch (Exception error) when (error is ArgumentException or IOException)
        {
            return null;
        }
    }
}
