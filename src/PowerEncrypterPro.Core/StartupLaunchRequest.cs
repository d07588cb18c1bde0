namespace PowerEncrypterPro.Core;

/// <summary>What the program was asked to do when it was started.</summary>
public sealed record StartupLaunchRequest(OperationMode? RequestedMode, IReadOnlyList<InputSelection> Selections);

/// <summary>Reads <c>--encrypt</c> or <c>--decrypt</c>, then the paths to process.</summary>
public static class StartupArgumentParser
{
    public static StartupLaunchRequest Parse(IReadOnlyList<string> args)
    {
        OperationMode? mode = null;
        var selections = new List<InputSelection>();
        foreach (var argument in args)
        {
            if (string.Equals(argument, "--encrypt", StringComparison.OrdinalIgnoreCase))
                mode = OperationMode.Encrypt;
            else if (string.Equals(argument, "--decrypt", StringComparison.OrdinalIgnoreCase))
                mode = OperationMode.Decrypt;
            else if (!string.IsNullOrWhiteSpace(argument))
                selections.Add(new InputSelection(argument, Directory.Exists(argument) ? SelectionKind.Folder : SelectionKind.File));
        }
        return new StartupLaunchRequest(mode, selections);
    }
}
