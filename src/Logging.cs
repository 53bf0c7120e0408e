/*
 * Appends timestamped lines to a log file whose name holds a "?" placeholder for a date stamp. The
 * constructor ensures the name ends in .txt or .log and inserts the placeholder before the
 * extension. Write then fills in the stamp from DateTimeFormat, so the default format starts a new
 * file each day. Each line begins with the LogTimeFormat time and an optional prefix. The file is
 * opened and closed on every call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

public class Logging
{
    private static Logging _default;
    /// <summary>
    /// Created on first use as "Websetup?.log" in the working directory at that moment.
    /// </summary>
    public static Logging Default => _default ?? (_default = new Logging("Websetup"));
    public string FileName { get; set; }

    public string Path { get; set; }
    /// <summary>
    /// docs: https://learn.microsoft.com/de-de/dotnet/standard/base-types/custom-date-and-time-format-strings
    /// yyyy = jahr
    /// MM = monat
    /// dd = tag
    /// HH = stunde
    /// mm = minute
    /// ss = sekunde
    /// </summary>
    public string DateTimeFormat { get; set; }

    private string DateTimeString => DateTime.Now.ToString(DateTimeFormat);

    public Logging(string fileName, string path = null, string dateTimeFormat = "yyyyMMdd", string logTimeFormat="dd.MM. HH:mm:ss")
    {
        FileName = fileName;
        Path = path ?? Directory.GetCurrentDirectory();
        DateTimeFormat = dateTimeFormat;
        LogTimeFormat = logTimeFormat;

        //check filename for .txt
        if (!FileName.EndsWith(".txt") && !FileName.EndsWith(".log")) FileName = FileName + ".log";
        //check filename for containing "?"
        if (!FileName.Contains("?"))
        {
            //replace last
            var fileNparts = FileName.Split('.');
            // Drops the last extension and its dot: "Websetup.log" splits to "Websetup" and "log",
            // keeps 12-1-3=8 characters, giving "Websetup?.log". A name that already holds "?" is
            // left as it is.
            var baseName = FileName.Take(FileName.Length - 1 - fileNparts.Last().Length);
            FileName = string.Concat(baseName) + "?." + fileNparts.Last();
        }
    }

    

    /// <summary>
    /// docs: https://learn.microsoft.com/de-de/dotnet/standard/base-types/custom-date-and-time-format-strings
    /// yyyy = jahr
    /// MM = monat
    /// dd = tag
    /// HH = stunde
    /// mm = minute
    /// ss = sekunde
    /// </summary>
    public string LogTimeFormat { get; set; }

    private string LogDateTimeString => DateTime.Now.ToString(LogTimeFormat);

    public string Write(string text, string prefix = null)
    {
        
        // Every "?" in the name is replaced, e.g. "Websetup?.log" becomes "Websetup" plus an
        // eight-digit yyyyMMdd stamp plus ".log".
        var filePath = System.IO.Path.Combine(Path, FileName.Replace("?", DateTimeString));

        // A null or blank prefix is left out, so no double space appears.
        if (string.IsNullOrWhiteSpace(prefix))
            text = string.Join(" ", LogDateTimeString, text);
        else
            text = string.Join(" ", LogDateTimeString, prefix, text);

        if (File.Exists(filePath))
        {
            using (var sw = new StreamWriter(filePath, true, Encoding.Default))
            {
                sw.WriteLine(text);
            }
        }
        else
        {
            // Creates the folder before the first write, since StreamWriter needs it to exist.
            Directory.CreateDirectory(Path);
            using (var sw = new StreamWriter(filePath, false, Encoding.Default))
            {
                sw.WriteLine(text);
            }
        }
        return text;
    }

    /// <summary>
    /// schreibt ex message und stacktrace. 
    /// </summary>
    /// <param name="ex"></param>
    public string Write(Exception ex)
    {
        // The stack trace follows a newline, so only the first line of the entry carries the
        // timestamp; the exception's full type name is the prefix.
        return Write(ex.Message + Environment.NewLine + ex.StackTrace, ex.GetType().ToString());
    }
}
