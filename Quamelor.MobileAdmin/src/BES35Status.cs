/*
 * Holds status values as public strings with no logic or validation. Callers assign and read each
 * field directly, so numeric values such as counts arrive already formatted as text.
 */
using System.Management;
using System.Web;
using CoreLab.Oracle;
using Novell.Directory.Ldap;


namespace Quamelor.MobileAdmin
{
    public class BES35Status
    {
        public string besName;
        public string serviceStatus;
        public string srpStatus;
        public string userCount;
        public string forwarded;
        public string sent;
        public string pending;
        public string filtered;
        public string expired;
        public string externalServices;
        public string PID;

    }
}
