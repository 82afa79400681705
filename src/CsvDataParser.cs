using System;
using System.Globalization;
using System.Linq;

namespace find_data.Util
{
    public static class CsvDataParser
    {
        // Columns of the CSV header: seq,accX,accY,accZ,gyroX,gyroY,gyroZ,G,Gyro_avg
        private const int ColumnCount = 9;

        /// <summary>
        /// Turns a data line into a CSV row of its numbers; null when it is not a full row.
        /// </summary>
        public static string ParseLine(string line)
        {
            string[] numbers = line.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(field => double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                .ToArray();

            // The tag (sdata, dashes) drops out; block headers and cut lines give too few numbers.
            return numbers.Length == ColumnCount ? string.Join(",", numbers) : null;
        }
    }
}
