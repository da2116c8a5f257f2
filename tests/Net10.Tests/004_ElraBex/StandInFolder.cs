using Xunit;
using ElraBex.Helper;

namespace Net10.Tests.Part004;

/// <summary>
/// A temp folder for one test: STANDIN_HOME points into it, and so does local app data
/// (XDG_DATA_HOME), where LocalSettingsService and the log files go. Restored on dispose.
/// </summary>
internal sealed class StandInFolder : IDisposable
{
    private readonly Dictionary<string, string?> _saved = new();

    public StandInFolder()
    {
        Root = Directory.CreateTempSubdirectory("elrabex-").FullName;
        Set("STANDIN_HOME", Root);
        Set("XDG_DATA_HOME", Directory.CreateDirectory(PathOf("appdata")).FullName);
        LogHelper.UseMockLogger();
    }

    public string Root { get; }

    public string PathOf(params string[] parts) => Path.Combine([Root, .. parts]);

    public void Set(string variable, string? value)
    {
        // TryAdd keeps the first saved value, so a variable set twice is restored to its value
        // from before this folder.
        _saved.TryAdd(variable, Environment.GetEnvironmentVariable(variable));
        Environment.SetEnvironmentVariable(variable, value);
    }

    public void Write(string text, params string[] parts)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(parts))!);
        File.WriteAllText(PathOf(parts), text);
    }

    public string Read(params string[] parts)
    {
        // Sharing ReadWrite and Delete lets this read files the code under test still holds open,
        // such as logs.
        using var stream = new FileStream(PathOf(parts), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }

    public static void WaitFor(Func<bool> condition, int timeoutMs = 5000)
    {
        Assert.True(SpinWait.SpinUntil(condition, timeoutMs), "condition not met in time");
    }

    public void Dispose()
    {
        foreach (var (variable, value) in _saved)
        {
            Environment.SetEnvironmentVariable(variable, value);
        }

        // A file still held open makes the delete fail, and the temp folder is then left behind.
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}
