/*
 * Reads an ini-style file in which each setting is a "[name]" line followed by its value on the
 * next line that is not a "//" comment, and returns the names and values as two arrays of equal
 * length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;

namespace UnrealRSC
{
    class inireader
    {

        private string configfile;
        
        /// <summary>
        /// Construction fails if the file is missing, so get_settings can open it without checking.
        /// </summary>
        public inireader(string _configfile)
        {
            configfile = _configfile;
            if (!File.Exists(configfile)) 
            {
                throw new Exception("Configuration file not found");
            }
        }

        //return 2 arrays, one indicating the setting name, one indicating the setting value
        public void get_settings(ref string[] settingnames, ref string[] settingvalues)
        {
            
            ArrayList names = new ArrayList();
            ArrayList values = new ArrayList();
            string line = "";
            Boolean readval = false;
            TextReader cfgreader = new StreamReader(configfile);
            Boolean valmissing = false;
            while ((line = cfgreader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.StartsWith("[") & line.EndsWith("]"))
                {
                    if (readval == true) { values.Add(""); } //the last setting had no value line
                    names.Add(line.TrimStart('[').TrimEnd(']'));
                    readval = true;
                    valmissing = true;
                }
                // After a header, the first later line not starting with // becomes the value,
                // even a blank one, and lines after it are ignored until the next header. A header
                // reached with no value yet, or the end of the file, stores "" instead. For
                // example, "[gsport]", "// ftp", "2121" gives name gsport with value 2121.
                if (readval == true & line.StartsWith("//") == false & valmissing == false)
                {
                    values.Add(line);
                    readval = false;
                }
                valmissing = false;
            }
            if (readval == true) { values.Add(""); }
            settingvalues = new string[values.Count];
            settingnames = new string[names.Count];
            values.CopyTo(settingvalues);
            names.CopyTo(settingnames);

            
        }


        
    }
}
