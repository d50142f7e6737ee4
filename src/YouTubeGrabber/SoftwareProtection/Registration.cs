/*
 * Keeps licensing state in an ApplicationStorage settings store. Each method creates its own
 * instance and saves right after any change. The validity check calls the remote isRegistered web
 * service only when no successful check is recorded or the last one is more than 90 days old;
 * otherwise it passes without asking. The trial countdown records the first call as the
 * installation date. It keeps a last-run date that only moves forward, so days used run from
 * installation to the later of now and the stored last run.
 */
using System;
using CustomStorage;
using YouTubeGrabber.com.youtubedriver.www;
using System.Windows.Forms;

namespace YouTubeGrabber.SoftwareProtection
{
    public class Registration
    {
        const string installationDate = "installationDate";
        const string registrationCode = "registrationCode";
        const string lastCheckDate = "lastCheckDate";
        const string lastRunDate = "lastRunDate";

        public bool isRegistrationCodeValid(string registrationCode, string productCode, bool internetRequired)
        {
            // A remote check is due when no last check is stored, or when more than 90 whole days
            // have passed since it. For example, a check 91 days ago gives Days 91, which is
            // greater than 90, so the service is called.
            bool bCheckWhenNoInternet = false;
            ApplicationStorage settings = new ApplicationStorage();
            if (settings[lastCheckDate] == null)
                bCheckWhenNoInternet = true;
            else if ((DateTime.Now - Convert.ToDateTime(settings[lastCheckDate].ToString())).Days > 90)
                bCheckWhenNoInternet = true;

            // Any exception from the remote call, including having no connection, ends in the
            // catch. Its result there depends only on internetRequired.
            try
            {
                if (bCheckWhenNoInternet)
                {
                    com.youtubedriver.www.YouTubeDriver csg = new com.youtubedriver.www.YouTubeDriver();
                    System.Net.WebProxy myProxy = new System.Net.WebProxy();
                    // The system default proxy replaces the newly built one. It is attached only
                    // when it has an address, and then it carries the current user's credentials.
                    myProxy = System.Net.WebProxy.GetDefaultProxy();
                    if (myProxy.Address != null)
                    {
                        csg.Proxy = myProxy;
                        csg.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    }

                    // The machine name goes along with the code and product. Only a true answer is
                    // cached, as now in lastCheckDate. A false answer leaves the old date in
                    // place, so the next call checks again.
                    bool resultado = csg.isRegistered(registrationCode, productCode, System.Environment.MachineName);
                    if (resultado == true)
                    {
                        settings[lastCheckDate] = Convert.ToString(DateTime.Now);
                        settings.Save();
                    }
                    return resultado;
                }
                // Within 90 days of a successful check this returns true without contacting the
                // service or looking at the supplied code.
                return true;
            }
            catch
            {
                if (internetRequired)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }
        /// <summary>
        /// With this overload, failures while reaching the service count as valid.
        /// </summary>
        public bool isRegistrationCodeValid(string registrationCode, string productCode)
        {
            return this.isRegistrationCodeValid(registrationCode, productCode, false);
        }
        /// <summary>
        /// Returns an empty string when no code has been stored.
        /// </summary>
        public string getRegistrationCode()
        {
            ApplicationStorage settings = new ApplicationStorage();
            if (settings[registrationCode] != null)
            {
                string retorno = "";
                retorno = settings[registrationCode].ToString();
                return retorno;
            }
            else
                return "";
        }
        /// <summary>
        /// Returns whole trial days left, never below 0. For example, with 30 trial days and
        /// installation 10 days and 5 hours before the last-run date, timeUsed.Days is 10 and the
        /// result is 20.
        /// </summary>
        public int getDaysRemaining(int trialDays)
        {
            ApplicationStorage settings = new ApplicationStorage();
            if (settings[lastRunDate] == null)
            {
                settings[lastRunDate] = DateTime.Now.ToString();
                settings.Save();
            }
            DateTime dLastRun;
            // A stored last-run date later than now is kept, so setting the clock back does not
            // shrink the days used. Otherwise now is stored and used.
            if (Convert.ToDateTime(settings[lastRunDate].ToString()) > DateTime.Now)
                dLastRun = Convert.ToDateTime(settings[lastRunDate].ToString());
            else
            {
                dLastRun = DateTime.Now;
                settings[lastRunDate] = DateTime.Now;
                settings.Save();
            }
            // The first call without an installation date records now and grants the full trial.
            if (settings[installationDate] == null)
            {
                settings[installationDate] = DateTime.Now.ToString();
                settings.Save();
                return trialDays;
            }
            TimeSpan timeUsed = new TimeSpan();
            // An installation date that fails to parse is reset to now, which restarts the full
            // trial.
            try
            {
                string covertString = (settings[installationDate].ToString());
                timeUsed = dLastRun.Subtract(Convert.ToDateTime(settings[installationDate].ToString()));
            }
            catch
            {
                settings[installationDate] = DateTime.Now.ToString();
                settings.Save();
                return trialDays;
            }
            int test = trialDays - timeUsed.Days;
            if (test <= 0)
                return 0;
            return test;


        }
        /// <summary>
        /// Overwrites any stored code without validating it.
        /// </summary>
        public void setRegistrationCode(string regCode)
        {
            ApplicationStorage settings = new ApplicationStorage();
            settings[registrationCode] = regCode;
            settings.Save();
        }
    }
}
