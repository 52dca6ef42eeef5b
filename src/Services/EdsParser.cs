using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace ZenreRen.Services
{
    /// <summary>
    /// Minimal INI-style reader for an EDS file stored as an embedded resource. Section names and
    /// keys are lower-cased, so lookups ignore case.
    /// </summary>
    public class EdsParser
    {
        private readonly Dictionary<string, Dictionary<string, string>> _sections = new();

        /// <summary>
        /// Read the file 
        /// </summary>
        public EdsParser(string edsPath)
        {
            LoadEds(edsPath);
        }

        /// <summary>
        /// Populates the dictionary with the content of the .eds file.
        /// </summary>
        private void LoadEds(string edsPath)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The path is a manifest resource name, not a file system path.
            using var stream = assembly.GetManifestResourceStream(edsPath);
            if (stream is null) throw new FileNotFoundException("EDS not found: " + edsPath);
            using var reader = new StreamReader(stream);
            string? line;
            string currentSection = string.Empty;
            Dictionary<string, string> currentEntries = new();

            //Iterate through file lines
            while ((line = reader.ReadLine()) is not null)
            {
                line = line.Trim();
                //Skip empty lines and comments
                if (string.IsNullOrEmpty(line) || line.StartsWith(";"))
                    continue;
                // Check if it's a section
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    if (!string.IsNullOrEmpty(currentSection))
                    {
                        // A repeated section name replaces the earlier one entirely instead of
                        // merging keys.
                        _sections[currentSection] = currentEntries;
                    }
                    
                    // Strips the brackets, e.g. "[1800sub1]" becomes "1800sub1".
                    currentSection = line[1..^1].ToLower();
                    currentEntries = new();
                }
                // If not a section it must be a key-value pair
                else if (line.Contains("="))
                {
                    //Split in key-value with max 2 strings and trim spaces
                    var parts = line.Split('=', 2);
                    // Splitting at the first '=' only keeps any further '=' inside the value. A
                    // repeated key keeps the last value. Lines before the first section header are
                    // parsed but never stored.
                    string key = parts[0].Trim().ToLower();
                    string value = parts[1].Trim();
                    //Save in dictionary
                    currentEntries[key] = value;
                }
            }
            // Dont forget last section
            if (!string.IsNullOrEmpty(currentSection))
            {
                _sections[currentSection] = currentEntries;
            }
        }

        /// <summary>
        /// Get a value given its section and key
        /// </summary>
        /// <param name="section">Section name</param>
        /// <param name="key">Variable name</param>
        public string GetValue(string section, string key)
        {
            section = section.ToLower();
            if (_sections.TryGetValue(section, out var entries) &&
                entries.TryGetValue(key.ToLower(), out var value))
            {
                return value;
            }
            // A missing section or key returns an empty string rather than throwing, so callers
            // must handle the empty case.
            return string.Empty;
        }

        /// <summary>
        /// Get TPDO1 base COB-ID (e.g. 512 = 0x200)  e.g. “$NODEID+0x400+384” → 0x400 = 1024
        /// </summary>
        public uint GetTpdo1BaseCobId()
        {
            string raw = GetValue("1800sub1", "defaultvalue");
            // Separa por '+' y toma el segundo trozo; quita espacios
            string cobLiteral = raw.Split('+')[1].Trim();   
            // Takes the second '+'-separated part and parses it as hex; "$NODEID+0x400+384" yields
            // 0x400 = 1024. A value without '+' throws IndexOutOfRangeException, and a part not in
            // hex throws FormatException.
            return Convert.ToUInt32(cobLiteral, 16);
        }

        /// <summary>
        /// Code to enable user requests via SDO
        /// </summary>
        public uint GetAccessCode()
        {
            return  2551346740u;
        }
        /// <summary>
        /// Gets scale factor for position from EDS (e.g. 0x4000 → 230/16384 ≈ 0.01404 mm)
        /// </summary>
        public double GetPositionScale()
        {
            string scalingRaw = GetValue("6001", "defaultvalue");
            // Falls back to 0x4000 when the entry is missing.
            if (string.IsNullOrEmpty(scalingRaw)) scalingRaw = "0x4000";
            uint scaling = Convert.ToUInt32(scalingRaw, 16);
            // 230 mm over the scaling value; 0x4000 = 16384 gives about 0.01404 mm per count. A
            // value of 0 gives infinity rather than an exception, since this is floating-point
            // division.
            return 230.0 / scaling;
        }

        /// <summary>
        /// Obtains supported bitrates from EDS
        /// </summary>
        public Dictionary<byte, int> GetBaudrateMap()
        {
    
            var bauds = new Dictionary<byte, int>();
            // Each bitrate keeps its own code, its place in this list, whichever rates the file
            // enables: 1000 kbit/s is 0 and 10 kbit/s is 8. Only the rates flagged "1" are stored.

            // Read the baud flag and store in dictionary
            if (GetValue("deviceinfo", "baudrate_1000") == "1") bauds[0] = 1000000;
            if (GetValue("deviceinfo", "baudrate_800")  == "1") bauds[1] = 800000;
            if (GetValue("deviceinfo", "baudrate_500")  == "1") bauds[2] = 500000;
            if (GetValue("deviceinfo", "baudrate_250")  == "1") bauds[3] = 250000;
            if (GetValue("deviceinfo", "baudrate_125")  == "1") bauds[4] = 125000;
            if (GetValue("deviceinfo", "baudrate_100")  == "1") bauds[5] = 100000;
            if (GetValue("deviceinfo", "baudrate_50")   == "1") bauds[6] = 50000;
            if (GetValue("deviceinfo", "baudrate_20")   == "1") bauds[7] = 20000;
            if (GetValue("deviceinfo", "baudrate_10")   == "1") bauds[8] = 10000;

            return bauds;
        }

        public bool IsPositionMappedToTpdo1()
        {
            string mapEntry = GetValue("1a00sub1", "defaultvalue"); // TPDO1 mapping object 1
            // Exact string comparison, so the same value written in different case or another
            // format does not match.
            return mapEntry == "0x60040020";  // index 0x6004, sub 0x00, 32 bits
        }
    }
}
