/*
 * Splits CSV text into rows of fields in a single pass. Commas separate fields, LF ends a row and
 * CR is dropped outside quotes. Quoted sections may hold commas, newlines and doubled quotes.
 */
using System.Collections.Generic;
using System.Text;

namespace FrosthavenCZ
{
    internal static class Csv
    {
        public static List<List<string>> Parse(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;
            int i = 0;
            // Skips a leading BOM so the first header cell still matches "key".
            if (text.Length > 0 && text[0] == '\uFEFF')
                i = 1;
            for (; i < text.Length; i++)
            {
                char c = text[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        // A doubled quote inside quotes yields one quote, so "a""b" becomes a"b.
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            sb.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                else
                {
                    // A quote opens quoted mode anywhere in a field, and text after the closing
                    // quote joins the same field.
                    if (c == '"')
                        inQuotes = true;
                    else if (c == ',')
                    {
                        row.Add(sb.ToString());
                        sb.Length = 0;
                    }
                    else if (c == '\r')
                    {
                        // ignored
                    }
                    else if (c == '\n')
                    {
                        row.Add(sb.ToString());
                        sb.Length = 0;
                        rows.Add(row);
                        row = new List<string>();
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
            }
            // Keeps a last row that has no trailing newline. A trailing newline adds no empty row,
            // and an empty line in the middle gives a one-field row.
            if (sb.Length > 0 || row.Count > 0)
            {
                row.Add(sb.ToString());
                rows.Add(row);
            }
            return rows;
        }
    }
}
