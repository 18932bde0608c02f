/*
 * Holds an FTP client, a source path, a file name and an impersonation token, together with a
 * completion flag and an error slot, all as public fields.
 */
using System;
using com.enterprisedt.net.ftp;

namespace Quamelor.MobileAdmin
{
    public class FTPThreading
    {
        public FTPClient m_fc;
        public string m_fileToCopyFullUNCPath;
        public string m_fileToCopyFileName;
        public IntPtr m_impersonationToken;
        public bool m_completed;
        public Exception m_error;


        /// <summary>
        /// Stores the arguments as given, with no checks, and starts the object as not completed
        /// with no error.
        /// </summary>
        public FTPThreading(FTPClient fc, string fileToCopyFullUNCPath, string fileToCopyFileName, IntPtr impersonationToken)
        {
            m_fc = fc;
            m_fileToCopyFullUNCPath = fileToCopyFullUNCPath;
            m_fileToCopyFileName = fileToCopyFileName;
            m_impersonationToken = impersonationToken;
            m_completed = false;
            m_error = null;
        }

    }


}
