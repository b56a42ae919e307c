// Stand-in for the maker's Advanced.DataLibrary.Legacy: named counters kept in files under mHomeDirectory.
using System.Globalization;
using System.IO;

namespace Advanced.DataLibrary
{
    public class Legacy
    {
        public string mHomeDirectory;

        /// <summary>Increments the named counter (file name.cnt, 0 when absent) and returns its new value.</summary>
        public int GetCounter(string name)
        {
            using (FileStream file = new FileStream(Path.Combine(mHomeDirectory, name + ".cnt"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                string text = new StreamReader(file).ReadToEnd().Trim();
                int value = (text.Length == 0 ? 0 : int.Parse(text, CultureInfo.InvariantCulture)) + 1;
                file.SetLength(0);
                using (StreamWriter writer = new StreamWriter(file))
                    writer.Write(value.ToString(CultureInfo.InvariantCulture));
                return value;
            }
        }
    }
}
