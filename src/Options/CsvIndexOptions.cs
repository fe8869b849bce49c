/*
 * Settings for one CSV index: the file path, status, refresh time, delimiter and number
 * separators, plus the inherited Mapping.
 */
using Obrevik.DataServer.Core;

namespace Obrevik.DataServer.Options
{
    public class CsvIndexOptions : IndexOptions
    {
        public string Path { get; set; }
        public Status Status { get; set; }
        public char? Delimiter { get; set; }
        public char? DecimalSeparator { get; set; }
        public char? ThousandsSeparator { get; set; }
        public int RefreshTime { get; set; }

        public CsvIndexOptions() 
        {
        }

        /// <summary>
        /// The parameterless constructor leaves all three characters null. This one defaults to a
        /// comma delimiter, a dot decimal separator, a comma thousands separator and a refresh time
        /// of 0.
        /// </summary>
        public CsvIndexOptions(string path, char? delimiter = ',', char? decimalSeparator = '.', char? thousandsSeparator = ',', int refreshTime = 0)
        {
            Path = path;
            Delimiter = delimiter;
            DecimalSeparator = decimalSeparator;
            ThousandsSeparator = thousandsSeparator;
            RefreshTime = refreshTime;
        }
    }
}
