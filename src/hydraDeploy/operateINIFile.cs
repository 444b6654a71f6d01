/*
 * Wraps the Win32 profile functions to read and write values in a single INI file, whose path is
 * fixed when the object is constructed. Every value that is read is also logged.
 */
using System.Text;
using System.Runtime.InteropServices;


namespace hydraDeploy
{
    class operateINIFile
    {
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public string path;

        public operateINIFile(string INIPath) 
        {
            path = INIPath;
        }

        public void IniWriteValue(string Section,string Key,string Value){

            WritePrivateProfileString(Section,Key,Value,this.path);
        }
        public string IniReadValue(string Section,string Key)
        {
            // The buffer holds 255 characters including the terminating null, so longer values
            // come back cut short. A missing section or key yields the empty default.
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section,Key,"", temp, 255,this.path);
            LogRecord.LogRec("In IniReadValue, the value is " + temp.ToString());
            return temp.ToString();
        }
    }

}
