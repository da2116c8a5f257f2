/*
 * Gathers file-system helpers around the folder of the executing assembly: building paths under
 * it, recursive file search, scanning a text file for a line prefix, hashing a file together with
 * its path, creating temp folders and producing timestamped or sanitized file names.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ElraBex.Helper;

public static partial class FileHelper
{
    /// <summary>
    /// Parent folder of the executing assembly, computed once when the class is first used.
    /// </summary>
    public static readonly string WorkingDirectory = Directory.GetParent(Assembly.GetExecutingAssembly().Location)
        !.FullName;

    public static string GetImageFromWorkingDirectory(string fileName)
    {
        return GetFileFromWorkingDirectory("Images", fileName);
    }

    public static string GetFileFromWorkingDirectory(string subFolder, string fileName)
    {
        return Path.Combine(WorkingDirectory, subFolder, fileName);
    }

    /// <summary>
    /// Searches subfolders too; a missing directory gives an empty array rather than an exception.
    /// </summary>
    public static string[] FindFiles(string directoryPath, string searchPattern)
    {
        if (!Directory.Exists(directoryPath))
        {
            return Array.Empty<string>();
        }

        return Directory.GetFiles(directoryPath, searchPattern, SearchOption.AllDirectories);
    }

    /// <summary>
    /// Reads lazily and stops at the first matching line, comparing case-insensitively. With
    /// trimWhitespace every whitespace run in the line is removed, not just the ends, so "Key = 1"
    /// becomes "Key=1" and matches the term "key="; the term itself is not stripped.
    /// </summary>
    public static bool SearchForLineStartingWith(string filePath, string searchTerm, bool trimWhitespace = false)
    {
        if (!File.Exists(filePath))
        {
            return false;
        }

        foreach (var line in File.ReadLines(filePath))
        {
            var searchLine = line;
            if (trimWhitespace)
            {
                searchLine = WhitespaceRegex().Replace(line, "");
            }
            
            if (searchLine.StartsWith(searchTerm, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex(); 
    
    /// <summary>
    /// Hashes the file's MD5 digest followed by the UTF-8 bytes of path, so identical content at
    /// two paths gives different results; returns 32 lowercase hex characters.
    /// </summary>
    public static string GetFileHash(string path)
    {
        using var stream = File.OpenRead(path);
        using var md5 = MD5.Create();

        var fileHash = md5.ComputeHash(stream);

        var pathBytes = Encoding.UTF8.GetBytes(path);
        var combinedBytes = new byte[fileHash.Length + pathBytes.Length];
        Buffer.BlockCopy(fileHash, 0, combinedBytes, 0, fileHash.Length);
        Buffer.BlockCopy(pathBytes, 0, combinedBytes, fileHash.Length, pathBytes.Length);

        var finalHashBytes = md5.ComputeHash(combinedBytes);

        return BitConverter.ToString(finalHashBytes).Replace("-", "").ToLowerInvariant();
    }

    public static string CreateDirInTemp(string subDir = null)
    {
        var tempPath = Path.GetTempPath();
        // Without subDir a new GUID names the folder; CreateDirectory also succeeds when the
        // folder already exists.
        var dirName = subDir ?? Guid.NewGuid().ToString();
        var fullPath = Path.Combine(tempPath, dirName);
        Directory.CreateDirectory(fullPath);

        return fullPath;
    }

    public static string GetTimestampedFilename(string baseFilename, string extension)
    {
        // Uses local time in 12-hour form with an AM/PM marker, and hyphens where a time would
        // have colons, which file names can't contain.
        return baseFilename + " " + DateTime.Now.ToString("yyyy-MM-dd hh-mm-ss tt") + extension;
    }

    public static string SanitizeFilename(string originalFilename)
    {
        // Spaces become hyphens first, then every character invalid in file names is removed, so
        // "my file?.txt" becomes "my-file.txt".
        var revisedFilename = originalFilename.Replace(' ', '-');
        var invalidChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
        var invalidReStr = $@"[{invalidChars}]";
        return Regex.Replace(revisedFilename, invalidReStr, "");
    }
}
