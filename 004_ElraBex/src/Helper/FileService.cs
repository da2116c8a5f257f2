/*
 * Stores and loads single objects as JSON files with Newtonsoft.Json, addressing each file by
 * folder and name.
 */
using ElraBex.Interfaces;
using Newtonsoft.Json;
using System.IO;
using System.Text;

namespace ElraBex.Helper;

public class FileService : IFileService
{
    /// <summary>
    /// Returns default(T), null for reference types, when the file doesn't exist.
    /// </summary>
    public T Read<T>(string folderPath, string fileName)
    {
        var path = Path.Combine(folderPath, fileName);
        if (File.Exists(path))
        {
            var fileContent = File.ReadAllText(path);
            return JsonConvert.DeserializeObject<T>(fileContent);
        }

        return default(T);
    }

    /// <summary>
    /// Creates the folder as needed and replaces any existing file with UTF-8 JSON.
    /// </summary>
    public void Save<T>(string folderPath, string fileName, T content)
    {
        if (!Directory.Exists(folderPath))
        {
            Directory.CreateDirectory(folderPath);
        }

        var fileContent = JsonConvert.SerializeObject(content);
        File.WriteAllText(Path.Combine(folderPath, fileName), fileContent, Encoding.UTF8);
    }

    /// <summary>
    /// Does nothing when the file is absent.
    /// </summary>
    public void Delete(string folderPath, string fileName)
    {
        if (File.Exists(Path.Combine(folderPath, fileName)))
        {
            File.Delete(Path.Combine(folderPath, fileName));
        }
    }
}
