using System.IO;

namespace hydraDeploy
{
    /*
     * this class use to record all the deployment together in a file. Prepare for the final update history
     * Singleton class
     */
    class deployHistory
    {
        private static deployHistory mInstance = null;
        private StreamWriter mWriter = null;
        private string historyFile = Path.Combine(Program.exePath, "deployHistory.txt");
        private deployHistory()
        {
            mWriter = new StreamWriter(historyFile, true);
        }
        public static deployHistory getInstance()
        {
            if (mInstance == null)
                mInstance = new deployHistory();

            return mInstance;
        }

        public void close()
        {
            if( mWriter != null)
            {
                mWriter.Close();
            }
        }
        /*
         * record history information, fomat:  
         * pkgType: pkgName
         */
        public void recordHistory(string pkgType, string pkgName)
        {
            string writeFormat = string.Format("{0}: {1}",pkgType,pkgName);
            mWriter.WriteLine(writeFormat);

            /* in case the while deploy exception, the history will be lost */
            mWriter.Flush();
        }

    }
}
