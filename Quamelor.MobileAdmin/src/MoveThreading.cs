/*
 * Carries a WMI management object and a target location, plus public completion, error and numeric
 * result fields that the constructor starts at false, null and zero.
 */
using System;
using System.Management;

namespace Quamelor.MobileAdmin
{
    public class MoveThreading
    {
        public ManagementObject m_currentFile;
        public string m_newFileLocation;
        public bool m_completed;
        public Exception m_error;
        public uint m_result;

        public MoveThreading(ManagementObject currentFile, string newFileLocation)
        {
            m_currentFile = currentFile;
            m_newFileLocation = newFileLocation;
            m_completed = false;
            m_error = null;
            m_result = 0;
        }
    }

}
