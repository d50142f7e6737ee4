// Stand-in for the outside CustomStorage library, which no package registry serves: a small
// working settings store with only the members that this program calls. Each user's values live
// in one text file under the ApplicationData folder, a "key=value" line each.
using System;
using System.Collections;
using System.IO;

namespace CustomStorage
{
    public class ApplicationStorage
    {
        private string fileName = Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CustomStorage"),
            "ApplicationStorage.txt");
        private Hashtable values = new Hashtable();

        public ApplicationStorage()
        {
            if (!File.Exists(fileName))
                return;
            foreach (string line in File.ReadAllLines(fileName))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                    values[line.Substring(0, separator)] = line.Substring(separator + 1);
            }
        }

        public object this[string key]
        {
            get { return values[key]; }
            set { values[key] = value; }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                foreach (DictionaryEntry entry in values)
                    writer.WriteLine(entry.Key + "=" + entry.Value);
            }
        }
    }
}
