/*
 * Lists the files that match a path whose file part may hold wildcards, making a DriverPackage for
 * each. The folder is scanned once, in the constructor.
 */
using System.Collections.Generic;
using System.IO;

namespace MitaRix.Util
{
    class FolderDriverRepository : IDriverRepository
    {
        string path;
        List<DriverPackage> repo = new List<DriverPackage>();

        internal FolderDriverRepository(string path)
        {
            this.path = path;

            string directory = Path.GetDirectoryName(path);
            string searchPattern = Path.GetFileName(path);

            // A bare pattern such as *.inf has no directory part, so the current directory is
            // searched.
            if (directory == "")
            {
                directory = ".";
            }

            foreach (var file in Directory.GetFiles(directory, searchPattern))
            {
                repo.Add(new DriverPackage(file));
            }
        }

        public List<DriverPackage> GetDrivers()
        {
            return repo;
        }
    }
}
