namespace Haruspis.Services;

/// <summary>
/// The app's data folder under LocalApplicationData, and the files and folders in it.
/// </summary>
public static class AppPaths
{
    public static string DataRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Haruspis");

    /// <summary>
    /// The folder is created when missing.
    /// </summary>
    public static string GetSubfolder(string name)
    {
        return Directory.CreateDirectory(Path.Combine(DataRoot, name)).FullName;
    }

    /// <summary>
    /// The data root is created when missing; the file itself is not.
    /// </summary>
    public static string GetFilePath(string name)
    {
        Directory.CreateDirectory(DataRoot);
        return Path.Combine(DataRoot, name);
    }
}
